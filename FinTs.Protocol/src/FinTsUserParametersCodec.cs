/*
 * Maps user parameters to and from HIUPA segments of versions 2 through 4. Encode writes user ID,
 * parameter version and usage, then only as many optional fields as needed. Decode checks the
 * code, version and field count, reads the fields, and turns argument errors from the record
 * constructor into syntax errors.
 */
namespace FinTs.Protocol;

/// <summary>
/// Encodes and decodes <see cref="FinTsUserParameters"/> as a HIUPA segment.
/// </summary>
public static class FinTsUserParametersCodec
{
    private static readonly SegmentCode Code = new("HIUPA");

    /// <summary>
    /// Encodes the specified user parameters.
    /// </summary>
    /// <param name="value">The parameters.</param>
    /// <returns>The unframed segment.</returns>
    public static FinTsEncodedSegment Encode(FinTsUserParameters value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var builder = new FinTsSegmentBuilder(
            new SegmentHeader(Code, value.SegmentNumber, value.SegmentVersion))
            .AddField(FinTsWireValue.Text(value.UserId))
            .AddField(FinTsWireValue.Number(value.ParameterVersion))
            .AddField(FinTsWireValue.Number((int)value.Usage));
        // If user data is present, both optional fields are written; if only the name is present,
        // only the name field is written. For example, with a null name and data "x", an empty
        // placeholder comes first and "x" follows.
        var optionalFieldCount = value.UserData is not null ? 2 : value.UserName is not null ? 1 : 0;
        if (optionalFieldCount >= 1)
        {
            builder.AddField(value.UserName is null
                ? FinTsWireValue.Empty
                : FinTsWireValue.Text(value.UserName));
        }

        if (optionalFieldCount >= 2)
        {
            // The count is 2 only when UserData is non-null, so the null-forgiving operator holds
            // here.
            builder.AddField(FinTsWireValue.Text(value.UserData!));
        }

        return builder.Build();
    }

    /// <summary>
    /// Decodes a HIUPA segment.
    /// </summary>
    /// <param name="segment">The parsed segment.</param>
    /// <returns>The typed user parameters.</returns>
    public static FinTsUserParameters Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        if (segment.Header.Code != Code || segment.Header.Version is < 2 or > 4)
        {
            throw new FinTsSyntaxException(
                $"Expected HIUPA v2 through v4, received {segment.Header.Code} v{segment.Header.Version}",
                segment.Offset);
        }

        // Each version allows one more field: v2 allows 3, v3 allows 4 and v4 allows 5.
        var maximumFieldCount = segment.Header.Version + 1;
        if (segment.Fields.Count < 3 || segment.Fields.Count > maximumFieldCount)
        {
            throw new FinTsSyntaxException(
                $"HIUPA v{segment.Header.Version} must contain from three through {maximumFieldCount} fields",
                segment.Offset);
        }

        // The constructor rejects text that is too long and optional values that the version does
        // not allow. Those ArgumentExceptions are rethrown as syntax errors at the segment offset.
        try
        {
            return new FinTsUserParameters(
                segment.Header.Number,
                segment.Header.Version,
                FinTsCodecReader.ReadText(segment.Fields[0], "HIUPA user ID"),
                FinTsCodecReader.ReadInteger(segment.Fields[1], "HIUPA parameter version", 0, 999),
                (FinTsUserParameterUsage)FinTsCodecReader.ReadInteger(segment.Fields[2], "HIUPA usage", 0, 1),
                ReadOptionalText(segment, 3),
                ReadOptionalText(segment, 4));
        }
        catch (ArgumentException exception)
        {
            throw new FinTsSyntaxException("Invalid HIUPA: " + exception.Message, segment.Offset);
        }
    }

    private static string? ReadOptionalText(FinTsParsedSegment segment, int fieldIndex)
    {
        // A trailing optional field that was left off reads as null.
        if (fieldIndex >= segment.Fields.Count)
        {
            return null;
        }

        var field = segment.Fields[fieldIndex];
        if (field.Elements.Count != 1)
        {
            throw new FinTsSyntaxException("HIUPA optional field must be a simple data element", field.Offset);
        }

        // An empty element decodes to null, so the empty name placeholder written by Encode comes
        // back as a missing name.
        return field.Elements[0].IsEmpty ? null : field.Elements[0].DecodeText();
    }
}
