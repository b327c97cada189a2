/*
 * Turns the facts of one payment attempt into a PaymentOutcomeAssessment: the request segment
 * code, the VOP evaluation, the decoupled authorization state and the instant-payment details. The
 * assessment holds a state, a German title and message, and a positive flag. The checks run in a
 * fixed order. A bank error that arrives with no VOP response and no TAN challenge wins first.
 * Next comes an unconfirmed NoMatch or CloseMatch name result. Last, the authorization state is
 * combined with whether the request was instant. Any case left unmatched becomes OutcomeUnknown,
 * whose message tells the user not to send again.
 */
namespace Finance.Manager;

using System.Linq;
using FinTs.Core;
using FinTs.Protocol;

/// <summary>
/// A user-facing assessment of what is known about a payment after the VOP step
/// and the subsequent bank interaction.
/// </summary>
public sealed record PaymentOutcomeAssessment(
    PaymentOrderState State,
    string Title,
    string Message,
    bool IsPositive);

/// <summary>
/// Translates the protocol facts of a payment interaction into an outcome the
/// application can show and persist.
/// </summary>
public static class PaymentOutcomeEvaluator
{
    /// <summary>
    /// Reads only its arguments and returns a new record. The instant status flag and the order id
    /// only change the result when the state is Completed or Pending.
    /// </summary>
    public static PaymentOutcomeAssessment Evaluate(
        SegmentCode requestCode,
        FinTsVopResponseEvaluation vopEvaluation,
        FinTsVopDecoupledAuthorizationState? bankState,
        bool instantStatusRequestSent,
        string? instantPaymentOrderId,
        bool mismatchExplicitlyAuthorized = false,
        FinTsVopBankResponseEvaluation? initialBankResponse = null)
    {
        // When vopEvaluation is null, the `is` pattern fails and this is false. A user-authorized
        // mismatch also gives false. Example: CloseMatch with mismatchExplicitlyAuthorized left
        // false gives true.
        var rfvMismatch =
            mismatchExplicitlyAuthorized == false &&
            vopEvaluation?.OverallResultCode
                is FinTsVopResultCode.NoMatch
                or FinTsVopResultCode.CloseMatch;

        // The property pattern also requires initialBankResponse to be non-null. Because this
        // check runs before the mismatch check, such a bank rejection outranks a name mismatch.
        if (initialBankResponse is
            { Status: FinTsVopBankResponseEvaluationStatus.MissingVopResponse, VopResponse: null, TanChallenge: null }
            && initialBankResponse.ReturnMessages.Any(message => message.IsError))
        {
            // Takes the first error text that is not blank after trimming. It is null when every
            // error text is blank.
            var bankReason = initialBankResponse.ReturnMessages
                .Where(message => message.IsError)
                .Select(message => message.Text.Trim())
                .FirstOrDefault(text => string.IsNullOrWhiteSpace(text) == false);
            // Without a usable reason, the generic sentence is used. Otherwise the bank's text is
            // placed between the two sentence parts.
            return new PaymentOutcomeAssessment(
                PaymentOrderState.Rejected,
                "Zahlungsauftrag abgelehnt",
                string.IsNullOrWhiteSpace(bankReason)
                    ? "Die Bank hat die Zahlungsnachricht abgelehnt. Der Auftrag wurde nicht ausgeführt und kann nach Korrektur neu erstellt werden."
                    : "Die Bank hat die Zahlungsnachricht abgelehnt: " + bankReason + " Der Auftrag wurde nicht ausgeführt und kann nach Korrektur neu erstellt werden.",
                IsPositive: false);
        }

        // An explicit user confirmation outranks the advisory RFV grades.
        if (rfvMismatch)
        {
            // vopEvaluation is non-null here, because rfvMismatch can only be true for a non-null
            // evaluation. SingleResult may still be null, which leaves no reported name.
            var reportedName = vopEvaluation.SingleResult?.DifferentName;
            // Only CloseMatch gets the partial-match wording. NoMatch, the only other way to reach
            // this point, gets the full-mismatch text.
            var mismatchMessage = vopEvaluation.OverallResultCode == FinTsVopResultCode.CloseMatch
                ? "Der von der Bank geprüfte Empfängername stimmt nur teilweise mit Ihrer Eingabe überein."
                : "Der von der Bank geprüfte Empfängername stimmt nicht mit Ihrer Eingabe überein.";
            // The bank-reported name is appended only when it has visible content.
            if (string.IsNullOrWhiteSpace(reportedName) == false)
                mismatchMessage += " Von der Bank gemeldeter Name: " + reportedName + ".";
            return new PaymentOutcomeAssessment(
                PaymentOrderState.RecipientVerificationFailed,
                "Empfängerprüfung nicht bestanden",
                mismatchMessage + " Der Zahlungsauftrag wurde nicht freigegeben.",
                IsPositive: false);
        }

        // An exact, case-sensitive match on the segment code value decides the instant path.
        var instant = requestCode.Value == "HKIPZ";
        // The arms are tried top to bottom. Example: Completed, HKIPZ, no status request sent and
        // order id present skips the first two arms and yields Completed with the "ausgeführt"
        // text. Pending without instant and without an order id, a null state, or any other state
        // falls through to OutcomeUnknown.
        return bankState switch
        {
            FinTsVopDecoupledAuthorizationState.Completed when instant == false
                => new PaymentOutcomeAssessment(
                    PaymentOrderState.Accepted,
                    "Überweisung beauftragt",
                    "Die Bank hat den Standardauftrag angenommen. Buchung und Wertstellung können noch ausstehen.",
                    IsPositive: true),
            FinTsVopDecoupledAuthorizationState.Completed when instantStatusRequestSent
                => new PaymentOutcomeAssessment(
                    PaymentOrderState.Completed,
                    "Echtzeitüberweisung abgeschlossen",
                    "Die Bank hat die Ausführung der Echtzeitüberweisung über HKIPS/HIIPS bestätigt.",
                    IsPositive: true),
            FinTsVopDecoupledAuthorizationState.Completed when instantPaymentOrderId is not null
                => new PaymentOutcomeAssessment(
                    PaymentOrderState.Completed,
                    "Echtzeitüberweisung ausgeführt",
                    "Die Bank hat den Auftrag als ausgeführt bestätigt und eine bankseitige Auftrags-ID geliefert. Der Betrag wurde zur sofortigen Übertragung an die Empfängerbank angewiesen.",
                    IsPositive: true),
            FinTsVopDecoupledAuthorizationState.Completed when instant
                => new PaymentOutcomeAssessment(
                    PaymentOrderState.AwaitingBankStatus,
                    "Echtzeitstatus noch offen",
                    "Die Bank hat die Freigabe bestätigt, aber keinen eindeutigen HIIPS-Ausführungsstatus geliefert. Bitte den Umsatz kontrollieren und nicht erneut senden.",
                    IsPositive: false),
            FinTsVopDecoupledAuthorizationState.Rejected
                => new PaymentOutcomeAssessment(
                    PaymentOrderState.Rejected,
                    "Überweisung abgelehnt",
                    "Die Bank hat den Zahlungsauftrag oder seine Freigabe abgelehnt.",
                    IsPositive: false),
            FinTsVopDecoupledAuthorizationState.Pending when instant || instantPaymentOrderId is not null
                => new PaymentOutcomeAssessment(
                    PaymentOrderState.AwaitingBankStatus,
                    "Echtzeitstatus noch offen",
                    "Der Echtzeitauftrag wurde angenommen, sein Ausführungsstatus ist aber noch nicht eindeutig. Bitte nicht erneut senden.",
                    IsPositive: false),
            _ => new PaymentOutcomeAssessment(
                PaymentOrderState.OutcomeUnknown,
                "Ausgang der Überweisung unklar",
                "Der Bankkontakt wurde begonnen, aber der Ausgang ist nicht eindeutig. Bitte die Umsätze kontrollieren und nicht erneut senden.",
                IsPositive: false)
        };
    }
}
