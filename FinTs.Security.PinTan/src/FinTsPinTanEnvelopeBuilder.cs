/*
 * Wraps already encoded business segments in a PIN/TAN signature and encryption envelope. The
 * signature header takes number 2 and the trailer takes the number after the last business
 * segment, so the caller must number business segments from 3. The concatenated plaintext is
 * handed to the encryption-data encoder, and the outer message carries only the encryption header
 * and the encrypted data. Every intermediate buffer that can hold the PIN or TAN is zeroed in a
 * finally block, whether building succeeds or throws.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using FinTs.Protocol;

namespace FinTs.Security.PinTan;

/// <summary>Builds a PIN/TAN encrypted outer message around already encoded business segments.</summary>
public static class FinTsPinTanEnvelopeBuilder
{
    /// <summary>Signs, encrypts and wraps the supplied segments. The returned buffer owns a pooled copy.</summary>
    public static FinTsSensitiveBuffer Build(
        string dialogId,
        int messageNumber,
        FinTsPinTanSecurityContext security,
        IReadOnlyList<FinTsEncodedSegment> businessSegments,
        ReadOnlySpan<char> pin,
        ReadOnlySpan<char> tan = default)
    {
        ArgumentNullException.ThrowIfNull(security);
        ArgumentNullException.ThrowIfNull(businessSegments);
        // Numbering is checked before anything is encoded, so a bad list throws before the PIN or
        // TAN reaches any buffer.
        ValidateBusinessSegments(businessSegments);
        FinTsEncodedSegment signatureHeader = FinTsPinTanSecuritySegmentCodec.EncodeSignatureHeader(2, security);
        // The trailer follows the last business segment: with two business segments numbered 3 and
        // 4, it becomes segment 5.
        FinTsEncodedSegment signatureTrailer = FinTsPinTanSecuritySegmentCodec.EncodeSignatureTrailer(businessSegments.Count + 3, security, pin, tan);
        byte[] payload = Combine(signatureHeader, businessSegments, signatureTrailer);
        // These start as null so the finally block can tell which segments were created when an
        // encoder throws partway.
        FinTsEncodedSegment? encryptionHeader = null;
        FinTsEncodedSegment? encryptedData = null;
        try
        {
            encryptionHeader = FinTsPinTanSecuritySegmentCodec.EncodeEncryptionHeader(2, security);
            encryptedData = FinTsPinTanSecuritySegmentCodec.EncodeEncryptionData(3, payload);
            return new FinTsMessageBuilder(dialogId, messageNumber)
                .AddSegment(encryptionHeader)
                .AddSegment(encryptedData)
                .BuildSensitive();
        }
        finally
        {
            // The payload and the segment bytes hold PIN and TAN material, so they are wiped once
            // the outer message has made its own copy.
            CryptographicOperations.ZeroMemory(payload);
            Clear(signatureHeader); Clear(signatureTrailer); Clear(encryptionHeader); Clear(encryptedData);
        }
    }

    private static byte[] Combine(FinTsEncodedSegment header, IReadOnlyList<FinTsEncodedSegment> body, FinTsEncodedSegment trailer)
    {
        // The checked sum throws OverflowException rather than allocating a wrong-sized array when
        // the total length exceeds int.MaxValue.
        byte[] result = new byte[checked(header.Bytes.Length + trailer.Bytes.Length + body.Sum(item => item.Bytes.Length))];
        int offset = 0;
        Copy(header.Bytes, result, ref offset);
        foreach (FinTsEncodedSegment item in body) Copy(item.Bytes, result, ref offset);
        Copy(trailer.Bytes, result, ref offset);
        return result;
    }

    private static void ValidateBusinessSegments(IReadOnlyList<FinTsEncodedSegment> segments)
    {
        for (int i = 0; i < segments.Count; i++)
        {
            // Segment at index 0 must be number 3, index 1 number 4, and so on, because number 2
            // is used by the signature header.
            int expected = i + 3;
            if (segments[i].Header.Number != expected) throw new ArgumentException($"Business segment number must be {expected}, received {segments[i].Header.Number}.", nameof(segments));
        }
    }

    private static void Copy(ReadOnlyMemory<byte> source, byte[] target, ref int offset)
    {
        source.Span.CopyTo(target.AsSpan(offset));
        offset += source.Length;
    }
    private static void Clear(FinTsEncodedSegment? segment)
    {
        // Only array-backed memory can be wiped; if TryGetArray fails, the bytes are left as they
        // are.
        if (segment is not null && MemoryMarshal.TryGetArray(segment.Bytes, out ArraySegment<byte> array) && array.Array is not null)
            CryptographicOperations.ZeroMemory(array.Array.AsSpan(array.Offset, array.Count));
    }
}
