/*
 * Converts FinTsDialogEnd to and from HKEND version 1 segments. Encoding writes the header and one
 * field holding the dialog ID as text, and decoding reads that field back into a record.
 */
namespace FinTs.Protocol;

public static class FinTsDialogEndCodec
{
    private static readonly SegmentCode Code = new("HKEND");

    public static FinTsEncodedSegment Encode(FinTsDialogEnd value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new FinTsSegmentBuilder(
                new SegmentHeader(Code, value.SegmentNumber, FinTsDialogEnd.SegmentVersion))
            .AddField([FinTsWireValue.Text(value.DialogId)])
            .Build();
    }

    public static FinTsDialogEnd Decode(FinTsParsedSegment segment)
    {
        FinTsCodecReader.RequireSegment(segment, Code, FinTsDialogEnd.SegmentVersion, 1);
        try
        {
            // Going through the constructor reapplies its checks, so a received dialog ID of "0"
            // becomes a syntax error at the segment's offset.
            return new FinTsDialogEnd(
                segment.Header.Number,
                FinTsCodecReader.ReadText(segment.Fields[0], "HKEND dialog ID"));
        }
        catch (ArgumentException exception)
        {
            throw new FinTsSyntaxException("Invalid HKEND: " + exception.Message, segment.Offset);
        }
    }
}
