/*
 * Encodes and decodes HKVVB as five fields in fixed order: BPD version, UPD version, dialog
 * language, product ID and product version. Decode first requires code HKVVB, version 3 and five
 * fields, then builds the record through its constructor, so both directions enforce the same
 * limits.
 */
namespace FinTs.Protocol;

public static class FinTsProcessingPreparationCodec
{
    private static readonly SegmentCode Code = new("HKVVB");

    public static FinTsEncodedSegment Encode(FinTsProcessingPreparation value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new FinTsSegmentBuilder(new SegmentHeader(Code, value.SegmentNumber, FinTsProcessingPreparation.SegmentVersion))
            .AddField(FinTsWireValue.Number(value.BankParameterVersion))
            .AddField(FinTsWireValue.Number(value.UserParameterVersion))
            .AddField(FinTsWireValue.Number((int)value.Language))
            .AddField(FinTsWireValue.Text(value.ProductId))
            .AddField(FinTsWireValue.Text(value.ProductVersion))
            .Build();
    }

    public static FinTsProcessingPreparation Decode(FinTsParsedSegment segment)
    {
        FinTsCodecReader.RequireSegment(segment, Code, FinTsProcessingPreparation.SegmentVersion, 5);
        // The 0–3 range is checked before the cast; a value inside that range without a matching
        // enum member is still rejected by the constructor.
        var language = (FinTsDialogLanguage)FinTsCodecReader.ReadInteger(segment.Fields[2], "HKVVB dialog language", 0, 3);
        return new FinTsProcessingPreparation(
            segment.Header.Number,
            FinTsCodecReader.ReadInteger(segment.Fields[0], "HKVVB BPD version", 0, 999),
            FinTsCodecReader.ReadInteger(segment.Fields[1], "HKVVB UPD version", 0, 999),
            language,
            FinTsCodecReader.ReadText(segment.Fields[3], "HKVVB product ID"),
            FinTsCodecReader.ReadText(segment.Fields[4], "HKVVB product version"));
    }
}
