namespace FinTs.Protocol;

/// <summary>One segment cut from a message: its offset from the message start and its bytes without the terminator.</summary>
public sealed record FinTsSegmentFrame(int Offset, ReadOnlyMemory<byte> Content);
