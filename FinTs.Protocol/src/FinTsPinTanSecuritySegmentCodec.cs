/*
 * Builds the four PIN/TAN security envelope segments (signature header, signature trailer,
 * encryption header and encrypted data) and reads the binary payload back out of the
 * encrypted-data segment. Each encoder starts a FinTsSegmentBuilder with a header that carries its
 * segment code, the caller's segment number and a fixed version, adds fields, and finishes with
 * BuildSensitiveSegment. Both headers take their date, time, system ID and key name from the same
 * FinTsPinTanSecurityContext through the shared timestamp and key-name helpers. The signature
 * header and trailer both write the context's SecurityControlReference. The code does not check
 * the order of segments or their numbering, so callers must supply them.
 */
using System.Globalization;

namespace FinTs.Protocol;

/// <summary>
/// Encodes and decodes PIN/TAN security envelope segments.
/// </summary>
public static class FinTsPinTanSecuritySegmentCodec
{
    /// <summary>
    /// Segment codes shared by the encoders and the decoder; DecodeEncryptionData checks incoming
    /// segments against EncryptionDataCode.
    /// </summary>
    private static readonly SegmentCode SignatureHeaderCode = new("HNSHK");
    private static readonly SegmentCode SignatureTrailerCode = new("HNSHA");
    private static readonly SegmentCode EncryptionHeaderCode = new("HNVSK");
    private static readonly SegmentCode EncryptionDataCode = new("HNVSD");

    /// <summary>Encodes the HNSHK signature header.</summary>
    public static FinTsEncodedSegment EncodeSignatureHeader(
        int segmentNumber,
        FinTsPinTanSecurityContext context) =>
        new FinTsSegmentBuilder(new SegmentHeader(SignatureHeaderCode, segmentNumber, 4, null))
            .AddField(FinTsWireValue.Text("PIN"), FinTsWireValue.Number(context.ProfileVersion))
            .AddField(FinTsWireValue.Text(context.SecurityFunction))
            .AddField(FinTsWireValue.Text(context.SecurityControlReference))
            .AddField(FinTsWireValue.Text("1"))
            .AddField(FinTsWireValue.Text("1"))
            .AddField(FinTsWireValue.Text("1"), FinTsWireValue.Empty, FinTsWireValue.Text(context.SystemId))
            .AddField(FinTsWireValue.Number(context.SignatureId))
            .AddField(EncodeTimestamp(context))
            .AddField(FinTsWireValue.Text("1"), FinTsWireValue.Text("999"), FinTsWireValue.Text("1"))
            .AddField(FinTsWireValue.Text("6"), FinTsWireValue.Text("10"), FinTsWireValue.Text("16"))
            .AddField(EncodeKeyName(context, "S"))
            .BuildSensitiveSegment();

    /// <summary>Encodes the HNSHA signature trailer with the PIN and an optional TAN.</summary>
    public static FinTsEncodedSegment EncodeSignatureTrailer(
        int segmentNumber,
        FinTsPinTanSecurityContext context,
        ReadOnlySpan<char> pin,
        ReadOnlySpan<char> tan = default)
    {
        // The PIN must have 1 to 99 characters and the TAN 0 to 99, where empty means no TAN. An
        // empty PIN or a 100-character TAN throws here, before any segment is built.
        if (pin.IsEmpty || pin.Length > 99 ||
            tan.Length > 99)
        {
            throw new ArgumentException(
                "PIN must contain 1-99 characters and TAN at most 99 characters.");
        }

        // The PIN and the optional TAN are two elements of one field. With no TAN the second
        // element is written as Empty, not dropped.
        return new FinTsSegmentBuilder(new SegmentHeader(SignatureTrailerCode, segmentNumber, 2, null))
            .AddField(FinTsWireValue.Text(context.SecurityControlReference))
            .AddField(FinTsWireValue.Empty)
            .AddField(FinTsWireValue.Text(pin), tan.IsEmpty ? FinTsWireValue.Empty : FinTsWireValue.Text(tan))
            .BuildSensitiveSegment();
    }

    /// <summary>Encodes the HNVSK encryption header.</summary>
    public static FinTsEncodedSegment EncodeEncryptionHeader(
        int segmentNumber,
        FinTsPinTanSecurityContext context) =>
        new FinTsSegmentBuilder(new SegmentHeader(EncryptionHeaderCode, segmentNumber, 3, null))
            .AddField(FinTsWireValue.Text("PIN"), FinTsWireValue.Number(context.ProfileVersion))
            .AddField(FinTsWireValue.Text("998"))
            .AddField(FinTsWireValue.Text("1"))
            .AddField(FinTsWireValue.Text("1"), FinTsWireValue.Empty, FinTsWireValue.Text(context.SystemId))
            .AddField(EncodeTimestamp(context))
            .AddField(
                FinTsWireValue.Text("2"),
                FinTsWireValue.Text("2"),
                FinTsWireValue.Text("13"),
                FinTsWireValue.Binary(new byte[8]),
                FinTsWireValue.Text("5"),
                FinTsWireValue.Text("1"))
            .AddField(EncodeKeyName(context, "V"))
            .AddField(FinTsWireValue.Text("0"))
            .BuildSensitiveSegment();

    /// <summary>Encodes the encrypted HNVSD payload as one binary data element.</summary>
    public static FinTsEncodedSegment EncodeEncryptionData(
        int segmentNumber,
        ReadOnlySpan<byte> signedPayload) =>
        new FinTsSegmentBuilder(new SegmentHeader(EncryptionDataCode, segmentNumber, 1, null))
            .AddField(FinTsWireValue.Binary(signedPayload))
            .BuildSensitiveSegment();

    /// <summary>Decodes an HNVSD segment's binary data element.</summary>
    public static ReadOnlyMemory<byte> DecodeEncryptionData(FinTsParsedSegment segment)
    {
        // Validates the segment against the HNVSD code before Fields[0] is indexed.
        FinTsCodecReader.RequireSegment(segment, EncryptionDataCode, 1, 1);
        // The one field must hold exactly one element, and that element must read as binary. A
        // text element or a second element throws, and the error reports the field's offset.
        if (segment.Fields[0].Elements.Count != 1 ||
            !segment.Fields[0].Elements[0].TryGetBinary(out var data))
            throw new FinTsSyntaxException(
                "HNVSD data must be binary",
                segment.Fields[0].Offset);
        return data;
    }

    /// <summary>
    /// Builds the timestamp composite: the constant "1", then the date as yyyyMMdd and the time as
    /// HHmmss. The invariant culture keeps digits and separators unlocalised, so a time of 9:05:07
    /// always becomes "090507".
    /// </summary>
    private static FinTsWireValue[] EncodeTimestamp(FinTsPinTanSecurityContext context)
    {
        return
        [
            FinTsWireValue.Text("1"),
            FinTsWireValue.Text(context.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture)),
            FinTsWireValue.Text(context.Time.ToString("HHmmss", CultureInfo.InvariantCulture))
        ];
    }

    /// <summary>
    /// Builds the key-name composite from the context's country code, bank code and user ID, then
    /// the key type and two "0" elements. The signature header passes "S" and the encryption header
    /// passes "V".
    /// </summary>
    private static FinTsWireValue[] EncodeKeyName(
        FinTsPinTanSecurityContext context,
        string keyType)
    {
        return
        [
            FinTsWireValue.Text(context.CountryCode),
            FinTsWireValue.Text(context.BankCode),
            FinTsWireValue.Text(context.UserId),
            FinTsWireValue.Text(keyType),
            FinTsWireValue.Text("0"),
            FinTsWireValue.Text("0")
        ];
    }
}
