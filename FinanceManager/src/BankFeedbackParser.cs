/*
 * Records that carry FinTS return messages tagged with their meaning and role, plus an assessment
 * that picks a primary message and adds the customer-facing title, explanation and recommended
 * action.
 */
using FinTs.Protocol;
using System.Linq;

namespace Finance.Manager;

/// <summary>
/// Pairs one raw bank return message with its classified meaning and its role within the response.
/// </summary>
public sealed record BankFeedbackItem(
    FinTsReturnMessage Message,
    BankFeedbackMeaning Meaning,
    BankFeedbackRole Role);

/// <summary>Kundenorientierte Zusammenfassung einer Bankrückmeldung.</summary>
public sealed record BankFeedbackAssessment(
    BankCommunicationOutcome Outcome,
    BankFeedbackItem? PrimaryMessage,
    System.Collections.Generic.IReadOnlyList<BankFeedbackItem> RelatedMessages,
    string CustomerTitle,
    string CustomerExplanation,
    BankFeedbackAction RecommendedAction,
    bool HasBankResponse)
{
    /// <summary>Hier ausgewählte und weitere gleichzeitig gemeldete Bankmeldungen.</summary>
    public System.Collections.Generic.IEnumerable<BankFeedbackItem> AllMessages =>
        PrimaryMessage is null ? RelatedMessages : RelatedMessages.Prepend(PrimaryMessage);
}
