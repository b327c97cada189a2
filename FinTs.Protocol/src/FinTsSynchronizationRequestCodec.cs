namespace FinTs.Protocol;

/// <summary>
/// Encodes and decodes HKSYN. The mode goes on the wire as its code: 0 new system ID, 1 last
/// message number, 2 signature ID.
/// </summary>
public static class FinTsSynchronizationRequestCodec
{
    private static readonly SegmentCode Code = new("HKSYN");

    public static FinTsEncodedSegment Encode(FinTsSynchronizationRequest value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new FinTsSegmentBuilder(
                new SegmentHeader(Code, value.SegmentNumber, FinTsSynchronizationRequest.SegmentVersion))
            .AddField(FinTsWireValue.Number((int)value.Mode))
            .Build();
    }

    public static FinTsSynchronizationRequest Decode(FinTsParsedSegment segment)
    {
        FinTsCodecReader.RequireSegment(segment, Code, FinTsSynchronizationRequest.SegmentVersion, 1);
        try
        {
            return new FinTsSynchronizationRequest(
                segment.Header.Number,
                (FinTsSynchronizationMode)FinTsCodecReader.ReadInteger(segment.Fields[0], "HKSYN mode", 0, 2));
        }
        catch (ArgumentException exception)
        {
            throw new FinTsSyntaxException("Invalid HKSYN: " + exception.Message, segment.Offset);
        }
    }
}
