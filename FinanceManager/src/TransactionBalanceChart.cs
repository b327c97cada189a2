/*
 * Turns account balances and dated transactions into day-by-day balance series for a chart, and
 * builds a tooltip with a date header and one line per hovered point. Build and BuildOverview both
 * use BuildAccountPoints, which starts from each account's known balance and date and applies its
 * transactions to give one point per day from `from` to `to`. Build adds up accounts that share a
 * currency into one series. BuildOverview returns those sums as totals and, when there are several
 * accounts, adds one series per account with a short name made from initials.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LiveChartsCore;
using LiveChartsCore.Drawing;
using LiveChartsCore.Drawing.Layouts;
using LiveChartsCore.Kernel;
using LiveChartsCore.Measure;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView.Drawing;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Drawing.Layouts;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace Finance.Manager;

public static class TransactionBalanceChartBuilder
{
    public static IReadOnlyList<BalanceChartSeries> BuildOverview(
        IReadOnlyList<BalanceChartAccount> accounts,
        IReadOnlyList<BalanceChartTransaction> transactions,
        DateOnly from,
        DateOnly to)
    {
        // A reversed range or no accounts gives an empty result rather than series with no points.
        if (from > to || accounts.Count == 0) return [];
        // DistinctBy keeps the first account for each Id, and sorting by Id keeps the per-account
        // series and their names in a stable order.
        var uniqueAccounts = accounts
            .DistinctBy(account => account.Id)
            .OrderBy(account => account.Id)
            .ToArray();
        // With one account, Build returns exactly one series equal to that account's own series,
        // so it is returned alone with its AccountId instead of as a total plus a duplicate.
        if (uniqueAccounts.Length == 1)
            return Build(uniqueAccounts, transactions, from, to)
                .Select(series => series with { AccountId = uniqueAccounts[0].Id })
                .ToArray();
        // Every currency total is named "Gesamt", so with several currencies only
        // FormatLegendName's currency suffix tells them apart.
        var overview = Build(uniqueAccounts, transactions, from, to)
            .Select(series => series with { Name = "Gesamt", IsTotal = true })
            .ToList();
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var account in uniqueAccounts)
        {
            // Takes the first letter of each word, e.g. "Giro Konto-Privat" gives "GKP".
            var baseName = string.Concat(account.Name.Split([' ', '-', '·', '/', '_'], StringSplitOptions.RemoveEmptyEntries)
                .Select(word => char.ToUpperInvariant(word[0])));
            if (baseName.Length == 0) baseName = "K";
            if (baseName.Length > 8) baseName = baseName[..8];
            var name = baseName;
            var suffix = 2;
            while (!usedNames.Add(name)) name = $"{baseName}-{suffix++}";
            overview.Add(new(
                name,
                account.Currency,
                BuildAccountPoints(account, transactions, from, to),
                account.Id,
                false));
        }
        return overview;
    }

    /// <summary>
    /// Merged groups from Build are already named like "EUR · 2 Konten", so only other names get
    /// the currency added in parentheses.
    /// </summary>
    public static string FormatLegendName(BalanceChartSeries series) => series.Name.StartsWith(series.Currency + " · ", StringComparison.OrdinalIgnoreCase)
        ? series.Name
        : series.Name + " (" + series.Currency + ")";

    public static IReadOnlyList<BalanceChartSeries> Build(
        IReadOnlyList<BalanceChartAccount> accounts,
        IReadOnlyList<BalanceChartTransaction> transactions,
        DateOnly from,
        DateOnly to)
    {
        if (from > to || accounts.Count == 0) return [];
        return accounts.Select(account => new
        {
            Account = account,
            Points = BuildAccountPoints(account, transactions, from, to)
        })
        .ToArray()
        .GroupBy(item => item.Account.Currency, StringComparer.OrdinalIgnoreCase)
        .Select(group =>
        {
            var items = group.ToArray();
            // Every account's list covers the same from..to days, so index i is the same date in
            // each item and the balances for that day are summed.
            var points = items[0].Points.Select((point, index) => new BalanceChartPoint(
                point.Date,
                items.Sum(item => item.Points[index].Balance))).ToArray();
            var name = items.Length == 1 ? items[0].Account.Name : $"{group.Key} · {items.Length} Konten";
            return new BalanceChartSeries(name, group.Key, points, null, false);
        })
        .OrderBy(series => series.Currency, StringComparer.OrdinalIgnoreCase)
        .ToArray();
    }

    private static List<BalanceChartPoint> BuildAccountPoints(
        BalanceChartAccount account,
        IReadOnlyList<BalanceChartTransaction> transactions,
        DateOnly from,
        DateOnly to)
    {
        // Only transactions for this account in its own currency count, and they are summed per
        // date, so several bookings on one day become one change.
        var changes = transactions
            .Where(transaction => transaction.AccountId == account.Id &&
                string.Equals(transaction.Currency, account.Currency, StringComparison.OrdinalIgnoreCase))
            .GroupBy(transaction => transaction.Date)
            .ToDictionary(group => group.Key, group => group.Sum(item => item.SignedAmount));
        var balance = account.Balance;
        // Moves the known balance to the end of `from`. Example: balance 100 on day 10, from = day
        // 8, changes +20 on day 9 and +5 on day 10: 100 − 25 = 75. Changes on `from` itself stay
        // included.
        if (from < account.BalanceDate)
            balance -= changes.Where(change => change.Key > from && change.Key <= account.BalanceDate)
                .Sum(change => change.Value);
        else if (from > account.BalanceDate)
            balance += changes.Where(change => change.Key > account.BalanceDate && change.Key <= from)
                .Sum(change => change.Value);
        var points = new List<BalanceChartPoint>();
        for (var date = from; date <= to; date = date.AddDays(1))
        {
            // The change on `from` is already part of the starting balance, so it is applied only
            // on later days.
            if (date > from && changes.TryGetValue(date, out var change)) balance += change;
            points.Add(new(date, balance));
        }
        return points;
    }
}

internal sealed class TransactionBalanceChartTooltip : SKDefaultTooltip
{
    protected override Layout<SkiaSharpDrawingContext> GetLayout(
        IEnumerable<ChartPoint> foundPoints,
        Chart chart)
    {
        var points = foundPoints.ToArray();
        var panel = new StackLayout
        {
            Orientation = ContainerOrientation.Vertical,
            HorizontalAlignment = Align.End,
            VerticalAlignment = Align.End
        };
        // With no points found, the tooltip is an empty panel.
        if (points.Length == 0) return panel;
        var textSize = (float)chart.View.TooltipTextSize;
        // A negative configured size falls back to 14.
        if (textSize < 0) textSize = 14;
        Paint paint = chart.View.TooltipTextPaint ?? new SolidColorPaint(new SKColor(28, 49, 58));
        var maxWidth = (float)LiveCharts.DefaultSettings.MaxTooltipsAndLegendsLabelsWidth;
        var date = points[0].Coordinate.SecondaryValue;
        // The secondary coordinate is read as DateTime ticks. NaN, infinite or out-of-range values
        // would make the DateTime constructor throw, so these give an empty header instead.
        var header = double.IsFinite(date) && date >= DateTime.MinValue.Ticks && date <= DateTime.MaxValue.Ticks
            ? new DateTime((long)date).ToString("dd.MM.yyyy", CultureInfo.CurrentCulture)
            : string.Empty;
        panel.Children.Add(new LabelGeometry
        {
            Text = header,
            Paint = paint,
            TextSize = textSize,
            Padding = new(0, 0, 0, 5),
            MaxWidth = maxWidth,
            HorizontalAlign = Align.Start,
            VerticalAlign = Align.End
        });
        foreach (var point in points)
        {
            panel.Children.Add(new LabelGeometry
            {
                Text = point.Context.Series.GetPrimaryToolTipText(point) ?? string.Empty,
                Paint = paint,
                TextSize = textSize,
                MaxWidth = maxWidth,
                HorizontalAlign = Align.Start,
                VerticalAlign = Align.End
            });
        }
        return panel;
    }
}
