/*
 * Drives two transaction screens of the main window from the in-memory `_storedTransactions`
 * array: a list grouped by day with a details panel, and a data grid ("View2") with saved column
 * layout, a currency totals line, a resizable details pane, per-field copy buttons and category
 * editing. Filter handlers read the controls, filter and sort the array, then rebind the list or
 * grid. Both filter paths return early while `_renderingTransactions` is set. The View2 path first
 * captures its controls into the `_applied*` fields, then renders its context and applies its
 * filter. A category change is saved through `_dataStore` first, then the stored record is
 * replaced and the grid rebuilt and reselected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Microsoft.Data.Sqlite;

namespace Finance.Manager
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Applies the saved column preferences to the grid: each preference's position in the list
        /// becomes the column's DisplayIndex, and its flag sets visibility.
        /// </summary>
        private void ApplyTransactionView2ColumnSettings()
        {
            // Pairs default keys with grid columns by position, so the Nth default key names the
            // Nth declared column; Zip stops at the shorter sequence. Keys are compared ordinally,
            // so a preference key must match in case.
            var columnsByKey = TransactionView2ColumnSettings.Defaults
                .Select(item => item.Key)
                .ToArray()
                .Zip(TransactionsView2Grid.Columns)
                .ToDictionary(item => item.First, item => item.Second, StringComparer.Ordinal);
            for (var displayIndex = 0; displayIndex < _transactionView2ColumnPreferences.Count; displayIndex++)
            {
                var preference = _transactionView2ColumnPreferences[displayIndex];
                // A preference whose key names no column is skipped, but its index is still used
                // up, so later columns keep their list position.
                if (!columnsByKey.TryGetValue(preference.Key, out var column))
                    continue;
                column.IsVisible = preference.IsVisible;
                column.DisplayIndex = displayIndex;
            }
        }

        /// <summary>
        /// Writes the status line under the grid: per-currency income, expenses and net sum over
        /// the selected rows, or over all rows in the grid when nothing is selected.
        /// </summary>
        private void UpdateTransactionView2Summary()
        {
            var selectedRows = TransactionsView2Grid.SelectedItems.OfType<TransactionListRow>().ToArray();
            // An ItemsSource that is not a sequence of TransactionListRow counts as no rows.
            var visibleRows = (TransactionsView2Grid.ItemsSource as IEnumerable<TransactionListRow>)?.ToArray()
                ?? [];
            var consideredRows = selectedRows.Length > 0 ? selectedRows : visibleRows;
            // With no selection the count is pluralised by hand, e.g. 1 gives "1 Buchung" and 3
            // gives "3 Buchungen".
            var selectionLabel = selectedRows.Length > 0
                ? $"{selectedRows.Length:N0} ausgewählt"
                : $"{visibleRows.Length:N0} Buchung{(visibleRows.Length == 1 ? string.Empty : "en")}";
            if (consideredRows.Length == 0)
            {
                // Tells apart an empty store from a filter that hides every stored transaction.
                TransactionsView2SummaryText.Text = _storedTransactions.Count == 0
                    ? "Keine Buchungen vorhanden."
                    : "Keine Buchungen für die gewählten Filter.";
                return;
            }

            // Rows without a signed amount are left out. Currencies group case-insensitively, and
            // a null currency goes into its own "Ohne Währung" bucket. For example, +100, −30 and
            // −20 in EUR give "Einnahmen 100,00 · Ausgaben -50,00 · Summe 50,00" in a German
            // culture. Expenses stay negative. A zero amount adds to the sum only.
            var summaries = consideredRows
                .Where(row => row.SignedAmount.HasValue)
                .GroupBy(row => row.Transaction.Currency ?? "Ohne Währung", StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase)
                .Select(group =>
                {
                    var income = group.Where(row => row.SignedAmount > 0).Sum(row => row.SignedAmount!.Value);
                    var expenses = group.Where(row => row.SignedAmount < 0).Sum(row => row.SignedAmount!.Value);
                    var sum = group.Sum(row => row.SignedAmount!.Value);
                    return $"{group.Key}: Einnahmen {income:N2} · Ausgaben {expenses:N2} · Summe {sum:N2}";
                })
                .ToArray();
            // Rows are present, but none carries an amount, so only the label and a note are
            // shown.
            TransactionsView2SummaryText.Text = summaries.Length == 0
                ? $"{selectionLabel} · keine Beträge vorhanden"
                : $"{selectionLabel} · {string.Join("   |   ", summaries)}";
        }

        /// <summary>
        /// Fills the header above the day list with the balance, its update date and a description
        /// of the selected account choice.
        /// </summary>
        private void RenderTransactionContext()
        {
            if (TransactionAccountComboBox.SelectedItem is not TransactionAccountChoice choice)
                return;
            // A choice lacking either an account or its access data is handled as the combined
            // view over all online accounts.
            if (choice is not { Account: { } account, Access: { } access })
            {
                var onlineAccounts = _transactionAccountChoices
                    .Where(item => item.Account is not null)
                    .Select(item => item.Account!)
                    .ToArray();
                // Balances group by balance currency, falling back to the account currency and
                // then "—". Exactly one group is summed, e.g. 100 and 50 EUR give "150,00 EUR".
                // With no group the balance is "Noch nicht abgerufen", and with several no total
                // is formed.
                var singleCurrencyBalances = onlineAccounts
                    .Where(account => account.Balance.HasValue)
                    .GroupBy(account => account.BalanceCurrency ?? account.Currency ?? "—", StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                TransactionContextBalanceText.Text = singleCurrencyBalances.Length == 1
                    ? $"{singleCurrencyBalances[0].Sum(account => account.Balance!.Value):N2} {singleCurrencyBalances[0].Key}"
                    : singleCurrencyBalances.Length == 0 ? "Noch nicht abgerufen" : "Mehrere Währungen";
                // Uses the newest balance time among the accounts. With none, Max over the
                // nullable values yields null and the text reads "Noch nicht aktualisiert".
                TransactionContextHelpText.Text = FormatBalanceUpdated(
                    onlineAccounts
                        .Where(account => account.LastBalanceAt.HasValue)
                        .Select(account => account.LastBalanceAt)
                        .Max());
                TransactionContextText.Text = $"Kombinierte Umsatzansicht für {onlineAccounts.Length:N0} Online-Konto/Konten.";
                return;
            }

            TransactionContextBalanceText.Text = account.BalanceDisplay;
            TransactionContextHelpText.Text = FormatBalanceUpdated(account.LastBalanceAt);
            TransactionContextText.Text = $"{access.InstitutionName} · {account.Identifier} · FinTS PIN/TAN · {access.TanMethodName}";
        }

        /// <summary>
        /// Converts to local time before taking the date, so the shown day follows the user's time
        /// zone.
        /// </summary>
        private static string FormatBalanceUpdated(DateTimeOffset? updatedAt)
            => updatedAt is { } value ? $"aktualisiert: {value.ToLocalTime():dd.MM.yyyy}" : "Noch nicht aktualisiert";

        /// <summary>
        /// Rebuilds the day-grouped list from the account, status, date range and search controls.
        /// </summary>
        private void ApplyTransactionFilter()
        {
            if (_renderingTransactions)
                return;

            // Null when the combined choice or nothing is selected, which lets transactions from
            // every account through.
            var accountId = (TransactionAccountComboBox.SelectedItem as TransactionAccountChoice)?.Account?.Id;
            var search = (TransactionSearchBox.Text ?? string.Empty).Trim();
            // Index 0 keeps all statuses, 1 only booked and 2 only pending. Any other index, such
            // as −1 for no selection, matches nothing.
            var statusIndex = TransactionStatusComboBox.SelectedIndex;
            // Both bounds are inclusive and either may be null, leaving that side open.
            var from = TransactionsDateRange.StartDate;
            var to = TransactionsDateRange.EndDate;
            // Newest effective date first; transactions on the same date are ordered by newest
            // retrieval.
            var filtered = _storedTransactions
                .Where(transaction =>
                    (accountId is null || transaction.AccountId == accountId) &&
                    (statusIndex == 0 ||
                        (statusIndex == 1 && transaction.Status == FinTs.Core.FinTsCamtBookingStatus.Booked) ||
                        (statusIndex == 2 && transaction.Status == FinTs.Core.FinTsCamtBookingStatus.Pending)) &&
                    (from is null || transaction.EffectiveDate >= from) &&
                    (to is null || transaction.EffectiveDate <= to) &&
                    (search.Length == 0 || TransactionMatchesSearch(transaction, search)))
                .OrderByDescending(transaction => transaction.EffectiveDate)
                .ThenByDescending(transaction => transaction.RetrievedAt)
                .ToArray();
            var selectedAccount = (TransactionAccountComboBox.SelectedItem as TransactionAccountChoice)?.Account;
            // The account is shown on each row only when rows from several accounts can be mixed.
            var showAccount = selectedAccount is null;
            // One group per effective date, newest first. Each group gets the selected account and
            // the full unfiltered store, not just the filtered rows.
            var groups = filtered
                .GroupBy(transaction => transaction.EffectiveDate)
                .OrderByDescending(group => group.Key)
                .Select(group => TransactionDayGroup.From(
                    group.Key,
                    [.. group.Select(transaction => TransactionListRow.From(transaction, showAccount))],
                    selectedAccount,
                    _storedTransactions))
                .ToArray();

            TransactionGroupsItemsControl.ItemsSource = groups;
            ReconstructedBalanceHelpText.IsVisible = groups.Any(group => group.HasClosingBalance);
            NoTransactionsPanel.IsVisible = filtered.Length == 0;
            NoTransactionsTitleText.Text = _storedTransactions.Count == 0
                ? "Noch keine Umsätze vorhanden"
                : "Keine passenden Umsätze";
            NoTransactionsHelpText.Text = _storedTransactions.Count == 0
                ? "Wählen Sie ein Konto und rufen Sie die Umsätze bei der Bank ab."
                : "Ändern Sie Konto, Zeitraum, Buchungsstatus oder Suchbegriff.";
            // Any open details panel is closed on every refilter.
            TransactionDetailsPanel.IsVisible = false;
        }

        /// <summary>
        /// Matches when any of six text fields contains the search term, ignoring case under the
        /// current culture.
        /// </summary>
        private static bool TransactionMatchesSearch(StoredTransaction transaction, string search)
            => Contains(transaction.PartnerName, search)
               || Contains(transaction.RemittanceInformation, search)
               || Contains(transaction.AccountName, search)
               || Contains(transaction.InstitutionName, search)
               || Contains(transaction.Category, search)
               || Contains(transaction.EndToEndId, search);

        /// <summary>
        /// A null field never matches.
        /// </summary>
        private static bool Contains(string? value, string search)
            => value?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false;

        /// <summary>
        /// Refreshes the header for the new choice, then the list; returns early while the guard
        /// flag is set.
        /// </summary>
        private void TransactionAccountComboBox_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_renderingTransactions)
                return;
            RenderTransactionContext();
            ApplyTransactionFilter();
        }

        private void TransactionFilter_OnChanged(object? sender, TextChangedEventArgs e) => ApplyTransactionFilter();

        private void TransactionFilter_OnSelectionChanged(object? sender, SelectionChangedEventArgs e) => ApplyTransactionFilter();

        private void TransactionDateRange_OnValueChanged(object? sender, EventArgs e) => ApplyTransactionFilter();

        /// <summary>
        /// Snapshots the View2 filter controls into the `_applied*` fields. Null search text
        /// becomes empty and is trimmed.
        /// </summary>
        private void CaptureTransactionView2Filter()
        {
            _appliedTransactionChoice = TransactionView2AccountComboBox.SelectedItem as TransactionAccountChoice;
            _appliedTransactionSearch = (TransactionView2SearchBox.Text ?? string.Empty).Trim();
            _appliedTransactionStatus = TransactionView2StatusComboBox.SelectedIndex;
            _appliedTransactionFrom = TransactionsView2DateRange.StartDate;
            _appliedTransactionTo = TransactionsView2DateRange.EndDate;
        }

        /// <summary>
        /// The shared entry point for all View2 filter events: capture, then context, then filter,
        /// skipped while the guard flag is set.
        /// </summary>
        private void UpdateLocalTransactionView2Filter()
        {
            if (_renderingTransactions)
                return;
            CaptureTransactionView2Filter();
            RenderTransactionView2Context();
            ApplyTransactionView2Filter();
        }

        private void TransactionView2Filter_OnChanged(object? sender, TextChangedEventArgs e) => UpdateLocalTransactionView2Filter();

        private void TransactionView2Filter_OnSelectionChanged(object? sender, SelectionChangedEventArgs e) => UpdateLocalTransactionView2Filter();

        private void TransactionView2DateRange_OnValueChanged(object? sender, EventArgs e) => UpdateLocalTransactionView2Filter();

        /// <summary>
        /// Updates the totals line on every selection change, including deselection. It then either
        /// hides the pane or fills it from the selected row and its record.
        /// </summary>
        private void TransactionsView2Grid_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            UpdateTransactionView2Summary();
            if (TransactionsView2Grid.SelectedItem is not TransactionListRow row)
            {
                SetTransactionView2DetailsVisibility(false);
                return;
            }

            var transaction = row.Transaction;
            TransactionView2DetailStatusText.Text = row.StatusDisplay;
            TransactionView2DetailAmountText.Text = row.AmountDisplay;
            TransactionView2DetailAmountText.Foreground = row.AmountBrush;
            TransactionView2DetailPartnerText.Text = row.PartnerDisplay;
            TransactionView2DetailPurposeText.Text = row.PurposeDisplay;
            TransactionView2DetailAccountText.Text = transaction.AccountName + " · " + transaction.InstitutionName;
            TransactionView2DetailIbanText.Text = Display(transaction.PartnerIban);
            TransactionView2DetailDatesText.Text = "Buchung: " + FormatDate(transaction.BookingDate) + " · Wertstellung: " + FormatDate(transaction.ValueDate);
            TransactionView2DetailReferencesText.Text = $"End-to-End: {Display(transaction.EndToEndId)}\nBankreferenz: {Display(transaction.AccountServicerReference)}\nBuchungscode: {Display(transaction.BankTransactionCode)}";
            // Loads the current category list into the picker with the record's category
            // preselected. The status text is hidden so a save message from another row does not
            // remain.
            TransactionView2DetailCategoryPicker.SetCategories(_categories, transaction.CategoryId);
            TransactionView2DetailCategoryStatusText.IsVisible = false;
            SetTransactionView2DetailsVisibility(true);
        }

        private void CloseTransactionView2Details_OnClick(object? sender, RoutedEventArgs e)
        {
            // Clearing the selection raises the grid's selection handler, so the totals fall back
            // to all visible rows.
            SetTransactionView2DetailsVisibility(false);
            TransactionsView2Grid.SelectedItem = null;
        }

        /// <summary>
        /// The button's Tag names which detail to copy; the texts match those the details pane
        /// shows.
        /// </summary>
        private async void CopyTransactionView2Detail_OnClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string detail } button
                || TransactionsView2Grid.SelectedItem is not TransactionListRow row)
                return;
            var transaction = row.Transaction;
            var value = detail switch
            {
                "status" => row.StatusDisplay,
                "amount" => row.AmountDisplay,
                "partner" => row.PartnerDisplay,
                "purpose" => row.PurposeDisplay,
                "account" => transaction.AccountName + " · " + transaction.InstitutionName,
                "iban" => Display(transaction.PartnerIban),
                "dates" => "Buchung: " + FormatDate(transaction.BookingDate) + " · Wertstellung: " + FormatDate(transaction.ValueDate),
                "references" => $"End-to-End: {Display(transaction.EndToEndId)}\nBankreferenz: {Display(transaction.AccountServicerReference)}\nBuchungscode: {Display(transaction.BankTransactionCode)}",
                "category" => TransactionView2DetailCategoryPicker.SelectedDisplayName,
                _ => string.Empty
            };
            // An unknown tag or an empty value copies nothing.
            if (value.Length == 0)
                return;
            // Without a top level or clipboard the copy silently does nothing.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null)
                return;
            await clipboard.SetTextAsync(value);
            // Sets the button's tooltip to confirm the copy.
            ToolTip.SetTip(button, "Kopiert");
        }

        /// <summary>
        /// Saves a newly picked category for the selected grid row and shows progress, success or
        /// failure under the picker.
        /// </summary>
        private async void TransactionView2DetailCategory_OnPicked(object? sender, CategoryPickedEventArgs e)
        {
            // Picking the category the record already has does nothing.
            if (TransactionsView2Grid.SelectedItem is not TransactionListRow row
                || row.Transaction.CategoryId == e.CategoryId)
                return;
            // The picker stays disabled until the save ends, success or failure, so no second pick
            // starts meanwhile; `finally` re-enables it.
            TransactionView2DetailCategoryPicker.IsEnabled = false;
            TransactionView2DetailCategoryStatusText.Text = "Kategorie wird gespeichert …";
            TransactionView2DetailCategoryStatusText.Foreground = new SolidColorBrush(Color.Parse("#66758A"));
            TransactionView2DetailCategoryStatusText.IsVisible = true;
            try
            {
                // Persists first; the in-memory store changes only after this succeeds.
                await _dataStore.SetTransactionCategoryAsync(row.Transaction.Id, e.CategoryId);
                // The name is null when no known category has that id.
                var categoryName = _categories.FirstOrDefault(category => category.Id == e.CategoryId)?.Name;
                // Records are replaced with a `with` copy in a new array; every other transaction
                // keeps its instance.
                _storedTransactions = _storedTransactions
                    .Select(transaction => transaction.Id != row.Transaction.Id ? transaction
                        : transaction with { CategoryId = e.CategoryId, Category = categoryName })
                    .ToArray();
                // Refiltering creates new row objects, so the old row is found again by
                // transaction id. If the changed record no longer passes the filter, nothing is
                // selected.
                ApplyTransactionView2Filter();
                if (TransactionsView2Grid.ItemsSource is IEnumerable<TransactionListRow> rows)
                    TransactionsView2Grid.SelectedItem = rows.FirstOrDefault(item => item.Transaction.Id == row.Transaction.Id);
                // The grid raises the re-selection with its next layout; that pass runs now, so the
                // details it fills are not followed by a hidden status below.
                TransactionsView2Grid.UpdateLayout();
                TransactionView2DetailCategoryStatusText.Text = "Kategorie gespeichert";
                TransactionView2DetailCategoryStatusText.Foreground = new SolidColorBrush(Color.Parse("#078774"));
                TransactionView2DetailCategoryStatusText.IsVisible = true;
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException or SqliteException)
            {
                // On a storage failure the picker reverts to the record's unchanged category.
                // Other exception types are not caught here.
                TransactionView2DetailCategoryPicker.SetSelectedCategory(row.Transaction.CategoryId);
                TransactionView2DetailCategoryStatusText.Text = "Kategorie konnte nicht gespeichert werden: " + exception.Message;
                TransactionView2DetailCategoryStatusText.Foreground = new SolidColorBrush(Color.Parse("#B42318"));
                TransactionView2DetailCategoryStatusText.IsVisible = true;
            }
            finally
            {
                TransactionView2DetailCategoryPicker.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows or hides the grid's right-hand splitter column and details column.
        /// </summary>
        private void SetTransactionView2DetailsVisibility(bool isVisible)
        {
            // When hiding, remembers the pane's current width, clamped to 300–760, for the next
            // opening; e.g. a 900 wide pane reopens at 760.
            if (!isVisible && TransactionView2DetailsPanel.IsVisible && TransactionView2DetailsPanel.Bounds.Width > 0)
                _transactionView2DetailsWidth = Math.Clamp(TransactionView2DetailsPanel.Bounds.Width, 300, 760);
            // Column 1 holds the 6 wide splitter and column 2 the pane; both collapse to 0 when
            // hidden.
            TransactionsView2Page.ColumnDefinitions[1].Width = isVisible ? new GridLength(6) : new GridLength(0);
            TransactionsView2Page.ColumnDefinitions[2].Width = isVisible ? new GridLength(_transactionView2DetailsWidth) : new GridLength(0);
            TransactionView2DetailsSplitter.IsVisible = isVisible;
            TransactionView2DetailsPanel.IsVisible = isVisible;
        }

        /// <summary>
        /// Opens the day list's details panel for the clicked row; only a Border whose Tag holds a
        /// row counts.
        /// </summary>
        private void TransactionRow_OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Border { Tag: TransactionListRow row })
                return;
            var transaction = row.Transaction;
            TransactionDetailStatusText.Text = row.StatusDisplay;
            TransactionDetailAmountText.Text = row.AmountDisplay;
            TransactionDetailAmountText.Foreground = row.AmountBrush;
            TransactionDetailPartnerText.Text = row.PartnerDisplay;
            TransactionDetailPurposeText.Text = row.PurposeDisplay;
            TransactionDetailAccountText.Text = transaction.AccountName + " · " + transaction.InstitutionName;
            TransactionDetailIbanText.Text = Display(transaction.PartnerIban);
            TransactionDetailDatesText.Text = "Buchung: " + FormatDate(transaction.BookingDate) + " · Wertstellung: " + FormatDate(transaction.ValueDate);
            TransactionDetailReferencesText.Text = $"End-to-End: {Display(transaction.EndToEndId)}\nBankreferenz: {Display(transaction.AccountServicerReference)}\nBuchungscode: {Display(transaction.BankTransactionCode)}";
            // Unlike the grid pane, this panel shows the category as read-only text.
            TransactionDetailCategoryText.Text = row.CategoryDisplay;
            TransactionDetailsPanel.IsVisible = true;
        }

        private void CloseTransactionDetails_OnClick(object? sender, RoutedEventArgs e)
            => TransactionDetailsPanel.IsVisible = false;

        /// <summary>
        /// A missing date shows as "—"; the day-month-year order is fixed whatever the culture.
        /// </summary>
        private static string FormatDate(DateOnly? value) => value?.ToString("dd.MM.yyyy", CultureInfo.CurrentCulture) ?? "—";
    }
}
