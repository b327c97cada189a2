/*
 * Defines the HIVPP v1 check response and its codec. Encoding builds all eight fields in order,
 * the timestamp and the single result as multi-element groups, then trims trailing absent fields
 * before adding the rest to the builder. Decoding checks the code, the version and a maximum of
 * eight fields. It counts a field as absent when it is missing or its first element is empty,
 * copies binary values and parses the date and time with fixed formats. Argument errors become
 * syntax errors at the segment's offset.
 */
namespace FinTs.Protocol;

/// <summary>
/// Confirmation-of-Payee check response (HIVPP v1). A final response carries a VoP-ID; an
/// incomplete one carries a polling ID and optionally a wait time. The header reference gives the
/// HKVPP segment answered.
/// </summary>
public sealed record FinTsVopCheckResponse(
    int SegmentNumber,
    int? ReferencedSegmentNumber = null,
    ReadOnlyMemory<byte>? VopId = null,
    FinTsVopTimestamp? VopIdValidUntil = null,
    ReadOnlyMemory<byte>? PollingId = null,
    string? PaymentStatusReportDescriptor = null,
    ReadOnlyMemory<byte>? PaymentStatusReport = null,
    FinTsVopSingleResult? SingleResult = null,
    string? InformationText = null,
    int? RetryAfterSeconds = null)
{
    /// <summary>
    /// Decode checks this value and Encode writes it into the header.
    /// </summary>
    public const int SegmentVersion = 1;
}

/// <summary>
/// Converts HIVPP between the response record and its wire segment. Field order: VoP-ID, VoP-ID
/// valid until (date, time), polling ID, report descriptor, report, single result (IBAN, IBAN
/// additional information, different name, other identification, result code), information text,
/// wait time in seconds. Trailing absent fields are not written.
/// </summary>
public static class FinTsVopCheckResponseCodec
{
    static readonly SegmentCode Code = new("HIVPP");

    public static FinTsEncodedSegment Encode(FinTsVopCheckResponse value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Each entry is one field, given as its data elements. An absent value becomes a single
        // empty element, which the trimming loop recognises. For example, a response with only a
        // VoP-ID encodes one field, while one with only a wait time keeps seven empty fields
        // before it.
        List<FinTsWireValue[]> fields =
        [
            [Binary(value.VopId)],
            value.VopIdValidUntil is { } validUntil
                ? [FinTsWireValue.Text(validUntil.Date.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture)),
                    validUntil.Time is { } time ? FinTsWireValue.Text(time.ToString("HHmmss", System.Globalization.CultureInfo.InvariantCulture)) : FinTsWireValue.Empty]
                : [FinTsWireValue.Empty],
            [Binary(value.PollingId)],
            [Text(value.PaymentStatusReportDescriptor)],
            [Binary(value.PaymentStatusReport)],
            value.SingleResult is { } single
                ? [FinTsWireValue.Text(single.Iban), FinTsWireValue.Empty, Text(single.DifferentName), FinTsWireValue.Empty,
                    FinTsWireValue.Text(FinTsVopResultCodeCodec.Encode(single.ResultCode))]
                : [FinTsWireValue.Empty],
            [Text(value.InformationText)],
            [value.RetryAfterSeconds is { } seconds ? FinTsWireValue.Number(seconds) : FinTsWireValue.Empty],
        ];
        // Trailing empty fields are dropped; an empty field before a present one keeps its place.
        while (fields.Count > 0 && fields[^1] is [var only] && only.Encoded.IsEmpty)
            fields.RemoveAt(fields.Count - 1);
        // The answered HKVPP segment goes into the header reference, not into a field.
        var builder = new FinTsSegmentBuilder(new SegmentHeader(Code, value.SegmentNumber,
            FinTsVopCheckResponse.SegmentVersion, value.ReferencedSegmentNumber));
        foreach (var field in fields)
            builder.AddField(field);
        return builder.Build();
    }

    public static FinTsVopCheckResponse Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        if (segment.Header.Code != Code || segment.Header.Version != FinTsVopCheckResponse.SegmentVersion)
            throw new FinTsSyntaxException($"Expected HIVPP v{FinTsVopCheckResponse.SegmentVersion}, received {segment.Header.Code} v{segment.Header.Version}", segment.Offset);
        // Fewer than eight fields are allowed, because Field treats indices past the end as
        // absent.
        if (segment.Fields.Count > 8)
            throw new FinTsSyntaxException("HIVPP v1 can contain at most eight fields", segment.Offset);
        try
        {
            FinTsVopTimestamp? validUntil = null;
            // Field has already ensured element 0, the date, is not empty. A missing or empty
            // second element gives a null time.
            if (Field(segment, 1) is { } timestamp)
            {
                var elements = timestamp.Elements;
                validUntil = new FinTsVopTimestamp(
                    ReadDate(elements[0]),
                    elements.Count > 1 && !elements[1].IsEmpty ? ReadTime(elements[1]) : null);
            }

            FinTsVopSingleResult? single = null;
            // Needs at least five elements, a non-empty IBAN and one of the five upper-case result
            // codes. Element 2 is the different name; elements 1 and 3 are not read.
            if (Field(segment, 5) is { } result)
            {
                var elements = result.Elements;
                if (elements.Count < 5 || elements[0].IsEmpty
                    || !FinTsVopResultCodeCodec.TryDecode(elements[4].DecodeText(), out var code))
                    throw new FinTsSyntaxException("HIVPP single result needs an IBAN and a known result code", result.Offset);
                single = new FinTsVopSingleResult(
                    elements[0].DecodeText(),
                    code,
                    elements[2].IsEmpty ? null : elements[2].DecodeText());
            }

            // The wait time is read within 0 through 999 seconds. Every optional field stays null
            // when Field finds it absent.
            return new FinTsVopCheckResponse(
                segment.Header.Number,
                segment.Header.Reference,
                ReadBinary(segment, 0, "VoP-ID"),
                validUntil,
                ReadBinary(segment, 2, "polling ID"),
                Field(segment, 3) is { } descriptor ? FinTsCodecReader.ReadText(descriptor, "HIVPP report descriptor") : null,
                ReadBinary(segment, 4, "payment status report"),
                single,
                Field(segment, 6) is { } text ? FinTsCodecReader.ReadText(text, "HIVPP information text") : null,
                Field(segment, 7) is { } wait ? FinTsCodecReader.ReadInteger(wait, "HIVPP wait time", 0, 999) : null);
        }
        catch (ArgumentException exception)
        {
            // Argument errors from the readers or constructors are reported at the segment's
            // offset, not at the field's.
            throw new FinTsSyntaxException($"Invalid HIVPP: {exception.Message}", segment.Offset);
        }
    }

    /// <summary>
    /// Only null becomes an empty element. A present but empty memory is still passed to
    /// FinTsWireValue.Binary.
    /// </summary>
    static FinTsWireValue Binary(ReadOnlyMemory<byte>? value) =>
        value is { } bytes ? FinTsWireValue.Binary(bytes.Span) : FinTsWireValue.Empty;

    /// <summary>
    /// An empty string goes to FinTsWireValue.Text and is not treated as absent.
    /// </summary>
    static FinTsWireValue Text(string? value) =>
        value is null ? FinTsWireValue.Empty : FinTsWireValue.Text(value);

    /// <summary>A missing field or one whose first element is empty counts as absent.</summary>
    static FinTsDataElementGroup? Field(FinTsParsedSegment segment, int index) =>
        index < segment.Fields.Count && !segment.Fields[index].Elements[0].IsEmpty ? segment.Fields[index] : null;

    /// <summary>The bytes are copied so the response does not keep a view into the message buffer.</summary>
    static ReadOnlyMemory<byte>? ReadBinary(FinTsParsedSegment segment, int index, string name)
    {
        if (Field(segment, index) is not { } field) return null;
        // A binary field must be exactly one binary element. Text or extra elements raise a syntax
        // error at the field's offset.
        if (field.Elements.Count != 1 || !field.Elements[0].TryGetBinary(out var content))
            throw new FinTsSyntaxException($"HIVPP {name} must be binary data", field.Offset);
        return content.ToArray();
    }

    /// <summary>
    /// Only an exact eight-digit yyyyMMdd string parses. A failure throws a syntax error at the
    /// element's offset instead of returning null.
    /// </summary>
    static DateOnly ReadDate(FinTsDataElement element) =>
        DateOnly.TryParseExact(element.DecodeText(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var value)
            ? value
            : throw new FinTsSyntaxException("Invalid HIVPP VoP-ID validity date", element.Offset);

    /// <summary>
    /// HHmmss uses the 24-hour clock, so 000000 through 235959 parse. Any other text is a syntax
    /// error at the element's offset.
    /// </summary>
    static TimeOnly ReadTime(FinTsDataElement element) =>
        TimeOnly.TryParseExact(element.DecodeText(), "HHmmss", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var value)
            ? value
            : throw new FinTsSyntaxException("Invalid HIVPP VoP-ID validity time", element.Offset);
}
