/*
 * Immutable records carrying the results of CAMT statement retrieval: single transactions, an
 * internal per-document summary, a per-statement summary split into booked and pending parts, and
 * an overall evaluation with return messages and an optional continuation token.
 * FinTsCamtTransaction writes out its constructor and Deconstruct by hand, so it keeps positional
 * construction and deconstruction while replacing ToString. No parsing happens here; these types
 * only hold values.
 */
using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>
/// Internal per-document result whose date range is nullable, so code merging documents must handle
/// a missing earliest or latest date.
/// </summary>
internal sealed record FinTsCamtDocumentSummary(
    int Entries,
    DateOnly? EarliestDate,
    DateOnly? LatestDate,
    IReadOnlyList<FinTsCamtTransaction> Transactions);

public sealed record FinTsCamtTransaction
{
    /// <summary>
    /// Parameters are assigned one-to-one to the init properties of the same name, in the same
    /// order Deconstruct uses, so positional construction and deconstruction stay symmetric.
    /// </summary>
    public FinTsCamtTransaction(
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
        string? BankTransactionCode)
    {
        this.Status = Status;
        this.BookingDate = BookingDate;
        this.ValueDate = ValueDate;
        this.Amount = Amount;
        this.Currency = Currency;
        this.CreditDebitIndicator = CreditDebitIndicator;
        this.IsReversal = IsReversal;
        this.PartnerName = PartnerName;
        this.PartnerIban = PartnerIban;
        this.RemittanceInformation = RemittanceInformation;
        this.EndToEndId = EndToEndId;
        this.AccountServicerReference = AccountServicerReference;
        this.BankTransactionCode = BankTransactionCode;
    }
    public FinTsCamtBookingStatus Status { get; init; }
    public DateOnly? BookingDate { get; init; }
    public DateOnly? ValueDate { get; init; }
    /// <summary>
    /// SignedAmount ignores the stored sign for Debit or Credit, e.g. 12.50 with Debit gives -12.50
    /// and -12.50 with Credit gives 12.50; with any other indicator the value is returned
    /// unchanged, and null stays null.
    /// </summary>
    public decimal? Amount { get; init; }
    public string? Currency { get; init; }
    public FinTsCreditDebitIndicator CreditDebitIndicator { get; init; }
    public bool IsReversal { get; init; }
    public string? PartnerName { get; init; }
    public string? PartnerIban { get; init; }
    public string? RemittanceInformation { get; init; }
    public string? EndToEndId { get; init; }
    public string? AccountServicerReference { get; init; }
    public string? BankTransactionCode { get; init; }

    /// <summary>
    /// Booked amount with debits negative and credits positive.
    /// </summary>
    public decimal? SignedAmount => Amount switch
    {
        not null when CreditDebitIndicator == FinTsCreditDebitIndicator.Debit => -Math.Abs(Amount.Value),
        not null when CreditDebitIndicator == FinTsCreditDebitIndicator.Credit => Math.Abs(Amount.Value),
        _ => Amount
    };

    /// <summary>
    /// Adding or reordering a property requires updating this method and the constructor together,
    /// or positional deconstruction will bind values to the wrong variables.
    /// </summary>
    public void Deconstruct(
        out FinTsCamtBookingStatus Status,
        out DateOnly? BookingDate,
        out DateOnly? ValueDate,
        out decimal? Amount,
        out string? Currency,
        out FinTsCreditDebitIndicator CreditDebitIndicator,
        out bool IsReversal,
        out string? PartnerName,
        out string? PartnerIban,
        out string? RemittanceInformation,
        out string? EndToEndId,
        out string? AccountServicerReference,
        out string? BankTransactionCode)
    {
        Status = this.Status;
        BookingDate = this.BookingDate;
        ValueDate = this.ValueDate;
        Amount = this.Amount;
        Currency = this.Currency;
        CreditDebitIndicator = this.CreditDebitIndicator;
        IsReversal = this.IsReversal;
        PartnerName = this.PartnerName;
        PartnerIban = this.PartnerIban;
        RemittanceInformation = this.RemittanceInformation;
        EndToEndId = this.EndToEndId;
        AccountServicerReference = this.AccountServicerReference;
        BankTransactionCode = this.BankTransactionCode;
    }

    /// <summary>
    /// Only Status and BookingDate appear, with a null date formatting as empty text, so amounts,
    /// partner names, IBANs and remittance text stay out of logs.
    /// </summary>
    public override string ToString() => $"FinTS transaction ({Status}, {BookingDate:yyyy-MM-dd}, details redacted)";
}

/// <summary>
/// Transactions defaults to null when omitted, so consumers must null-check it, unlike the non-null
/// list in the internal document summary.
/// </summary>
public sealed record FinTsCamtStatementSummary(
    string Format,
    int BookedDocumentCount,
    int PendingDocumentCount,
    int BookedEntryCount,
    int PendingEntryCount,
    DateOnly? EarliestBookingDate,
    DateOnly? LatestBookingDate,
    IReadOnlyList<FinTsCamtTransaction>? Transactions = null);

/// <summary>
/// ContinuationToken defaults to null when the caller does not supply one.
/// </summary>
public sealed record FinTsCamtStatementEvaluation(
    FinTsCamtStatementEvaluationStatus Status,
    IReadOnlyList<FinTsCamtStatementSummary> Statements,
    IReadOnlyList<FinTsReturnMessage> ReturnMessages,
    string? ContinuationToken = null);
