using System.Linq;
using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>
/// Outcome of one preparation attempt. At most one of PollingRequest and AuthorizationRequest is
/// set, and both stay null when Status is Blocked. PaymentFingerprint is always copied from the
/// frozen payment, so a caller can check which order a result belongs to.
/// </summary>
public sealed record FinTsVopContinuationPreparation(
    FinTsVopContinuationStatus Status,
    string PaymentFingerprint,
    FinTsVopCheckRequest? PollingRequest,
    FinTsVopAuthorizationRequest? AuthorizationRequest,
    TimeSpan? RetryDelay,
    string Reason)
{
    /// <summary>
    /// Blocked counts as not prepared; callers should test this before reading either request.
    /// </summary>
    public bool IsPrepared => Status is FinTsVopContinuationStatus.PollingPrepared or
        FinTsVopContinuationStatus.AuthorizationPrepared;
}

/// <summary>
/// Current local continuation preparation. PrepareAuthorization derives the
/// required VoP ID from a known match or, after a payment-status report, from the
/// safely recognized name-mismatch result together with explicit user
/// confirmation. It never sends HKVPA, TAN, PIN or payment messages.
/// </summary>
public static class FinTsVopContinuationPreparer
{
    /// <summary>
    /// Creates exactly one follow-up HKVPP for a needsClarification evaluation.
    /// The supplied original payment and request are bound to the existing response before
    /// any polling request is released to a caller or transport.
    /// </summary>
    public static FinTsVopContinuationPreparation PreparePolling(
        FinTsFrozenPaymentEnvelope payment,
        FinTsVopCheckRequest initialRequest,
        FinTsVopResponseEvaluation evaluation,
        int segmentNumber)
        => PreparePolling(
            payment, initialRequest, evaluation, Array.Empty<FinTsReturnMessage>(), segmentNumber);

    /// <summary>
    /// Creates exactly one follow-up HKVPP for stable needsClarification results and,
    /// when 3040 is stable, its single exact clarification recommendation.
    /// Multiple 3040 entries or several textual recommendations fail closed.
    /// </summary>
    public static FinTsVopContinuationPreparation PreparePolling(
        FinTsFrozenPaymentEnvelope payment,
        FinTsVopCheckRequest initialRequest,
        FinTsVopResponseEvaluation evaluation,
        IEnumerable<FinTsReturnMessage> returnMessages,
        int segmentNumber)
    {
        ArgumentNullException.ThrowIfNull(payment);
        ArgumentNullException.ThrowIfNull(initialRequest);
        ArgumentNullException.ThrowIfNull(evaluation);
        ArgumentNullException.ThrowIfNull(returnMessages);
        // Segment numbers start at 1, so zero or a negative number throws instead of producing an
        // unusable HKVPP.
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);
        // Without a polling ID there is nothing to poll with, so any state other than
        // PollingRequired is blocked rather than treated as an error.
        if (evaluation.State != FinTsVopResponseState.PollingRequired ||
            evaluation.PollingId is null)
        {
            return Blocked(payment, "Die HIVPP-Auswertung fordert kein Polling an.");
        }
        // Binding is checked before any request object exists, so a response that belongs to
        // another order can never yield a polling request.
        string? bindingFailure = FinTsVopBindingValidator.Validate(
            payment, initialRequest, evaluation);
        if (bindingFailure is not null)
        {
            return Blocked(payment, bindingFailure);
        }
        // An empty returnMessages sequence yields no 3040 entry, and polling then goes ahead
        // without a recommendation.
        FinTsReturnMessage[] clarifications = returnMessages
            .Where(static message => message.Code == "3040")
            .ToArray();
        // Two 3040 entries leave it unclear which restart point applies, so none is picked.
        if (clarifications.Length > 1)
        {
            return Blocked(
                payment,
                "Die Bankantwort enthält mehrere uneindeutige 3040-Aufsetzpunkte.");
        }
        string? clarificationRecommendation = null;
        if (clarifications.Length == 1)
        {
            // A 3040 with zero parameters or with several parameters is blocked for the same
            // reason as several 3040 entries.
            if (clarifications[0].Parameters.Count != 1)
            {
                return Blocked(
                    payment,
                    "Rückmeldung 3040 enthält keinen eindeutig verwendbaren Aufsetzpunkt.");
            }
            clarificationRecommendation = clarifications[0].Parameters[0];
        }
        // The descriptors are reused from the initial request, which the validator has already
        // limited to exactly one entry that matches the payment.
        FinTsVopCheckRequest pollingRequest = new(
            segmentNumber,
            initialRequest.SupportedPaymentStatusReportDescriptors,
            evaluation.PollingId,
            continuationToken: clarificationRecommendation);
        // RetryAfterSeconds is passed on as a delay, for example 5 gives a five-second TimeSpan.
        // When the bank sends none, the delay stays null and the caller chooses the timing.
        return new FinTsVopContinuationPreparation(
            FinTsVopContinuationStatus.PollingPrepared,
            payment.Fingerprint,
            pollingRequest,
            null,
            evaluation.RetryAfterSeconds is { } seconds ? TimeSpan.FromSeconds(seconds) : null,
            clarificationRecommendation is null
                ? "Der Folge-HKVPP wurde lokal mit der bankseitigen Polling-ID vorbereitet."
                : "Der Folge-HKVPP wurde lokal mit Polling-ID und eindeutigem 3040-Aufsetzpunkt vorbereitet.");
    }

    /// <summary>Creates one follow-up HKVPA after the required VoP has matched.</summary>
    public static FinTsVopContinuationPreparation PrepareAuthorization(
        FinTsFrozenPaymentEnvelope payment,
        FinTsVopCheckRequest initialRequest,
        FinTsVopResponseEvaluation evaluation,
        int segmentNumber)
        => PrepareAuthorization(
            payment, initialRequest, evaluation, segmentNumber, decision: null);

    /// <summary>
    /// Creates HKVPA after a direct match or, with explicit confirmation, after the
    /// sole name-mismatch VoP ID. Every other result remains blocked and all fields remain
    /// bound to the unchanged payment and initial request.
    /// </summary>
    public static FinTsVopContinuationPreparation PrepareAuthorization(
        FinTsFrozenPaymentEnvelope payment,
        FinTsVopCheckRequest initialRequest,
        FinTsVopResponseEvaluation evaluation,
        int segmentNumber,
        FinTsVopAuthorizationDecision? decision)
    {
        ArgumentNullException.ThrowIfNull(payment);
        ArgumentNullException.ThrowIfNull(initialRequest);
        ArgumentNullException.ThrowIfNull(evaluation);
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);
        // There are two ways to reach HKVPA: a direct match, or a NoMatch or CloseMatch result
        // that needs a decision and that the user has confirmed for this exact payment and
        // evaluation.
        bool directMatch = evaluation.State == FinTsVopResponseState.Match;
        bool confirmedMismatch = evaluation.State == FinTsVopResponseState.UserDecisionRequired &&
            evaluation.OverallResultCode is FinTsVopResultCode.NoMatch or
                FinTsVopResultCode.CloseMatch &&
            decision is not null && decision.Matches(payment, evaluation);
        // A missing VoP ID blocks both ways, because HKVPA has to carry it.
        if ((!directMatch && !confirmedMismatch) || evaluation.VopId is null)
        {
            return Blocked(
                payment,
                "HKVPA ist nur nach einem Match oder einer exakt gebundenen, ausdrücklich bestätigten Namensabweichung zulässig.");
        }
        // Even when the user has confirmed a mismatch, the bank parameters must also allow HKVPA
        // after a name mismatch.
        if (confirmedMismatch && !payment.SupportsAuthorizationAfterMismatch)
        {
            return Blocked(
                payment,
                "Die Bankparameter erlauben keine HKVPA-Freigabe nach einer Namensabweichung.");
        }
        // Binding is checked last here, so the earlier reasons are reported before any binding
        // failure.
        string? bindingFailure = FinTsVopBindingValidator.Validate(
            payment, initialRequest, evaluation);
        if (bindingFailure is not null)
        {
            return Blocked(payment, bindingFailure);
        }
        return new FinTsVopContinuationPreparation(
            FinTsVopContinuationStatus.AuthorizationPrepared,
            payment.Fingerprint,
            null,
            new FinTsVopAuthorizationRequest(segmentNumber, evaluation.VopId.Value),
            null,
            "HKVPA v1 wurde lokal für den unverändert gebundenen Zahlungsauftrag vorbereitet.");
    }

    private static FinTsVopContinuationPreparation Blocked(
        FinTsFrozenPaymentEnvelope payment,
        string reason)
        => new(
            FinTsVopContinuationStatus.Blocked,
            payment.Fingerprint,
            null,
            null,
            null,
            reason);
}

/// <summary>
/// Verifies that all locally prepared VoP messages are bound to the
/// original authorization object. A structurally valid bank response for another order must
/// not unlock a user confirmation or a subsequent HKVPA.
/// </summary>
internal static class FinTsVopBindingValidator
{
    /// <summary>
    /// Returns null when everything is bound, and otherwise the first failure found as a reason
    /// text. An optional reference that is absent from the response is not treated as a mismatch.
    /// </summary>
    internal static string? Validate(
        FinTsFrozenPaymentEnvelope payment,
        FinTsVopCheckRequest initialRequest,
        FinTsVopResponseEvaluation evaluation)
    {
        // Only an initial HKVPP that declares exactly the payment's status report descriptor is
        // accepted. A polling request, or a request with several descriptors, would weaken the
        // binding to this order.
        if (!initialRequest.IsInitialRequest ||
            initialRequest.SupportedPaymentStatusReportDescriptors.Count != 1 ||
            !string.Equals(
                initialRequest.SupportedPaymentStatusReportDescriptors[0],
                payment.StatusReportDescriptor,
                StringComparison.Ordinal))
        {
            return "Der initiale HKVPP gehört nicht zum eingefrorenen Zahlungsauftrag.";
        }
        if (evaluation.ReferencedSegmentNumber is { } segment &&
            segment != initialRequest.SegmentNumber)
        {
            return "Die HIVPP-Segmentreferenz zeigt auf einen anderen Prüfauftrag.";
        }
        if (evaluation.SingleResult is { } result &&
            !SameIban(result.Iban, payment.CreditorIban))
        {
            return "Die Empfänger-IBAN des strukturierten VoP-Ergebnisses stimmt nicht mit dem Zahlungsauftrag überein.";
        }
        if (evaluation.StatusReport is { } report)
        {
            // A report with no message ID is accepted, but a differing ID is rejected.
            if (report.OriginalMessageId is { } messageId &&
                !string.Equals(messageId, payment.MessageId, StringComparison.Ordinal))
            {
                return "Die ursprüngliche Message-ID im VoP-Report stimmt nicht mit dem Zahlungsauftrag überein.";
            }
            // Every item has to match. A report with no items passes this loop without any
            // payment-ID check.
            foreach (var item in report.Items)
            {
                // Unlike the other item fields, the payment information ID is compared even when
                // it is null, so a missing ID counts as a mismatch.
                if (!string.Equals(
                        item.OriginalPaymentInformationId,
                        payment.PaymentInformationId,
                        StringComparison.Ordinal))
                {
                    return "Die Payment-ID im VoP-Report stimmt nicht mit dem Zahlungsauftrag überein.";
                }
                // NOTPROVIDED is the ISO 20022 placeholder for an absent end-to-end reference, so
                // it is skipped rather than compared.
                if (item.OriginalEndToEndId is { } endToEndId &&
                    endToEndId != "NOTPROVIDED" &&
                    !string.Equals(
                        endToEndId,
                        payment.EndToEndId,
                        StringComparison.Ordinal))
                {
                    return "Die End-to-End-ID im VoP-Report stimmt nicht mit dem Zahlungsauftrag überein.";
                }
                if (item.CreditorIban is { } reportedIban &&
                    !SameIban(reportedIban, payment.CreditorIban))
                {
                    return "Die Empfänger-IBAN im VoP-Report stimmt nicht mit dem Zahlungsauftrag überein.";
                }
            }
        }
        return null;
    }

    private static bool SameIban(string first, string second)
        => string.Equals(
            NormalizeIban(first),
            NormalizeIban(second),
            StringComparison.Ordinal);

    /// <summary>
    /// Spaces and case are ignored, so "de89 3704" and "DE893704" compare as equal.
    /// </summary>
    private static string NormalizeIban(string value)
        => new string(value.Where(static character => !char.IsWhiteSpace(character))
            .ToArray())
            .ToUpperInvariant();
}
