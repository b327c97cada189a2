/*
 * Converts between the HIKAZS segment and FinTsMt940StatementParameters. Encode writes maximum
 * orders and minimum signatures as separate fields, a security-class field only from v6, and a
 * final group of storage duration, the maximum-entries flag and, from v5, the all-accounts flag.
 * Decode checks code, version and field and element counts first, then reads each value with a
 * bounded integer or J/N reader. Any ArgumentException raised while building the record, including
 * the constructor's version rules, becomes a FinTsSyntaxException at the segment offset.
 */
namespace FinTs.Protocol;

public static class FinTsMt940StatementParametersCodec
{
    private static readonly SegmentCode Code = new("HIKAZS");

    public static FinTsEncodedSegment Encode(FinTsMt940StatementParameters value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var builder = new FinTsSegmentBuilder(new SegmentHeader(Code, value.SegmentNumber, value.SegmentVersion))
            .AddField(FinTsWireValue.Number(value.MaximumOrdersPerMessage))
            .AddField(FinTsWireValue.Number(value.MinimumSignatures));
        // The unwrap holds because the constructor requires a security class for v6 and v7.
        if (value.SegmentVersion >= 6)
            builder.AddField(FinTsWireValue.Number(value.SecurityClass!.Value));

        // Storage duration and the flags are elements of one group, so they form the last field
        // rather than separate fields.
        List<FinTsWireValue> statementParameters =
        [
            FinTsWireValue.Number(value.StorageDurationDays),
            ToYesNo(value.SupportsMaximumEntries)
        ];
        if (value.SegmentVersion >= 5)
            statementParameters.Add(ToYesNo(value.SupportsAllAccounts!.Value));
        return builder.AddField([.. statementParameters]).Build();
    }

    public static FinTsMt940StatementParameters Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        if (segment.Header.Code != Code || segment.Header.Version is < 4 or > 7)
        {
            throw new FinTsSyntaxException(
                $"Expected HIKAZS v4 through v7, received {segment.Header.Code} v{segment.Header.Version}",
                segment.Offset);
        }

        // v4 and v5 carry orders, signatures and the parameter group, and v6 and v7 add the
        // security class between them; a v6 segment with three fields is rejected.
        int expectedFieldCount = segment.Header.Version >= 6 ? 4 : 3;
        if (segment.Fields.Count != expectedFieldCount)
        {
            throw new FinTsSyntaxException(
                $"HIKAZS v{segment.Header.Version} must contain exactly {expectedFieldCount} fields",
                segment.Offset);
        }

        // The parameter group is the last field, at index 2 up to v5 and index 3 from v6.
        FinTsDataElementGroup statementParameters = segment.Fields[^1];
        // Only v4 lacks the all-accounts element, so it expects two elements and later versions
        // three.
        int expectedParameterCount = segment.Header.Version == 4 ? 2 : 3;
        if (statementParameters.Elements.Count != expectedParameterCount)
        {
            throw new FinTsSyntaxException(
                $"HIKAZS v{segment.Header.Version} parameters must contain exactly {expectedParameterCount} elements",
                statementParameters.Offset);
        }

        // The readers repeat the constructor's ranges, so a value such as 1000 orders is refused
        // by the reader rather than reaching the constructor.
        try
        {
            return new FinTsMt940StatementParameters(
                segment.Header.Number,
                segment.Header.Version,
                FinTsCodecReader.ReadInteger(segment.Fields[0], "HIKAZS maximum orders", 0, 999),
                FinTsCodecReader.ReadInteger(segment.Fields[1], "HIKAZS minimum signatures", 0, 9),
                segment.Header.Version >= 6
                    ? FinTsCodecReader.ReadInteger(segment.Fields[2], "HIKAZS security class", 0, 4)
                    : null,
                ReadInteger(
                    statementParameters.Elements[0],
                    "HIKAZS storage duration",
                    0,
                    9999),
                ReadYesNo(statementParameters.Elements[1], "HIKAZS maximum-entries support"),
                segment.Header.Version >= 5
                    ? ReadYesNo(statementParameters.Elements[2], "HIKAZS all-accounts support")
                    : null);
        }
        catch (ArgumentException exception)
        {
            throw new FinTsSyntaxException("Invalid HIKAZS: " + exception.Message, segment.Offset);
        }
    }

    /// <summary>
    /// Booleans travel as the single letters J for true and N for false.
    /// </summary>
    internal static FinTsWireValue ToYesNo(bool value) =>
        FinTsWireValue.Text(value ? "J" : "N");

    /// <summary>
    /// Only the exact texts J and N are accepted, so lower case or empty text throws with the
    /// element's offset.
    /// </summary>
    internal static bool ReadYesNo(FinTsDataElement element, string fieldName) =>
        element.DecodeText() switch
        {
            "J" => true,
            "N" => false,
            _ => throw new FinTsSyntaxException(fieldName + " must contain J or N", element.Offset)
        };

    /// <summary>
    /// Element-level counterpart of FinTsCodecReader.ReadInteger, used for values inside the
    /// parameter group instead of whole fields.
    /// </summary>
    internal static int ReadInteger(
        FinTsDataElement element,
        string fieldName,
        int minimum,
        int maximum)
    {
        // Reuse the codec reader's strict numeric grammar by presenting the element via a one-element group.
        return FinTsCodecReader.ReadInteger(
            new FinTsDataElementGroup(element.Offset, [element]),
            fieldName,
            minimum,
            maximum);
    }
}
