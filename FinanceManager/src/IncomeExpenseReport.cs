/*
 * Turns stored transactions into a month-by-month income and expense summary for one currency.
 * IncomeExpenseReportBuilder.Build filters and groups the transactions, then emits one
 * IncomeExpenseMonth for each calendar month in the requested range. IncomeExpenseReport sums
 * those rows into overall totals. The display properties format amounts with the current culture
 * and append the currency code.
 */
using System.Globalization;

namespace Finance.Manager;

public sealed record IncomeExpenseMonth(
    DateOnly Month,
    decimal Income,
    decimal Expenses,
    string Currency)
{
    /// <summary>
    /// Expenses are stored as a non-negative value, so Result is positive for a surplus and
    /// negative when expenses exceed income.
    /// </summary>
    public decimal Result => Income - Expenses;

    public string MonthDisplay => Month.ToString("MMMM yyyy", CultureInfo.CurrentCulture);

    public string IncomeDisplay => $"{Income:N2} {Currency}";

    public string ExpensesDisplay => $"{Expenses:N2} {Currency}";

    /// <summary>
    /// Section format: positive values get a leading plus, negative values a minus, and zero prints
    /// as 0.00 without a sign, so 250 shows as +250.00 before the currency code.
    /// </summary>
    public string ResultDisplay => $"{Result:+#,##0.00;-#,##0.00;0.00} {Currency}";
}

public sealed record IncomeExpenseReport(
    string Currency,
    IReadOnlyList<IncomeExpenseMonth> Months)
{
    /// <summary>
    /// Totals are recomputed from the month rows on every access rather than cached.
    /// </summary>
    public decimal Income => Months.Sum(month => month.Income);

    public decimal Expenses => Months.Sum(month => month.Expenses);

    public decimal Result => Income - Expenses;
}

public static class IncomeExpenseReportBuilder
{
    public static IncomeExpenseReport Build(
        IEnumerable<StoredTransaction> transactions,
        IReadOnlySet<long> accountIds,
        string currency,
        DateOnly from,
        DateOnly to)
    {
        ArgumentNullException.ThrowIfNull(transactions);
        ArgumentNullException.ThrowIfNull(accountIds);
        ArgumentException.ThrowIfNullOrWhiteSpace(currency);

        if (to < from)
        {
            throw new ArgumentException("Das Enddatum liegt vor dem Startdatum.", nameof(to));
        }

        // Only booked transactions of the selected accounts count, and each needs an effective
        // date inside the inclusive range and a signed amount. A transaction without a currency is
        // treated as being in the report currency, and the currency comparison ignores case.
        // Groups are keyed by the first day of the month, and expenses are the absolute sum of the
        // negatives, so -30 and -20 give 50.
        var totalsByMonth = transactions
            .Where(transaction =>
                accountIds.Contains(transaction.AccountId)
                && transaction.Status == FinTs.Core.FinTsCamtBookingStatus.Booked
                && transaction.EffectiveDate is { } effectiveDate
                && effectiveDate >= from
                && effectiveDate <= to
                && transaction.SignedAmount is not null
                && string.Equals(
                    transaction.Currency ?? currency,
                    currency,
                    StringComparison.OrdinalIgnoreCase))
            .GroupBy(transaction => new DateOnly(
                transaction.EffectiveDate!.Value.Year,
                transaction.EffectiveDate.Value.Month,
                1))
            .ToDictionary(
                group => group.Key,
                group => (
                    Income: group.Where(item => item.SignedAmount > 0).Sum(item => item.SignedAmount!.Value),
                    Expenses: Math.Abs(group
                        .Where(item => item.SignedAmount < 0)
                        .Sum(item => item.SignedAmount!.Value))));

        var months = new List<IncomeExpenseMonth>();

        // Steps over month starts so that every month from the first to the last month of the
        // range appears, even one with no data. A range from the 15th of one month to the 2nd of
        // the month two later yields three rows, and the outer two cover only part of their month.
        for (var month = new DateOnly(from.Year, from.Month, 1);
             month <= new DateOnly(to.Year, to.Month, 1);
             month = month.AddMonths(1))
        {
            // A month without transactions gets the default tuple, so both of its totals are zero.
            var totals = totalsByMonth.GetValueOrDefault(month);

            months.Add(new IncomeExpenseMonth(
                month,
                totals.Income,
                totals.Expenses,
                currency.ToUpperInvariant()));
        }

        return new IncomeExpenseReport(currency.ToUpperInvariant(), months);
    }
}
