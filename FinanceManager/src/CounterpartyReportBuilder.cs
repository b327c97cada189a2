/*
 * Builds a report of booked transactions for the chosen accounts, currency, date range and
 * direction, grouped by counterparty name. Each matching transaction is first reduced to a date, a
 * positive amount, a partner label and a main category. Partner groups are compared
 * case-insensitively under the current culture. Each group gets its total and its share of the
 * overall sum, its bookings newest first, its monthly sums and the category carrying the most
 * money. Groups are ordered by amount, largest first, with ties broken by name.
 */
namespace Finance.Manager;

public static class CounterpartyReportBuilder
{
    public static CounterpartyReport Build(
        IEnumerable<StoredTransaction> transactions,
        IReadOnlyList<StoredCategory> categories,
        IReadOnlySet<long> accountIds,
        string currency,
        DateOnly from,
        DateOnly to,
        CounterpartyReportDirection direction)
    {
        ArgumentNullException.ThrowIfNull(transactions);
        ArgumentNullException.ThrowIfNull(categories);
        ArgumentNullException.ThrowIfNull(accountIds);
        ArgumentException.ThrowIfNullOrWhiteSpace(currency);
        // Equal dates are allowed and select a single day.
        if (to < from)
            throw new ArgumentException("Das Enddatum liegt vor dem Startdatum.", nameof(to));

        // ToDictionary throws if two categories share an Id.
        var byId = categories.ToDictionary(category => category.Id);
        // Categories whose names differ only in case collapse to the first one, so duplicate names
        // do not throw here.
        var byName = categories
            .GroupBy(category => category.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.CurrentCultureIgnoreCase);
        // The upper-case form is used only for output; the filter below compares the raw currency
        // case-insensitively.
        var normalizedCurrency = currency.ToUpperInvariant();

        // A transaction without a currency counts as being in the requested one. Zero amounts fail
        // both direction tests and are dropped, as are entries without a date or amount. Amounts
        // become positive, so an expense of -12.50 is summed as 12.50. Partner names are trimmed,
        // so "Shop " and "shop" land in one group.
        var selected = transactions
            .Where(transaction => accountIds.Contains(transaction.AccountId)
                && transaction.Status == FinTs.Core.FinTsCamtBookingStatus.Booked
                && transaction.EffectiveDate is { } date && date >= from && date <= to
                && transaction.SignedAmount is decimal amount
                && (direction == CounterpartyReportDirection.Expenses ? amount < 0m : amount > 0m)
                && string.Equals(transaction.Currency ?? currency, currency, StringComparison.OrdinalIgnoreCase))
            .Select(transaction => new
            {
                Transaction = transaction,
                Date = transaction.EffectiveDate!.Value,
                Amount = Math.Abs(transaction.SignedAmount!.Value),
                Partner = string.IsNullOrWhiteSpace(transaction.PartnerName)
                    ? direction == CounterpartyReportDirection.Expenses ? "Ohne Empfängerangabe" : "Ohne Auftraggeberangabe"
                    : transaction.PartnerName.Trim(),
                Category = ResolveMainCategory(transaction, byId, byName)
            })
            .ToArray();
        // This total is the denominator for every group's share.
        var total = selected.Sum(item => item.Amount);

        var groups = selected
            .GroupBy(item => item.Partner, StringComparer.CurrentCultureIgnoreCase)
            .Select(group =>
            {
                var amount = group.Sum(item => item.Amount);
                var bookings = group
                    .OrderByDescending(item => item.Date)
                    .ThenByDescending(item => item.Amount)
                    .Select(item => new CounterpartyReportBooking(
                        item.Date,
                        string.IsNullOrWhiteSpace(item.Transaction.RemittanceInformation) ? "Ohne Verwendungszweck" : item.Transaction.RemittanceInformation.Trim(),
                        item.Transaction.AccountName,
                        item.Amount,
                        normalizedCurrency))
                    .ToArray();
                // Months are keyed by their first day, and only months with bookings appear.
                var months = group
                    .GroupBy(item => new DateOnly(item.Date.Year, item.Date.Month, 1))
                    .OrderBy(month => month.Key)
                    .Select(month => new CounterpartyReportMonth(
                        month.Key,
                        month.Sum(item => item.Amount),
                        normalizedCurrency))
                    .ToArray();
                // Ties on amount go to the alphabetically first name, so Food 30 and Travel 30
                // yield Food. First cannot fail because every group has at least one item.
                var category = group
                    .GroupBy(item => item.Category, StringComparer.CurrentCultureIgnoreCase)
                    .Select(categoryGroup => new { Name = categoryGroup.Key, Amount = categoryGroup.Sum(item => item.Amount) })
                    .OrderByDescending(item => item.Amount)
                    .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(item => item.Name)
                    .First();
                // The share is a fraction, so 25 of a 100 total gives 0.25.
                return new CounterpartyReportGroup(
                    group.Key,
                    group.Count(),
                    amount,
                    total == 0m ? 0m : amount / total,
                    normalizedCurrency,
                    group.Max(item => item.Date),
                    category,
                    months,
                    bookings);
            })
            .OrderByDescending(group => group.Amount)
            .ThenBy(group => group.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        return new CounterpartyReport(direction, normalizedCurrency, total, groups);
    }

    /// <summary>
    /// Looks up the category by id first, then by its trimmed name. It reports the parent name when
    /// one exists, otherwise the category's own name.
    /// </summary>
    private static string ResolveMainCategory(
        StoredTransaction transaction,
        IReadOnlyDictionary<long, StoredCategory> byId,
        IReadOnlyDictionary<string, StoredCategory> byName)
    {
        StoredCategory? resolved = null;
        if (transaction.CategoryId is { } id)
            byId.TryGetValue(id, out resolved);
        if (resolved is null && !string.IsNullOrWhiteSpace(transaction.Category))
            byName.TryGetValue(transaction.Category.Trim(), out resolved);
        if (resolved is not null)
            return resolved.ParentName ?? resolved.Name;
        // An unresolved non-blank category text is kept as written; only a blank one gets the
        // placeholder.
        return string.IsNullOrWhiteSpace(transaction.Category) ? "Nicht kategorisiert" : transaction.Category.Trim();
    }
}
