/*
 * Assembles one FinTS message: an HNHBK header numbered 1, caller-supplied body segments numbered
 * from 2, and an HNHBS trailer numbered one past the last body segment. The constructor validates
 * the header values once through a throwaway header, so bad arguments fail before any segments are
 * added. AddSegment enforces the numbering as segments arrive. BuildBytes encodes the header
 * twice, first with size 0 to measure it and then with the real total, and requires both encodings
 * to be the same length. Build and BuildSensitive share BuildBytes and differ only in the wrapper
 * they return.
 */
using System.Buffers.Binary;

namespace FinTs.Protocol;

/// <summary>Builds one complete HNHBK...HNHBS envelope around already encoded body segments.</summary>
public sealed class FinTsMessageBuilder
{
    private static readonly SegmentCode HeaderCode = new("HNHBK");
    private static readonly SegmentCode TrailerCode = new("HNHBS");
    private readonly string _dialogId;
    private readonly int _messageNumber;
    private readonly int _protocolVersion;
    private readonly FinTsMessageReference? _reference;
    private readonly List<FinTsEncodedSegment> _body = new();

    public FinTsMessageBuilder(string dialogId, int messageNumber, int protocolVersion = 300, FinTsMessageReference? reference = null)
    {
        // Validate with placeholder size.
        _ = new FinTsMessageHeader(1, 0, protocolVersion, dialogId, messageNumber, reference);
        _dialogId = dialogId;
        _messageNumber = messageNumber;
        _protocolVersion = protocolVersion;
        _reference = reference;
    }

    /// <summary>Adds a body segment and verifies that body segments are numbered consecutively from 2 and are neither HNHBK nor HNHBS.</summary>
    public FinTsMessageBuilder AddSegment(FinTsEncodedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        if (segment.Header.Code == HeaderCode || segment.Header.Code == TrailerCode)
        {
            throw new ArgumentException("The message body cannot contain HNHBK or HNHBS.", nameof(segment));
        }

        // With no body yet the first segment must be numbered 2, and after two segments the next
        // must be numbered 4.
        var expectedNumber = _body.Count + 2;
        if (segment.Header.Number != expectedNumber)
        {
            throw new ArgumentException($"Body segment number must be {expectedNumber}, received {segment.Header.Number}.", nameof(segment));
        }

        _body.Add(segment);
        return this;
    }

    public FinTsEncodedMessage Build() => new(BuildBytes());

    /// <summary>Builds a complete transport buffer whose caller owns explicit disposal.</summary>
    public FinTsSensitiveBuffer BuildSensitive() => new(BuildBytes());

    private byte[] BuildBytes()
    {
        // The trailer takes the number after the last body segment. For example, three body
        // segments numbered 2 to 4 give a trailer numbered 5.
        var trailer = FinTsMessageTrailerCodec.Encode(new FinTsMessageTrailer(_body.Count + 2, _messageNumber));
        var headerWithZeroSize = EncodeHeader(0);
        // The sum is taken in long so that it cannot wrap before the size checks below.
        var totalLongValue = (long)headerWithZeroSize.Bytes.Length + trailer.Bytes.Length + _body.Sum(segment => (long)segment.Bytes.Length);
        // The total must fit in an int for the array allocation. It is also capped at the largest
        // size the header can state.
        if (totalLongValue > FinTsMessageHeader.MaximumMessageSize || totalLongValue > int.MaxValue)
        {
            throw new InvalidOperationException("The encoded FinTS message is too large.");
        }

        var final = EncodeHeader(totalLongValue);
        // If filling in the real size changed the header length, the total computed above would no
        // longer match the bytes written, and the size stated in the header would be wrong.
        if (final.Bytes.Length != headerWithZeroSize.Bytes.Length)
        {
            throw new InvalidOperationException("The fixed-width HNHBK size field changed the header length.");
        }

        // The array length is the sum of the header, body and trailer lengths, so the three copies
        // fill it exactly.
        var output = new byte[(int)totalLongValue];
        var offset = 0;
        Copy(final.Bytes, output, ref offset);
        foreach (var segment in _body)
        {
            Copy(segment.Bytes, output, ref offset);
        }

        Copy(trailer.Bytes, output, ref offset);
        return output;
    }

    private FinTsEncodedSegment EncodeHeader(long messageSize) => FinTsMessageHeaderCodec.Encode(new FinTsMessageHeader(
        1,
        messageSize,
        _protocolVersion,
        _dialogId,
        _messageNumber,
        _reference));

    private static void Copy(ReadOnlyMemory<byte> source, byte[] target, ref int offset)
    {
        source.Span.CopyTo(target.AsSpan(offset));
        offset += source.Length;
    }
}
