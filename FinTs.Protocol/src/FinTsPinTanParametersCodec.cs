/*
 * Converts FinTsPinTanParameters to and from a HIPINS segment. Encode writes three number fields
 * and then one group holding five general elements followed by a request code and yes/no pair for
 * each transaction rule. Decode checks the header, reads the same layout back and rebuilds the
 * record through its validating constructor. The helpers at the end map null optional values to
 * empty elements and back.
 */
namespace FinTs.Protocol;

public static class FinTsPinTanParametersCodec
{
    private static readonly SegmentCode Code = new("HIPINS");

    public static FinTsEncodedSegment Encode(FinTsPinTanParameters value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var generalElements = new List<FinTsWireValue>
        {
            ToOptionalNumber(value.MinimumPinLength),
            ToOptionalNumber(value.MaximumPinLength),
            ToOptionalNumber(value.MaximumTanLength),
            ToOptionalText(value.UserIdHint),
            ToOptionalText(value.CustomerIdHint)
        };
        // Rules are written as flat pairs after the five general elements, in list order.
        foreach (var rule in value.TransactionRules)
        {
            generalElements.Add(FinTsWireValue.Text(rule.RequestCode.Value));
            generalElements.Add(FinTsMt940StatementParametersCodec.ToYesNo(rule.RequiresTan));
        }

        return new FinTsSegmentBuilder(new SegmentHeader(Code, value.SegmentNumber, FinTsPinTanParameters.SegmentVersion))
            .AddField(FinTsWireValue.Number(value.MaximumOrdersPerMessage))
            .AddField(FinTsWireValue.Number(value.MinimumSignatures))
            .AddField(FinTsWireValue.Number(value.SecurityClass))
            .AddField(generalElements.ToArray())
            .Build();
    }

    public static FinTsPinTanParameters Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        FinTsCodecReader.RequireSegment(segment, Code, FinTsPinTanParameters.SegmentVersion, 4);
        // The fourth field is the group holding the general elements and the rule pairs.
        var general = segment.Fields[3];
        var elementCount = general.Elements.Count;
        // A single trailing empty element is tolerated: 8 elements leave an odd remainder of 3, so
        // if the last is empty the count drops to 7, giving one pair.
        if (elementCount > 5 && (elementCount - 5) % 2 != 0 && general.Elements[^1].IsEmpty)
        {
            elementCount--;
        }
        // Fewer than 5 elements, or an unpaired remainder whose last element is not empty, cannot
        // be split into general values and rules.
        if (elementCount < 5 || (elementCount - 5) % 2 != 0)
        {
            throw new FinTsSyntaxException("HIPINS parameters require five general elements followed by transaction/TAN pairs", general.Offset);
        }
        try
        {
            var rules = new List<FinTsPinTanTransactionRule>();
            // Pairs sit at indexes 5 and 6, then 7 and 8, and so on, up to elementCount.
            for (var index = 5; index < elementCount; index += 2)
            {
                rules.Add(new FinTsPinTanTransactionRule(
                    new SegmentCode(general.Elements[index].DecodeText()),
                    FinTsMt940StatementParametersCodec.ReadYesNo(general.Elements[index + 1], "HIPINS TAN requirement")));
            }
            // These ranges bound the wire values; the constructor then applies its own checks,
            // such as minimum PIN length not exceeding the maximum.
            return new FinTsPinTanParameters(
                segment.Header.Number,
                FinTsCodecReader.ReadInteger(segment.Fields[0], "HIPINS maximum orders", 0, 999),
                FinTsCodecReader.ReadInteger(segment.Fields[1], "HIPINS minimum signatures", 0, 9),
                FinTsCodecReader.ReadInteger(segment.Fields[2], "HIPINS security class", 0, 4),
                ReadOptionalInteger(general.Elements[0], "HIPINS minimum PIN length", 99),
                ReadOptionalInteger(general.Elements[1], "HIPINS maximum PIN length", 99),
                ReadOptionalInteger(general.Elements[2], "HIPINS maximum TAN length", 99),
                ReadOptionalText(general.Elements[3]),
                ReadOptionalText(general.Elements[4]),
                rules);
        }
        catch (ArgumentException exception)
        {
            // Rejections from the constructor, such as duplicate request codes or a minimum PIN
            // length of 8 with a maximum of 6, are reported as a syntax error at the segment's
            // offset.
            throw new FinTsSyntaxException($"Invalid HIPINS: {exception.Message}", segment.Offset);
        }
    }

    internal static string? ReadOptionalText(FinTsDataElement element) => element.IsEmpty ? null : element.DecodeText();

    /// <summary>
    /// An empty element means the length is absent and yields null; otherwise it must lie between 0
    /// and maximum.
    /// </summary>
    internal static int? ReadOptionalInteger(FinTsDataElement element, string fieldName, int maximum)
    {
        return element.IsEmpty
            ? null
            : FinTsMt940StatementParametersCodec.ReadInteger(element, fieldName, 0, maximum);
    }

    internal static FinTsWireValue ToOptionalText(string? value)
    {
        return value is null ? FinTsWireValue.Empty : FinTsWireValue.Text(value);
    }

    internal static FinTsWireValue ToOptionalNumber(int? value)
    {
        return value is null ? FinTsWireValue.Empty : FinTsWireValue.Number(value.Value);
    }
}
