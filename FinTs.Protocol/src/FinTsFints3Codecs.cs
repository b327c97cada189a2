/*
 * Parses an HHD_UC challenge laid out as a two-byte big-endian MIME-type length, the MIME-type
 * bytes, a two-byte big-endian image length and then the image bytes. TryDecode checks each part
 * in that order and reports the first failure as a message instead of throwing. On success it
 * returns the MIME type and a copy of the image bytes in a FinTsHhducChallengeImage.
 * IsPrintableAscii screens the MIME text before it is looked up in the fixed set of accepted image
 * types.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace FinTs.Protocol;

/// <summary>Strict decoding helpers for the HHD_UC matrix-image PIN/TAN challenge.</summary>
public static class FinTsHhducChallengeDecoder
{
    /// <summary>
    /// The lookup ignores case, so "IMAGE/PNG" is accepted, and MimeType keeps the casing found in
    /// the payload.
    /// </summary>
    private static readonly HashSet<string> SupportedMimeTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "image/png",
        "image/gif",
        "image/jpeg",
        "image/tiff"
    };

    public static bool TryDecode(
        ReadOnlySpan<byte> hhduc,
        out FinTsHhducChallengeImage? image,
        out string? error)
    {
        image = null;
        error = null;

        if (hhduc.Length < 4)
        {
            error = "HHD_UC is shorter than the two length fields.";
            return false;
        }

        var mimeLength = BinaryPrimitives.ReadUInt16BigEndian(hhduc);
        // The last test makes sure the MIME bytes and the two-byte image-length field after them
        // both fit, so the two Slice calls that follow cannot run past the end. For example,
        // mimeLength 9 needs at least 13 bytes.
        if (mimeLength == 0 || mimeLength > 128 || hhduc.Length < 2 + mimeLength + 2)
        {
            error = "HHD_UC contains an invalid MIME-type length.";
            return false;
        }

        var mimeBytes = hhduc.Slice(2, mimeLength);
        if (!IsPrintableAscii(mimeBytes))
        {
            error = "HHD_UC contains a non-ASCII MIME type.";
            return false;
        }

        var mimeType = Encoding.ASCII.GetString(mimeBytes);
        if (!SupportedMimeTypes.Contains(mimeType))
        {
            error = $"HHD_UC contains unsupported MIME type '{mimeType}'.";
            return false;
        }

        var imageLengthOffset = 2 + mimeLength;
        var imageLength = BinaryPrimitives.ReadUInt16BigEndian(hhduc.Slice(imageLengthOffset, 2));
        var imageOffset = imageLengthOffset + 2;
        if (imageLength == 0)
        {
            error = "HHD_UC contains an invalid matrix-image length.";
            return false;
        }

        // Extra trailing bytes are rejected as well as a short payload. For example, "image/png"
        // gives imageOffset 2 + 9 + 2 = 13, and with imageLength 100 the payload must be exactly
        // 113 bytes.
        if (hhduc.Length != imageOffset + imageLength)
        {
            error = "HHD_UC matrix-image length does not match the payload.";
            return false;
        }

        // ToArray copies the bytes, so the decoded image does not share the caller's buffer.
        image = new FinTsHhducChallengeImage(mimeType, hhduc.Slice(imageOffset, imageLength).ToArray());
        return true;
    }

    private static bool IsPrintableAscii(ReadOnlySpan<byte> value)
    {
        foreach (var b in value)
        {
            // Only bytes from space through tilde pass. Control bytes and bytes above 0x7E fail.
            if (b is < 0x20 or > 0x7E)
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>Decoded challenge-image payload.</summary>
public sealed class FinTsHhducChallengeImage
{
    internal FinTsHhducChallengeImage(string mimeType, byte[] bytes)
    {
        MimeType = mimeType;
        Bytes = bytes;
    }

    public string MimeType { get; }
    public ReadOnlyMemory<byte> Bytes { get; }
}
