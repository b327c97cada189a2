/*
 * Checks a decoded bank reply to the first payee-verification request of a frozen payment without
 * sending anything. Evaluate splits the body into HIVPP, HITAN and HIRMG/HIRMS segments by header
 * code. It then stops at the first failure: unreadable return messages, no or several HIVPP,
 * several HITAN, an undecodable HIVPP or HITAN, an invalid evaluation, or a binding mismatch.
 * Every outcome passes through Result, which stamps the payment fingerprint. The further the
 * checks got, the more of response, evaluation and challenge the result carries.
 */
using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>Evaluates a bank response without sending, polling, or changing the immutable payment envelope.</summary>
public static class FinTsVopBankResponseEvaluator
{
    private static readonly SegmentCode VopResponseCode = new("HIVPP");
    private static readonly SegmentCode TanResponseCode = new("HITAN");
    private static readonly SegmentCode GlobalResponseCode = new("HIRMG");
    private static readonly SegmentCode SegmentResponseCode = new("HIRMS");

    /// <summary>
    /// Sorts the reply to the initial HKVPP of a frozen payment: exactly one HIVPP and at most one
    /// HITAN are accepted, the HIVPP is evaluated and must be bound to the payment and request.
    /// </summary>
    public static FinTsVopBankResponseEvaluation Evaluate(
        FinTsFrozenPaymentEnvelope payment,
        FinTsVopCheckRequest initialRequest,
        FinTsDecodedMessage response)
    {
        ArgumentNullException.ThrowIfNull(payment);
        ArgumentNullException.ThrowIfNull(initialRequest);
        ArgumentNullException.ThrowIfNull(response);

        FinTsReturnMessage[] returnMessages;
        // Selection is by header code alone and keeps the body's segment order.
        FinTsParsedSegment[] vopSegments = response.Body.Where(IsVopResponse).ToArray();
        FinTsParsedSegment[] tanSegments = response.Body.Where(IsTanResponse).ToArray();
        try
        {
            // Return messages are decoded before the segment counts are checked, so a syntax error
            // here yields InvalidResponse with an empty message list even when the HIVPP is also
            // missing.
            returnMessages = response.Body.Where(IsBankMessageHeader).SelectMany(DecodeReturnMessages).ToArray();
        }
        catch (FinTsSyntaxException exception)
        {
            return Result(FinTsVopBankResponseEvaluationStatus.InvalidResponse, payment, null, null, null, [],
                $"Die Rückmeldungen der Bank sind nicht lesbar: {exception.Message}");
        }

        if (vopSegments.Length == 0)
        {
            return Result(FinTsVopBankResponseEvaluationStatus.MissingVopResponse, payment, null, null, null, returnMessages,
                "Die Bankantwort enthält kein HIVPP.");
        }

        if (vopSegments.Length > 1)
        {
            return Result(FinTsVopBankResponseEvaluationStatus.AmbiguousVopResponse, payment, null, null, null, returnMessages,
                "Die Bankantwort enthält mehrere HIVPP-Segmente.");
        }

        // A missing HITAN is allowed and leaves the challenge null; only more than one is refused.
        if (tanSegments.Length > 1)
        {
            return Result(FinTsVopBankResponseEvaluationStatus.AmbiguousTanChallenge, payment, null, null, null, returnMessages,
                "Die Bankantwort enthält mehrere HITAN-Segmente.");
        }

        FinTsVopCheckResponse vopResponse;
        FinTsTanResponse? challenge;
        try
        {
            // Either decode may throw; both are caught together, and the reply is then reported
            // without response or evaluation.
            vopResponse = FinTsVopCheckResponseCodec.Decode(vopSegments[0]);
            challenge = tanSegments.Length == 1 ? FinTsTanResponseCodec.Decode(tanSegments[0]) : null;
        }
        catch (FinTsSyntaxException exception)
        {
            return Result(FinTsVopBankResponseEvaluationStatus.InvalidResponse, payment, null, null, null, returnMessages,
                $"HIVPP oder HITAN ist nicht lesbar: {exception.Message}");
        }

        var evaluation = FinTsVopResponseEvaluator.Evaluate(vopResponse);
        if (evaluation.State == FinTsVopResponseState.InvalidResponse)
        {
            // An invalid evaluation still returns the decoded response, evaluation and challenge,
            // so the caller can inspect what the bank sent.
            return Result(FinTsVopBankResponseEvaluationStatus.InvalidResponse, payment, vopResponse, evaluation, challenge,
                returnMessages, evaluation.Reason);
        }

        // Binding is validated only after the evaluation is not InvalidResponse; a non-null
        // validator message becomes the reason.
        if (FinTsVopBindingValidator.Validate(payment, initialRequest, evaluation) is { } bindingFailure)
        {
            return Result(FinTsVopBankResponseEvaluationStatus.BindingMismatch, payment, vopResponse, evaluation, challenge,
                returnMessages, bindingFailure);
        }

        // Evaluated means the reply was readable and bound to this payment, not that the name
        // matched; the evaluation's state and reason carry that outcome.
        return Result(FinTsVopBankResponseEvaluationStatus.Evaluated, payment, vopResponse, evaluation, challenge,
            returnMessages, evaluation.Reason);
    }

    private static FinTsVopBankResponseEvaluation Result(
        FinTsVopBankResponseEvaluationStatus status,
        FinTsFrozenPaymentEnvelope payment,
        FinTsVopCheckResponse? response,
        FinTsVopResponseEvaluation? evaluation,
        FinTsTanResponse? challenge,
        IReadOnlyList<FinTsReturnMessage> returnMessages,
        string reason) =>
        new(status, payment.Fingerprint, response, evaluation, challenge, returnMessages, reason);

    static bool IsBankMessageHeader(FinTsParsedSegment segment) =>
        segment.Header.Code == GlobalResponseCode || segment.Header.Code == SegmentResponseCode;

    /// <summary>
    /// Only HIRMG and HIRMS reach this method; HIRMG goes to the global codec, and anything else to
    /// the segment codec.
    /// </summary>
    static IEnumerable<FinTsReturnMessage> DecodeReturnMessages(FinTsParsedSegment segment) =>
        segment.Header.Code == GlobalResponseCode
            ? FinTsGlobalResponseCodec.Decode(segment).Messages
            : FinTsSegmentResponseCodec.Decode(segment).Messages;

    static bool IsVopResponse(FinTsParsedSegment segment) => segment.Header.Code == VopResponseCode;
    static bool IsTanResponse(FinTsParsedSegment segment) => segment.Header.Code == TanResponseCode;
}
