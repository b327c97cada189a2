/*
 * Decodes a bank response whose body must be exactly an HNVSK v3 segment followed by an HNVSD v1
 * segment. After the encryption header is checked, the HNVSD content is decoded and split into
 * inner segments. If those segments are framed by HNSHK and HNSHA, the pair is validated and
 * stripped, and the remaining segments are returned with the outer header, the outer trailer and a
 * signed flag. Any failed check throws FinTsSyntaxException with the offset of the segment or
 * field concerned.
 */
using FinTs.Protocol;

namespace FinTs.Security.PinTan;

/// <summary>Decodes and validates a bank's PIN/TAN response envelope without discarding inner segments.</summary>
public static class FinTsPinTanEnvelopeDecoder
{
    private static readonly SegmentCode EncryptionHeader = new("HNVSK");
    private static readonly SegmentCode EncryptionData = new("HNVSD");
    private static readonly SegmentCode SignatureHeader = new("HNSHK");
    private static readonly SegmentCode SignatureTrailer = new("HNSHA");

    /// <summary>Validates and decrypts a bank message.</summary>
    public static FinTsDecodedPinTanEnvelope Decode(ReadOnlyMemory<byte> message)
    {
        FinTsDecodedMessage outer = FinTsMessageDecoder.Decode(message);
        if (outer.Body.Count != 2 || outer.Body[0].Header.Code != EncryptionHeader || outer.Body[0].Header.Version != 3
            || outer.Body[1].Header.Code != EncryptionData || outer.Body[1].Header.Version != 1)
            throw new FinTsSyntaxException("PIN/TAN response must contain HNVSK v3 and HNVSD v1", 0);
        ValidateEncryptionHeader(outer.Body[0]);

        ReadOnlyMemory<byte> plaintext = FinTsPinTanSecuritySegmentCodec.DecodeEncryptionData(outer.Body[1]);
        // Each frame is parsed into data element groups, and the whole list is materialised so it
        // can be indexed from both ends.
        FinTsParsedSegment[] inner = FinTsFrameReader.Read(plaintext.Span).Select(FinTsElementReader.Read).ToArray();
        if (inner.Length == 0) throw new FinTsSyntaxException("HNVSD contains no inner segments", outer.Body[1].Offset);

        bool signed = inner[0].Header.Code == SignatureHeader;
        bool trailerPresent = inner[^1].Header.Code == SignatureTrailer;
        // A signature header without a trailer, or the reverse, is rejected. A single inner HNSHK
        // also fails here because it is both the first and the last segment.
        if (signed != trailerPresent)
            throw new FinTsSyntaxException("PIN/TAN response contains an incomplete signature envelope", inner[0].Offset);
        if (signed) ValidateSignaturePair(inner[0], inner[^1]);

        // An HNSHK, HNSHA pair with nothing between them yields an empty business list rather than
        // an error.
        FinTsParsedSegment[] businessSegments = signed ? inner[1..^1] : inner;
        return new FinTsDecodedPinTanEnvelope(outer.Header, businessSegments, outer.Trailer, signed);
    }

    private static void ValidateEncryptionHeader(FinTsParsedSegment segment)
    {
        // The header needs 8 or 9 fields. Its first field must have exactly two elements, the
        // first being "PIN", and its second field must be the single value "998".
        if (segment.Fields.Count is < 8 or > 9 || segment.Fields[0].Elements.Count != 2
            || segment.Fields[0].Elements[0].DecodeText() != "PIN"
            || ReadSimpleText(segment.Fields[1]) != "998")
            throw new FinTsSyntaxException("HNVSK does not describe a PIN/TAN transport envelope", segment.Offset);
    }

    private static void ValidateSignaturePair(FinTsParsedSegment header, FinTsParsedSegment trailer)
    {
        // Only HNSHK v4 with 11 or 12 fields and HNSHA v2 with 1 to 3 fields are accepted.
        if (header.Header.Version != 4 || trailer.Header.Version != 2 || header.Fields.Count is < 11 or > 12 || trailer.Fields.Count is < 1 or > 3)
            throw new FinTsSyntaxException("Unsupported HNSHK/HNSHA signature envelope", header.Offset);
        // The header's third field must equal the trailer's first field under an ordinal
        // comparison, so the two segments belong to the same signature.
        string marker = ReadSimpleText(header.Fields[2]);
        string securityReference = ReadSimpleText(trailer.Fields[0]);
        if (!string.Equals(marker, securityReference, StringComparison.Ordinal))
            throw new FinTsSyntaxException("HNSHK and HNSHA security references do not match", trailer.Offset);
    }

    private static string ReadSimpleText(FinTsDataElementGroup field)
    {
        // Both empty fields and multi-element groups are rejected, so callers always get exactly
        // one non-empty value.
        if (field.Elements.Count != 1 || field.Elements[0].IsEmpty) throw new FinTsSyntaxException("Security field must contain one value", field.Offset);
        return field.Elements[0].DecodeText();
    }
}
