/*
 * Builds, checks, encodes and decodes two FinTS verification-of-payee segments: the HKVPP check
 * request a client sends and the HIVPPS parameters an institution advertises. Each record's
 * constructor enforces every range and length. Each Decode reads fields by position and then
 * passes the values through that constructor. Any ArgumentException raised there is rethrown as a
 * FinTsSyntaxException at the segment's offset. Encode writes the fields in the same positions
 * that Decode reads, using FinTsSegmentBuilder.
 */
using System.Linq;

namespace FinTs.Protocol;

/// <summary>Confirmation-of-Payee check request (HKVPP v1). Carries the supported Payment Status Report descriptors
/// plus the optional chunking controls.</summary>
public sealed record FinTsVopCheckRequest
{
    /// <summary>HKVPP has version 1 only.</summary>
    public const int SegmentVersion = 1;

    /// <summary>
    /// Validates every argument before assigning anything, so a half-built request never exists;
    /// Decode depends on this to report malformed wire data.
    /// </summary>
    public FinTsVopCheckRequest(
        int segmentNumber,
        IEnumerable<string> supportedPaymentStatusReportDescriptors,
        ReadOnlyMemory<byte>? pollingId = null,
        int? maximumEntries = null,
        string? continuationToken = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);
        ArgumentNullException.ThrowIfNull(supportedPaymentStatusReportDescriptors);
        // Duplicates are removed with ordinal comparison before the count check, so 100 inputs
        // holding one repeated descriptor still pass as 99 distinct ones.
        var descriptors = supportedPaymentStatusReportDescriptors.Distinct(StringComparer.Ordinal).ToArray();
        if (descriptors.Length is < 1 or > 99)
            throw new ArgumentException("HKVPP must contain from one through 99 Payment Status Report descriptors.",
                nameof(supportedPaymentStatusReportDescriptors));
        foreach (var descriptor in descriptors)
            FinTsValueValidation.RequireText(descriptor, 256, nameof(supportedPaymentStatusReportDescriptors));
        // Only an empty ID is refused; null means no polling ID. Encode writes an absent ID as an
        // empty value, so an empty ID could not be told apart from a missing one after decoding.
        if (pollingId is { IsEmpty: true }) throw new ArgumentException("An HKVPP polling ID cannot be empty.", nameof(pollingId));
        // A null maximum matches neither range pattern, so it passes; only a present value outside
        // 1 through 9999 throws.
        if (maximumEntries is < 1 or > 9999) throw new ArgumentOutOfRangeException(nameof(maximumEntries));
        FinTsValueValidation.RequireOptionalText(continuationToken, 35, nameof(continuationToken));

        SegmentNumber = segmentNumber;
        SupportedPaymentStatusReportDescriptors = descriptors;
        // The bytes are copied into a new array, so later changes to the caller's buffer cannot
        // alter the stored ID.
        PollingId = pollingId is { } value ? new ReadOnlyMemory<byte>(value.ToArray()) : (ReadOnlyMemory<byte>?)null;
        MaximumEntries = maximumEntries;
        ContinuationToken = continuationToken;
    }

    public int SegmentNumber { get; }

    /// <summary>Document-type descriptors accepted from the institution in Payment Status Reports (at least one,
    /// at most 99).</summary>
    public IReadOnlyList<string> SupportedPaymentStatusReportDescriptors { get; }

    /// <summary>Polling ID used when concatenating the responses of a request chunked by the
    /// institution. Present in continuation requests and absent from initial ones.</summary>
    public ReadOnlyMemory<byte>? PollingId { get; }

    /// <summary>Chunk size limit requested by the client (1 through 9999).</summary>
    public int? MaximumEntries { get; }

    /// <summary>Continuation token echoed from the institution (up to 35 characters).</summary>
    public string? ContinuationToken { get; }

    /// <summary>True when no polling ID, maximum entries or continuation token is set.</summary>
    public bool IsInitialRequest => PollingId is null && MaximumEntries is null && ContinuationToken is null;
}

/// <summary>
/// Converts HKVPP requests to and from wire segments; optional trailing fields are omitted rather
/// than sent empty.
/// </summary>
public static class FinTsVopCheckRequestCodec
{
    static readonly SegmentCode Code = new("HKVPP");

    /// <summary>
    /// Writes the descriptor field first, then only as many optional fields as reach the last one
    /// present. With only a continuation token set, the fields are descriptors, empty, empty,
    /// token; with only a polling ID set, just descriptors and ID.
    /// </summary>
    public static FinTsEncodedSegment Encode(FinTsVopCheckRequest value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var builder = new FinTsSegmentBuilder(new SegmentHeader(Code, value.SegmentNumber,
                FinTsVopCheckRequest.SegmentVersion))
            // Supported Payment Status Report Formats: one to 99 descriptors.
            .AddField(value.SupportedPaymentStatusReportDescriptors
                .Select(FinTsWireValue.Text).ToArray());

        // Each optional field is written when it or any later field is present; absent ones stay empty.
        if (value.PollingId is not null || value.MaximumEntries is not null || value.ContinuationToken is not null)
            builder.AddField(value.PollingId is { } pollingId
                ? FinTsWireValue.Binary(pollingId.Span)
                : FinTsWireValue.Empty);
        // The maximum field is needed when it or the token is present; a token without a maximum
        // leaves this position empty.
        if (value.MaximumEntries is not null || value.ContinuationToken is not null)
            builder.AddField(value.MaximumEntries is { } maximum ? FinTsWireValue.Number(maximum) : FinTsWireValue.Empty);
        if (value.ContinuationToken is not null)
            builder.AddField(FinTsWireValue.Text(value.ContinuationToken));
        return builder.Build();
    }

    public static FinTsVopCheckRequest Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        // Code and version are checked by hand here because the field count varies from one to
        // four, which the later range check covers.
        if (segment.Header.Code != Code || segment.Header.Version != FinTsVopCheckRequest.SegmentVersion)
            throw new FinTsSyntaxException($"Expected HKVPP v{FinTsVopCheckRequest.SegmentVersion}, received {segment.Header.Code} v{segment.Header.Version}", segment.Offset);
        if (segment.Fields.Count is < 1 or > 4)
            throw new FinTsSyntaxException("HKVPP v1 must contain from one through four fields", segment.Offset);
        try
        {
            // Each element of the first field is one descriptor; duplicates and the 1 through 99
            // count are handled by the constructor below.
            var descriptors = segment.Fields[0].Elements.Select(element => element.DecodeText()).ToArray();
            ReadOnlyMemory<byte>? pollingId = null;
            // An optional field counts as present only when its field exists and its single
            // element is not empty, mirroring the empty placeholders Encode writes. Single()
            // demands exactly one element in the field.
            if (segment.Fields.Count >= 2 && !segment.Fields[1].Elements.Single().IsEmpty)
            {
                if (!segment.Fields[1].Elements.Single().TryGetBinary(out var binary))
                    throw new FinTsSyntaxException("HKVPP polling ID must be binary", segment.Fields[1].Offset);
                // The binary is copied into its own array before being handed on.
                pollingId = binary.ToArray();
            }
            // The 1 through 9999 bounds match the constructor's, so a value out of range is
            // rejected while reading the field.
            int? maximumEntries = segment.Fields.Count >= 3 && !segment.Fields[2].Elements.Single().IsEmpty
                ? FinTsCodecReader.ReadInteger(segment.Fields[2], "HKVPP maximum entries", 1, 9999)
                : null;
            // The token is only read when all four fields are present, since it is always the last
            // position.
            string? continuationToken = segment.Fields.Count == 4 && !segment.Fields[3].Elements.Single().IsEmpty
                ? FinTsCodecReader.ReadText(segment.Fields[3], "HKVPP continuation token")
                : null;
            // The constructor validates again. ArgumentOutOfRangeException derives from
            // ArgumentException, so range failures reach the catch below as well.
            return new FinTsVopCheckRequest(segment.Header.Number, descriptors, pollingId, maximumEntries, continuationToken);
        }
        catch (ArgumentException exception)
        {
            // The segment's offset is reported, not the offset of the field that failed.
            throw new FinTsSyntaxException($"Invalid HKVPP: {exception.Message}", segment.Offset);
        }
    }
}

/// <summary>
/// Holds an institution's HIVPPS parameters for verification of payee, with each numeric limit
/// range-checked on construction.
/// </summary>
public sealed record FinTsVopCheckParameters
{
    /// <summary>HIVPPS has version 1 only.</summary>
    public const int SegmentVersion = 1;

    public FinTsVopCheckParameters(
        int segmentNumber,
        int maximumOrdersPerMessage,
        int minimumSignatures,
        int securityClass,
        int maximumOptInTransactions,
        bool providesStructuredLegalNotice,
        string resultDeliveryCode,
        bool allowsSingleCheckForBatch,
        bool supportsMaximumEntries,
        string paymentStatusReportDescriptor,
        IEnumerable<SegmentCode> requiredPaymentOrderCodes)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);
        if (maximumOrdersPerMessage is < 0 or > 999) throw new ArgumentOutOfRangeException(nameof(maximumOrdersPerMessage));
        if (minimumSignatures is < 0 or > 9) throw new ArgumentOutOfRangeException(nameof(minimumSignatures));
        if (securityClass is < 0 or > 4) throw new ArgumentOutOfRangeException(nameof(securityClass));
        if (maximumOptInTransactions is < 1 or > 9999999) throw new ArgumentOutOfRangeException(nameof(maximumOptInTransactions));
        // Only the exact uppercase strings "S" and "V" are accepted.
        if (resultDeliveryCode is not ("S" or "V"))
            throw new ArgumentException("HIVPPS result delivery code must be S or V.", nameof(resultDeliveryCode));
        FinTsValueValidation.RequireText(paymentStatusReportDescriptor, 1024, nameof(paymentStatusReportDescriptor));
        ArgumentNullException.ThrowIfNull(requiredPaymentOrderCodes);
        // Repeated codes are removed using SegmentCode equality. At least one code must remain,
        // which matches Decode's minimum of seven elements.
        var codes = requiredPaymentOrderCodes.Distinct().ToArray();
        if (codes.Length == 0)
            throw new ArgumentException("HIVPPS must advertise at least one VoP-required payment order.",
                nameof(requiredPaymentOrderCodes));

        SegmentNumber = segmentNumber;
        MaximumOrdersPerMessage = maximumOrdersPerMessage;
        MinimumSignatures = minimumSignatures;
        SecurityClass = securityClass;
        MaximumOptInTransactions = maximumOptInTransactions;
        ProvidesStructuredLegalNotice = providesStructuredLegalNotice;
        ResultDeliveryCode = resultDeliveryCode;
        AllowsSingleCheckForBatch = allowsSingleCheckForBatch;
        SupportsMaximumEntries = supportsMaximumEntries;
        PaymentStatusReportDescriptor = paymentStatusReportDescriptor;
        RequiredPaymentOrderCodes = codes;
    }

    public int SegmentNumber { get; }
    public int MaximumOrdersPerMessage { get; }
    public int MinimumSignatures { get; }
    public int SecurityClass { get; }
    public int MaximumOptInTransactions { get; }
    public bool ProvidesStructuredLegalNotice { get; }
    public string ResultDeliveryCode { get; }
    public bool AllowsSingleCheckForBatch { get; }
    public bool SupportsMaximumEntries { get; }
    public string PaymentStatusReportDescriptor { get; }
    public IReadOnlyList<SegmentCode> RequiredPaymentOrderCodes { get; }
}

/// <summary>
/// Converts HIVPPS segments; three single-number fields are followed by one grouped field holding
/// the properties and codes.
/// </summary>
public static class FinTsVopCheckParametersCodec
{
    static readonly SegmentCode Code = new("HIVPPS");

    public static FinTsEncodedSegment Encode(FinTsVopCheckParameters value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The element order here, with indices 0 through 5, is exactly what Decode indexes;
        // reordering these items breaks decoding.
        var properties = new List<FinTsWireValue>
        {
            FinTsWireValue.Number(value.MaximumOptInTransactions),
            FinTsMt940StatementParametersCodec.ToYesNo(value.ProvidesStructuredLegalNotice),
            FinTsWireValue.Text(value.ResultDeliveryCode),
            FinTsMt940StatementParametersCodec.ToYesNo(value.AllowsSingleCheckForBatch),
            FinTsMt940StatementParametersCodec.ToYesNo(value.SupportsMaximumEntries),
            FinTsWireValue.Text(value.PaymentStatusReportDescriptor),
        };
        // The required payment-order codes are appended to the same field after the six fixed
        // properties, starting at element 6.
        properties.AddRange(value.RequiredPaymentOrderCodes.Select(code => FinTsWireValue.Text(code.Value)));
        return new FinTsSegmentBuilder(new SegmentHeader(Code, value.SegmentNumber,
                FinTsVopCheckParameters.SegmentVersion))
            .AddField(FinTsWireValue.Number(value.MaximumOrdersPerMessage))
            .AddField(FinTsWireValue.Number(value.MinimumSignatures))
            .AddField(FinTsWireValue.Number(value.SecurityClass))
            .AddField(properties.ToArray())
            .Build();
    }

    public static FinTsVopCheckParameters Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        // Checks the header against HIVPPS v1 with an expected count of four, before Fields[0]
        // through Fields[3] are indexed below.
        FinTsCodecReader.RequireSegment(segment, Code, FinTsVopCheckParameters.SegmentVersion, 4);
        var request = segment.Fields[3];
        // Seven is the six fixed properties plus one code, the minimum the constructor accepts.
        if (request.Elements.Count < 7)
            throw new FinTsSyntaxException("HIVPPS v1 parameters must contain six properties and at least one payment-order code", request.Offset);
        try
        {
            // The delivery code is read as raw text here; the constructor rejects anything other
            // than S or V.
            var resultDeliveryCode = request.Elements[2].DecodeText();
            var descriptor = request.Elements[5].DecodeText();
            // Every element after the sixth property is taken as a payment-order code, so nine
            // elements yield three codes.
            var codes = request.Elements.Skip(6).Select(element => new SegmentCode(element.DecodeText())).ToArray();
            var header = segment.Header;
            return new FinTsVopCheckParameters(
                header.Number,
                FinTsCodecReader.ReadInteger(segment.Fields[0], "HIVPPS maximum orders", 0, 999),
                FinTsCodecReader.ReadInteger(segment.Fields[1], "HIVPPS minimum signatures", 0, 9),
                FinTsCodecReader.ReadInteger(segment.Fields[2], "HIVPPS security class", 0, 4),
                FinTsMt940StatementParametersCodec.ReadInteger(request.Elements[0], "HIVPPS maximum opt-in transactions", 1, 9999999),
                FinTsMt940StatementParametersCodec.ReadYesNo(request.Elements[1], "HIVPPS structured legal notice"),
                resultDeliveryCode,
                FinTsMt940StatementParametersCodec.ReadYesNo(request.Elements[3], "HIVPPS single check for batch"),
                FinTsMt940StatementParametersCodec.ReadYesNo(request.Elements[4], "HIVPPS maximum-entries support"),
                descriptor,
                codes);
        }
        catch (ArgumentException exception)
        {
            // Conversion failures from the readers and the constructor share one message prefix
            // and the segment's offset.
            throw new FinTsSyntaxException($"Invalid HIVPPS: {exception.Message}", segment.Offset);
        }
    }
}

/// <summary>A timestamp as VoP returns it: a date with an optional time.</summary>
public sealed record FinTsVopTimestamp(DateOnly Date, TimeOnly? Time = null);
