/*
 * Turns a rejected FinTS payment initialization into a NotSubmitted assessment with a German
 * customer message, or returns null when that case does not apply.
 */
using FinTs.Client;
using FinTs.Core;
using FinTs.Protocol;

namespace Finance.Manager;

public static class PaymentInitializationFailureEvaluator
{
    public static PaymentOutcomeAssessment? Evaluate(FinTsKnownAccessProbeResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // If either Vop request flag is set, null is returned even for a rejection, because the
        // text built below states that the order was not transmitted to the bank.
        if (result.InitializationStatus != FinTsInitializationEvaluationStatus.Rejected
            || result.VopInitialRequestSent
            || result.VopAuthorizationRequestSent)
        {
            return null;
        }

        // A null message list is evaluated as empty.
        var feedback = BankFeedbackEvaluator.Evaluate(result.InitializationReturnMessages ?? []);
        // Codes are deduplicated in first-seen order, so messages with codes A, A, B add
        // "Bankmeldungen: A, B." to the details.
        var codes = feedback.AllMessages.Select(item => item.Message.Code).Distinct().ToArray();
        var details = feedback.CustomerExplanation + " Der Zahlungsauftrag wurde nicht an die Bank übermittelt.";
        if (codes.Length != 0)
        {
            details += " Bankmeldungen: " + string.Join(", ", codes) + ".";
        }

        return new PaymentOutcomeAssessment(
            PaymentOrderState.NotSubmitted,
            "Zahlungsauftrag nicht gesendet",
            details,
            false);
    }
}
