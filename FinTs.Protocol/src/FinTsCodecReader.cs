/*
 * Holds the shared decoding checks used by segment codecs. RequireSegment checks the header's code
 * and version and requires an exact field count. ReadText requires a field with exactly one
 * element and returns its decoded text. ReadInteger builds on ReadText.
 */
#nullable enable
namespace FinTs.Protocol;

using System.Globalization;

internal static class FinTsCodecReader
{
    public static void RequireSegment(
        FinTsParsedSegment segment,
        SegmentCode code,
        int version,
        int fieldCount)
    {
        ArgumentNullException.ThrowIfNull(segment);
        if (segment.Header.Code != code || segment.Header.Version != version)
            throw new FinTsSyntaxException(
                $"Expected {code} v{version}, received {segment.Header.Code} v{segment.Header.Version}",
                segment.Offset);
        // Codecs with a variable field count cannot use this check.
        if (segment.Fields.Count != fieldCount)
            throw new FinTsSyntaxException(
                $"{code} v{version} must contain exactly {fieldCount} fields",
                segment.Offset);
    }

    public static string ReadText(FinTsDataElementGroup group, string fieldName)
    {
        if (group.Elements.Count != 1)
            throw new FinTsSyntaxException($"{fieldName} must be a simple data element", group.Offset);

        // Any exception from DecodeText passes through, including InvalidOperationException for a
        // binary element.
        return group.Elements[0].DecodeText();
    }

    public static int ReadInteger(FinTsDataElementGroup group, string fieldName, int minimum, int maximum)
    {
        // NumberStyles.None accepts digits only, so signs, spaces and separators fail; "007" reads
        // as 7. Values that are out of range or overflow int also throw.
        if (!int.TryParse(ReadText(group, fieldName), NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            || value < minimum
            || value > maximum)
        {
            throw new FinTsSyntaxException(
                $"{fieldName} must be an integer from {minimum} through {maximum}",
                group.Offset);
        }
        return value;
    }
}
