/*
 * Turns stored transactions into a per-category report of expenses or income for one currency and
 * date range. Build keeps only booked transactions from the chosen accounts whose sign matches the
 * direction, and maps each one to a main category name through ResolveMainCategory. It then groups
 * the amounts by category, and within each category by partner. A category's share is measured
 * against the report total, while a partner's share is measured against its own category's amount.
 */
using FinTs.Core;

namespace Finance.Manager;

public sealed record CategoryReportPartner(string Partner, int BookingCount, decimal Amount, decimal Share, string Currency)
{
    public string BookingCountDisplay => BookingCount == 1 ? "1 Buchung" : $"{BookingCount:N0} Buchungen";
    public string AmountDisplay => $"{Amount:N2} {Currency}";
    public string ShareDisplay => $"{Share:P1}";
}

public sealed record CategoryReportGroup(
    string Name,
    int BookingCount,
    decimal Amount,
    decimal Share,
    string Currency,
    IReadOnlyList<CategoryReportPartner> Partners)
{
    public string BookingCountDisplay => BookingCount == 1 ? "1 Buchung" : $"{BookingCount:N0} Buchungen";
    public string AmountDisplay => $"{Amount:N2} {Currency}";
    public string ShareDisplay => $"{Share:P1}";
}

public sealed record CategoryReport(
    CategoryReportDirection Direction,
    string Currency,
    decimal Total,
    decimal Categorized,
    decimal Uncategorized,
    IReadOnlyList<CategoryReportGroup> Groups)
{
    /// <summary>
    /// A zero total yields 0 for both shares, which avoids a division by zero when no transaction
    /// matched.
    /// </summary>
    public decimal CategorizedShare => Total == 0m ? 0m : Categorized / Total;
    public decimal UncategorizedShare => Total == 0m ? 0m : Uncategorized / Total;
}

public static class CategoryReportBuilder
{
    public static CategoryReport Build(
        IEnumerable<StoredTransaction> transactions,
        IReadOnlyList<StoredCategory> categories,
        IReadOnlySet<long> accountIds,
        string currency,
        DateOnly from,
        DateOnly to,
        CategoryReportDirection direction)
    {
        ArgumentNullException.ThrowIfNull(transactions);
        ArgumentNullException.ThrowIfNull(categories);
        ArgumentNullException.ThrowIfNull(accountIds);
        ArgumentException.ThrowIfNullOrWhiteSpace(currency);
        if (to < from)
        {
            throw new ArgumentException("Das Enddatum liegt vor dem Startdatum.", nameof(to));
        }

        // ToDictionary throws if two categories share an Id.
        var byId = categories.ToDictionary(category => category.Id);
        // The names are grouped case-insensitively before building the dictionary, so duplicate
        // names keep only their first category instead of throwing.
        var byName = categories
            .GroupBy(category => category.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.CurrentCultureIgnoreCase);

        // A transaction with no currency counts as the report currency. Expenses keep only
        // negative amounts and the other direction keeps only positive ones, so zero amounts are
        // always dropped. Both date bounds are inclusive.
        var selected = transactions
            .Where(transaction =>
                accountIds.Contains(transaction.AccountId)
                && transaction.Status == FinTsCamtBookingStatus.Booked
                && transaction.EffectiveDate is { } date
                && date >= from
                && date <= to
                && transaction.SignedAmount is { } amount
                && (direction == CategoryReportDirection.Expenses ? amount < 0m : amount > 0m)
                && string.Equals(transaction.Currency ?? currency, currency, StringComparison.OrdinalIgnoreCase))
            .Select(transaction => new
            {
                Transaction = transaction,
                Amount = Math.Abs(transaction.SignedAmount!.Value),
                Category = ResolveMainCategory(transaction, byId, byName),
                Partner = string.IsNullOrWhiteSpace(transaction.PartnerName)
                    ? "Ohne Empfängerangabe"
                    : transaction.PartnerName.Trim()
            })
            .ToArray();

        // Amounts are already absolute values here, so the total is a positive magnitude. For
        // example, -12.50 and -7.50 as expenses give a total of 20.00.
        var total = selected.Sum(item => item.Amount);
        var normalizedCurrency = currency.ToUpperInvariant();
        // Category and partner keys are compared ignoring case, so spellings that differ only in
        // case are merged. The key of each group is whichever spelling occurs first.
        IReadOnlyList<CategoryReportGroup> groups = selected
            .GroupBy(item => item.Category, StringComparer.CurrentCultureIgnoreCase)
            .Select(group =>
            {
                var amount = group.Sum(item => item.Amount);
                CategoryReportPartner[] partners = group
                    .GroupBy(item => item.Partner, StringComparer.CurrentCultureIgnoreCase)
                    .Select(partnerGroup =>
                    {
                        var partnerAmount = partnerGroup.Sum(item => item.Amount);
                        return new CategoryReportPartner(
                            partnerGroup.Key,
                            partnerGroup.Count(),
                            partnerAmount,
                            amount == 0m ? 0m : partnerAmount / amount,
                            normalizedCurrency);
                    })
                    .OrderByDescending(partner => partner.Amount)
                    .ThenBy(partner => partner.Partner, StringComparer.CurrentCultureIgnoreCase)
                    .ToArray();
                return new CategoryReportGroup(
                    group.Key,
                    group.Count(),
                    amount,
                    total == 0m ? 0m : amount / total,
                    normalizedCurrency,
                    partners);
            })
            .OrderByDescending(group => group.Amount)
            .ThenBy(group => group.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        // This lookup uses exact string equality against the fallback label that
        // ResolveMainCategory returns for transactions without any category. When no such group
        // exists, the uncategorized amount is 0 and the whole total counts as categorized.
        var uncategorized = groups.FirstOrDefault(group => group.Name == "Nicht kategorisiert")?.Amount ?? 0m;
        return new CategoryReport(
            direction,
            normalizedCurrency,
            total,
            total - uncategorized,
            uncategorized,
            groups);
    }

    /// <summary>
    /// The category is looked up by CategoryId first and then by the trimmed category text. A
    /// matched child category is reported under its ParentName. Text that matches no stored
    /// category is returned trimmed, so it still forms its own group.
    /// </summary>
    private static string ResolveMainCategory(
        StoredTransaction transaction,
        IReadOnlyDictionary<long, StoredCategory> byId,
        IReadOnlyDictionary<string, StoredCategory> byName)
    {
        StoredCategory? category = null;
        if (transaction.CategoryId is { } categoryId)
        {
            // An unknown Id leaves category null, which allows the name lookup below to run.
            byId.TryGetValue(categoryId, out category);
        }

        if (category is null && !string.IsNullOrWhiteSpace(transaction.Category))
        {
            byName.TryGetValue(transaction.Category.Trim(), out category);
        }

        if (category is not null)
        {
            return category.ParentName ?? category.Name;
        }

        return string.IsNullOrWhiteSpace(transaction.Category)
            ? "Nicht kategorisiert"
            : transaction.Category.Trim();
    }
}
