/*
 * Holds one parsed segment and its raw bytes; ToWireBytes copies the content into an array one
 * byte longer and appends the apostrophe terminator.
 */
namespace FinTs.Protocol;

public sealed record FinTsParsedSegment(
    int Offset,
    SegmentHeader Header,
    IReadOnlyList<FinTsDataElementGroup> Fields,
    ReadOnlyMemory<byte> RawContent)
{
    public ReadOnlyMemory<byte> ToWireBytes()
    {
        var bytes = new byte[RawContent.Length + 1];
        RawContent.Span.CopyTo(bytes);
        bytes[^1] = (byte)'\'';
        return bytes;
    }
}
