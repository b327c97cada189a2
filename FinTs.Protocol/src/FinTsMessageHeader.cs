using System.Globalization;
using System.Runtime.CompilerServices;

namespace FinTs.Protocol;

/// <summary>
/// Represents the message header segment.
/// </summary>
public sealed record FinTsMessageHeader
{
    /// <summary>
    /// Gets the required segment version number for this message segment type.
    /// </summary>
    public const int SegmentVersion = 3;
    /// <summary>
    /// The maximum valid message number (four decimal digits).
    /// </summary>
    public const int MaximumMessageNumber = 9999;
    /// <summary>
    /// The maximum valid message size (twelve decimal digits).
    /// </summary>
    public const long MaximumMessageSize = 999999999999L;
    /// <summary>
    /// Initializes a new instance of the <see cref="FinTsMessageHeader"/> class.
    /// </summary>
    /// <param name="segmentNumber">The value for segmentNumber.</param>
    /// <param name="messageSize">The value for messageSize.</param>
    /// <param name="protocolVersion">The value for protocolVersion.</param>
    /// <param name="dialogId">The value for dialogId.</param>
    /// <param name="messageNumber">The value for messageNumber.</param>
    /// <param name="reference">The value for reference.</param>
    public FinTsMessageHeader(int segmentNumber, long messageSize, int protocolVersion, string dialogId, int messageNumber, FinTsMessageReference? reference = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(messageSize);
        // The size must fit the twelve-digit field written by the codec, so the upper bound is
        // 999999999999.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(messageSize, MaximumMessageSize);
        ArgumentOutOfRangeException.ThrowIfLessThan(protocolVersion, 1);
        // The protocol version is kept to at most three digits.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(protocolVersion, 999);
        ArgumentException.ThrowIfNullOrWhiteSpace(dialogId);
        ArgumentOutOfRangeException.ThrowIfLessThan(messageNumber, 1);
        // Message numbers run from 1 to 9999, the four-digit limit shared with the reference and
        // the trailer.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(messageNumber, MaximumMessageNumber);
        SegmentNumber = segmentNumber;
        MessageSize = messageSize;
        ProtocolVersion = protocolVersion;
        DialogId = dialogId;
        MessageNumber = messageNumber;
        Reference = reference;
    }
    /// <summary>
    /// Gets the value.
    /// </summary>
    public int SegmentNumber { get; }
    /// <summary>
    /// Gets the value.
    /// </summary>
    public long MessageSize { get; }
    /// <summary>
    /// Gets the value.
    /// </summary>
    public int ProtocolVersion { get; }
    /// <summary>
    /// Gets the value.
    /// </summary>
    public string DialogId { get; }
    /// <summary>
    /// Gets the value.
    /// </summary>
    public int MessageNumber { get; }
    /// <summary>
    /// Gets the value.
    /// </summary>
    public FinTsMessageReference? Reference { get; }
}
/// <summary>
/// Encodes and decodes <see cref="FinTsMessageHeader"/> segments.
/// </summary>
public static class FinTsMessageHeaderCodec
{
    private static readonly SegmentCode Code = new("HNHBK");
    /// <summary>
    /// Encodes the value to canonical FinTS 3.0 wire bytes.
    /// </summary>
    /// <param name="value">The value to act on.</param>
    public static FinTsEncodedSegment Encode(FinTsMessageHeader value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Fields are added in wire order: size, protocol version, dialog ID, message number, then
        // the optional reference, which Decode reads back by position.
        var builder = new FinTsSegmentBuilder(new SegmentHeader(Code,
            value.SegmentNumber, FinTsMessageHeader.SegmentVersion))
            .AddField(FinTsWireValue.Text(value.MessageSize.ToString("D12",
                CultureInfo.InvariantCulture)))
            .AddField(FinTsWireValue.Number(value.ProtocolVersion))
            .AddField(FinTsWireValue.Text(value.DialogId))
            .AddField(FinTsWireValue.Number(value.MessageNumber));
        var reference = value.Reference;
        // Without a reference the segment ends after four fields; one grouped field carrying both
        // reference parts is added only when present.
        if (reference is not null)
            builder.AddField(FinTsWireValue.Text(reference.DialogId),
                FinTsWireValue.Number(reference.MessageNumber));

        return builder.Build();
    }
    /// <summary>
    /// Decodes the wire data into the corresponding model.
    /// </summary>
    /// <param name="segment">The value for segment.</param>
    public static FinTsMessageHeader Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        RequireHeader(segment, Code, FinTsMessageHeader.SegmentVersion);
        // The optional fifth field is the message reference; anything outside four or five fields
        // is rejected before any field is read, so the indexes below cannot go out of range.
        if (segment.Fields.Count is < 4 or > 5)
            throw new FinTsSyntaxException("HNHBK v3 must contain four or five fields", segment.Offset);

        // The size field is decoded as text rather than a number because its fixed twelve-digit
        // width is part of the wire format.
        var sizeText = RequireSingleText(segment.Fields[0], "HNHBK message size");
        // NumberStyles.None refuses signs, spaces and separators, and the length check insists on
        // zero padding, so "000000000123" parses to 123 while "123" or "+00000000123" fail.
        if (sizeText.Length != 12 || !long.TryParse(sizeText, NumberStyles.None,
            CultureInfo.InvariantCulture, out var size)) throw new FinTsSyntaxException(
            "HNHBK message size must contain exactly twelve digits", segment.Fields[0].Offset);

        var version = ParsePositiveInt(segment.Fields[1], "HNHBK protocol version");
        var dialog = RequireSingleText(segment.Fields[2], "HNHBK dialog ID");
        var messageNumber = ParsePositiveInt(segment.Fields[3], "HNHBK message number");
        FinTsMessageReference? reference = null;
        if (segment.Fields.Count == 5)
        {
            var referenceField = segment.Fields[4];
            // The reference must be a group of exactly two elements, dialog ID and message number,
            // in that order.
            if (referenceField.Elements.Count != 2) throw new FinTsSyntaxException(
                "HNHBK message reference must contain dialog ID and message number", referenceField.Offset);

            // The referenced dialog ID is taken as decoded; an empty or blank value is rejected
            // later by the FinTsMessageReference constructor.
            var referenceDialog = referenceField.Elements[0].DecodeText();
            var referenceNumber = ParsePositiveInt(referenceField.Elements[1],
                "HNHBK referenced message number");
            reference = new FinTsMessageReference(referenceDialog, referenceNumber);
        }
        // The segment number comes from the parsed header, not a field; the constructor then
        // rechecks every range, so a message number above 9999 parses here but throws
        // ArgumentOutOfRangeException rather than a syntax error.
        return new FinTsMessageHeader(segment.Header.Number, size, version, dialog,
            messageNumber, reference);
    }
    /// <summary>
    /// Requires the specified value.
    /// </summary>
    /// <param name="segment">The value for segment.</param>
    /// <param name="code">The value for code.</param>
    /// <param name="version">The value for version.</param>
    private static void RequireHeader(FinTsParsedSegment segment, SegmentCode code, int version)
    {
        // Both code and version must match; a known code with another version is rejected rather
        // than read with this layout.
        if (segment.Header.Code != code || segment.Header.Version != version)
            throw new FinTsSyntaxException(
                $"Expected {code} v{version}, received {segment.Header.Code} v{segment.Header.Version}",
                segment.Offset);
    }
    /// <summary>
    /// Requires the specified value.
    /// </summary>
    /// <param name="group">The value for group.</param>
    /// <param name="fieldName">The value for fieldName.</param>
    private static string RequireSingleText(FinTsDataElementGroup group, string fieldName)
    {
        if (group.Elements.Count != 1)
            throw new FinTsSyntaxException(
                $"{fieldName} must be a simple data element",
                group.Offset);

        return group.Elements[0].DecodeText();
    }
    /// <summary>
    /// Parses the and validates the input into structured data.
    /// </summary>
    /// <param name="group">The value for group.</param>
    /// <param name="fieldName">The value for fieldName.</param>
    private static int ParsePositiveInt(FinTsDataElementGroup group, string fieldName)
    {
        if (group.Elements.Count != 1)
            throw new FinTsSyntaxException(
                $"{fieldName} must be a simple data element", group.Offset);

        return ParsePositiveInt(group.Elements[0], fieldName);
    }
    /// <summary>
    /// Parses the and validates the input into structured data.
    /// </summary>
    /// <param name="element">The element.</param>
    /// <param name="fieldName">The value for fieldName.</param>
    private static int ParsePositiveInt(FinTsDataElement element, string fieldName)
    {
        // Rejects zero, signs, whitespace and values beyond int range, so every parsed number is
        // at least 1.
        if (!int.TryParse(element.DecodeText(), NumberStyles.None,
            CultureInfo.InvariantCulture, out var value) || value <= 0)
            throw new FinTsSyntaxException(
                $"{fieldName} must be a positive integer", element.Offset);

        return value;
    }
}
/// <summary>
/// Represents a message reference from the message header.
/// </summary>
public sealed record FinTsMessageReference
{
    /// <summary>
    /// Initializes a new instance of the <see cref="FinTsMessageReference"/> class.
    /// </summary>
    /// <param name="dialogId">The value for dialogId.</param>
    /// <param name="messageNumber">The value for messageNumber.</param>
    public FinTsMessageReference(string dialogId, int messageNumber)
    {
        // A reference needs the same dialog ID and message number rules as the header itself.
        ArgumentException.ThrowIfNullOrWhiteSpace(dialogId);
        ArgumentOutOfRangeException.ThrowIfLessThan(messageNumber, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(messageNumber, FinTsMessageHeader.MaximumMessageNumber);
        DialogId = dialogId;
        MessageNumber = messageNumber;
    }
    /// <summary>
    /// Gets the value.
    /// </summary>
    public string DialogId { get; }
    /// <summary>
    /// Gets the value.
    /// </summary>
    public int MessageNumber { get; }
}
