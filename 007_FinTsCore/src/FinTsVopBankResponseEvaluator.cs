using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>Evaluates a bank response without sending, polling, or changing the immutable payment envelope.</summary>
public static class FinTsVopBankResponseEvaluator
{
    /// <summary>
    /// Segment codes used to sort a bank response into VoP result, TAN challenge and return
    /// messages.
    /// </summary>
    private static readonly SegmentCode VopResponseCode = new("HIVPP");
    private static readonly SegmentCode TanResponseCode = new("HITAN");
    private static readonly SegmentCode GlobalResponseCode = new("HIRMG");
    private static readonly SegmentCode SegmentResponseCode = new("HIRMS");

    /// <summary>
    /// Always stamps the result with the payment's fingerprint, tying each evaluation to one frozen
    /// envelope.
    /// </summary>
    private static FinTsVopBankResponseEvaluation Result(
        FinTsVopBankResponseEvaluationStatus status,
        FinTsFrozenPaymentEnvelope payment,
        FinTsVopCheckResponse? response,
        FinTsVopResponseEvaluation? evaluation,
        FinTsTanResponse? challenge,
        IReadOnlyList<FinTsReturnMessage> returnMessages,
        string reason) =>
        new(status, payment.Fingerprint, response, evaluation, challenge, returnMessages, reason);

    /// <summary>
    /// HIRMG carries global return messages and HIRMS segment-level ones; both count as bank
    /// messages.
    /// </summary>
    static bool IsBankMessageHeader(FinTsParsedSegment segment) =>
        segment.Header.Code == GlobalResponseCode || segment.Header.Code == SegmentResponseCode;

    /// <summary>
    /// Chooses the codec by header, since the two segment types are decoded separately.
    /// </summary>
    static IEnumerable<FinTsReturnMessage> DecodeReturnMessages(FinTsParsedSegment segment) =>
        segment.Header.Code == GlobalResponseCode
            ? FinTsGlobalResponseCodec.Decode(segment).Messages
            : FinTsSegmentResponseCodec.Decode(segment).Messages;

    static bool IsVopResponse(FinTsParsedSegment segment) => segment.Header.Code == VopResponseCode;
    static bool IsTanResponse(FinTsParsedSegment segment) => segment.Header.Code == TanResponseCode;
}
