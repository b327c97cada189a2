/*
 * Searches FinTS challenge data for the first embedded image and returns the bytes from that point
 * to the end. Everything before the match is discarded, and null is returned when nothing matches.
 */
using System;
using System.Linq;

namespace Finance.Manager;

public static class FinTsChallengeImage
{
    /// <summary>
    /// Byte prefixes compared at every offset in list order, so at equal offsets the earlier entry
    /// wins.
    /// </summary>
    private static readonly byte[][] Signatures =
    [
        [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A],
        [0xFF, 0xD8, 0xFF],
        "GIF87a"u8.ToArray(),
        "GIF89a"u8.ToArray(),
        [0x42, 0x4D]
    ];

    /// <summary>
    /// Null or empty input returns null. The result is a new array that includes any trailing bytes
    /// after the image.
    /// </summary>
    public static byte[]? ExtractRasterPayload(ReadOnlyMemory<byte>? challengeData)
    {
        if (challengeData is not { Length: > 0 })
        {
            return null;
        }

        var bytes = challengeData.Value.Span;
        var offset = FindRasterOffset(bytes);
        return offset < 0 ? null : bytes[offset..].ToArray();
    }

    private static int FindRasterOffset(ReadOnlySpan<byte> bytes)
    {
        // The earliest matching offset wins, even if a later offset would match another signature.
        for (var index = 0; index < bytes.Length; index++)
        {
            foreach (var signature in Signatures)
            {
                if (bytes[index..].StartsWith(signature))
                {
                    return index;
                }
            }

            // The RIFF check needs 12 remaining bytes because "WEBP" sits at bytes 8–11 after
            // "RIFF", with four bytes between them.
            if (bytes.Length - index >= 12 &&
                bytes[index..(index + 4)].SequenceEqual("RIFF"u8) &&
                bytes[(index + 8)..(index + 12)].SequenceEqual("WEBP"u8))
            {
                return index;
            }
        }

        return -1;
    }
}
