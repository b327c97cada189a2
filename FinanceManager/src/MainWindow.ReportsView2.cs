/*
 * Builds two report tabs (spending or income by category, and by counterparty) and the balance
 * header of a second transaction view. RenderCounterpartyReportAsync loads bank accesses and
 * transactions, replaces the shared _storedTransactions and rebuilds the account choices while a
 * guard flag keeps the resulting selection events from re-running the report. The Apply methods
 * read the selected account choice, the date range and the direction, pass them to the report
 * builders and fill the totals, grids and charts. Both reports keep the previously selected row by
 * name across rebuilds. RenderTransactionView2Context shows either one account's balance or a
 * combined sum over all bank accounts.
 */
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Platform;
using Avalonia.Threading;
using FinDS.Core;
using FinTs.Client;
using FinTs.Core;
using FinTs.Protocol;
using FinTs.Transport.Http;
using LiveChartsCore.SkiaSharpView.Avalonia;
using LiveChartsCore.SkiaSharpView;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace Finance.Manager;

public partial class MainWindow
{
    private void ApplyCategoryReport()
    {
        // Returns at once while the flag is set, so selection changes raised during a rebuild of
        // the choices do not each rebuild the report.
        if (_renderingCategoryReport) return;

        var choice = CategoryReportAccountComboBox.SelectedItem as IncomeExpenseAccountChoice;
        var start = CategoryReportDateRange.StartDate;
        var end = CategoryReportDateRange.EndDate;
        // A missing account choice, a missing date or an inverted range (for example start 01.03
        // and end 28.02) resets every output to zero placeholders and hides the chart.
        if (choice is null || start is null || end is null || end < start)
        {
            CategoryReportTotalText.Text = "0,00 EUR";
            CategoryReportCategorizedText.Text = "0,00 EUR · 0 %";
            CategoryReportUncategorizedText.Text = "0,00 EUR · 0 %";
            CategoryReportGroupGrid.ItemsSource = Array.Empty<CategoryReportGroup>();
            CategoryReportPartnerGrid.ItemsSource = Array.Empty<CategoryReportPartner>();
            CategoryReportPieChart.Series = Array.Empty<LiveChartsCore.ISeries>();
            CategoryReportPieChart.IsVisible = false;
            CategoryReportEmptyText.IsVisible = true;
            CategoryReportRangeText.Text = "Bitte Konto und Zeitraum auswählen.";
            return;
        }

        // Index 1 selects income, and any other index, including -1 when nothing is selected,
        // selects expenses.
        var direction = CategoryReportDirectionComboBox.SelectedIndex == 1
            ? CategoryReportDirection.Income
            : CategoryReportDirection.Expenses;
        // The name is read before ItemsSource is replaced, so the same category can be selected
        // again by name in the new report.
        var previousCategory = (CategoryReportGroupGrid.SelectedItem as CategoryReportGroup)?.Name;
        var report = CategoryReportBuilder.Build(
            _storedTransactions,
            _categories,
            choice.AccountIds,
            choice.Currency,
            start.Value,
            end.Value,
            direction);

        CategoryReportTotalLabel.Text = direction == CategoryReportDirection.Expenses ? "Ausgaben insgesamt" : "Einnahmen insgesamt";
        CategoryReportTotalText.Text = $"{report.Total:N2} {report.Currency}";
        CategoryReportCategorizedText.Text = $"{report.Categorized:N2} {report.Currency} · {report.CategorizedShare:P0}";
        CategoryReportUncategorizedText.Text = $"{report.Uncategorized:N2} {report.Currency} · {report.UncategorizedShare:P0}";
        CategoryReportRangeText.Text = $"{start.Value:dd.MM.yyyy}–{end.Value:dd.MM.yyyy} · {choice.DisplayName}";
        CategoryReportGroupGrid.ItemsSource = report.Groups;
        // Falls back to the first group when the previous category no longer exists. With no
        // groups this is null, and the partner grid is emptied.
        var selectedGroup = report.Groups.FirstOrDefault(group => group.Name == previousCategory)
            ?? report.Groups.FirstOrDefault();
        CategoryReportGroupGrid.SelectedItem = selectedGroup;
        // The details are rendered directly, so they are current even if setting SelectedItem
        // raises no selection event.
        RenderCategoryPartnerDetails(selectedGroup);

        var hasChartData = report.Groups.Count > 0;
        CategoryReportPieChart.IsVisible = hasChartData;
        CategoryReportEmptyText.IsVisible = !hasChartData;
        if (!hasChartData)
        {
            CategoryReportPieChart.Series = Array.Empty<LiveChartsCore.ISeries>();
            return;
        }

        // Colours are cycled by slice index modulo the palette size. For example, the seventh
        // group (index 6) gets index 6 % 6 = 0 and reuses the first colour.
        SKColor[] colors =
        [
            SKColor.Parse("#A82725"),
            new SKColor(0, 153, 128),
            new SKColor(214, 138, 0),
            new SKColor(137, 88, 209),
            new SKColor(211, 72, 83),
            new SKColor(107, 122, 145)
        ];
        // Each group becomes its own PieSeries with a single value, so each slice carries the
        // group name as its series name.
        CategoryReportPieChart.Series = report.Groups
            .Select((group, index) => (LiveChartsCore.ISeries)new PieSeries<double>
            {
                Name = group.Name,
                Values = [(double)group.Amount],
                Fill = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(colors[index % colors.Length]),
                Stroke = null
            })
            .ToArray();
    }

    /// <summary>
    /// A null group shows the generic title and an empty partner grid.
    /// </summary>
    private void RenderCategoryPartnerDetails(CategoryReportGroup? group)
    {
        CategoryReportPartnerTitleText.Text = group is null
            ? "Buchungen"
            : $"Buchungen · {group.Name}";
        CategoryReportPartnerGrid.ItemsSource = group?.Partners ?? Array.Empty<CategoryReportPartner>();
    }

    /// <summary>
    /// Filter and date changes rebuild the whole report from _storedTransactions without reloading
    /// any data.
    /// </summary>
    private void CategoryReportFilter_OnChanged(object? sender, SelectionChangedEventArgs e)
        => ApplyCategoryReport();

    private void CategoryReportDateRange_OnValueChanged(object? sender, EventArgs e)
        => ApplyCategoryReport();

    /// <summary>
    /// A row selection only swaps the partner grid and does not rebuild the report.
    /// </summary>
    private void CategoryReportGroupGrid_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        => RenderCategoryPartnerDetails(CategoryReportGroupGrid.SelectedItem as CategoryReportGroup);

    /// <summary>
    /// Handler for the refresh button, which awaits RenderCategoryReportAsync.
    /// </summary>
    private async void RefreshCategoryReport_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => await RenderCategoryReportAsync();

    private async Task RenderCounterpartyReportAsync()
    {
        // The flag is reset in finally, so a failed load cannot leave the report blocked. After a
        // failure the exception propagates and ApplyCounterpartyReport is not reached.
        _renderingCounterpartyReport = true;
        try
        {
            // The key of the current choice is kept so the same choice can be selected again after
            // the list is rebuilt.
            var previousKey = (CounterpartyReportAccountComboBox.SelectedItem as IncomeExpenseAccountChoice)?.Key;
            var accesses = VisibleBankAccesses(await _dataStore.LoadBankAccessesAsync());
            var archivedVisibleAccesses = VisibleBankAccesses(await _dataStore.LoadArchivedBankAccessesAsync());
            // Accounts come from both active and archived visible accesses, with portfolio
            // accounts excluded. DistinctBy keeps the first occurrence, so an account listed under
            // an active access wins over its archived copy.
            var accounts = accesses
                .Concat(archivedVisibleAccesses)
                .SelectMany(access => access.Accounts.Select(account => (Access: access, Account: account)))
                .Where(item => item.Account.Kind != StoredAccountKind.Portfolio)
                .DistinctBy(item => item.Account.Id)
                .ToArray();
            var transactions = await _dataStore.LoadTransactionsAsync();
            // _storedTransactions is replaced here and is also read by the category report and the
            // transaction view context.
            _storedTransactions = FilterVisibleTransactions(transactions, accesses, archivedVisibleAccesses);

            _counterpartyReportAccountChoices.Clear();
            // The currency falls back from Currency to BalanceCurrency to "EUR". Grouping ignores
            // case, so "eur" and "EUR" merge into one group. The key is uppercased next, because
            // the group key keeps the first spelling met.
            foreach (var group in accounts.GroupBy(
                         item => item.Account.Currency ?? item.Account.BalanceCurrency ?? "EUR",
                         StringComparer.OrdinalIgnoreCase))
            {
                var currency = group.Key.ToUpperInvariant();
                // Each currency gets an aggregate choice with key "all:CUR" covering all of its
                // account IDs. These aggregate choices are added before the single accounts, so
                // they head the list.
                _counterpartyReportAccountChoices.Add(new IncomeExpenseAccountChoice(
                    $"all:{currency}",
                    $"Alle Konten · {currency}",
                    currency,
                    group.Select(item => item.Account.Id).ToHashSet()));
            }

            // The per-account choices follow the aggregates, sorted by name using the current
            // culture and ignoring case.
            foreach (var item in accounts.OrderBy(
                         item => item.Account.Name,
                         StringComparer.CurrentCultureIgnoreCase))
            {
                var currency = (item.Account.Currency ?? item.Account.BalanceCurrency ?? "EUR")
                    .ToUpperInvariant();
                _counterpartyReportAccountChoices.Add(new IncomeExpenseAccountChoice(
                    $"account:{item.Account.Id}",
                    $"{item.Account.Name} · {item.Access.InstitutionName}",
                    currency,
                    new HashSet<long> { item.Account.Id }));
            }

            CounterpartyReportAccountComboBox.ItemsSource = _counterpartyReportAccountChoices.ToArray();
            // The previous key is selected again when it still exists, otherwise the first choice.
            // With no accounts the selection is null, and the report shows its placeholders.
            CounterpartyReportAccountComboBox.SelectedItem =
                _counterpartyReportAccountChoices.FirstOrDefault(choice => choice.Key == previousKey)
                ?? _counterpartyReportAccountChoices.FirstOrDefault();
        }
        finally
        {
            _renderingCounterpartyReport = false;
        }

        ApplyCounterpartyReport();
    }

    private void ApplyCounterpartyReport()
    {
        if (_renderingCounterpartyReport) return;

        var choice = CounterpartyReportAccountComboBox.SelectedItem as IncomeExpenseAccountChoice;
        var start = CounterpartyReportDateRange.StartDate;
        var end = CounterpartyReportDateRange.EndDate;
        // For invalid input, passing null to RenderCounterpartyDetails clears the detail panel,
        // the booking grid and the trend chart together with the summary.
        if (choice is null || start is null || end is null || end < start)
        {
            CounterpartyReportTotalText.Text = "0,00 EUR";
            CounterpartyReportCountText.Text = "0";
            CounterpartyReportTopFiveText.Text = "0 %";
            CounterpartyReportRangeText.Text = "Bitte Konto und Zeitraum auswählen.";
            CounterpartyReportGroupGrid.ItemsSource = Array.Empty<CounterpartyReportGroup>();
            RenderCounterpartyDetails(null);
            return;
        }

        var direction = CounterpartyReportDirectionComboBox.SelectedIndex == 1
            ? CounterpartyReportDirection.Income
            : CounterpartyReportDirection.Expenses;
        // The partner name is captured before the grid source changes, so the same partner stays
        // selected when it is still present.
        var previousPartner = (CounterpartyReportGroupGrid.SelectedItem as CounterpartyReportGroup)?.Name;
        var report = CounterpartyReportBuilder.Build(
            _storedTransactions,
            _categories,
            choice.AccountIds,
            choice.Currency,
            start.Value,
            end.Value,
            direction);

        var expenses = direction == CounterpartyReportDirection.Expenses;
        CounterpartyReportTotalLabel.Text = expenses ? "Ausgaben an Empfänger" : "Einnahmen von Auftraggebern";
        CounterpartyReportCountLabel.Text = expenses ? "Unterschiedliche Empfänger" : "Unterschiedliche Auftraggeber";
        CounterpartyReportRankingTitleText.Text = expenses ? "Größte Empfänger" : "Größte Auftraggeber";
        CounterpartyReportTotalText.Text = $"{report.Total:N2} {report.Currency}";
        CounterpartyReportCountText.Text = $"{report.Groups.Count:N0}";
        // TopFiveShare is a fraction formatted as a percentage with no decimals. For example,
        // 0.734 appears as about 73 %.
        CounterpartyReportTopFiveText.Text = $"{report.TopFiveShare:P0}";
        CounterpartyReportRangeText.Text = $"{start.Value:dd.MM.yyyy}–{end.Value:dd.MM.yyyy} · {choice.DisplayName}";
        CounterpartyReportGroupGrid.ItemsSource = report.Groups;
        var selected = report.Groups.FirstOrDefault(item => item.Name == previousPartner) ?? report.Groups.FirstOrDefault();
        CounterpartyReportGroupGrid.SelectedItem = selected;
        RenderCounterpartyDetails(selected);
    }

    /// <summary>
    /// The direction is read again from the combo box here, so the row-selection handler can call
    /// this without the report.
    /// </summary>
    private void RenderCounterpartyDetails(CounterpartyReportGroup? group)
    {
        var expenses = CounterpartyReportDirectionComboBox.SelectedIndex != 1;
        CounterpartyReportSelectedKindText.Text = expenses ? "Ausgewählter Empfänger" : "Ausgewählter Auftraggeber";
        CounterpartyReportSelectedNameText.Text = group?.Name ?? "—";
        CounterpartyReportSelectedTotalText.Text = group?.AmountDisplay ?? "—";
        CounterpartyReportSelectedAverageText.Text = group is null
            ? "—"
            : $"{group.BookingCountDisplay} · Ø {group.AverageDisplay}";
        CounterpartyReportSelectedLastText.Text = group?.LastBookingDisplay ?? "—";
        CounterpartyReportSelectedCategoryText.Text = group?.MainCategory ?? "—";
        CounterpartyReportBookingTitleText.Text = group is null
            ? "Buchungen"
            : $"Buchungen · {group.Name}";
        CounterpartyReportBookingGrid.ItemsSource = group?.Bookings ?? Array.Empty<CounterpartyReportBooking>();

        // The result is false both for a null group and for a group with no months, and either
        // case shows the empty text instead of the chart.
        var hasChart = group?.Months is { Count: > 0 };
        CounterpartyReportTrendChart.IsVisible = hasChart;
        CounterpartyReportTrendEmptyText.IsVisible = !hasChart;
        if (!hasChart)
        {
            CounterpartyReportTrendChart.Series = Array.Empty<LiveChartsCore.ISeries>();
            return;
        }

        CounterpartyReportTrendChart.Series =
        [
            new ColumnSeries<double>
            {
                // The group is non-null at this point, because hasChart is false for null.
                Name = group!.Name,
                Values = group.Months.Select(month => (double)month.Amount).ToArray(),
                Fill = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(SKColor.Parse("#A82725")),
                Stroke = null,
                YToolTipLabelFormatter = point => $"{point.Coordinate.PrimaryValue:N2} {group.Currency}"
            }
        ];
        // There is one axis label per month. The labels rotate 45 degrees when there are more than
        // 12, so 13 months rotate and 12 stay flat.
        CounterpartyReportTrendChart.XAxes = new[]
        {
            new Axis
            {
                Labels = group.Months.Select(month => month.MonthDisplay).ToArray(),
                LabelsRotation = group.Months.Count > 12 ? 45 : 0
            }
        };
        CounterpartyReportTrendChart.YAxes = new[]
        {
            new Axis
            {
                // Y-axis values use the current culture with no decimals.
                Labeler = value => value.ToString("N0", CultureInfo.CurrentCulture)
            }
        };
    }

    private void CounterpartyReportFilter_OnChanged(object? sender, SelectionChangedEventArgs e)
        => ApplyCounterpartyReport();

    private void CounterpartyReportDateRange_OnValueChanged(object? sender, EventArgs e)
        => ApplyCounterpartyReport();

    private void CounterpartyReportGroupGrid_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        => RenderCounterpartyDetails(CounterpartyReportGroupGrid.SelectedItem as CounterpartyReportGroup);

    /// <summary>
    /// Handler for the refresh button, which reloads accesses and transactions and then reapplies
    /// the report.
    /// </summary>
    private async void RefreshCounterpartyReport_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => await RenderCounterpartyReportAsync();

    /// <summary>
    /// Does nothing until a choice has been applied. A choice tied to one account shows that
    /// account's own figures and the date of its last balance update.
    /// </summary>
    private void RenderTransactionView2Context()
    {
        var requestedChoice = _appliedTransactionChoice;
        if (requestedChoice is null) return;

        if (requestedChoice.Account is { } account)
        {
            TransactionView2BalanceText.Text = account.BalanceDisplay;
            SetTransactionView2PendingBalance(
                account.ResolvePendingAmount(_storedTransactions));
            SetTransactionView2BalanceHint($"Kontostand · {FormatBalanceUpdated(account.LastBalanceAt)}");
            return;
        }

        // Only choices holding a bank-account-kind account take part in the combined figures, so
        // other kinds never add to the sum.
        var accounts = _transactionAccountChoices
            .Where(choice => choice.Account is { Kind: StoredAccountKind.BankAccount })
            .Select(choice => choice.Account!)
            .ToArray();
        // Accounts without a fetched balance are left out before grouping. The currency fallback
        // matches the one used by the reports.
        var currencies = accounts
            .Where(account => account.Balance is not null)
            .GroupBy(account => account.Currency ?? account.BalanceCurrency ?? "EUR", StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // A sum is shown only when all bank accounts with a fetched balance share one currency. Zero
        // groups means no bank account has a fetched balance yet.
        TransactionView2BalanceText.Text = currencies.Length switch
        {
            1 => $"{currencies[0].Sum(account => account.Balance!.Value):N2} {currencies[0].Key}",
            0 => "Noch nicht abgerufen",
            _ => "Mehrere Währungen"
        };
        // Accounts with no resolvable pending amount drop out. The rest are grouped by currency,
        // ignoring case.
        var pendingByCurrency = accounts
            .Select(account => account.ResolvePendingAmount(_storedTransactions))
            .Where(pending => pending is not null)
            .Select(pending => pending!)
            .GroupBy(pending => pending.Currency, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The pending amount is shown only when every resolved pending amount has the same
        // currency. It counts as bank-reported only if every part is. With mixed currencies or
        // none, the pending line is hidden.
        SetTransactionView2PendingBalance(pendingByCurrency.Length == 1
            ? new PendingAmountSummary(
                pendingByCurrency[0].Sum(pending => pending.Amount),
                pendingByCurrency[0].Key,
                pendingByCurrency[0].All(pending => pending.IsBankReported))
            : null);
        // The combined view spans many accounts, so no single update date exists and the hint
        // explains how to see one.
        SetTransactionView2BalanceHint("Aktualisierungsdatum des Saldos je Konto. Wähle ein Konto, um das Datum zu sehen.");
    }

    /// <summary>
    /// The same text is set as tooltip and as automation help text, so assistive technology gets
    /// the hint as well.
    /// </summary>
    private void SetTransactionView2BalanceHint(string hint)
    {
        Avalonia.Controls.ToolTip.SetTip(TransactionView2BalanceText, hint);
        Avalonia.Automation.AutomationProperties.SetHelpText(TransactionView2BalanceText, hint);
    }

    /// <summary>
    /// Null both empties the pending text and hides the control.
    /// </summary>
    private void SetTransactionView2PendingBalance(PendingAmountSummary? pending)
    {
        TransactionView2PendingBalanceText.Text = pending?.Display ?? string.Empty;
        TransactionView2PendingBalanceText.IsVisible = pending is not null;
    }
}
