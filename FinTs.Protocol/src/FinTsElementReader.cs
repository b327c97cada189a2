/*
 * Breaks one segment frame into its header and data element groups, splitting first on '+' and
 * then each group on ':'. Escaped bytes and length-prefixed binary values are skipped so
 * delimiters inside them do not split. Offsets are carried through every level, so each group,
 * each element and each syntax error points to a position in the whole message. Escape characters
 * are kept in the bytes.
 */
namespace FinTs.Protocol;

public static class FinTsElementReader
{
    private const byte DataElementDelimiter = (byte)'+';
    private const byte GroupElementDelimiter = (byte)':';
    private const byte Escape = (byte)'?';
    private const byte BinaryMarker = (byte)'@';

    public static FinTsParsedSegment Read(FinTsSegmentFrame frame)
    {
        var encodedElements = Split(frame.Content.Span, DataElementDelimiter, frame.Offset);
        // A frame starting with '+' gives an empty first part and is rejected as having no header.
        if (encodedElements.Count == 0 || encodedElements[0].Content.IsEmpty)
            throw new FinTsSyntaxException("Segment header is missing", frame.Offset);

        SegmentHeader header;
        try
        {
            // The header is decoded as Latin-1 text, and parse failures of either kind are
            // reported as syntax errors at the frame's offset.
            header = SegmentHeader.Parse(System.Text.Encoding.Latin1.GetString(encodedElements[0].Content.Span));
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        {
            throw new FinTsSyntaxException("Invalid segment header: " + exception.Message, frame.Offset);
        }

        var groups = new List<FinTsDataElementGroup>(System.Math.Max(0, encodedElements.Count - 1));
        for (var index = 1; index < encodedElements.Count; index++)
        {
            var element = encodedElements[index];
            // Every part after the header becomes a group of elements; for example "A:B" at offset
            // 10 yields elements at offsets 10 and 12.
            var values = Split(element.Content.Span, GroupElementDelimiter, element.Offset)
                .Select(part => new FinTsDataElement(part.Offset, part.Content))
                .ToArray();
            groups.Add(new(element.Offset, values));
        }

        return new(frame.Offset, header, groups, frame.Content);
    }

    private static List<SyntaxPart> Split(ReadOnlySpan<byte> value, byte delimiter, int absoluteOffset)
    {
        var parts = new List<SyntaxPart>();
        var start = 0;
        for (var index = 0; index < value.Length;)
        {
            if (value[index] == Escape)
            {
                // An escape must have a byte after it; both bytes are skipped, so "a?+b" stays one
                // part.
                if (index + 1 >= value.Length)
                    throw new FinTsSyntaxException("Escape character has no following byte", absoluteOffset + index);
                index += 2;
                continue;
            }

            if (value[index] == BinaryMarker)
            {
                index = SkipBinaryValue(value, index, absoluteOffset);
                continue;
            }

            if (value[index] == delimiter)
            {
                parts.Add(new(absoluteOffset + start, value[start..index].ToArray()));
                start = index + 1;
            }

            index++;
        }

        // The remainder is always added, so a trailing delimiter gives a final empty part and
        // empty input gives one empty part.
        parts.Add(new(absoluteOffset + start, value[start..].ToArray()));
        return parts;
    }

    private static int SkipBinaryValue(ReadOnlySpan<byte> value, int markerOffset, int absoluteOffset)
    {
        var lengthStart = markerOffset + 1;
        if (lengthStart >= value.Length || value[lengthStart] is < (byte)'0' or > (byte)'9')
            throw new FinTsSyntaxException("Binary marker is not followed by a length", absoluteOffset + markerOffset);

        var length = 0;
        var cursor = lengthStart;
        for (; cursor < value.Length && value[cursor] != BinaryMarker; cursor++)
        {
            if (value[cursor] is < (byte)'0' or > (byte)'9')
                throw new FinTsSyntaxException("Binary length contains a non-digit", absoluteOffset + cursor);
            checked
            {
                try { length = (length * 10) + (value[cursor] - '0'); }
                catch (OverflowException) { throw new FinTsSyntaxException(
                    "Binary length is too large", absoluteOffset + markerOffset); }
            }
        }

        if (cursor >= value.Length)
            throw new FinTsSyntaxException("Binary length is missing its closing marker", absoluteOffset + markerOffset);
        var next = cursor + 1L + length;
        if (next > value.Length)
            throw new FinTsSyntaxException("Binary value is shorter than its declared length", absoluteOffset + markerOffset);
        return (int)next;
    }

    private sealed record SyntaxPart(int Offset, System.ReadOnlyMemory<byte> Content);
}
