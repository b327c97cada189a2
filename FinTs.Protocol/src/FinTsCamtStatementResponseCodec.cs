/*
 * Decodes an HICAZ version 1 segment into a CAMT statement response. Field 0 is the international
 * account, field 1 is one format name, field 2 holds the booked documents and an optional field 3
 * holds the pending ones. Each document must be a non-empty binary data element. Any structural
 * mismatch throws FinTsSyntaxException with the offset of the failing segment, field or element.
 */
#nullable enable
namespace FinTs.Protocol;

public static class FinTsCamtStatementResponseCodec
{
    private static readonly SegmentCode Code = new("HICAZ");

    public static FinTsCamtStatementResponse Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        if (segment.Header.Code != Code || segment.Header.Version != 1 || segment.Fields.Count is < 3 or > 4)
            throw new FinTsSyntaxException("Expected HICAZ v1 with three or four fields", segment.Offset);

        var booked = ReadDocuments(segment.Fields[2], "booked CAMT documents", required: true);
        // Without a fourth field the pending list is empty rather than null.
        var pending = segment.Fields.Count == 4
            ? ReadDocuments(segment.Fields[3], "pending CAMT documents", required: false)
            : [];
        return new FinTsCamtStatementResponse(
            segment.Header.Number,
            DecodeInternationalAccount(segment.Fields[0]),
            ReadSingleText(segment.Fields[1], "CAMT format"),
            booked,
            pending);
    }

    private static FinTsBalanceAccountReference DecodeInternationalAccount(FinTsDataElementGroup field)
    {
        // Between 2 and 6 elements are allowed. The list is padded with empty elements at the
        // field's offset, so omitted trailing elements read as empty.
        if (field.Elements.Count is < 2 or > 6)
            throw new FinTsSyntaxException("Invalid HICAZ international account", field.Offset);
        var elements = field.Elements.ToList();
        while (elements.Count < 6)
            elements.Add(new FinTsDataElement(field.Offset, ReadOnlyMemory<byte>.Empty));
        FinTsLegacyAccountIdentifier? legacyAccount = null;
        // A legacy account exists only if element 2 is non-empty. Its bank part falls back to
        // "280" when element 4 is empty.
        if (!elements[2].IsEmpty)
            legacyAccount = new FinTsLegacyAccountIdentifier(
                elements[2].DecodeText(),
                elements[3].IsEmpty ? null : elements[3].DecodeText(),
                new FinTsBankIdentifier(elements[4].IsEmpty ? "280" : elements[4].DecodeText(),
                    elements[5].IsEmpty ? null : elements[5].DecodeText()));
        return new FinTsBalanceAccountReference(
            legacyAccount,
            elements[0].IsEmpty ? null : elements[0].DecodeText(),
            elements[1].IsEmpty ? null : elements[1].DecodeText());
    }

    private static string ReadSingleText(FinTsDataElementGroup field, string name)
    {
        // The format must be exactly one element and must not be empty.
        if (field.Elements.Count != 1 || field.Elements[0].IsEmpty)
            throw new FinTsSyntaxException($"Invalid {name}", field.Offset);
        return field.Elements[0].DecodeText();
    }

    private static List<ReadOnlyMemory<byte>> ReadDocuments(FinTsDataElementGroup field, string name, bool required)
    {
        // A pending field of one empty element means no pending documents. The booked field has no
        // such exception, so an empty element there fails the binary check below.
        if (!required && field.Elements.Count == 1 && field.Elements[0].IsEmpty)
            return [];
        if (field.Elements.Count == 0)
            throw new FinTsSyntaxException($"Invalid {name}", field.Offset);
        var documents = new List<ReadOnlyMemory<byte>>(field.Elements.Count);
        foreach (var element in field.Elements)
        {
            // The content is a slice of the element's raw memory and is not copied.
            if (!element.TryGetBinary(out var content) || content.IsEmpty)
                throw new FinTsSyntaxException($"Invalid {name}", element.Offset);
            documents.Add(content);
        }
        return documents;
    }
}
