/*
 * Converts HISYN synchronisation responses between FinTsSynchronizationResponse and segment form.
 * Encode writes the fields in a fixed order and stops after the last non-null one, so trailing
 * absent values are dropped. Earlier nulls become empty wire values so that later fields keep
 * their positions. Decode checks the code, a version of 3 or 4 and the field count, then reads
 * each position through ReadOptionalElement, where a missing or empty element means null.
 */
using System.Globalization;

namespace FinTs.Protocol;

/// <summary>
/// Encodes and decodes synchronisation response segments.
/// </summary>
public static class FinTsSynchronizationResponseCodec
{
    private static readonly SegmentCode Code = new("HISYN");

    /// <summary>
    /// Encodes a synchronisation response segment.
    /// </summary>
    public static FinTsEncodedSegment Encode(FinTsSynchronizationResponse value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var builder = new FinTsSegmentBuilder(new SegmentHeader(
            Code,
            value.SegmentNumber,
            value.SegmentVersion));
        // Example: SystemId and SignatureId are set and LastMessageNumber is null, so the count is
        // 3 and the fields are text, empty, number; SecondSignatureId is not written.
        var encodedFieldCount = GetEncodedFieldCount(value);
        if (encodedFieldCount >= 1)
        {
            builder.AddField(ToText(value.SystemId));
        }

        if (encodedFieldCount >= 2)
        {
            builder.AddField(ToNumber(value.LastMessageNumber));
        }

        if (encodedFieldCount >= 3)
        {
            builder.AddField(ToNumber(value.SignatureId));
        }

        if (encodedFieldCount >= 4)
        {
            builder.AddField(ToNumber(value.SecondSignatureId));
        }

        return builder.Build();
    }

    /// <summary>
    /// Decodes a synchronisation response segment.
    /// </summary>
    public static FinTsSynchronizationResponse Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        if (segment.Header.Code != Code ||
            segment.Header.Version is < 3 or > 4)
        {
            throw new FinTsSyntaxException(
                $"Expected HISYN v3 or v4, received {segment.Header.Code} v{segment.Header.Version}",
                segment.Offset);
        }

        // Version 3 has no second signature ID field. Extra fields are rejected, not ignored.
        var maximumFieldCount = segment.Header.Version == 3 ? 3 : 4;
        if (segment.Fields.Count > maximumFieldCount)
        {
            throw new FinTsSyntaxException(
                $"HISYN v{segment.Header.Version} can contain at most {maximumFieldCount} fields",
                segment.Offset);
        }

        try
        {
            return new FinTsSynchronizationResponse(
                segment.Header.Number,
                segment.Header.Version,
                ReadOptionalText(segment, 0, "HISYN system ID"),
                ReadOptionalInt(segment, 1, "HISYN last message number", FinTsMessageHeader.MaximumMessageNumber),
                ReadOptionalLong(segment, 2, "HISYN signature ID"),
                ReadOptionalLong(segment, 3, "HISYN second signature ID"));
        }
        catch (ArgumentException exception)
        {
            // Turns range and validation failures raised while building the response into the
            // single syntax exception type, tagged with the segment offset.
            throw new FinTsSyntaxException("Invalid HISYN: " + exception.Message, segment.Offset);
        }
    }

    /// <summary>
    /// Returns the 1-based position of the last non-null field, checking from the end. A result of
    /// 0 means the segment has only its header.
    /// </summary>
    private static int GetEncodedFieldCount(FinTsSynchronizationResponse value)
    {
        if (value.SecondSignatureId is not null)
        {
            return 4;
        }

        if (value.SignatureId is not null)
        {
            return 3;
        }

        if (value.LastMessageNumber is not null)
        {
            return 2;
        }

        return value.SystemId is null ? 0 : 1;
    }

    private static FinTsWireValue ToText(string? value)
        => value is null ? FinTsWireValue.Empty : FinTsWireValue.Text(value);

    private static FinTsWireValue ToNumber(int? value)
        => value is null ? FinTsWireValue.Empty : FinTsWireValue.Number(value.Value);

    private static FinTsWireValue ToNumber(long? value)
        => value is null ? FinTsWireValue.Empty : FinTsWireValue.Number(value.Value);

    private static string? ReadOptionalText(
        FinTsParsedSegment segment,
        int fieldIndex,
        string fieldName)
    {
        var element = ReadOptionalElement(segment, fieldIndex, fieldName);
        // An empty element reads as null, so the Empty placeholders that Encode writes decode back
        // to null.
        return element is null || element.IsEmpty
            ? null
            : element.DecodeText();
    }

    private static int? ReadOptionalInt(
        FinTsParsedSegment segment,
        int fieldIndex,
        string fieldName,
        int maximum)
    {
        var value = ReadOptionalLong(segment, fieldIndex, fieldName, maximum);
        // The maximum check in ReadOptionalLong runs first. With checked, a value outside int
        // range throws OverflowException instead of wrapping.
        return value is null ? null : checked((int)value.Value);
    }

    private static long? ReadOptionalLong(
        FinTsParsedSegment segment,
        int fieldIndex,
        string fieldName,
        long maximum = 9_999_999_999_999_999L)
    {
        var element = ReadOptionalElement(segment, fieldIndex, fieldName);
        if (element is null || element.IsEmpty)
        {
            return null;
        }

        // NumberStyles.None accepts digits only, with no sign, whitespace or separators. "0042"
        // parses to 42, while "-1", " 5" and digit runs too large for long fail and reach the same
        // exception. The default maximum is sixteen nines.
        if (!long.TryParse(
                element.DecodeText(),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var parsed) ||
            parsed < 0 ||
            parsed > maximum)
        {
            throw new FinTsSyntaxException(
                $"{fieldName} must be an unsigned number no greater than {maximum}",
                element.Offset);
        }

        return parsed;
    }

    private static FinTsDataElement? ReadOptionalElement(
        FinTsParsedSegment segment,
        int fieldIndex,
        string fieldName)
    {
        // A position past the end of the parsed fields counts as absent. This is how version 3
        // segments and trimmed encodings decode their missing trailing values to null.
        if (fieldIndex >= segment.Fields.Count)
        {
            return null;
        }

        var field = segment.Fields[fieldIndex];
        // Exactly one element is required, so a field with zero elements or a grouped field
        // throws.
        if (field.Elements.Count != 1)
        {
            throw new FinTsSyntaxException($"{fieldName} must be a simple data element", field.Offset);
        }

        return field.Elements[0];
    }
}
