/*
 * Nested helper types for MainWindow. The request records pair a stored bank access with one or
 * several of its accounts. The SEPA option classes wrap an access and account pair and supply
 * their display text through ToString. TransactionListRow.From turns a StoredTransaction into the
 * fixed strings, brushes and sort dates that one list row shows.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;

using FinDS.Core;

using FinTs.Client;
using FinTs.Core;
using FinTs.Protocol;
using FinTs.Transport.Http;

using Microsoft.Data.Sqlite;


namespace Finance.Manager;

public partial class MainWindow : Window
{
    private sealed record BalanceRefreshRequest(
        StoredBankAccess Access,
        IReadOnlyList<StoredAccount> Accounts);

    private sealed record AccountInformationRequest(
        StoredBankAccess Access,
        StoredAccount Account);

    private sealed class SepaSourceAccountOption
    {
        public SepaSourceAccountOption(StoredBankAccess access, StoredAccount account)
        {
            Access = access;
            Account = account;
        }

        public StoredBankAccess Access { get; }
        public StoredAccount Account { get; }

        public override string ToString()
        {
            // Accounts from a simulation access get a " · Simulation" suffix, so a real account
            // and a simulated one that format the same way can still be told apart.
            return Access.IsSimulation
                ? FormatPaymentAccountOption(Account) + " · Simulation"
                : FormatPaymentAccountOption(Account);
        }
    }

    private sealed class SepaDestinationAccountOption
    {
        /// <summary>
        /// Shared sentinel with both Access and Account null, standing for a destination outside
        /// the stored accounts. Code that reads these properties must handle null for this
        /// instance.
        /// </summary>
        public static SepaDestinationAccountOption External { get; } =
            new(null, null);

        public SepaDestinationAccountOption(
            StoredBankAccess access,
            StoredAccount account)
        {
            Access = access;
            Account = account;
        }

        public StoredBankAccess Access { get; }
        public StoredAccount Account { get; }

        public override string ToString()
        {
            // A null Account marks the External sentinel, so "Anderes Konto" is shown instead of
            // calling the formatter with null.
            return Account is null
                ? "Anderes Konto"
                : FormatPaymentAccountOption(Account);
        }
    }

    private sealed record TransactionAccountChoice(
        StoredBankAccess Access,
        StoredAccount Account,
        string DisplayName);

    /// <summary>
    /// One choice can cover several account ids, so a single entry can stand for a group of
    /// accounts that are selected together.
    /// </summary>
    private sealed record IncomeExpenseAccountChoice(
        string Key,
        string DisplayName,
        string Currency,
        IReadOnlySet<long> AccountIds);

    private sealed partial record TransactionListRow(
        StoredTransaction Transaction,
        DateOnly? BookingSortDate,
        DateOnly? ValueSortDate,
        string BookingDateDisplay,
        string ValueDateDisplay,
        string PartnerDisplay,
        string PurposeDisplay,
        string AccountDisplay,
        string CategoryDisplay,
        string CostCenterDisplay,
        string AmountDisplay,
        string RunningBalanceDisplay,
        decimal? SignedAmount,
        string StatusDisplay,
        IBrush AmountBrush,
        IBrush StatusBrush,
        bool IsPending,
        bool ShowAccount)
    {
        /// <summary>
        /// The caller works out the running balance text and passes it in. It defaults to empty,
        /// and pending rows drop it in any case.
        /// </summary>
        public static TransactionListRow From(
            StoredTransaction transaction,
            bool showAccount,
            string runningBalanceDisplay = "")
        {
            var amount = transaction.SignedAmount;
            // The amount is formatted with two decimals under the current culture, followed by the
            // currency code. For example, -12.5 with EUR gives "-12.50 EUR" in an invariant-style
            // culture. When the currency is null, TrimEnd removes the trailing space, leaving
            // "-12.50". A missing amount shows a dash.
            var amountDisplay = amount.HasValue
                ? $"{amount.Value:N2} {transaction.Currency ?? string.Empty}".TrimEnd()
                : "—";

            // Positive, negative, and zero amounts each get their own color. A missing amount uses
            // the same neutral color as zero.
            var amountBrush = new SolidColorBrush(
                Color.Parse(
                    amount.HasValue
                        ? amount.Value > 0m ? "#078774" :
                          amount.Value < 0m ? "#B42318" : "#22324A"
                        : "#22324A"));

            var isPending = transaction.Status ==
                FinTsCamtBookingStatus.Pending;

            // "Vorgemerkt" replaces the date only when the row is pending and both dates are
            // missing. Otherwise the booking date is shown, falling back to the value date.
            var bookingDisplay = transaction.BookingDate is null && transaction.ValueDate is null && isPending
                ? "Vorgemerkt"
                : FormatDate(transaction.BookingDate ?? transaction.ValueDate);

            // Sorting uses EffectiveDate for the booking column, while the value column prefers
            // ValueDate over BookingDate. Blank partner, purpose and category fields get
            // placeholder texts. The cost center is always "Nicht zugeordnet".
            return new TransactionListRow(
                transaction,
                transaction.EffectiveDate,
                transaction.ValueDate ?? transaction.BookingDate,
                bookingDisplay,
                FormatDate(transaction.ValueDate ?? transaction.BookingDate),
                string.IsNullOrWhiteSpace(transaction.PartnerName)
                    ? "Buchung ohne Empfängerangabe"
                    : transaction.PartnerName,
                string.IsNullOrWhiteSpace(transaction.RemittanceInformation)
                    ? "Kein Verwendungszweck"
                    : transaction.RemittanceInformation,
                transaction.AccountName + " · " + transaction.InstitutionName,
                string.IsNullOrWhiteSpace(transaction.Category)
                    ? "Nicht kategorisiert"
                    : transaction.Category,
                "Nicht zugeordnet",
                amountDisplay,
                isPending ? string.Empty : runningBalanceDisplay,
                amount,
                isPending ? "Vorgemerkt" : "Gebucht",
                amountBrush,
                new SolidColorBrush(
                    Color.Parse(isPending ? "#F59E0B" : "#22324A")),
                isPending,
                showAccount);
        }
    }
}
