/*
 * Filters the stored transactions into the second transaction grid, works out per-account running
 * balances and draws a daily balance chart with LiveCharts. ApplyTransactionView2Filter reads the
 * applied filter fields, rebuilds the rows and then re-renders the chart.
 * RenderTransactionView2BalanceChart reads the same fields. _transactionChartVisible controls
 * whether the chart is rebuilt at all. _compactTransactionBalanceStep is set while rendering and
 * read again by the size handler. The chart toggle and the column settings both save their state;
 * only the toggle rolls back if saving fails.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FinTs.Client;
using FinTs.Core;
using FinTs.Protocol;
using FinTs.Transport.Http;
using FinDS.Core;
using System.Text.Json;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Serialization;

namespace Finance.Manager;

public partial class MainWindow : Window
{
    private void ApplyTransactionView2Filter()
    {
        // While _renderingTransactions is set the grid is left untouched.
        if (_renderingTransactions) return;
        var accountId = _appliedTransactionChoice?.Account?.Id;
        var search = _appliedTransactionSearch;
        var statusIndex = _appliedTransactionStatus;
        var from = _appliedTransactionFrom;
        var to = _appliedTransactionTo;
        // Running balances are computed over all stored transactions, not only the filtered ones,
        // so a row's balance does not change with the filter. Rows with no entry show an empty
        // string.
        var runningBalances = CreateTransactionRunningBalances();
        // Status index 0 keeps every status, 1 keeps only booked and 2 keeps only pending; any
        // other index keeps nothing. Both date bounds are inclusive, and a transaction with no
        // EffectiveDate passes only when that bound is unset. Newest first, with RetrievedAt and
        // then an ordinal Id comparison breaking ties.
        var rows = _storedTransactions
            .Where(t =>
                (!accountId.HasValue || t.AccountId == accountId.Value) &&
                (statusIndex == 0 || statusIndex == 1 && t.Status == FinTsCamtBookingStatus.Booked || statusIndex == 2 && t.Status == FinTsCamtBookingStatus.Pending) &&
                (!from.HasValue || t.EffectiveDate >= from.Value) &&
                (!to.HasValue || t.EffectiveDate <= to.Value) &&
                (search.Length == 0 || TransactionMatchesSearch(t, search)))
            .OrderByDescending(t => t.EffectiveDate)
            .ThenByDescending(t => t.RetrievedAt)
            .ThenByDescending(t => t.Id, StringComparer.Ordinal)
            .Select(t => TransactionListRow.From(t, showAccount: true, runningBalanceDisplay: runningBalances.GetValueOrDefault(t.Id, string.Empty)))
            .ToArray();
        // The previous selection may not exist among the new rows, so it is cleared and the
        // details panel is hidden.
        TransactionsView2Grid.ItemsSource = rows;
        TransactionsView2Grid.SelectedItem = null;
        SetTransactionView2DetailsVisibility(false);
        UpdateTransactionView2Summary();
        RenderTransactionView2BalanceChart();
    }

    private void RenderTransactionView2BalanceChart()
    {
        // A hidden chart is not rebuilt; the toggle handler renders it when it is shown again.
        if (!_transactionChartVisible) return;
        HideTransactionView2ChartTooltip();
        var selectedAccountId = _appliedTransactionChoice?.Account?.Id;
        // Without applied bounds the chart covers today minus 90 days through today.
        var from = _appliedTransactionFrom ?? DateOnly.FromDateTime(DateTime.Today.AddDays(-90));
        var to = _appliedTransactionTo ?? DateOnly.FromDateTime(DateTime.Today);
        // Only accounts with a known balance are charted, narrowed to the selected account if
        // there is one. DistinctBy keeps ToDictionary below from failing on repeated Ids. The
        // currency falls back from the balance currency to the account currency to "EUR", and a
        // missing balance date falls back to the range end.
        var accounts = _transactionAccountChoices
            .Where(choice => choice.Account?.Balance is not null && (!selectedAccountId.HasValue || choice.Account.Id == selectedAccountId.Value))
            .Select(choice => choice.Account!)
            .DistinctBy(account => account.Id)
            .ToArray()
            .Select(account => new BalanceChartAccount(account.Id, account.Name, account.Balance!.Value, account.BalanceCurrency ?? account.Currency ?? "EUR", account.BalanceDate ?? to))
            .ToArray();
        var currenciesByAccount = accounts.ToDictionary(account => account.Id, account => account.Currency);
        // Only booked transactions that have a date and an amount and belong to a charted account
        // feed the chart. A blank currency inherits the account's currency.
        var transactions = _storedTransactions
            .Where(transaction => transaction.Status == FinTsCamtBookingStatus.Booked &&
                                  transaction.EffectiveDate.HasValue &&
                                  transaction.SignedAmount.HasValue &&
                                  currenciesByAccount.ContainsKey(transaction.AccountId))
            .Select(transaction => new BalanceChartTransaction(
                transaction.AccountId,
                transaction.EffectiveDate!.Value,
                transaction.SignedAmount!.Value,
                string.IsNullOrWhiteSpace(transaction.Currency) ? currenciesByAccount[transaction.AccountId] : transaction.Currency!))
            .ToArray();
        var chartSeries = TransactionBalanceChartBuilder.BuildOverview(accounts, transactions, from, to);
        TransactionView2ChartRangeText.Text = $"Tagesendstände · {from:dd.MM.yyyy}–{to:dd.MM.yyyy}";
        TransactionView2ChartEmptyText.IsVisible = chartSeries.Count == 0;
        TransactionView2BalanceChart.IsVisible = chartSeries.Count > 0;
        if (chartSeries.Count == 0)
        {
            TransactionView2BalanceChart.Series = [];
            return;
        }
        var colors = new[]
        {
            new SkiaSharp.SKColor(0x00, 0x99, 0x80), new SkiaSharp.SKColor(0xD6, 0x8A, 0x00), new SkiaSharp.SKColor(0x89, 0x58, 0xD1), new SkiaSharp.SKColor(0xD3, 0x48, 0x60),
            new SkiaSharp.SKColor(0x00, 0x97, 0xBE), new SkiaSharp.SKColor(0x97, 0x6C, 0x41), new SkiaSharp.SKColor(0xA0, 0x39, 0x9F), new SkiaSharp.SKColor(0x69, 0x8F, 0x00),
            new SkiaSharp.SKColor(0xE2, 0x6C, 0x22), new SkiaSharp.SKColor(0x44, 0x5D, 0x93), new SkiaSharp.SKColor(0x42, 0x7F, 0x6F), new SkiaSharp.SKColor(0xB3, 0x59, 0x75)
        };
        // Colours are indexed by position in the sorted list of all account Ids, not just the
        // charted ones, so an account keeps its colour when the filter narrows to it. An unknown
        // or null id gives IndexOf -1, which clamps to the first colour. With twelve colours the
        // thirteenth account wraps to the first. The total series always gets a fixed red with a
        // stroke of 4 instead of 2.
        var colorAccounts = _transactionAccountChoices
            .Where(choice => choice.Account is not null)
            .Select(choice => choice.Account!.Id)
            .Distinct()
            .Order()
            .ToArray();
        TransactionView2BalanceChart.Series = chartSeries.Select((series, index) => new LiveChartsCore.SkiaSharpView.LineSeries<LiveChartsCore.Defaults.DateTimePoint>
        {
            Name = TransactionBalanceChartBuilder.FormatLegendName(series),
            Values = series.Points.Select(point => new LiveChartsCore.Defaults.DateTimePoint(point.Date.ToDateTime(TimeOnly.MinValue), (double)point.Balance)).ToArray(),
            Fill = null,
            GeometrySize = 0,
            LineSmoothness = 0.2,
            YToolTipLabelFormatter = point => (chartSeries.Count > 1 ? series.Name + ": " : string.Empty) + point.Coordinate.PrimaryValue.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " " + series.Currency,
            Stroke = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(series.IsTotal ? SkiaSharp.SKColor.Parse("#A82725") : colors[Math.Max(0, Array.IndexOf(colorAccounts, series.AccountId ?? -1)) % colors.Length]) { StrokeThickness = series.IsTotal ? 4 : 2 }
        }).ToArray();
        // rangeDays is at least 1, so a single-day range still gives a usable step. Ranges over
        // 730 days step by 90 days, over 180 by 30, and otherwise by 7. The default 90-day range
        // therefore steps weekly with "dd.MM." labels.
        var rangeDays = Math.Max(1, to.DayNumber - from.DayNumber);
        TransactionView2BalanceChart.XAxes = [new LiveChartsCore.SkiaSharpView.Axis { Labeler = value => FormatTransactionChartDateLabel(value, rangeDays), UnitWidth = TimeSpan.FromDays(1).Ticks, MinStep = TimeSpan.FromDays(rangeDays > 730 ? 90 : rangeDays > 180 ? 30 : 7).Ticks }];
        var balances = chartSeries.SelectMany(series => series.Points).Select(point => point.Balance);
        // The compact step spans all plotted balances, at least 1. For example, balances from 1200
        // to 3400 give a step of 2200, so a compact axis shows only a couple of labels.
        _compactTransactionBalanceStep = Math.Max(1, (double)(balances.Max() - balances.Min()));
        // The wide step applies only while the legend is hidden, which is the compact state; 0
        // lets the axis choose its own step.
        TransactionView2BalanceChart.YAxes = [new LiveChartsCore.SkiaSharpView.Axis { Labeler = value => value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture), MinStep = TransactionView2BalanceChart.LegendPosition == LiveChartsCore.Measure.LegendPosition.Hidden ? _compactTransactionBalanceStep : 0 }];
    }

    private void TransactionChart_OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (sender is not LiveChartsCore.SkiaSharpView.Avalonia.CartesianChart chart) return;
        // Under 150 pixels of height the chart is compact: no legend, a fixed tighter margin and
        // the wide Y step. The handler stops early when the legend position is already right, so
        // repeated resizes within one mode change nothing.
        var compact = e.NewSize.Height < 150;
        var position = compact ? LiveChartsCore.Measure.LegendPosition.Hidden : LiveChartsCore.Measure.LegendPosition.Top;
        if (chart.LegendPosition == position) return;
        chart.LegendPosition = position;
        var yAxis = chart.YAxes.FirstOrDefault(); if (yAxis is not null) yAxis.MinStep = compact ? _compactTransactionBalanceStep : 0;
        chart.DrawMargin = compact ? new LiveChartsCore.Measure.Margin(58, 6, 12, 24) : null;
    }

    private static string FormatTransactionChartDateLabel(double value, int rangeDays)
    {
        // NaN, infinite or out-of-range tick values would make the DateTime constructor throw, so
        // they get an empty label.
        if (!double.IsFinite(value) || value < DateTime.MinValue.Ticks || value > DateTime.MaxValue.Ticks) return string.Empty;
        var date = new DateTime((long)value);
        // Ranges longer than 370 days label by month and year instead of day and month.
        return date.ToString(rangeDays > 370 ? "MMM yy" : "dd.MM.", System.Globalization.CultureInfo.CurrentCulture);
    }

    private async void TransactionView2ChartToggle_OnClick(object? sender, RoutedEventArgs e)
    {
        // The state is flipped and shown before it is saved. If saving fails with an IO or
        // permission error, the previous visibility is restored and a message is shown.
        var previous = _transactionChartVisible;
        _transactionChartVisible = !_transactionChartVisible;
        ApplyTransactionView2ChartVisibility();
        if (_transactionChartVisible) RenderTransactionView2BalanceChart();
        try { _workspaceManager.SaveTransactionChartVisible(_transactionChartVisible); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _transactionChartVisible = previous;
            ApplyTransactionView2ChartVisibility();
            var message = new InformationWindow("Einstellungen", "Diagrammansicht konnte nicht gespeichert werden", exception.Message);
            await message.ShowDialog(this);
        }
    }

    private void ApplyTransactionView2ChartVisibility()
    {
        TransactionView2ChartPanel.IsVisible = _transactionChartVisible;
        // The chart's grid row takes 0.8 star while visible and collapses to zero height
        // otherwise.
        TransactionsContent.RowDefinitions[Grid.GetRow(TransactionView2ChartPanel)].Height = _transactionChartVisible ? new GridLength(0.8, GridUnitType.Star) : new GridLength(0);
        TransactionView2ChartToggleButton.Classes.Set("current-report", _transactionChartVisible);
    }

    private void ResetTransactionView2ChartZoom_OnClick(object? sender, RoutedEventArgs e)
    {
        // Clearing both limits undoes any zoom. The axes are then reassigned as a new array so the
        // chart's XAxes property receives a new value.
        foreach (var axis in TransactionView2BalanceChart.XAxes)
        {
            axis.MinLimit = null;
            axis.MaxLimit = null;
        }
        TransactionView2BalanceChart.XAxes = TransactionView2BalanceChart.XAxes.ToArray();
        HideTransactionView2ChartTooltip();
    }

    private void TransactionView2BalanceChart_OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        HoldTransactionView2ChartTooltip(e.GetPosition(TransactionView2BalanceChart));
    }

    private void TransactionView2BalanceChart_OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        HoldTransactionView2ChartTooltip(e.GetPosition(TransactionView2BalanceChart));
    }

    private void HoldTransactionView2ChartTooltip(Point pointerPosition)
    {
        // The lookup is posted at Background priority, so it runs after higher-priority dispatcher
        // work instead of inside the pointer event.
        Dispatcher.UIThread.Post(() =>
        {
            if (!TransactionView2BalanceChart.IsVisible) return;
            // Points are matched on the X coordinate only, so every series' value at the pointer's
            // date is included.
            var points = TransactionView2BalanceChart.GetPointsAt(new LiveChartsCore.Drawing.LvcPointD(pointerPosition.X, pointerPosition.Y), LiveChartsCore.Measure.FindingStrategy.CompareOnlyX, LiveChartsCore.Measure.FindPointFor.HoverEvent).ToArray();
            if (points.Length == 0) return;
            // The tooltip is made not hit-testable so it does not take the pointer input aimed at
            // the chart.
            if (TransactionView2BalanceChart.Tooltip is InputElement inputTooltip) inputTooltip.IsHitTestVisible = false;
            TransactionView2BalanceChart.Tooltip?.Show(points, TransactionView2BalanceChart.CoreChart);
        }, DispatcherPriority.Background);
    }

    private void HideTransactionView2ChartTooltip() => TransactionView2BalanceChart.Tooltip?.Hide(TransactionView2BalanceChart.CoreChart);

    /// <summary>
    /// Starts from each account's reported balance and walks its transactions newest first by
    /// booking date, or value date when there is none; undated ones sort last. Each transaction is
    /// given the balance after it, and its amount is then subtracted to get the balance before it.
    /// For example, balance 1000 with a newest amount of -50 shows 1000, and the next row shows
    /// 1050. Transactions dated after the balance date get no entry, and a missing amount counts as
    /// zero.
    /// </summary>
    private Dictionary<string, string> CreateTransactionRunningBalances()
    {
        var balances = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var account in _transactionAccountChoices.Where(choice => choice.Account?.Balance is not null).Select(choice => choice.Account!).DistinctBy(account => account.Id))
        {
            decimal balance = account.Balance!.Value;
            var currency = account.BalanceCurrency ?? account.Currency ?? string.Empty;
            var asOf = account.BalanceDate;
            foreach (var transaction in _storedTransactions
                         .Where(transaction => transaction.AccountId == account.Id)
                         .OrderByDescending(transaction => transaction.BookingDate ?? transaction.ValueDate)
                         .ThenByDescending(transaction => transaction.RetrievedAt)
                         .ThenByDescending(transaction => transaction.Id, StringComparer.Ordinal)
                         .ToArray())
            {
                var date = transaction.BookingDate ?? transaction.ValueDate;
                if (asOf.HasValue && date.HasValue && date.Value > asOf.Value) continue;
                // TrimEnd drops the trailing space when the currency is empty.
                balances[transaction.Id] = $"{balance:N2} {currency}".TrimEnd();
                balance -= transaction.SignedAmount ?? 0m;
            }
        }
        return balances;
    }

    private async void TransactionView2Settings_OnClick(object? sender, RoutedEventArgs e)
    {
        var settings = new TransactionColumnSettingsWindow(_transactionView2ColumnPreferences);
        // A null result means the dialog was cancelled, and nothing changes.
        var result = await settings.ShowDialog<IReadOnlyList<TransactionView2ColumnPreference>?>(this);
        if (result is null) return;
        _transactionView2ColumnPreferences = result;
        ApplyTransactionView2ColumnSettings();
        // The new columns stay applied for the session even if saving fails; the message says so.
        try { TransactionView2ColumnSettings.Save(_transactionView2ColumnSettingsPath, result); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            var info = new InformationWindow("Einstellungen", "Einstellungen konnten nicht gespeichert werden", "Die Spalten wurden für diese Sitzung übernommen. " + exception.Message);
            await info.ShowDialog(this);
        }
    }
}
