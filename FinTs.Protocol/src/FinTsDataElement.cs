/*
 * Holds the raw bytes of one data element together with its offset in the message. The bytes can
 * be read as unescaped text or as a length-prefixed binary value. TryGetBinary decides which form
 * applies, and DecodeText refuses the binary form.
 */
#nullable enable
namespace FinTs.Protocol;

using System.Text;

public sealed record FinTsDataElement(int Offset, ReadOnlyMemory<byte> Raw)
{
    private const byte Escape = 0x3F;
    private const byte BinaryMarker = 0x40;

    public bool IsEmpty => Raw.IsEmpty;

    public string DecodeText(Encoding? encoding = null)
    {
        if (TryGetBinary(out _))
            throw new InvalidOperationException("A binary data element cannot be decoded as text.");

        // Latin1 is used when the caller passes no encoding.
        encoding ??= Encoding.Latin1;
        var source = Raw.Span;
        // Unescaping only removes bytes, so an output buffer of the input length is always large
        // enough.
        var value = new byte[source.Length];
        var write = 0;
        for (var read = 0; read < source.Length; read++)
        {
            // The escape byte itself is dropped and the byte after it is kept as is, even if that
            // byte is another escape. An escape in the last position throws, reporting the
            // escape's own offset.
            if (source[read] == Escape)
            {
                if (read + 1 >= source.Length)
                    throw new FinTsSyntaxException("Escape character has no following byte", Offset + read);
                read++;
            }
            value[write++] = source[read];
        }
        return encoding.GetString(value, 0, write);
    }

    public bool TryGetBinary(out ReadOnlyMemory<byte> content)
    {
        var source = Raw.Span;
        content = default;
        // The binary form is marker, decimal length, marker, then content, so it needs at least 3
        // bytes.
        if (source.Length < 3 || source[0] != BinaryMarker)
            return false;

        var read = 1;
        var length = 0;
        while (read < source.Length && source[read] != BinaryMarker)
        {
            var value = source[read];
            if (value is < (byte)'0' or > (byte)'9')
                return false;
            try
            {
                length = checked(length * 10 + (source[read] - (byte)'0'));
            }
            catch (OverflowException)
            {
                return false;
            }
            read++;
        }

        // read == 1 means no digits were found. read at the end means there was no closing marker.
        if (read == 1 || read >= source.Length)
            return false;
        var valueOffset = read + 1;
        // The length must cover exactly the rest of the data. For example, "@3@abc" gives length 3
        // and valueOffset 3, and 3 + 3 = 6 matches. "@0@" is accepted and gives empty content. The
        // long cast prevents overflow in the sum.
        if (valueOffset + (long)length != source.Length)
            return false;

        content = Raw.Slice(valueOffset, length);
        return true;
    }
}
