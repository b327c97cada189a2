namespace FinTs.Protocol;

/// <summary>
/// HIKAZ v4-v7: booked and optional pending statement data are independently length-prefixed blobs.
/// </summary>
public sealed record FinTsMt940StatementResponse(
    int SegmentNumber,
    int SegmentVersion,
    ReadOnlyMemory<byte> BookedData,
    ReadOnlyMemory<byte>? PendingData);
