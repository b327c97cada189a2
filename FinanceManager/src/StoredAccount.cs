using System;
using System.Collections.Generic;
using FinTs.Protocol;
using System.Linq;

namespace Finance.Manager;

/// <summary>
/// Persisted bank account.
/// </summary>
/// <param name="Id">Local database identifier.</param>
/// <param name="KernelIndex">Index within the dialog response.</param>
/// <param name="Iban">IBAN, when the bank supplies it.</param>
/// <param name="AccountNumber">National account number, when the bank supplies it.</param>
/// <param name="Name">Customer-visible name supplied by the bank.</param>
/// <param name="Currency">Account currency, when the bank supplies it.</param>
/// <param name="Kind">Kind of the account.</param>
/// <param name="SupportsBalanceRetrieval">Whether a single-call HKSAL query is supported.</param>
/// <param name="SupportsPortfolioRetrieval">Whether a single-call HKWPD query is supported.</param>
/// <param name="FinTsInformation">Account information supplied by the bank.</param>
/// <param name="IsArchived">Whether the account is explicitly withheld from normal views and queries.</param>
/// <param name="OwnerName">Name of the account owner.</param>
public sealed record StoredAccount(
    long Id,
    int? KernelIndex,
    string? Iban,
    string? AccountNumber,
    string? Name,
    string? Currency,
    decimal? Balance,
    string? BalanceCurrency,
    DateOnly? BalanceDate,
    DateTimeOffset? LastBalanceAt,
    StoredAccountKind Kind,
    bool SupportsBalanceRetrieval,
    bool SupportsPortfolioRetrieval,
    decimal? AvailableAmount,
    string? AvailableCurrency,
    decimal? PendingBalance,
    string? PendingBalanceCurrency,
    DateOnly? PendingBalanceDate,
    TimeOnly? PendingBalanceTime,
    decimal? PortfolioValue,
    string? PortfolioCurrency,
    DateOnly? PortfolioDate,
    DateTimeOffset? LastPortfolioAt,
    bool? PortfolioHasHoldings,
    int? PortfolioPositionCount,
    FinTsAccountInformation? FinTsInformation = null,
    bool IsArchived = false,
    string? OwnerName = null)
{
    /// <summary>
    /// IBAN when supplied, otherwise the national account number.
    /// </summary>
    public string Identifier => MaskIdentifier(Iban ?? AccountNumber);

    /// <summary>
    /// Name supplied by the bank, otherwise the masked identifier.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(this.Name) ? this.Identifier : this.Name;

    /// <summary>
    /// Display value for the most recently stored balance.
    /// </summary>
    public string BalanceDisplay
    {
        get
        {
            if (this.Balance is { })
            {
                // TrimEnd drops the trailing space when no currency is known.
                return $"{this.Balance.Value:N2} {this.BalanceCurrency ?? this.Currency ?? string.Empty}".TrimEnd();
            }

            return "Noch nicht abgerufen";
        }
    }

    /// <summary>
    /// Human-readable timing for balance resolution.
    /// </summary>
    public string BalanceStatus
    {
        get
        {
            // The status depends on the retrieval timestamp. If BalanceDate is null, the "Stand"
            // date renders empty.
            if (this.LastBalanceAt is { })
            {
                return $"Stand {this.BalanceDate:dd.MM.yyyy} · abgerufen {this.LastBalanceAt:dd.MM.yyyy, HH:mm} Uhr";
            }

            return "Kein Saldo gespeichert";
        }
    }

    /// <summary>
    /// Whether the account represents a securities deposit rather than a money account.
    /// </summary>
    public bool IsPortfolio =>
        this.Kind == StoredAccountKind.Portfolio;

    /// <summary>
    /// Whether the account can be refreshed with a retrieval call matching its kind.
    /// </summary>
    public bool SupportsAccountValueRetrieval =>
        this.IsPortfolio
            ? this.SupportsPortfolioRetrieval
            : this.SupportsBalanceRetrieval;

    /// <summary>
    /// Most recent account value, using HKSAL balance or HKWPD portfolio value as the source.
    /// </summary>
    public decimal? AccountValue =>
        this.IsPortfolio
            ? this.PortfolioValue
            : this.Balance;

    /// <summary>
    /// Currency belonging to <see cref="AccountValue"/>.
    /// </summary>
    public string? AccountValueCurrency =>
        this.IsPortfolio
            ? this.PortfolioCurrency ?? this.Currency
            : this.BalanceCurrency ?? this.Currency;

    /// <summary>
    /// Most recent account-value refresh timestamp.
    /// </summary>
    public DateTimeOffset? LastAccountValueAt =>
        this.IsPortfolio
            ? this.LastPortfolioAt
            : this.LastBalanceAt;

    /// <summary>
    /// Display text for the securities-account value level.
    /// </summary>
    public string PortfolioValueDisplay
    {
        get
        {
            // The branch depends on the retrieval timestamp, not on the value. A retrieval that
            // stored no value is shown as 0.00.
            if (this.LastPortfolioAt is { })
            {
                return $"Depotwert: {this.PortfolioValue ?? 0m:N2} {this.PortfolioCurrency ?? this.Currency ?? string.Empty}".TrimEnd();
            }

            return "Depotwert: Noch nicht abgerufen";
        }
    }

    /// <summary>
    /// Human-readable timing for the securities-account retrieval.
    /// </summary>
    public string PortfolioStatus
    {
        get
        {
            if (this.LastPortfolioAt is { })
            {
                // A null holdings flag or a null position count still takes the holdings branch.
                // Only an explicit false or an explicit count of 0 selects the no-holdings text.
                if (this.PortfolioHasHoldings is not false && this.PortfolioPositionCount is not 0)
                {
                    return $"{this.PortfolioPositionCount.GetValueOrDefault():N0} Position(en)" +
                           (this.PortfolioDate is null ? string.Empty : $" · Stand {this.PortfolioDate:dd.MM.yyyy}") +
                           $" · abgerufen {this.LastPortfolioAt:dd.MM.yyyy, HH:mm} Uhr";
                }

                return $"Kein Wertpapierbestand · abgerufen {this.LastPortfolioAt:dd.MM.yyyy, HH:mm} Uhr";
            }

            return "Wertpapierbestand noch nicht abgerufen";
        }
    }

    /// <summary>
    /// Display value for a bank-supplied available amount.
    /// </summary>
    public string AvailableDisplay
    {
        get
        {
            if (this.AvailableAmount is { })
            {
                return $"Verfügbar: {this.AvailableAmount.Value:N2} {this.AvailableCurrency ?? this.BalanceCurrency ?? this.Currency ?? string.Empty}".TrimEnd();
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Resolves a pending amount supplied by the bank or calculated from unbooked CAMT transactions.
    /// </summary>
    /// <param name="transactions">Stored transactions to inspect.</param>
    /// <returns>Pending amount summary, or <see langword="null"/> when the transactions do not share exactly one currency.</returns>
    public PendingAmountSummary? ResolvePendingAmount(IEnumerable<StoredTransaction> transactions)
    {
        // A stored pending balance of exactly zero counts as not supplied. The method then derives
        // the amount from unbooked transactions instead of reporting zero.
        if (this.PendingBalance is not null && this.PendingBalance != 0m)
        {
            return new PendingAmountSummary(
                this.PendingBalance.Value,
                this.PendingBalanceCurrency ?? this.BalanceCurrency ?? this.Currency ?? string.Empty,
                IsBankReported: true);
        }

        // Only this account's pending transactions with a signed amount are used. A transaction
        // without its own currency is grouped under the account currency, and the grouping ignores
        // case, so "eur" and "EUR" fall into one group.
        var currencyGroups = transactions
            .Where(transaction =>
                transaction.AccountId == Id &&
                transaction.Status == FinTs.Core.FinTsCamtBookingStatus.Pending &&
                transaction.SignedAmount is not null)
            .ToArray()
            .GroupBy(
                transaction => transaction.Currency ?? this.BalanceCurrency ?? this.Currency ?? string.Empty,
                StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Both no pending transactions (zero groups) and mixed currencies return null. Amounts in
        // different currencies are never added together.
        if (currencyGroups.Length != 1)
        {
            return null;
        }

        return new PendingAmountSummary(
            currencyGroups[0].Sum(transaction => transaction.SignedAmount!.Value),
            currencyGroups[0].Key,
            IsBankReported: false);
    }

    /// <summary>
    /// Resolves available funds from a bank amount or the balance plus the pending amount.
    /// </summary>
    /// <param name="transactions">Stored transactions for derivation fallback.</param>
    /// <returns>Available amount summary, or <see langword="null"/> when it cannot be derived in the account currency.</returns>
    public AvailableAmountSummary? ResolveAvailableAmount(IEnumerable<StoredTransaction> transactions)
    {
        // This currency is used both as the fallback label and as the value the pending currency
        // must match.
        var accountCurrency = this.BalanceCurrency ?? this.Currency ?? string.Empty;
        // A bank-supplied available amount takes priority even when no balance is stored.
        if (this.AvailableAmount is not null)
        {
            return new AvailableAmountSummary(
                this.AvailableAmount.Value,
                this.AvailableCurrency ?? accountCurrency,
                IsBankReported: true);
        }

        if (this.Balance is null)
        {
            return null;
        }

        // This step is reached only without a bank amount. It needs a resolved pending amount in
        // the balance currency, so an account with no pending transactions yields null here.
        var pendingAmount = ResolvePendingAmount(transactions);
        if (pendingAmount is null ||
            !string.Equals(pendingAmount.Currency, accountCurrency, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Example: a balance of 1,000.00 EUR and a pending sum of −120.50 EUR give 879.50 EUR.
        return new AvailableAmountSummary(
            this.Balance.Value + pendingAmount.Amount,
            accountCurrency,
            IsBankReported: false);
    }

    private static string MaskIdentifier(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Keine Kontonummer";
        }

        // Spaces and separators are removed before measuring, so formatted and unformatted input
        // mask the same way.
        var characters = new string(value.Where(char.IsLetterOrDigit).ToArray());
        // Values of up to eight letters and digits are shown in full.
        if (characters.Length <= 8)
        {
            return characters;
        }

        // Example: a 22-character IBAN becomes its first four and last four characters joined by
        // an ellipsis.
        return $"{characters[..4]} … {characters[^4..]}";
    }
}
