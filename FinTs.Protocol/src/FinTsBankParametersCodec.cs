/*
 * Turns a parsed HIBPA segment into FinTsBankParameters. It first checks the segment code and
 * version and a field count of six through nine. Then it checks the shape and range of each field
 * before passing the values to the FinTsBankParameters constructor. Fields 0 through 5 are
 * required. Fields 6 to 8 are read only when present, and they become null when absent or empty.
 * Any ArgumentException thrown while reading or constructing is rethrown as a FinTsSyntaxException
 * carrying the segment offset. The private To helpers map a bank identifier and an optional number
 * back to wire values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FinTs.Protocol;

public static class FinTsBankParametersCodec
{
    private static readonly SegmentCode Code = new("HIBPA");

    public static FinTsBankParameters Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        if (segment.Header.Code != Code || segment.Header.Version != FinTsBankParameters.SegmentVersion)
            throw new FinTsSyntaxException(
                $"Expected HIBPA v3, received {segment.Header.Code} v{segment.Header.Version}",
                segment.Offset);
        int fieldCount = segment.Fields.Count;
        // Fields 0–5 are mandatory and 6–8 are optional, so any other count cannot be mapped; with
        // exactly six fields, all three trailing values come out null.
        if (fieldCount < 6 || fieldCount > 9)
            throw new FinTsSyntaxException(
                "HIBPA v3 must contain from six through nine fields",
                segment.Offset);
        try
        {
            FinTsBankIdentifier bank = ReadBankIdentifier(segment.Fields[1]);
            // ReadIntegerGroup has already run ToArray, so a value outside 1–3 throws here, inside
            // the try; only the enum cast is deferred until the sequence is enumerated.
            IEnumerable<FinTsDialogLanguage> languages = ReadIntegerGroup(
                    segment.Fields[4],
                    "HIBPA supported languages",
                    1,
                    3)
                .Select(value => (FinTsDialogLanguage)value);
            int[] protocols = ReadIntegerGroup(
                segment.Fields[5],
                "HIBPA supported protocol versions",
                1,
                999);
            return new FinTsBankParameters(
                segment.Header.Number,
                FinTsCodecReader.ReadInteger(
                    segment.Fields[0],
                    "HIBPA parameter version",
                    0,
                    999),
                bank,
                FinTsCodecReader.ReadText(segment.Fields[2], "HIBPA bank name"),
                FinTsCodecReader.ReadInteger(segment.Fields[3], "HIBPA transaction count", 0, 999),
                languages,
                protocols,
                ReadOptionalInteger(segment, 6, "HIBPA maximum message size"),
                ReadOptionalInteger(segment, 7, "HIBPA minimum timeout"),
                ReadOptionalInteger(segment, 8, "HIBPA maximum timeout"));
        }
        catch (ArgumentException exception)
        {
            throw new FinTsSyntaxException(
                $"Invalid HIBPA: {exception.Message}",
                segment.Offset);
        }
    }

    private static FinTsWireValue[] ToBankIdentifier(FinTsBankIdentifier value)
    {
        // A null bank code yields a one-element group holding only the country code; otherwise
        // both codes are emitted in that order.
        return value.BankCode is null
            ? [FinTsWireValue.Text(value.CountryCode)]
            : [FinTsWireValue.Text(value.CountryCode), FinTsWireValue.Text(value.BankCode)];
    }

    private static FinTsWireValue ToOptionalNumber(int? value)
    {
        return value is null ? FinTsWireValue.Empty : FinTsWireValue.Number(value.Value);
    }

    private static FinTsBankIdentifier ReadBankIdentifier(FinTsDataElementGroup field)
    {
        if (field.Elements.Count is < 1 or > 2)
            throw new FinTsSyntaxException(
                "HIBPA bank identification must contain country code and optional bank code",
                field.Offset);
        // A missing second element and an empty one both map to a null bank code, so "country
        // only" and "country plus empty" decode the same way.
        string? bankCode = field.Elements.Count == 2 && !field.Elements[1].IsEmpty
            ? field.Elements[1].DecodeText()
            : null;
        return new FinTsBankIdentifier(field.Elements[0].DecodeText(), bankCode);
    }

    private static int[] ReadIntegerGroup(
        FinTsDataElementGroup field,
        string fieldName,
        int minimum,
        int maximum)
    {
        if (field.Elements.Count is < 1 or > 9)
            throw new FinTsSyntaxException(
                fieldName + " must contain from one through nine values",
                field.Offset);
        // Each element is wrapped in a one-element group at its own offset, so the shared
        // ReadInteger (which takes a group) can check it and report errors at that element; for
        // example, elements 1 and 2 give [1, 2].
        return field.Elements
            .Select(element => FinTsCodecReader.ReadInteger(
                new FinTsDataElementGroup(
                    element.Offset,
                    [element]),
                fieldName,
                minimum,
                maximum))
            .ToArray();
    }

    private static int? ReadOptionalInteger(
        FinTsParsedSegment segment,
        int fieldIndex,
        string fieldName)
    {
        // Fields beyond the parsed count are treated as absent rather than as an error.
        if (fieldIndex >= segment.Fields.Count) return null;
        FinTsDataElementGroup field = segment.Fields[fieldIndex];
        if (field.Elements.Count != 1)
            throw new FinTsSyntaxException(
                fieldName + " must be a simple data element",
                field.Offset);
        // An empty single element counts as absent; otherwise the value must lie in 0–9999.
        return field.Elements[0].IsEmpty
            ? null
            : FinTsCodecReader.ReadInteger(field, fieldName, 0, 9999);
    }
}
