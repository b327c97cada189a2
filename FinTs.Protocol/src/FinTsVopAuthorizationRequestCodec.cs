/*
 * Converts a VoP identifier authorization to and from an HKVPA segment with one binary field and
 * the fixed version set on the request type. Decode checks the code and version, then requires one
 * non-empty binary element.
 */
namespace FinTs.Protocol;

/// <summary>
/// Encodes and decodes the HKVPA VoP check-id authorization segment.
/// </summary>
public static class FinTsVopAuthorizationRequestCodec
{
    private static readonly SegmentCode Code = new("HKVPA");

    /// <summary>
    /// Encodes a VoP identifier authorization.
    /// </summary>
    public static FinTsEncodedSegment Encode(FinTsVopAuthorizationRequest value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new FinTsSegmentBuilder(new SegmentHeader(
                Code,
                value.SegmentNumber,
                FinTsVopAuthorizationRequest.SegmentVersion))
            .AddField(FinTsWireValue.Binary(value.VopId.Span))
            .Build();
    }

    /// <summary>
    /// Decodes an HKVPA segment.
    /// </summary>
    public static FinTsVopAuthorizationRequest Decode(FinTsParsedSegment segment)
    {
        FinTsCodecReader.RequireSegment(
            segment,
            Code,
            FinTsVopAuthorizationRequest.SegmentVersion,
            FinTsVopAuthorizationRequest.SegmentVersion);
        var elements = segment.Fields[0].Elements;
        if (elements.Count != 1 ||
            !elements[0].TryGetBinary(out var vopId) ||
            vopId.IsEmpty)
        {
            throw new FinTsSyntaxException(
                "HKVPA VoP ID must be non-empty binary data",
                segment.Fields[0].Offset);
        }

        // The constructor also rejects segment numbers outside 1 through 999 and identifiers
        // longer than 1024 bytes. Those errors are rethrown as syntax errors at the segment
        // offset.
        try
        {
            return new FinTsVopAuthorizationRequest(segment.Header.Number, vopId);
        }
        catch (ArgumentException exception)
        {
            throw new FinTsSyntaxException("Invalid HKVPA: " + exception.Message, segment.Offset);
        }
    }
}
