/*
 * Turns the FinTS return messages of one bank exchange into a single assessment: an outcome, a
 * German headline and detail, a recommended action and a flag. Evaluate removes duplicate
 * messages, classifies each one through Meaning and sorts them with Priority. It then picks a
 * primary cause and labels every other item through Role relative to that cause. TransportFailure
 * builds the matching assessment when no FinTS answer could be read at all. The class holds no
 * state, so calls can come in any order.
 */
using FinTs.Protocol;

namespace Finance.Manager;

public static class BankFeedbackEvaluator
{
    /// <summary>
    /// Example: an error-class "9311" and a "9800" sort to priorities 10 and 30, so "9311" becomes
    /// the primary cause and "9800" is marked Consequence. The result is TemporarilyUnavailable
    /// with RetryLater.
    /// </summary>
    public static BankFeedbackAssessment Evaluate(IEnumerable<FinTsReturnMessage> source, string? institutionName = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Messages that agree on code, text, reference, scope and referenced segment collapse to
        // the first one; MessageClass is not part of the key.
        var messages = source
            .DistinctBy(message => (message.Code, message.Text, message.Reference, message.Scope, message.ReferencedSegmentNumber))
            .ToArray();
        // Empty input yields an unknown outcome with DoNotResubmit and the final flag false, the
        // same flag value TransportFailure returns.
        if (messages.Length == 0)
            return new(BankCommunicationOutcome.OutcomeUnknown,
                null,
                [],
                "Keine Bankrückmeldung empfangen",
                "Die Bank hat keine auswertbare FinTS-Rückmeldung geliefert.",
                BankFeedbackAction.DoNotResubmit,
                false);

        // Every item starts as Additional; OrderBy is stable, so items with equal priority keep
        // their deduplicated input order.
        var items = messages.Select(message => new BankFeedbackItem(
                message,
                Meaning(message.Code, message.MessageClass),
                BankFeedbackRole.Additional))
            .OrderBy(Priority)
            .ToArray();

        // The primary cause is the first item, in priority order, that has a rejecting meaning or
        // is error-class. Failing that, it is the first information or warning item, and failing
        // that, the first item overall.
        var primaryIndex = Array.FindIndex(items, item =>
            item.Meaning is BankFeedbackMeaning.AuthenticationRejected or BankFeedbackMeaning.ServiceUnavailable
                or BankFeedbackMeaning.DialogAborted or BankFeedbackMeaning.Rejected || item.Message.IsError);
        if (primaryIndex < 0)
            primaryIndex = Array.FindIndex(items, item =>
                item.Message.MessageClass is FinTsReturnMessageClass.Information or FinTsReturnMessageClass.Warning);
        if (primaryIndex < 0)
            primaryIndex = 0;

        // Records are copied by with, so the sorted array keeps its original roles while primary
        // and related get new ones.
        var primary = items[primaryIndex] with { Role = BankFeedbackRole.PrimaryCause };
        var related = items.Where((_, index) => index != primaryIndex)
            .Select(item => item with { Role = Role(item.Meaning, primary.Meaning) })
            .ToArray();
        // A null or blank institution name falls back to the word "Bank" so the German headlines
        // still read correctly; otherwise the trimmed name is used.
        var bank = string.IsNullOrWhiteSpace(institutionName) ? "Bank" : institutionName.Trim();

        // Specific meanings are tested before the error check, so only other error-class primaries
        // give ContactBank with the bank's own text. A warning anywhere among the items, not only
        // in the primary, turns success into SucceededWithWarning.
        return primary.Meaning switch
        {
            BankFeedbackMeaning.ServiceUnavailable => new(
                BankCommunicationOutcome.TemporarilyUnavailable,
                primary,
                related,
                $"PIN/TAN-System der {bank} nicht verfügbar",
                "Deshalb konnte die Authentifizierung nicht abgeschlossen und der Bankdialog nicht geöffnet werden.",
                BankFeedbackAction.RetryLater,
                true),
            BankFeedbackMeaning.AuthenticationRejected => new(
                BankCommunicationOutcome.Rejected,
                primary,
                related,
                "Anmeldung fehlgeschlagen",
                "Bitte prüfen Sie Ihre Anmeldedaten.",
                BankFeedbackAction.CheckCredentials,
                true),
            BankFeedbackMeaning.DialogAborted => new(
                BankCommunicationOutcome.Rejected,
                primary,
                related,
                $"Bankdialog mit der {bank} abgebrochen",
                "Die Bank konnte den FinTS-Dialog nicht eröffnen oder fortsetzen.",
                BankFeedbackAction.RetryLater,
                true),
            _ when primary.Message.IsError => new(
                BankCommunicationOutcome.Rejected,
                primary,
                related,
                $"Die {bank} hat den Vorgang abgelehnt",
                primary.Message.Text,
                BankFeedbackAction.ContactBank,
                true),
            _ when items.Any(item => item.Message.MessageClass == FinTsReturnMessageClass.Warning) => new(
                BankCommunicationOutcome.SucceededWithWarning,
                primary,
                related,
                $"Hinweis der {bank}",
                primary.Message.Text,
                BankFeedbackAction.None,
                true),
            _ => new(
                BankCommunicationOutcome.Succeeded,
                primary,
                related,
                $"Rückmeldung der {bank}",
                primary.Message.Text,
                BankFeedbackAction.None,
                true),
        };
    }

    /// <summary>
    /// The institution name is handled as in Evaluate, and the assessment carries no primary item
    /// and no related items.
    /// </summary>
    public static BankFeedbackAssessment TransportFailure(string institutionName, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var bank = string.IsNullOrWhiteSpace(institutionName) ? "Bank" : institutionName.Trim();
        return new(
            BankCommunicationOutcome.TransportFailed,
            null,
            [],
            $"Verbindung zur {bank} fehlgeschlagen",
            "Der Bankserver hat keine auswertbare FinTS-Antwort geliefert. Es liegt daher keine Bankmeldung mit Rückmeldungscode vor.",
            BankFeedbackAction.RetryLater,
            false);
    }

    /// <summary>
    /// Specific codes are checked before the message class, so "9800" maps to DialogAborted
    /// whatever its class. Other codes fall back to their class, and an unmatched class yields
    /// Unknown.
    /// </summary>
    private static BankFeedbackMeaning Meaning(string code, FinTsReturnMessageClass messageClass) => (code, messageClass) switch
    {
        ("9311", _) => BankFeedbackMeaning.ServiceUnavailable,
        ("9910", _) => BankFeedbackMeaning.AuthenticationRejected,
        ("9040", _) => BankFeedbackMeaning.AuthenticationRejected,
        ("9800", _) => BankFeedbackMeaning.DialogAborted,
        ("9050", _) => BankFeedbackMeaning.PartialFailure,
        (_, FinTsReturnMessageClass.Success) => BankFeedbackMeaning.Success,
        (_, FinTsReturnMessageClass.Information) => BankFeedbackMeaning.Information,
        (_, FinTsReturnMessageClass.Warning) => BankFeedbackMeaning.Warning,
        (_, FinTsReturnMessageClass.Error) => BankFeedbackMeaning.Rejected,
        _ => BankFeedbackMeaning.Unknown,
    };

    /// <summary>
    /// Lower numbers sort first. A rejection scoped to a segment (20) outranks a dialog abort (30)
    /// and a general rejection (40), and anything unrecognised sorts last at 130.
    /// </summary>
    private static int Priority(BankFeedbackItem item) => item.Meaning switch
    {
        BankFeedbackMeaning.AuthenticationRejected => 0,
        BankFeedbackMeaning.ServiceUnavailable => 10,
        BankFeedbackMeaning.DialogAborted => 30,
        BankFeedbackMeaning.Rejected when item.Message.Scope == FinTsReturnMessageScope.Segment => 20,
        BankFeedbackMeaning.Rejected => 40,
        BankFeedbackMeaning.PartialFailure => 80,
        BankFeedbackMeaning.Warning => 100,
        BankFeedbackMeaning.Information => 110,
        BankFeedbackMeaning.Success => 120,
        _ => 130,
    };

    /// <summary>
    /// PartialFailure items are always Summary, whatever the primary. With ServiceUnavailable as
    /// primary, AuthenticationRejected and DialogAborted items become Consequence, and the reverse
    /// pairing holds with AuthenticationRejected as primary.
    /// </summary>
    private static BankFeedbackRole Role(BankFeedbackMeaning meaning, BankFeedbackMeaning primary) => meaning switch
    {
        BankFeedbackMeaning.PartialFailure => BankFeedbackRole.Summary,
        BankFeedbackMeaning.AuthenticationRejected when primary == BankFeedbackMeaning.ServiceUnavailable
            => BankFeedbackRole.Consequence,
        BankFeedbackMeaning.DialogAborted when primary is BankFeedbackMeaning.ServiceUnavailable
                or BankFeedbackMeaning.AuthenticationRejected
            => BankFeedbackRole.Consequence,
        BankFeedbackMeaning.ServiceUnavailable when primary == BankFeedbackMeaning.AuthenticationRejected
            => BankFeedbackRole.Consequence,
        _ => BankFeedbackRole.Additional,
    };
}
