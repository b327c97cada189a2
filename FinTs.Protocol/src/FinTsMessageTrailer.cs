using System.Globalization;
using System.Runtime.CompilerServices;

namespace FinTs.Protocol;

/// <summary>
/// Represents the message trailer segment.
/// </summary>
public sealed record FinTsMessageTrailer
{
    /// <summary>
    /// Gets the required segment version number for this message segment type.
    /// </summary>
    public const int SegmentVersion = 1;
    /// <summary>
    /// Initializes a new instance of the <see cref="FinTsMessageTrailer"/> class.
    /// </summary>
    /// <param name="segmentNumber">The value for segmentNumber.</param>
    /// <param name="messageNumber">The value for messageNumber.</param>
    public FinTsMessageTrailer(int segmentNumber, int messageNumber)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(messageNumber, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(messageNumber, FinTsMessageHeader.MaximumMessageNumber);
        SegmentNumber = segmentNumber;
        MessageNumber = messageNumber;
    }
    /// <summary>
    /// Gets the value.
    /// </summary>
    public int SegmentNumber { get; }
    /// <summary>
    /// Gets the value.
    /// </summary>
    public int MessageNumber { get; }
}
/// <summary>
/// Encodes and decodes <see cref="FinTsMessageTrailer"/> segments.
/// </summary>
public static class FinTsMessageTrailerCodec
{
    private static readonly SegmentCode Code = new("HNHBS");
    /// <summary>
    /// Encodes the value to canonical FinTS 3.0 wire bytes.
    /// </summary>
    /// <param name="value">The value to act on.</param>
    public static FinTsEncodedSegment Encode(FinTsMessageTrailer value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The trailer repeats the header's message number so the two ends of a message can be
        // matched.
        return new FinTsSegmentBuilder(new SegmentHeader(Code, value.SegmentNumber,
            FinTsMessageTrailer.SegmentVersion))
            .AddField(FinTsWireValue.Number(value.MessageNumber))
            .Build();
    }
    /// <summary>
    /// Decodes the wire data into the corresponding model.
    /// </summary>
    /// <param name="segment">The value for segment.</param>
    public static FinTsMessageTrailer Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        // Only HNHBS version 1 is accepted; any other code or version fails before the fields are
        // inspected.
        if (segment.Header.Code != Code || segment.Header.Version != FinTsMessageTrailer.SegmentVersion)
            throw new FinTsSyntaxException(
                $"Expected HNHBS v1, received {segment.Header.Code} v{segment.Header.Version}", segment.Offset);

        // The trailer carries exactly one field holding one element; extra fields or a grouped
        // field are syntax errors.
        if (segment.Fields.Count != 1 || segment.Fields[0].Elements.Count != 1)
            throw new FinTsSyntaxException("HNHBS v1 must contain one message-number field", segment.Offset);

        var element = segment.Fields[0].Elements[0];
        // NumberStyles.None rejects signs and whitespace, and the positive check rejects zero, so
        // the trailer number is at least 1.
        if (!int.TryParse(element.DecodeText(), NumberStyles.None, CultureInfo.InvariantCulture,
            out var number) || number <= 0) throw new FinTsSyntaxException(
            "HNHBS message number must be a positive integer", element.Offset);

        // Values above 9999 pass parsing but are refused by the constructor with
        // ArgumentOutOfRangeException.
        return new FinTsMessageTrailer(segment.Header.Number, number);
    }
}
