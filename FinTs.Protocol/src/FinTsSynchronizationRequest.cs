/*
 * Holds an HKSYN request. The segment number must be at least one and the mode a defined enum
 * value. The wire version is fixed at 3.
 */
namespace FinTs.Protocol;

/// <summary>Typed HKSYN v3 synchronisation request.</summary>
public sealed record FinTsSynchronizationRequest
{
    public const int SegmentVersion = 3;

    public FinTsSynchronizationRequest(int segmentNumber, FinTsSynchronizationMode mode)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        SegmentNumber = segmentNumber;
        Mode = mode;
    }

    public int SegmentNumber { get; }
    public FinTsSynchronizationMode Mode { get; }
}
