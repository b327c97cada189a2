/*
 * Converts HIRMS v2 segment responses between the typed record and the wire. Encoding writes one
 * field per return message, under a header that carries the referenced segment number. Decoding
 * checks the code and version and decodes each field into a return message. It turns constructor
 * argument errors into syntax errors at the segment's offset.
 */
namespace FinTs.Protocol;

public static class FinTsSegmentResponseCodec
{
    private static readonly SegmentCode Code = new("HIRMS");

    public static FinTsEncodedSegment Encode(FinTsSegmentResponse value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var builder = new FinTsSegmentBuilder(new SegmentHeader(
            Code, value.SegmentNumber, FinTsSegmentResponse.SegmentVersion, value.ReferencedSegmentNumber));
        foreach (var message in value.Messages)
            builder.AddField(FinTsReturnMessageCodec.Encode(message));
        return builder.Build();
    }

    public static FinTsSegmentResponse Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        // A wrong code, or any version other than 2, is rejected before any field is read.
        if (segment.Header.Code != Code || segment.Header.Version != FinTsSegmentResponse.SegmentVersion)
            throw new FinTsSyntaxException(
                $"Expected HIRMS v{FinTsSegmentResponse.SegmentVersion}, received {segment.Header.Code} v{segment.Header.Version}",
                segment.Offset);
        try
        {
            // Every decoded message is marked segment-scoped and tagged with this HIRMS's number
            // and the segment it refers to.
            return new(segment.Header.Number, segment.Header.Reference, segment.Fields
                .Select(FinTsReturnMessageCodec.Decode)
                .Select(message => message with {
                    Scope = FinTsReturnMessageScope.Segment,
                    ResponseSegmentNumber = segment.Header.Number,
                    ReferencedSegmentNumber = segment.Header.Reference
                }));
        }
        catch (ArgumentException exception)
        {
            // An ArgumentException, for example from zero or more than 99 messages, becomes a
            // syntax error at the segment's offset.
            throw new FinTsSyntaxException("Invalid HIRMS: " + exception.Message, segment.Offset);
        }
    }
}
