/*
 * Holds one retrieved bank transaction as an immutable record and derives a signed amount and a
 * best-available date from its raw fields.
 */
using System;
using FinTs.Core;

namespace Finance.Manager;

public sealed record StoredTransaction(
    string Id,
    long AccountId,
    string ConnectionId,
    string InstitutionName,
    string AccountName,
    string AccountIdentifier,
    FinTsCamtBookingStatus Status,
    DateOnly? BookingDate,
    DateOnly? ValueDate,
    decimal? Amount,
    string? Currency,
    FinTsCreditDebitIndicator CreditDebitIndicator,
    bool IsReversal,
    string? PartnerName,
    string? PartnerIban,
    string? RemittanceInformation,
    string? EndToEndId,
    string? AccountServicerReference,
    string? BankTransactionCode,
    string? Category,
    DateTimeOffset RetrievedAt,
    long? CategoryId = null)
{
    /// <summary>
    /// The sign comes from the indicator, not Amount: debit with 12.50 or -12.50 gives -12.50,
    /// credit gives 12.50, and any other indicator keeps Amount unchanged.
    /// </summary>
    public decimal? SignedAmount =>
        Amount is null
            ? null
            : CreditDebitIndicator == FinTsCreditDebitIndicator.Debit
                ? -Math.Abs(Amount.Value)
                : CreditDebitIndicator == FinTsCreditDebitIndicator.Credit
                    ? Math.Abs(Amount.Value)
                    : Amount.Value;

    /// <summary>
    /// Falls back from booking date to value date; only pending entries lacking both use
    /// RetrievedAt's local calendar day, otherwise null.
    /// </summary>
    public DateOnly? EffectiveDate =>
        BookingDate
        ?? ValueDate
        ?? (Status == FinTsCamtBookingStatus.Pending ? DateOnly.FromDateTime(RetrievedAt.ToLocalTime().Date) : null);
}
