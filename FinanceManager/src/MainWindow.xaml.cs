/*
 * Builds the income/expense and category report views of the main window from stored bank accesses
 * and transactions. Each render step loads the data and turns the non-portfolio accounts into
 * combo box choices: one "all accounts" choice per currency, then one per account.
 * ApplyIncomeExpenseReport then computes totals, a month grid and a column chart from the cached
 * transactions for the chosen account set and date range. A rendering flag is raised while
 * controls are filled from code, so the change handlers skip work until the state is complete.
 * Three report buttons switch which content panel is visible.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Threading.Tasks;
using FinTs.Core;
using FinTs.Transport.Http;
using System.Linq;
using System;
using System.Globalization;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.Text.Json.Serialization;
using Avalonia.Controls.Primitives;
using LiveChartsCore;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using SkiaSharp;

namespace Finance.Manager;

public partial class MainWindow : Window
{
    private async System.Threading.Tasks.Task RenderIncomeExpenseReportAsync()
    {
        // While this is true, ApplyIncomeExpenseReport and IncomeExpenseReportPeriod_OnChanged
        // return at once, so filling the combo box below computes nothing. The report is applied
        // once, after the finally block.
        _renderingIncomeExpenseReport = true;
        try
        {
            // The choice objects are rebuilt on every render, so the selection is remembered by
            // its string key ("all:EUR" or "account:{Id}") rather than by reference.
            var previousKey = (IncomeExpenseAccountComboBox.SelectedItem as IncomeExpenseAccountChoice)?.Key;
            var accesses = VisibleBankAccesses(await _dataStore.LoadBankAccessesAsync());
            var archivedAccesses = VisibleBankAccesses(await _dataStore.LoadArchivedBankAccessesAsync());
            // Active accesses come first in the Concat, so DistinctBy keeps the active copy of an
            // account that also appears archived. Portfolio accounts never become choices.
            var accounts = accesses.Concat(archivedAccesses)
                .SelectMany(access => access.Accounts.Select(account => (access, account)))
                .Where(item => item.account.Kind != StoredAccountKind.Portfolio)
                .DistinctBy(item => item.account.Id)
                .ToArray();
            // Kept in a field so that filter and date changes can recompute without reloading. The
            // category report overwrites the same field.
            _storedTransactions = FilterVisibleTransactions(await _dataStore.LoadTransactionsAsync(), accesses, archivedAccesses);
            _incomeExpenseAccountChoices.Clear();
            // Currency falls back from Currency to BalanceCurrency to "EUR". Grouping ignores case
            // and the key is uppercased, so "eur" and "EUR" accounts share the single choice
            // "all:EUR".
            foreach (var group in accounts.GroupBy(item => item.account.Currency ?? item.account.BalanceCurrency ?? "EUR", System.StringComparer.OrdinalIgnoreCase))
            {
                var currency = group.Key.ToUpperInvariant();
                _incomeExpenseAccountChoices.Add(new IncomeExpenseAccountChoice("all:" + currency, $"Alle Konten · {currency}", currency, group.Select(item => item.account.Id).ToHashSet()));
            }
            // Per-account choices follow the currency groups, sorted by name in the current
            // culture and ignoring case. Each holds a one-element id set.
            foreach (var item in accounts.OrderBy(item => item.account.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                var currency = (item.account.Currency ?? item.account.BalanceCurrency ?? "EUR").ToUpperInvariant();
                _incomeExpenseAccountChoices.Add(new IncomeExpenseAccountChoice($"account:{item.account.Id}", $"{item.account.Name} · {item.access.InstitutionName}", currency, new[] { item.account.Id }.ToHashSet()));
            }

            IncomeExpenseAccountComboBox.ItemsSource = _incomeExpenseAccountChoices.ToArray();
            // If the old key no longer exists, or there was none, the first choice is taken. With
            // no accounts this is null, and ApplyIncomeExpenseReport shows the empty state.
            IncomeExpenseAccountComboBox.SelectedItem = _incomeExpenseAccountChoices.FirstOrDefault(choice => choice.Key == previousKey)
                ?? _incomeExpenseAccountChoices.FirstOrDefault();
        }
        finally
        {
            // Cleared in finally so a failed load cannot leave every later filter change ignored.
            _renderingIncomeExpenseReport = false;
        }

        // Outside the try, so it runs only after a successful load.
        ApplyIncomeExpenseReport();
    }

    private void ApplyIncomeExpenseReport()
    {
        if (_renderingIncomeExpenseReport)
        {
            return;
        }

        var selection = IncomeExpenseAccountComboBox.SelectedItem as IncomeExpenseAccountChoice;
        var start = IncomeExpenseDateRange.StartDate;
        var end = IncomeExpenseDateRange.EndDate;
        // An empty state is shown for a missing selection or date, or for an end date before the
        // start. Its amounts always read EUR, whatever the selection.
        if (selection is null || start is null || end is null || end < start)
        {
            IncomeExpenseIncomeText.Text = "0,00 EUR";
            IncomeExpenseExpensesText.Text = "0,00 EUR";
            IncomeExpenseResultText.Text = "0,00 EUR";
            IncomeExpenseMonthGrid.ItemsSource = Array.Empty<IncomeExpenseMonth>();
            IncomeExpenseChart.Series = Array.Empty<ISeries>();
            IncomeExpenseChart.IsVisible = false;
            IncomeExpenseChartEmptyText.IsVisible = true;
            IncomeExpenseChartRangeText.Text = "Bitte Konto und Zeitraum auswählen.";
            return;
        }

        var report = IncomeExpenseReportBuilder.Build(_storedTransactions, selection.AccountIds, selection.Currency, start.Value, end.Value);
        IncomeExpenseIncomeText.Text = $"{report.Income:N2} {report.Currency}";
        IncomeExpenseExpensesText.Text = $"{report.Expenses:N2} {report.Currency}";
        // This three-part format gives an explicit plus for positive results, a minus for negative
        // ones and plain 0.00 for zero. Under a German culture, 1234.5 shows as +1.234,50.
        IncomeExpenseResultText.Text = $"{report.Result:+#,##0.00;-#,##0.00;0.00} {report.Currency}";
        // Zero counts as a good result and is shown green; only negative results are red.
        IncomeExpenseResultText.Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(report.Result >= 0 ? "#08795E" : "#A82725"));
        IncomeExpenseChartRangeText.Text = $"{start:dd.MM.yyyy}–{end:dd.MM.yyyy} · {selection.DisplayName}";
        // The grid lists months in the reverse of the order used for the chart columns and axis
        // labels.
        IncomeExpenseMonthGrid.ItemsSource = report.Months.Reverse().ToArray();
        // A range whose months are all zero, for both income and expenses, is treated like an
        // empty one: the chart is hidden and its placeholder text shown.
        var hasReportData = report.Months.Any(month => month.Income != 0 || month.Expenses != 0);
        IncomeExpenseChart.IsVisible = hasReportData;
        IncomeExpenseChartEmptyText.IsVisible = !hasReportData;
        if (!hasReportData)
        {
            IncomeExpenseChart.Series = Array.Empty<ISeries>();
            return;
        }

        // Both series and the x-axis labels are projected from the same Months sequence, so column
        // i of each series lines up with label i.
        IncomeExpenseChart.Series =
        [
            new ColumnSeries<double>
            {
                Name = "Einnahmen",
                Values = report.Months.Select(month => (double)month.Income).ToArray(),
                Fill = new SolidColorPaint(SKColor.Parse("#08795E")),
                Stroke = null,
                YToolTipLabelFormatter = point => $"{point.Coordinate.PrimaryValue:N2} {report.Currency}"
            },
            new ColumnSeries<double>
            {
                Name = "Ausgaben",
                Values = report.Months.Select(month => (double)month.Expenses).ToArray(),
                Fill = new SolidColorPaint(SKColor.Parse("#A82725")),
                Stroke = null,
                YToolTipLabelFormatter = point => $"{point.Coordinate.PrimaryValue:N2} {report.Currency}"
            }
        ];
        IncomeExpenseChart.XAxes =
        [
            new Axis
            {
                // Each label is the month abbreviation plus a two-digit year in the current
                // culture. Above 18 months they are rotated 45 degrees so they do not overlap.
                Labels = report.Months.Select(month => month.Month.ToString("MMM yy", CultureInfo.CurrentCulture)).ToArray(),
                LabelsRotation = report.Months.Count > 18 ? 45 : 0
            }
        ];
        IncomeExpenseChart.YAxes =
        [
            new Axis
            {
                // The y-axis always starts at zero rather than scaling to the smallest column.
                MinLimit = 0,
                Labeler = value => value.ToString("N0", CultureInfo.CurrentCulture)
            }
        ];
    }

    /// <summary>
    /// Recomputes from the cached transactions without touching the data store.
    /// </summary>
    private void IncomeExpenseReportFilter_OnChanged(object? sender, SelectionChangedEventArgs e)
    {
        ApplyIncomeExpenseReport();
    }

    private void IncomeExpenseDateRange_OnValueChanged(object? sender, EventArgs e)
    {
        ApplyIncomeExpenseReport();
    }

    /// <summary>
    /// Ignored during a render, so that setting up the combo box from code does not overwrite the
    /// date range.
    /// </summary>
    private void IncomeExpenseReportPeriod_OnChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_renderingIncomeExpenseReport)
        {
            return;
        }

        var today = DateOnly.FromDateTime(DateTime.Today);
        var firstDayOfMonth = new DateOnly(today.Year, today.Month, 1);
        // Index 0 starts five months before the first of the current month, giving six calendar
        // months including this one. Index 2 is year to date and index 3 the whole previous year.
        // Any other index, 1 included, gives twelve calendar months up to today.
        var (start, end) = IncomeExpensePeriodComboBox.SelectedIndex switch
        {
            0 => (firstDayOfMonth.AddMonths(-5), today),
            2 => (new DateOnly(today.Year, 1, 1), today),
            3 => (new DateOnly(today.Year - 1, 1, 1), new DateOnly(today.Year - 1, 12, 31)),
            _ => (firstDayOfMonth.AddMonths(-11), today)
        };

        // The flag makes the date range's change notifications do nothing while both ends are set,
        // so a half-updated range is never applied. The report is then applied once.
        _renderingIncomeExpenseReport = true;
        IncomeExpenseDateRange.SetRange(start, end);
        _renderingIncomeExpenseReport = false;
        ApplyIncomeExpenseReport();
    }

    /// <summary>
    /// Unlike the filter handlers, this reloads accounts and transactions from the data store.
    /// </summary>
    private async void RefreshIncomeExpenseReport_OnClick(object? sender, RoutedEventArgs e)
    {
        await RenderIncomeExpenseReportAsync();
    }

    /// <summary>
    /// The income view only reapplies from the cache, while the other two views reload from the
    /// store when shown.
    /// </summary>
    private void ShowIncomeExpenseReport_OnClick(object? sender, RoutedEventArgs e)
    {
        IncomeExpenseReportContent.IsVisible = true;
        CategoryReportContent.IsVisible = false;
        CounterpartyReportContent.IsVisible = false;
        ApplyIncomeExpenseReport();
    }

    private async void ShowCategoryReport_OnClick(object? sender, RoutedEventArgs e)
    {
        IncomeExpenseReportContent.IsVisible = false;
        CategoryReportContent.IsVisible = true;
        CounterpartyReportContent.IsVisible = false;
        await RenderCategoryReportAsync();
    }

    private async void ShowCounterpartyReport_OnClick(object? sender, RoutedEventArgs e)
    {
        IncomeExpenseReportContent.IsVisible = false;
        CategoryReportContent.IsVisible = false;
        CounterpartyReportContent.IsVisible = true;
        await RenderCounterpartyReportAsync();
    }

    /// <summary>
    /// This follows RenderIncomeExpenseReportAsync step by step, but with its own flag and choice
    /// list. The same key scheme keeps the selection across reloads.
    /// </summary>
    private async System.Threading.Tasks.Task RenderCategoryReportAsync()
    {
        _renderingCategoryReport = true;
        try
        {
            var previousKey = (CategoryReportAccountComboBox.SelectedItem as IncomeExpenseAccountChoice)?.Key;
            var accesses = VisibleBankAccesses(await _dataStore.LoadBankAccessesAsync());
            var archivedAccesses = VisibleBankAccesses(await _dataStore.LoadArchivedBankAccessesAsync());
            var accounts = accesses.Concat(archivedAccesses)
                .SelectMany(access => access.Accounts.Select(account => (access, account)))
                .Where(item => item.account.Kind != StoredAccountKind.Portfolio)
                .DistinctBy(item => item.account.Id)
                .ToArray();
            _storedTransactions = FilterVisibleTransactions(await _dataStore.LoadTransactionsAsync(), accesses, archivedAccesses);
            _categoryReportAccountChoices.Clear();
            foreach (var group in accounts.GroupBy(item => item.account.Currency ?? item.account.BalanceCurrency ?? "EUR", System.StringComparer.OrdinalIgnoreCase))
            {
                var currency = group.Key.ToUpperInvariant();
                _categoryReportAccountChoices.Add(new IncomeExpenseAccountChoice("all:" + currency, $"Alle Konten · {currency}", currency, group.Select(item => item.account.Id).ToHashSet()));
            }
            foreach (var item in accounts.OrderBy(item => item.account.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                var currency = (item.account.Currency ?? item.account.BalanceCurrency ?? "EUR").ToUpperInvariant();
                _categoryReportAccountChoices.Add(new IncomeExpenseAccountChoice($"account:{item.account.Id}", $"{item.account.Name} · {item.access.InstitutionName}", currency, new[] { item.account.Id }.ToHashSet()));
            }

            CategoryReportAccountComboBox.ItemsSource = _categoryReportAccountChoices.ToArray();
            CategoryReportAccountComboBox.SelectedItem = _categoryReportAccountChoices.FirstOrDefault(choice => choice.Key == previousKey)
                ?? _categoryReportAccountChoices.FirstOrDefault();
        }
        finally
        {
            // Cleared in finally for the same reason as the income flag: a failed load must not
            // block later updates.
            _renderingCategoryReport = false;
        }

        // Reached only when loading succeeded, as with the income report.
        ApplyCategoryReport();
    }
}
