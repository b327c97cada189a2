/*
 * Holds a global response with a segment number of at least 1 and from one through 99 return
 * messages. The supplied sequence is copied into an array once, so later changes to the source do
 * not affect it.
 */
namespace FinTs.Protocol;

/// <summary>Typed HIRMG v2 global response.</summary>
public sealed record FinTsGlobalResponse
{
    public const int SegmentVersion = 2;

    public FinTsGlobalResponse(
        int segmentNumber,
        IEnumerable<FinTsReturnMessage> messages)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);
        ArgumentNullException.ThrowIfNull(messages);
        var values = messages.ToArray();
        if (values.Length is < 1 or > 99)
            throw new ArgumentException(
                "HIRMG must contain from one through 99 return messages.",
                nameof(messages));
        SegmentNumber = segmentNumber;
        Messages = values;
    }

    public int SegmentNumber { get; }
    public IReadOnlyList<FinTsReturnMessage> Messages { get; }
}
