/*
 * Decodes HIKAZ into FinTsMt940StatementResponse. The first field must hold binary booked data,
 * while the optional second field may be empty, which yields a null pending value.
 */
namespace FinTs.Protocol;

/// <summary>
/// Extracts the two opaque HIKAZ payload blobs without interpreting SWIFT MT block 3 or the
/// statement body.
/// </summary>
public static class FinTsMt940StatementResponseCodec
{
    private static readonly SegmentCode Code = new("HIKAZ");

    public static FinTsMt940StatementResponse Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        if (segment.Header.Code != Code ||
            segment.Header.Version is < 4 or > 7 ||
            segment.Fields.Count is < 1 or > 2)
        {
            throw new FinTsSyntaxException(
                "Expected HIKAZ v4 through v7 with one or two fields",
                segment.Offset);
        }

        // Because required is true, ReadBinary either returns a value or throws, which lets the
        // unwrap below succeed.
        ReadOnlyMemory<byte>? booked = ReadBinary(segment.Fields[0], "booked MT940 data", required: true);
        ReadOnlyMemory<byte>? pending = segment.Fields.Count == 2
            ? ReadBinary(segment.Fields[1], "pending MT940 data", required: false)
            : null;
        return new FinTsMt940StatementResponse(
            segment.Header.Number,
            segment.Header.Version,
            booked!.Value,
            pending);
    }

    private static ReadOnlyMemory<byte>? ReadBinary(
        FinTsDataElementGroup field,
        string name,
        bool required)
    {
        // Each field must hold exactly one element.
        if (field.Elements.Count != 1)
            throw new FinTsSyntaxException("Invalid " + name, field.Offset);
        FinTsDataElement data = field.Elements[0];
        // Only the optional field may map an empty element to null, while an empty booked element
        // still goes through TryGetBinary.
        if (!required && data.IsEmpty)
            return null;
        if (!data.TryGetBinary(out ReadOnlyMemory<byte> bytes))
            throw new FinTsSyntaxException("Invalid " + name, data.Offset);
        return bytes;
    }
}
