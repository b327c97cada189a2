/*
 * Converts HKCCS and HKIPZ credit transfer segments between the request record and the wire.
 * Encoding takes the segment code from the request's RequestCode, so one path writes both codes.
 * Decoding accepts either code and requires exactly three fields, the last being a single binary
 * pain element. It stores the header code back on the request, so a decoded HKIPZ re-encodes as
 * HKIPZ.
 */
namespace FinTs.Protocol;

/// <summary>
/// Encodes and decodes HKCCS and HKIPZ: international account, SEPA descriptor, then the pain
/// document as binary data.
/// </summary>
public static class FinTsSepaCreditTransferRequestCodec
{
    public static FinTsEncodedSegment Encode(FinTsSepaCreditTransferRequest value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new FinTsSegmentBuilder(new SegmentHeader(value.RequestCode, value.SegmentNumber, value.SegmentVersion))
            .AddField(FinTsBalanceRequestCodec.EncodeInternational(value.Account))
            .AddField(FinTsWireValue.Text(value.SepaDescriptor))
            .AddField(FinTsWireValue.Binary(value.PainDocument.Span))
            .Build();
    }

    public static FinTsSepaCreditTransferRequest Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        if (segment.Header.Code.Value is not ("HKCCS" or "HKIPZ"))
            throw new FinTsSyntaxException($"Expected HKCCS or HKIPZ, received {segment.Header.Code}", segment.Offset);
        if (segment.Fields.Count != 3)
            throw new FinTsSyntaxException($"{segment.Header.Code} must contain exactly three fields", segment.Offset);
        var elements = segment.Fields[2].Elements;
        // The third field must be exactly one binary element. A text value or extra elements give
        // a syntax error at that field's offset rather than the segment's.
        if (elements.Count != 1 || !elements[0].TryGetBinary(out var document))
            throw new FinTsSyntaxException($"{segment.Header.Code} pain document must be binary data", segment.Fields[2].Offset);
        try
        {
            // ToArray copies the pain bytes out of the parsed message. An empty document or an
            // invalid descriptor fails in the constructor and is caught below.
            return new FinTsSepaCreditTransferRequest(
                segment.Header.Number,
                segment.Header.Version,
                FinTsInstantPaymentStatusRequestCodec.DecodeInternationalAccount(segment.Fields[0]),
                FinTsCodecReader.ReadText(segment.Fields[1], $"{segment.Header.Code} SEPA descriptor"),
                document.ToArray())
            {
                RequestCode = segment.Header.Code
            };
        }
        catch (ArgumentException exception)
        {
            throw new FinTsSyntaxException($"Invalid {segment.Header.Code}: {exception.Message}", segment.Offset);
        }
    }
}
