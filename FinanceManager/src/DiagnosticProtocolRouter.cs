/*
 * Sorts diagnostic log lines and turns them into German status text for the customer. Classify
 * decides whether a line goes to the send log only or to both channels, by ordinal prefix.
 * GetSeverity grades a line by case-insensitive keyword search in the fixed order error, warning,
 * success, then information. ToCustomerStatus maps a line to a sentence and pulls
 * semicolon-separated key=value fields out of it through Value. The only shared state is the
 * read-only prefix array, so every method is stateless.
 */
namespace Finance.Manager;

public static class DiagnosticProtocolRouter
{
    /// <summary>
    /// Matching against these prefixes is ordinal, so case must match exactly, and the last entry
    /// includes its trailing semicolon.
    /// </summary>
    private static readonly string[] CustomerStatusPrefixes =
    [
        "APP session-start",
        "APP session-complete",
        "APP normal login",
        "APP statements-start",
        "APP statements-complete",
        "APP historical-statements-complete",
        "APP balance-start",
        "APP balance-complete",
        "APP portfolio-complete",
        "APP live-vop response=Evaluated",
        "APP payment-not-submitted",
        "APP payment-post-submit",
        "APP instant-payment-direct-confirmation",
        "APP instant-payment-status-result",
        "APP instant-payment-turnover-result",
        "APP local-sepa-test;",
        "APP payment-failed"
    ];

    /// <summary>
    /// Only leading whitespace is removed before matching. For example, "  APP balance-complete;
    /// success=true" yields Both, while "APP balance request" yields Send.
    /// </summary>
    public static DiagnosticProtocolChannel Classify(string entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var normalized = entry.TrimStart();
        return CustomerStatusPrefixes.Any(prefix => normalized.StartsWith(prefix, StringComparison.Ordinal))
            ? DiagnosticProtocolChannel.Both
            : DiagnosticProtocolChannel.Send;
    }

    /// <summary>
    /// Keywords may appear anywhere in the line, and the first tier that matches wins. A line
    /// containing both "success=true" and "pending" is therefore a Warning. "cancel" also matches
    /// longer words such as "cancelled".
    /// </summary>
    public static BankProtocolSeverity GetSeverity(string entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (entry.Contains("class=Error", StringComparison.OrdinalIgnoreCase)
            || entry.Contains("success=false", StringComparison.OrdinalIgnoreCase)
            || entry.Contains("status=failed", StringComparison.OrdinalIgnoreCase)
            || entry.Contains("state=Rejected", StringComparison.OrdinalIgnoreCase)
            || entry.Contains("journal-state=OutcomeUnknown", StringComparison.OrdinalIgnoreCase))
            return BankProtocolSeverity.Error;
        if (entry.Contains("class=Warning", StringComparison.OrdinalIgnoreCase)
            || entry.Contains("pending", StringComparison.OrdinalIgnoreCase)
            || entry.Contains("awaiting", StringComparison.OrdinalIgnoreCase)
            || entry.Contains("cancel", StringComparison.OrdinalIgnoreCase))
            return BankProtocolSeverity.Warning;
        if (entry.Contains("success=true", StringComparison.OrdinalIgnoreCase)
            || entry.Contains("state=Completed", StringComparison.OrdinalIgnoreCase)
            || entry.Contains("journal-state=Completed", StringComparison.OrdinalIgnoreCase))
            return BankProtocolSeverity.Success;
        return BankProtocolSeverity.Information;
    }

    /// <summary>
    /// The line is trimmed at both ends, and the prefix checks run in order with the first match
    /// returning. Any line that matches none of them gets the closing generic sentence.
    /// </summary>
    public static string ToCustomerStatus(string entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var value = entry.Trim();
        // The trailing space in "BANK " keeps words that merely begin with BANK from matching.
        if (value.StartsWith("BANK ", StringComparison.Ordinal))
            return "Die Bank hat eine technische Rückmeldung geliefert.";
        if (value.StartsWith("APP session-start", StringComparison.Ordinal))
        {
            // A missing operation field makes Value return null, which OperationTitle turns into
            // "Bankvorgang".
            var operation = Value(value, "operation");
            return IsSimulation(value)
                ? "Die lokale Zahlungssimulation wurde gestartet. Es wird keine Bankverbindung hergestellt."
                : OperationTitle(operation) + " wurde bei der Bank gestartet.";
        }
        if (value.StartsWith("APP session-complete", StringComparison.Ordinal))
        {
            var operation = Value(value, "operation");
            // The key lookup ignores case, but the values are compared exactly, so "Basket" does
            // not get the basket title.
            var title = operation == "account-values" && Value(value, "source") == "basket"
                ? "Kontostandabruf im Auftragskorb"
                : OperationTitle(operation);
            // Success is judged by a substring anywhere in the line, not by a parsed field.
            return value.Contains("success=true", StringComparison.OrdinalIgnoreCase)
                ? title + " wurde erfolgreich abgeschlossen."
                : title + " konnte nicht vollständig abgeschlossen werden.";
        }
        if (value.StartsWith("APP normal login", StringComparison.Ordinal))
            return "Die Anmeldung bei der Bank war erfolgreich.";
        if (value.StartsWith("APP credential-resolved", StringComparison.Ordinal))
            return "Die geschützten Zugangsdaten wurden für diesen Bankkontakt bereitgestellt.";
        if (value.StartsWith("APP credential-required", StringComparison.Ordinal))
            return "Für den Bankkontakt wurden Zugangsdaten angefordert; noch wurde nichts gesendet.";
        if (value.StartsWith("APP statements-start", StringComparison.Ordinal))
            return "Der Umsatzabruf für Konto " + (Value(value, "account-index") ?? "—") + " wurde vorbereitet.";
        if (value.StartsWith("APP balance-start", StringComparison.Ordinal))
            return "Der Kontostandabruf wurde vorbereitet.";
        if (value.StartsWith("APP balance request", StringComparison.Ordinal))
            return "Der Kontostand wurde bei der Bank angefordert.";
        if (value.StartsWith("APP balance-complete", StringComparison.Ordinal))
            return value.Contains("success=true", StringComparison.OrdinalIgnoreCase)
                ? "Kontostand und verfügbare Beträge wurden erfolgreich verarbeitet."
                : "Der Kontostandabruf konnte nicht vollständig verarbeitet werden.";
        if (value.StartsWith("APP statement request", StringComparison.Ordinal))
            return "Die Umsätze wurden bei der Bank angefordert.";
        if (value.StartsWith("APP historical-statements-complete", StringComparison.Ordinal))
            return "Historische Umsätze wurden empfangen (" + (Value(value, "transactions") ?? "0") + " Buchungen).";
        if (value.StartsWith("APP statements-complete", StringComparison.Ordinal))
            return "Der Umsatzabruf wurde abgeschlossen (" + (Value(value, "transactions") ?? "0") + " Buchungen).";
        // Result values are matched case-sensitively, and an unrecognised or missing result falls
        // back to the generic answer.
        if (value.StartsWith("APP live-vop response=Evaluated", StringComparison.Ordinal))
            return (Value(value, "result") ?? string.Empty) switch
            {
                "Match" => "Die Bank bestätigt: Empfängername und IBAN stimmen überein.",
                "CloseMatch" => "Die Bank meldet eine teilweise Übereinstimmung von Empfängername und IBAN.",
                "NoMatch" => "Die Bank meldet: Empfängername und IBAN stimmen nicht überein.",
                "NotApplicable" => "Die Empfängerprüfung konnte für diesen Auftrag nicht durchgeführt werden.",
                "Pending" => "Die Empfängerprüfung ist noch nicht abgeschlossen.",
                _ => "Die Bank hat die Empfängerprüfung beantwortet."
            };
        if (value.StartsWith("APP payment-not-submitted", StringComparison.Ordinal))
            return "Der Zahlungsauftrag wurde nicht an die Bank übermittelt.";
        if (value.StartsWith("APP payment-post-submit", StringComparison.Ordinal))
        {
            // Simulated runs are checked first so that they never receive the wording for real
            // bank states.
            if (IsSimulation(value))
                return Value(value, "journal-state") switch
                {
                    "Completed" => "Die lokale Zahlungssimulation wurde erfolgreich abgeschlossen.",
                    "Rejected" => "Die lokale Zahlungssimulation wurde abgelehnt.",
                    _ => "Die lokale Zahlungssimulation wurde verarbeitet."
                };
            // Missing or unknown journal states fall back to the neutral "processed" sentence.
            return (Value(value, "journal-state") ?? string.Empty) switch
            {
                "Accepted" => "Die Bank hat den Zahlungsauftrag angenommen. Buchung und Wertstellung können noch ausstehen.",
                "Completed" => "Die Bank hat den Zahlungsauftrag erfolgreich abgeschlossen.",
                "Debited" => "Der Betrag wurde dem Konto belastet.",
                "AwaitingBankStatus" => "Die Bank hat die Freigabe bestätigt; der endgültige Status ist noch offen.",
                "DebitPending" => "Die Belastung ist vorgemerkt.",
                "Rejected" => "Die Bank hat den Zahlungsauftrag abgelehnt.",
                "OutcomeUnknown" => "Der Ausgang des Zahlungsauftrags ist noch unklar. Bitte nicht erneut senden.",
                _ => "Der Zahlungsauftrag wurde verarbeitet."
            };
        }
        if (value.StartsWith("APP instant-payment-direct-confirmation", StringComparison.Ordinal))
            return "Die Bank hat die Echtzeitüberweisung direkt bestätigt.";
        if (value.StartsWith("APP instant-payment-status-result", StringComparison.Ordinal))
            return Value(value, "state") switch
            {
                "Completed" => "Die Bank hat die Ausführung der Echtzeitüberweisung bestätigt.",
                "Rejected" => "Die Bank hat die Echtzeitüberweisung abgelehnt.",
                _ => "Die Statusprüfung der Echtzeitüberweisung konnte nicht abgeschlossen werden. Der Bankstatus bleibt offen."
            };
        if (value.StartsWith("APP instant-payment-turnover-result", StringComparison.Ordinal))
            return (Value(value, "bank-state") ?? string.Empty) switch
            {
                "Completed" => "Die Bank hat die Ausführung der Echtzeitüberweisung bestätigt.",
                "Rejected" => "Die Bank hat die Echtzeitüberweisung abgelehnt.",
                _ => "Der Umsatzabgleich endete mit dem Status „" + (Value(value, "status") ?? "Unbekannt") + "“."
            };
        if (value.StartsWith("APP local-sepa-test;", StringComparison.Ordinal))
        {
            // Because Value stops at the next semicolon, the result text cannot itself contain a
            // semicolon.
            var result = Value(value, "result") ?? string.Empty;
            if (result.Contains("Kontrollansicht lokal vorbereitet", StringComparison.Ordinal))
                return "Die Überweisung wurde lokal vorbereitet. Es wurde noch nichts an die Bank gesendet.";
            // The text after the prefix is shown directly. For example, "result=Auftragsjournal:
            // gespeichert" yields "gespeichert".
            if (result.StartsWith("Auftragsjournal:", StringComparison.Ordinal))
                return result["Auftragsjournal:".Length..].Trim();
            return string.IsNullOrWhiteSpace(result) ? "Lokaler Zahlungsschritt abgeschlossen." : result;
        }
        if (value.StartsWith("APP payment-failed", StringComparison.Ordinal))
            return "Der Zahlungsvorgang wurde wegen eines technischen Problems beendet.";
        return "Technische Einzelheiten sind im Sendeprotokoll dokumentiert.";
    }

    /// <summary>
    /// The simulation field must equal "true", ignoring case; an absent field counts as false.
    /// </summary>
    private static bool IsSimulation(string entry) => string.Equals(Value(entry, "simulation"), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matching is done on the lower-cased value, but an unknown operation is returned in its
    /// original spelling.
    /// </summary>
    public static string OperationTitle(string? operation) => operation?.ToLowerInvariant() switch
    {
        "statements" => "Umsatzabruf",
        "balance" or "account-values" => "Kontostandabruf",
        "portfolio" => "Depotabruf",
        "payment" => "Zahlungsauftrag",
        "connect-bank" => "Einrichtung des Bankzugangs",
        "discover-tan-methods" => "Abruf der TAN-Verfahren",
        "" or null => "Bankvorgang",
        _ => operation
    };

    /// <summary>
    /// The search is a plain substring match that ignores case, and the first hit wins. Key "state"
    /// therefore also matches inside "journal-state=".
    /// </summary>
    public static string? Value(string entry, string key)
    {
        var marker = key + "=";
        var start = entry.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
            return null;
        start += marker.Length;
        // The value runs to the next semicolon or the end of the line and is then trimmed. So
        // "operation=payment; success=true" gives "payment", whereas without the semicolon it
        // would give "payment success=true".
        var end = entry.IndexOf(';', start);
        return entry[start..(end < 0 ? entry.Length : end)].Trim();
    }
}
