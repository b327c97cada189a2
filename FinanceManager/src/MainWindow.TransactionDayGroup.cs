using Avalonia.Media;
using FinTs.Core;

namespace Finance.Manager;

public partial class MainWindow
{
    private sealed partial record TransactionDayGroup
    {
        /// <summary>
        /// Builds the header of one day: the number of entries, their summed change and, when a
        /// single account with a stored balance is selected, that account's balance at the end of
        /// the day, worked out from the stored balance and the account's booked transactions in
        /// allTransactions (not only the filtered entries).
        /// </summary>
        public static TransactionDayGroup From(
            DateOnly? date,
            IReadOnlyList<TransactionListRow> entries,
            StoredAccount? selectedAccount,
            IReadOnlyList<StoredTransaction> allTransactions)
        {
            var currencies = entries
                .Select(entry => entry.Transaction.Currency)
                .Where(currency => !string.IsNullOrWhiteSpace(currency))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var change = entries.Sum(entry => entry.SignedAmount ?? 0m);
            // Amounts in different currencies are not added up into one figure.
            var changeDisplay = currencies.Length > 1
                ? "—"
                : $"{(change > 0m ? "+" : string.Empty)}{change:N2} {currencies.FirstOrDefault() ?? string.Empty}".TrimEnd();
            var changeBrush = new SolidColorBrush(Color.Parse(
                currencies.Length > 1 || change == 0m ? "#22324A" : change > 0m ? "#078774" : "#B42318"));

            var closingBalance = date is { } day && selectedAccount is { Balance: { } balance, BalanceDate: { } balanceDate }
                ? ClosingBalance(day, balance, balanceDate, selectedAccount, allTransactions)
                : (decimal?)null;
            var accountCurrency = selectedAccount?.BalanceCurrency ?? selectedAccount?.Currency ?? string.Empty;

            return new TransactionDayGroup(
                FormatGroupDate(date),
                entries.Count == 1 ? "1 Buchung" : $"{entries.Count:N0} Buchungen",
                changeDisplay,
                changeBrush,
                closingBalance is { } value ? $"{value:N2} {accountCurrency}".TrimEnd() : string.Empty,
                closingBalance is not null,
                entries);
        }

        /// <summary>
        /// The stored balance includes every booking up to its balance date: bookings after the
        /// day up to the balance date are taken off, bookings after the balance date up to the day
        /// are added. Pending entries and other currencies do not count.
        /// </summary>
        private static decimal ClosingBalance(
            DateOnly day,
            decimal balance,
            DateOnly balanceDate,
            StoredAccount account,
            IReadOnlyList<StoredTransaction> allTransactions)
        {
            var currency = account.BalanceCurrency ?? account.Currency;
            foreach (var transaction in allTransactions)
            {
                if (transaction.AccountId != account.Id
                    || transaction.Status != FinTsCamtBookingStatus.Booked
                    || transaction.EffectiveDate is not { } date
                    || transaction.SignedAmount is not { } amount
                    || (transaction.Currency is not null && currency is not null
                        && !string.Equals(transaction.Currency, currency, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                if (date > day && date <= balanceDate)
                    balance -= amount;
                else if (date > balanceDate && date <= day)
                    balance += amount;
            }

            return balance;
        }
    }
}
