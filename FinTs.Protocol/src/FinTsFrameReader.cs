/*
 * Cuts a whole message into segment frames at each unescaped apostrophe, recording each frame's
 * start offset within the message. Escaped bytes and binary values are skipped as units, so an
 * apostrophe inside them does not end a segment, and every syntax error carries the message offset
 * where it was found.
 */
namespace FinTs.Protocol;

public static class FinTsFrameReader
{
    private const byte Escape = (byte)'?';
    private const byte BinaryMarker = (byte)'@';
    private const byte SegmentTerminator = (byte)'\'';

    public static IReadOnlyList<FinTsSegmentFrame> Read(ReadOnlySpan<byte> message)
    {
        var frames = new List<FinTsSegmentFrame>();
        var start = 0;
        for (var index = 0; index < message.Length;)
        {
            var symbol = message[index];
            if (symbol == Escape)
            {
                if (index + 1 >= message.Length)
                    throw new FinTsSyntaxException("Escape character has no following byte", index);
                index += 2;
            }
            else if (symbol == BinaryMarker)
            {
                index = SkipBinaryValue(message, index);
            }
            else
            {
                if (symbol == SegmentTerminator)
                {
                    // Two terminators in a row would give an empty frame and are rejected; for
                    // "A'B'" the frames are "A" at 0 and "B" at 2.
                    if (index == start)
                        throw new FinTsSyntaxException("Empty segment is not allowed", index);
                    frames.Add(new(start, message[start..index].ToArray()));
                    start = index + 1;
                }
                index++;
            }
        }

        // Bytes after the last terminator form an unterminated segment; an empty message leaves
        // start at 0 and returns no frames.
        if (start != message.Length)
            throw new FinTsSyntaxException("Last segment is missing its terminator", start);
        return frames;
    }

    private static int SkipBinaryValue(ReadOnlySpan<byte> message, int markerOffset)
    {
        var lengthStart = markerOffset + 1;
        if (lengthStart >= message.Length || !IsAsciiDigit(message[lengthStart]))
            throw new FinTsSyntaxException("Binary marker is not followed by a length", markerOffset);

        var length = 0;
        var cursor = lengthStart;
        for (; cursor < message.Length && message[cursor] != BinaryMarker; cursor++)
        {
            if (!IsAsciiDigit(message[cursor]))
                throw new FinTsSyntaxException("Binary length contains a non-digit", cursor);
            checked
            {
                try
                {
                    // Checked arithmetic turns a length beyond int.MaxValue into a syntax error
                    // instead of wrapping around.
                    length = (length * 10) + (message[cursor] - '0');
                }
                catch (OverflowException)
                {
                    throw new FinTsSyntaxException("Binary length is too large", markerOffset);
                }
            }
        }

        if (cursor >= message.Length)
            throw new FinTsSyntaxException("Binary length is missing its closing marker", markerOffset);

        // Summing in long keeps a large declared length from overflowing before it is compared
        // with the message length.
        var next = (long)cursor + 1 + length;
        if (next > message.Length)
            throw new FinTsSyntaxException("Binary value is shorter than its declared length", markerOffset);
        return (int)next;
    }

    private static bool IsAsciiDigit(byte value) => value is >= (byte)'0' and <= (byte)'9';
}
