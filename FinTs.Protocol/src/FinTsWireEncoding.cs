/*
 * Turns text, non-negative numbers and binary data into FinTS wire bytes: text becomes strict
 * Latin-1 with a '?' before each reserved delimiter byte, and binary data is framed as '@', its
 * decimal length, '@', then the raw bytes.
 */
using System.Security.Cryptography;
using System.Text;

namespace FinTs.Protocol;

internal static class FinTsWireEncoding
{
    /// <summary>
    /// Code page 28591 is ISO-8859-1; exception fallbacks make characters outside it throw rather
    /// than become substitutes.
    /// </summary>
    private static readonly Encoding StrictLatin1 = Encoding.GetEncoding(
        28_591,
        EncoderFallback.ExceptionFallback,
        DecoderFallback.ExceptionFallback);

    public static byte[] EncodeText(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return EncodeText(value.AsSpan());
    }

    public static byte[] EncodeText(ReadOnlySpan<char> value)
    {
        var isoBytes = new byte[StrictLatin1.GetByteCount(value)];
        StrictLatin1.GetBytes(value, isoBytes);

        // Counting first sizes the escaped array exactly; without reserved bytes the unescaped
        // array is returned unchanged.
        var reserved = isoBytes.Count(IsReserved);
        if (reserved == 0)
            return isoBytes;

        var escaped = new byte[isoBytes.Length + reserved];
        var offset = 0;
        foreach (var item in isoBytes)
        {
            // The escape precedes the reserved byte, so "a+b" becomes "a?+b".
            if (IsReserved(item))
                escaped[offset++] = (byte)'?';

            escaped[offset++] = item;
        }

        // The unescaped copy is wiped once its escaped form exists.
        CryptographicOperations.ZeroMemory(isoBytes);
        return escaped;
    }

    public static byte[] EncodeNumber(long value)
    {
        // Rejecting negatives keeps the output to digits without a sign.
        ArgumentOutOfRangeException.ThrowIfNegative(value);
        return Encoding.ASCII.GetBytes(value.ToString(
            System.Globalization.CultureInfo.InvariantCulture));
    }

    public static byte[] EncodeBinary(ReadOnlySpan<byte> value)
    {
        var length = Encoding.ASCII.GetBytes(value.Length.ToString(
            System.Globalization.CultureInfo.InvariantCulture));
        // Two extra bytes hold the '@' delimiters: three data bytes give "@3@" plus those bytes,
        // six in all.
        var encoded = new byte[length.Length + value.Length + 2];
        encoded[0] = (byte)'@';
        length.CopyTo(encoded, 1);
        encoded[length.Length + 1] = (byte)'@';
        value.CopyTo(encoded.AsSpan(length.Length + 2));
        return encoded;
    }

    private static bool IsReserved(byte value) =>
        value is (byte)'?' or (byte)'+' or (byte)'\'' or (byte)':' or (byte)'@';
}
