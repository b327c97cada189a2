namespace FinTs.Protocol;

/// <summary>Typed HIRMS v2 segment response; the header reference names the answered segment.</summary>
public sealed record FinTsSegmentResponse
{
    public const int SegmentVersion = 2;

    public FinTsSegmentResponse(
        int segmentNumber,
        int? referencedSegmentNumber,
        IEnumerable<FinTsReturnMessage> messages)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);
        ArgumentNullException.ThrowIfNull(messages);
        var values = messages.ToArray();
        // Allows one through 99 return messages, as for HIRMG.
        if (values.Length is < 1 or > 99)
            throw new ArgumentException(
                "HIRMS must contain from one through 99 return messages.",
                nameof(messages));
        SegmentNumber = segmentNumber;
        ReferencedSegmentNumber = referencedSegmentNumber;
        Messages = values;
    }

    public int SegmentNumber { get; }
    public int? ReferencedSegmentNumber { get; }
    public IReadOnlyList<FinTsReturnMessage> Messages { get; }
}
