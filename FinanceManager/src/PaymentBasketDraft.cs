/*
 * Immutable basket entry for one transfer, optionally linked to the order it became. Its two flags
 * are derived from OrderState and decide whether the entry may be edited or removed.
 */
namespace Finance.Manager;

internal sealed record PaymentBasketDraft(
    long Id,
    int Revision,
    string ConnectionId,
    long AccountId,
    string DebtorIban,
    string CreditorName,
    string CreditorIban,
    decimal Amount,
    string Purpose,
    DateTimeOffset CreatedAt,
    long? OrderId = null,
    PaymentOrderState? OrderState = null,
    string? OrderSummary = null,
    bool IsInstant = false)
{
    /// <summary>
    /// An OutcomeUnknown entry may be removed but not edited.
    /// </summary>
    public bool CanRemoveFromBasket => this.IsEditable
        || this.OrderState == PaymentOrderState.OutcomeUnknown;

    /// <summary>
    /// A null state counts as editable, as do the five listed states.
    /// </summary>
    public bool IsEditable => this.OrderState is null
        or PaymentOrderState.Redirected
        or PaymentOrderState.Failed
        or PaymentOrderState.Rejected
        or PaymentOrderState.NotSubmitted
        or PaymentOrderState.Cancelled;
}
