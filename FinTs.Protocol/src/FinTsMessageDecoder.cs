/*
 * Splits a raw message into frames with FinTsFrameReader, parses each frame with
 * FinTsElementReader, then decodes the first frame as HNHBK and the last as HNHBS. It checks that
 * the size declared in the header equals the actual byte count and that header and trailer carry
 * the same message number. Everything between the header and the trailer is returned as the body.
 */
namespace FinTs.Protocol;

/// <summary>Decodes one complete HNHBK...HNHBS transport message into checked envelope and body frames.</summary>
public static class FinTsMessageDecoder
{
    public static FinTsDecodedMessage Decode(ReadOnlyMemory<byte> message)
    {
        var frames = FinTsFrameReader.Read(message.Span);
        // Fewer than two frames cannot hold both the header and the trailer.
        if (frames.Count < 2)
        {
            throw new FinTsSyntaxException("A FinTS message requires HNHBK and HNHBS", 0);
        }

        var parsed = frames.Select(FinTsElementReader.Read).ToArray();
        var header = FinTsMessageHeaderCodec.Decode(parsed[0]);
        var trailer = FinTsMessageTrailerCodec.Decode(parsed[^1]);
        if (header.MessageSize != message.Length)
        {
            throw new FinTsSyntaxException(
                $"HNHBK declares {header.MessageSize} bytes, but the message contains {message.Length}",
                parsed[0].Offset);
        }

        if (header.MessageNumber != trailer.MessageNumber)
        {
            throw new FinTsSyntaxException(
                $"HNHBK message number {header.MessageNumber} does not match HNHBS message number {trailer.MessageNumber}",
                parsed[^1].Offset);
        }

        // The range 1..^1 is empty when the message holds only the header and the trailer.
        return new FinTsDecodedMessage(header, parsed[1..^1], trailer);
    }
}
