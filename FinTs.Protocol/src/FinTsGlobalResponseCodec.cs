/*
 * Converts FinTsGlobalResponse to and from HIRMG version 2 segments, writing each return message
 * as one field in order and reading each field back as one return message.
 */
namespace FinTs.Protocol;

public static class FinTsGlobalResponseCodec
{
    private static readonly SegmentCode Code = new("HIRMG");

    public static FinTsEncodedSegment Encode(FinTsGlobalResponse value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var builder = new FinTsSegmentBuilder(new SegmentHeader(
            Code, value.SegmentNumber, FinTsGlobalResponse.SegmentVersion));
        foreach (var message in value.Messages)
            builder.AddField(FinTsReturnMessageCodec.Encode(message));
        return builder.Build();
    }

    public static FinTsGlobalResponse Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        if (segment.Header.Code != Code || segment.Header.Version != FinTsGlobalResponse.SegmentVersion)
            throw new FinTsSyntaxException(
                $"Expected HIRMG v{FinTsGlobalResponse.SegmentVersion}, received {segment.Header.Code} v{segment.Header.Version}",
                segment.Offset);
        try
        {
            // The Select chain is lazy and runs inside the constructor's ToArray, so decoding
            // failures and a field count outside 1 through 99 are caught below and reported as
            // syntax errors. Each message is stamped as global with this segment's number.
            return new(segment.Header.Number, segment.Fields
                .Select(FinTsReturnMessageCodec.Decode)
                .Select(message => message with {
                    Scope = FinTsReturnMessageScope.Global,
                    ResponseSegmentNumber = segment.Header.Number
                }));
        }
        catch (ArgumentException exception)
        {
            throw new FinTsSyntaxException("Invalid HIRMG: " + exception.Message, segment.Offset);
        }
    }
}
