namespace FinTs.Protocol;

/// <summary>Fully encoded artifact crossing into or out of the protocol boundary.</summary>
public sealed record FinTsEncodedMessage
{
    /// <summary>
    /// The constructor is internal, so callers outside the assembly receive these from codecs
    /// rather than build them.
    /// </summary>
    internal FinTsEncodedMessage(ReadOnlyMemory<byte> bytes)
    {
        Bytes = bytes;
    }

    public ReadOnlyMemory<byte> Bytes { get; }
}

public sealed record FinTsEncodedSegment
{
    /// <summary>
    /// Pairs the header with its bytes so callers can inspect a segment's code, number and version.
    /// </summary>
    internal FinTsEncodedSegment(SegmentHeader header, ReadOnlyMemory<byte> bytes)
    {
        Header = header;
        Bytes = bytes;
    }

    public SegmentHeader Header { get; }
    public ReadOnlyMemory<byte> Bytes { get; }
}
