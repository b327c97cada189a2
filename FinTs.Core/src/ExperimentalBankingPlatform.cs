/*
 * Turns a bank's FinTS return codes and an already parsed VoP response into one next action with a
 * German reason text, and defines records that carry a parsed ISO 20022 VoP status report and its
 * items. Evaluate snapshots the return messages, flags specific codes by exact match, then runs an
 * ordered chain of checks in which the first matching rule decides the action. The parsed response
 * state is only read, never changed. The records hold data only and take no part in the
 * evaluation.
 */
namespace FinTs.Core;

/// <summary>
/// Applies bank return codes to VoP response handling.
/// </summary>
public static class FinTsVopReturnCodeEvaluator
{
    /// <summary>
    /// Evaluates the bank return codes together with the parsed VoP response.
    /// The parsed validation classification is not overwritten; return codes may
    /// still enforce the current user decision and business-process phase.
    /// </summary>
    public static FinTsVopReturnCodeEvaluation Evaluate(
        IEnumerable<FinTs.Protocol.FinTsReturnMessage> returnMessages,
        FinTsVopResponseEvaluation response,
        bool hasTanChallenge,
        FinTsVopUserDecision userDecision = FinTsVopUserDecision.None)
    {
        ArgumentNullException.ThrowIfNull(returnMessages);
        ArgumentNullException.ThrowIfNull(response);
        if (!Enum.IsDefined(userDecision))
        {
            throw new ArgumentOutOfRangeException(nameof(userDecision));
        }

        // The sequence is materialized once so that every Has lookup, the error check and the
        // returned result all see the same snapshot, even if the caller passes a lazy sequence.
        var messages = returnMessages.ToArray();
        var noNameDeviation = Has(messages, "0025");
        var reviewRequested = Has(messages, "3090");
        var authorizationNotRequired = Has(messages, "3091");
        var processing = Has(messages, "3093");
        var complete = Has(messages, "3094");
        var scaExempt = Has(messages, "3076");
        // The local function captures the code flags, so every outcome carries the same flags and
        // message array and differs only in action and reason.
        FinTsVopReturnCodeEvaluation Result(
            FinTsVopNextAction action,
            string reason) =>
            new(
                action,
                noNameDeviation,
                reviewRequested,
                authorizationNotRequired,
                processing,
                complete,
                scaExempt,
                messages,
                reason);
        // Unlike the other flags, 3945 only steers the decision and is not stored in the result.
        var decisionRequired = Has(messages, "3945");

        // Error codes outrank everything else, so a response that contains 3093 together with an
        // error still yields Rejected rather than AwaitOrPoll.
        if (messages.Any(message => message.IsError))
        {
            return Result(
                FinTsVopNextAction.Rejected,
                "Die Bankantwort enthält mindestens einen Fehlercode.");
        }

        // An unfinished check is handled before validity and user decisions, so any decision
        // supplied while the check is pending or polling is ignored.
        if (processing || response.State is FinTsVopResponseState.PollingRequired
            or FinTsVopResponseState.Pending)
        {
            return Result(
                FinTsVopNextAction.AwaitOrPoll,
                "Die VoP-Prüfung ist noch in Bearbeitung; nur Warten oder gebundenes Polling ist zulässig.");
        }

        if (response.State == FinTsVopResponseState.InvalidResponse)
        {
            return Result(
                FinTsVopNextAction.Blocked,
                "Die HIVPP-Antwort ist nicht sicher auswertbar.");
        }
        // 3091 is accepted only together with a Match state; any other state, including
        // NoMatch-like outcomes, makes it contradictory.
        if (authorizationNotRequired
            && response.State != FinTsVopResponseState.Match)
        {
            return Result(
                FinTsVopNextAction.Blocked,
                "Rückmeldung 3091 ist ohne ein eindeutiges VoP-Match widersprüchlich.");
        }
        if (authorizationNotRequired && decisionRequired)
        {
            return Result(
                FinTsVopNextAction.Blocked,
                "3091 und 3945 verlangen widersprüchliche VoP-Fortsetzungen.");
        }
        // Without a user decision, the result is always shown first, even when 3091 and a Match
        // would otherwise allow continuing; only the reason text changes when 3090 is present.
        if (userDecision == FinTsVopUserDecision.None)
        {
            return Result(
                FinTsVopNextAction.DisplayResult,
                reviewRequested
                    ? "Die Bank verlangt mit 3090 die Anzeige und Prüfung des VoP-Ergebnisses."
                    : "Das VoP-Ergebnis muss vor jedem Freigabeschritt angezeigt werden.");
        }
        if (userDecision == FinTsVopUserDecision.Cancel)
        {
            return Result(
                FinTsVopNextAction.Cancelled,
                "Der Benutzer hat die Zahlung nach Anzeige des VoP-Ergebnisses abgebrochen.");
        }
        // Cancel returns earlier and does not need a VoP ID, but every confirmed continuation
        // does.
        if (response.VopId is null)
        {
            return Result(
                FinTsVopNextAction.Blocked,
                "Für die bestätigte Fortsetzung fehlt die endgültige VoP-ID aus HIVPP.");
        }
        // The decision-required path is checked before the 3091 path. A name deviation needs a new
        // HKTAN, which contradicts an SCA exemption (3076) and is therefore blocked.
        if (decisionRequired || response.State == FinTsVopResponseState.UserDecisionRequired)
        {
            return scaExempt
                ? Result(
                    FinTsVopNextAction.Blocked,
                    "Eine Namensabweichung beziehungsweise 3945 verlangt einen neuen HKTAN; gleichzeitig meldet 3076, dass keine SCA erforderlich ist.")
                : Result(
                    FinTsVopNextAction.ResubmitPaymentWithVopAuthorizationAndNewChallenge,
                    "Der bestätigte Auftrag muss mit HKVPA, unverändertem Zahlungsauftrag und neuem HKTAN erneut eingereicht werden.");
        }
        // Example: 3091 with a Match, a confirming decision, no 3076 and hasTanChallenge true
        // gives SubmitTanResponseOnly; with 3076 instead, the bank completes on its own.
        if (authorizationNotRequired)
        {
            return scaExempt
                ? Result(
                    FinTsVopNextAction.AwaitBankCompletion,
                    "3091 macht HKVPA entbehrlich und 3076 macht eine HKTAN-Antwort entbehrlich.")
                : hasTanChallenge
                    ? Result(
                        FinTsVopNextAction.SubmitTanResponseOnly,
                        "Nach 3091 ist ausschließlich die vorhandene HITAN-Challenge zu beantworten.")
                    : Result(
                        FinTsVopNextAction.Blocked,
                        "3091 verlangt nur eine TAN-Fortsetzung, aber die Bankantwort enthält keine HITAN-Challenge.");
        }
        // This fallback is reached only when neither 3091 nor a decision requirement applies. 3076
        // removes the TAN input, otherwise an existing HITAN challenge is required.
        return scaExempt
            ? Result(
                FinTsVopNextAction.SubmitVopAuthorization,
                "HKVPA, der unverändert gebundene Zahlungsauftrag und HKTAN-Prozess 4 sind erforderlich; aufgrund 3076 ist keine TAN-Eingabe erforderlich.")
            : hasTanChallenge
                ? Result(
                    FinTsVopNextAction.SubmitVopAuthorizationAndTan,
                    "Der bestätigte Auftrag benötigt HKVPA und die Antwort auf die HITAN-Challenge.")
                : Result(
                    FinTsVopNextAction.Blocked,
                    "Für HKVPA mit TAN-Freigabe fehlt die HITAN-Challenge.");
    }

    /// <summary>
    /// The comparison is ordinal and exact, so codes carrying extra whitespace or a different
    /// format do not match.
    /// </summary>
    private static bool Has(IEnumerable<FinTs.Protocol.FinTsReturnMessage> messages, string code) =>
        messages.Any(message => string.Equals(message.Code, code, StringComparison.Ordinal));
}

/// <summary>
/// View of an ISO 20022 VoP status report.
/// </summary>
public sealed record FinTsVopStatusReport(
    string MessageId,
    DateTimeOffset? CreationTime,
    string OriginalMessageId,
    string OriginalMessageName,
    FinTs.Protocol.FinTsVopResultCode? GroupResultCode,
    IReadOnlyList<string> GroupAdditionalInformation,
    IReadOnlyList<FinTsVopStatusReportItem> Items,
    bool UsedMissingNamespaceCompatibility);

/// <summary>
/// One VoP result item of a status report.
/// </summary>
public sealed record FinTsVopStatusReportItem(
    string? OriginalPaymentInformationId,
    string? OriginalEndToEndId,
    string? OriginalUetr,
    FinTs.Protocol.FinTsVopResultCode ResultCode,
    string? CreditorIban,
    string? OriginalCreditorName,
    decimal? Amount,
    string? Currency,
    IReadOnlyList<string> RemittanceInformation,
    IReadOnlyList<string> AdditionalInformation,
    bool IsPaymentInformationAggregate);
