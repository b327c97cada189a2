/*
 * Runs the payment order book page and the entry to the SEPA transfer page inside the main window.
 * The navigation handlers hide every other page, mark one navigation button as selected, and then
 * load up to 200 recent orders into _storedPaymentOrders. Simulated orders are dropped at load
 * time unless simulation is enabled. ApplyPaymentOrderFilter rebuilds the grid rows from that
 * cached array whenever the search text, type or status changes, so filtering never goes back to
 * the store. Selecting a row fills a detail panel whose width is remembered across hide and show;
 * that panel's data can be copied or used to jump to the matching bank protocol run. The SEPA part
 * rebuilds the source and internal destination account lists from connected accesses and keeps the
 * earlier selection when it still exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Microsoft.Data.Sqlite;
namespace Finance.Manager;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows only the SEPA transfer page inside the app shell and leaves only the SEPA navigation
    /// button with the "selected" class. Unlike the order book handler, it loads no data itself.
    /// </summary>
    private void ShowSepaTransferPage()
    {
        CloseUserMenu();
        SettingsShell.IsVisible = false;
        AppShell.IsVisible = true;
        AccountCreationPage.IsVisible = false;
        AccountsOverviewPage.IsVisible = false;
        TransactionsPage.IsVisible = false;
        TransactionsView2Page.IsVisible = false;
        IncomeExpenseReportPage.IsVisible = false;
        ContactsPage.IsVisible = false;
        ContactsNavigationButton.Classes.Set("selected", false);
        FinTsProtocolPage.IsVisible = false;
        HidePaymentBasket();
        PaymentOrdersPage.IsVisible = false;
        SepaTransferPage.IsVisible = true;
        AccountCreationNavigationButton.Classes.Set("selected", false);
        AccountsOverviewNavigationButton.Classes.Set("selected", false);
        TransactionsNavigationButton.Classes.Set("selected", false);
        TransactionsView2NavigationButton.Classes.Set("selected", false);
        IncomeExpenseReportNavigationButton.Classes.Set("selected", false);
        ProtocolNavigationButton.Classes.Set("selected", false);
        PaymentOrdersNavigationButton.Classes.Set("selected", false);
        SepaTransferNavigationButton.Classes.Set("selected", true);
    }

    /// <summary>
    /// The page switch runs synchronously before the await, so the page is already visible while
    /// the orders load. The await is wrapped in TryRenderPaymentOrdersAsync so that load failures
    /// of the handled types do not escape this async void handler.
    /// </summary>
    private async void PaymentOrdersNavigation_OnClick(object sender, RoutedEventArgs e)
    {
        CloseUserMenu();
        SettingsShell.IsVisible = false;
        AppShell.IsVisible = true;
        AccountCreationPage.IsVisible = false;
        AccountsOverviewPage.IsVisible = false;
        TransactionsPage.IsVisible = false;
        TransactionsView2Page.IsVisible = false;
        IncomeExpenseReportPage.IsVisible = false;
        SepaTransferPage.IsVisible = false;
        ContactsPage.IsVisible = false;
        ContactsNavigationButton.Classes.Set("selected", false);
        FinTsProtocolPage.IsVisible = false;
        HidePaymentBasket();
        PaymentOrdersPage.IsVisible = true;
        AccountCreationNavigationButton.Classes.Set("selected", false);
        AccountsOverviewNavigationButton.Classes.Set("selected", false);
        TransactionsNavigationButton.Classes.Set("selected", false);
        TransactionsView2NavigationButton.Classes.Set("selected", false);
        IncomeExpenseReportNavigationButton.Classes.Set("selected", false);
        SepaTransferNavigationButton.Classes.Set("selected", false);
        ProtocolNavigationButton.Classes.Set("selected", false);
        PaymentOrdersNavigationButton.Classes.Set("selected", true);
        await TryRenderPaymentOrdersAsync();
    }

    /// <summary>
    /// Reloads from the data store instead of only refiltering, so orders changed since the last
    /// load become visible.
    /// </summary>
    private async void RefreshPaymentOrders_OnClick(object? sender, RoutedEventArgs e) => await TryRenderPaymentOrdersAsync();

    /// <summary>
    /// Exceptions of the four listed types turn into an empty page with the error text. Any other
    /// exception type still propagates to the caller.
    /// </summary>
    private async Task TryRenderPaymentOrdersAsync()
    {
        try
        {
            await RenderPaymentOrdersAsync();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentOutOfRangeException or SqliteException)
        {
            // Clears the cache so that a later filter change cannot bring back rows from the
            // previous successful load.
            _storedPaymentOrders = Array.Empty<PaymentOrderRecord>();
            PaymentOrdersGrid.ItemsSource = null;
            PaymentOrdersGrid.SelectedItem = null;
            SetPaymentOrderDetailsVisibility(false);
            // A dash instead of "0 Aufträge" tells a failed load apart from an empty order book.
            PaymentOrdersCountText.Text = "—";
            PaymentOrdersSummaryText.Text = "Das Auftragsbuch konnte nicht geladen werden: " + ex.Message;
        }
    }

    private async Task RenderPaymentOrdersAsync()
    {
        // Only the 200 most recent orders are loaded, so the count and the summary describe that
        // window rather than the whole book.
        var storedOrders = await _dataStore.LoadRecentPaymentOrdersAsync(200);
        // With simulation disabled, simulated orders never reach the cache, so type index 3 can
        // only match anything while simulation is on.
        _storedPaymentOrders = _simulationEnabled
            ? storedOrders
            : storedOrders.Where(order => !order.IsSimulation).ToArray();
        ApplyPaymentOrderFilter();
    }

    /// <summary>
    /// Keeps the current type choice if it is still offered. For example, "Simulation" selected and
    /// simulation then turned off falls back to "Alle Arten". ApplyPaymentOrderFilter reads
    /// SelectedIndex, so these entries must stay in the order that matches indexes 0 to 3 there.
    /// </summary>
    private void UpdatePaymentOrderTypeOptions()
    {
        var selectedType = PaymentOrdersTypeComboBox.SelectedItem as string ?? "Alle Arten";
        string[] items = _simulationEnabled
            ? ["Alle Arten", "Standard", "Echtzeit", "Simulation"]
            : ["Alle Arten", "Standard", "Echtzeit"];
        PaymentOrdersTypeComboBox.ItemsSource = items;
        PaymentOrdersTypeComboBox.SelectedItem = items.Contains(selectedType) ? selectedType : "Alle Arten";
    }

    private void PaymentOrdersFilters_OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // A width of zero occurs before the first layout pass and is ignored.
        if (sender is not Grid filters || e.NewSize.Width <= 0)
            return;
        // Below 680 pixels the filter bar uses two rows: the search box across row 0, and type,
        // status and refresh in row 1.
        var compact = e.NewSize.Width < 680;
        // The search box's column span doubles as the current layout flag (4 means compact), so
        // the grid properties are rewritten only when the mode actually flips, not on every
        // resize.
        if (compact == (Grid.GetColumnSpan(PaymentOrdersSearchBox) == 4))
            return;
        filters.ColumnDefinitions[1].Width = compact ? new GridLength(1, GridUnitType.Star) : new GridLength(170);
        // In compact mode column 2 collapses to zero width and the status box spans columns 1 and
        // 2 instead. For example, at width 600 type sits in column 0 and status in columns 1–2 of
        // row 1.
        filters.ColumnDefinitions[2].Width = compact ? new GridLength(0) : new GridLength(220);
        filters.RowSpacing = compact ? 8 : 0;
        Grid.SetColumnSpan(PaymentOrdersSearchBox, compact ? 4 : 1);
        Grid.SetRow(PaymentOrdersTypeComboBox, compact ? 1 : 0);
        Grid.SetColumn(PaymentOrdersTypeComboBox, compact ? 0 : 1);
        Grid.SetRow(PaymentOrdersStatusComboBox, compact ? 1 : 0);
        Grid.SetColumn(PaymentOrdersStatusComboBox, compact ? 1 : 2);
        Grid.SetColumnSpan(PaymentOrdersStatusComboBox, compact ? 2 : 1);
        Grid.SetRow(RefreshPaymentOrdersButton, compact ? 1 : 0);
    }

    /// <summary>
    /// Text and selection changes both refilter the cached array; neither reloads from the store.
    /// </summary>
    private void PaymentOrderFilter_OnChanged(object? sender, TextChangedEventArgs e) => ApplyPaymentOrderFilter();
    private void PaymentOrderFilter_OnSelectionChanged(object? sender, SelectionChangedEventArgs e) => ApplyPaymentOrderFilter();

    private void ApplyPaymentOrderFilter()
    {
        // Trimming makes a whitespace-only search count as no search.
        var search = (PaymentOrdersSearchBox.Text ?? string.Empty).Trim();
        // Both indexes are positional, and 0 means "all". Type 1 and type 2 split non-simulated
        // orders by whether the request code equals "HKIPZ", and type 3 keeps simulated orders
        // only. An index of -1 (nothing selected) matches no order, so the grid would be empty.
        var typeIndex = PaymentOrdersTypeComboBox.SelectedIndex;
        var statusIndex = PaymentOrdersStatusComboBox.SelectedIndex;
        var filtered = _storedPaymentOrders.Where(order =>
        {
            var typeMatches = typeIndex is 0 ||
                              typeIndex is 1 && !order.IsSimulation && order.RequestCode.Value != "HKIPZ" ||
                              typeIndex is 2 && !order.IsSimulation && order.RequestCode.Value == "HKIPZ" ||
                              typeIndex is 3 && order.IsSimulation;
            // Status 1, 2 and 3 map to the three state groups below. A state listed in none of
            // them appears only under index 0.
            var statusMatches = statusIndex is 0 ||
                                statusIndex is 1 && IsPaymentOrderInProgress(order.State) ||
                                statusIndex is 2 && IsPaymentOrderCompleted(order.State) ||
                                statusIndex is 3 && IsPaymentOrderActionRequired(order.State);
            return typeMatches && statusMatches && (search.Length == 0 || PaymentOrderMatchesSearch(order, search));
        }).ToArray();

        // Each raw value is passed followed by its formatted text. The fixed date 1999-01-01 is
        // displayed as "Sofort" instead of a date. Amounts use N2 in the current culture, so
        // 1234.5 EUR becomes "1.234,50 EUR" under German settings.
        var rows = filtered.Select(order => new PaymentOrderListRow(
            order,
            order.OrderNumber,
            order.CreatedAt,
            order.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture),
            order.IsSimulation ? "Simulation" : order.RequestCode.Value == "HKIPZ" ? "Echtzeit" : "Standard",
            order.CreditorName,
            string.IsNullOrWhiteSpace(order.RemittanceInformation) ? "Kein Verwendungszweck" : order.RemittanceInformation,
            order.Amount,
            $"{order.Amount:N2} {order.Currency}",
            order.RequestedExecutionDate,
            order.RequestedExecutionDate == new DateOnly(1999, 1, 1)
                ? "Sofort"
                : order.RequestedExecutionDate.ToString("dd.MM.yyyy", CultureInfo.CurrentCulture),
            FormatVopResult(order),
            FormatPaymentOrderState(order),
            order.UpdatedAt,
            order.UpdatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture))).ToArray();

        // New rows drop any selection, and the detail panel is hidden so it never shows an order
        // the new filter excluded.
        PaymentOrdersGrid.ItemsSource = rows;
        PaymentOrdersGrid.SelectedItem = null;
        SetPaymentOrderDetailsVisibility(false);
        // The count is for all loaded orders, not the filtered rows. For example, 200 loaded and 3
        // shown gives "200 Aufträge" next to "3 angezeigt".
        PaymentOrdersCountText.Text = _storedPaymentOrders.Count == 1 ? "1 Auftrag" : $"{_storedPaymentOrders.Count:N0} Aufträge";
        // The two messages tell an empty order book apart from filters that hide every order.
        if (rows.Length == 0)
        {
            PaymentOrdersSummaryText.Text = _storedPaymentOrders.Count == 0
                ? "Keine Zahlungsaufträge vorhanden."
                : "Keine Zahlungsaufträge für die gewählten Filter.";
            return;
        }
        // Sums are taken per currency, so mixed currencies are never added together. EUR 10 and
        // EUR 5.50 plus CHF 20 yield "EUR 15.50 · CHF 20.00" (formatted for the current culture),
        // with groups in order of first appearance.
        var totals = filtered.GroupBy(order => order.Currency)
            .Select(group => $"{group.Key} {group.Sum(order => order.Amount):N2}");
        // Only in-progress states count as "noch offen"; action-required orders are not included.
        var openCount = filtered.Count(order => IsPaymentOrderInProgress(order.State));
        PaymentOrdersSummaryText.Text = $"{rows.Length:N0} angezeigt · {openCount:N0} noch offen · " +
                                        string.Join(" · ", totals);
    }

    /// <summary>
    /// Performs a case-insensitive substring match over names, IBANs, VOP fields, identifiers and
    /// the formatted state. A null field compares as not true and is skipped.
    /// </summary>
    private static bool PaymentOrderMatchesSearch(PaymentOrderRecord order, string search) =>
        new[]
        {
            order.CreditorName,
            order.CreditorIban,
            order.DebtorIban,
            order.EnteredCreditorName,
            order.SentCreditorName,
            order.VopSuggestedName,
            order.VopResult,
            order.VopDecision,
            order.RemittanceInformation,
            order.MessageId,
            order.PaymentInformationId,
            order.EndToEndId,
            order.BankReference,
            order.OrderNumber,
            order.Summary,
            FormatPaymentOrderState(order)
        }.Any(value => value?.Contains(search, StringComparison.CurrentCultureIgnoreCase) == true);

    /// <summary>
    /// This group feeds both status filter index 1 and the open count in the summary.
    /// </summary>
    private static bool IsPaymentOrderInProgress(PaymentOrderState state) =>
        state is PaymentOrderState.Prepared or
            PaymentOrderState.AwaitingAuthorization or
            PaymentOrderState.AwaitingBankStatus or
            PaymentOrderState.DebitPending or
            PaymentOrderState.Queued or
            PaymentOrderState.Preparing or
            PaymentOrderState.VopChecking or
            PaymentOrderState.AuthenticationRequired or
            PaymentOrderState.DecoupledAuthenticationPending or
            PaymentOrderState.Submitting or
            PaymentOrderState.NeedsStatusCheck;

    /// <summary>
    /// A bank rejection, a cancelled or an expired order counts as completed because no further
    /// processing follows.
    /// </summary>
    private static bool IsPaymentOrderCompleted(PaymentOrderState state) =>
        state is PaymentOrderState.Completed or PaymentOrderState.RejectedByBank or
            PaymentOrderState.Accepted or
            PaymentOrderState.Debited or
            PaymentOrderState.Rejected or
            PaymentOrderState.Cancelled or
            PaymentOrderState.Expired;

    /// <summary>
    /// Covers failed, deferred and unknown-outcome states that match status filter index 3. These
    /// are neither open nor completed for counting purposes.
    /// </summary>
    private static bool IsPaymentOrderActionRequired(PaymentOrderState state) =>
        state is PaymentOrderState.OrderCorrectionRequired or
            PaymentOrderState.ChangeApprovalNeeded or
            PaymentOrderState.BankDecisionRequired or
            PaymentOrderState.AuthenticationRejected or
            PaymentOrderState.PreparationFailed or
            PaymentOrderState.OutcomeUnknown or
            PaymentOrderState.Deferred or
            PaymentOrderState.RecipientVerificationFailed or
            PaymentOrderState.NotSubmitted or
            PaymentOrderState.Failed;

    /// <summary>
    /// Reuses the row's precomputed status, amount, type and execution strings so the panel matches
    /// the grid. A null selection, for example after a refilter, hides the panel.
    /// </summary>
    private void PaymentOrdersGrid_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (PaymentOrdersGrid.SelectedItem is not PaymentOrderListRow selected)
        {
            SetPaymentOrderDetailsVisibility(false);
            return;
        }
        var order = selected.Order;
        PaymentOrderDetailStatusText.Text = selected.StatusDisplay;
        PaymentOrderDetailAmountText.Text = selected.AmountDisplay;
        PaymentOrderDetailRecipientText.Text = Display(order.CreditorName);
        PaymentOrderDetailRecipientIbanText.Text = Display(order.CreditorIban);
        PaymentOrderDetailDebtorIbanText.Text = Display(order.DebtorIban);
        // A blank purpose shows a dash here, while the grid row shows "Kein Verwendungszweck".
        PaymentOrderDetailPurposeText.Text = string.IsNullOrWhiteSpace(order.RemittanceInformation)
            ? "—"
            : order.RemittanceInformation;
        PaymentOrderDetailExecutionText.Text = $"{selected.TypeDisplay} · {selected.ExecutionDisplay}";
        PaymentOrderDetailVopText.Text = FormatPaymentOrderVopDetails(order);
        PaymentOrderDetailReferencesText.Text =
            $"FM-Auftragsnummer: {order.OrderNumber}\n" +
            $"End-to-End: {Display(order.EndToEndId)}\n" +
            $"Message-ID: {Display(order.MessageId)}\n" +
            $"Payment-ID: {Display(order.PaymentInformationId)}\n" +
            $"Bankreferenz: {Display(order.BankReference)}";
        PaymentOrderDetailTimesText.Text =
            $"Erstellt: {FormatPaymentOrderTime(order.CreatedAt)}\n" +
            $"Übermittelt: {FormatPaymentOrderTime(order.SubmittedAt)}\n" +
            $"Abgeschlossen: {FormatPaymentOrderTime(order.CompletedAt)}\n" +
            $"Zuletzt aktualisiert: {FormatPaymentOrderTime(order.UpdatedAt)}";
        PaymentOrderDetailSummaryText.Text = Display(order.Summary);
        SetPaymentOrderDetailsVisibility(true);
    }

    /// <summary>
    /// A missing timestamp, such as an order that was never submitted, shows a dash. Seconds are
    /// included, unlike the grid columns.
    /// </summary>
    private static string FormatPaymentOrderTime(DateTimeOffset? value) =>
        value?.ToLocalTime().ToString("dd.MM.yyyy, HH:mm:ss", CultureInfo.CurrentCulture) ?? "—";

    /// <summary>
    /// Translates stored VOP result codes into German labels. Null or empty means no check yet. Any
    /// other unknown code gets a generic label rather than being shown raw.
    /// </summary>
    private static string FormatVopResult(string? result) => result switch
    {
        "Match" => "Übereinstimmung",
        "CloseMatch" => "Teilweise Übereinstimmung",
        "NoMatch" => "Keine Übereinstimmung",
        "NotPossible" or "NotApplicable" => "Prüfung nicht möglich",
        "NotPerformed" => "Nicht durchgeführt",
        "Pending" => "Prüfung ausstehend",
        null or "" => "Noch nicht geprüft",
        _ => "Prüfung dokumentiert"
    };

    /// <summary>
    /// Simulated orders show a fixed label and ignore any stored VOP result.
    /// </summary>
    private static string FormatVopResult(PaymentOrderRecord order) =>
        order.IsSimulation
            ? "Lokal simuliert"
            : FormatVopResult(order.VopResult);

    /// <summary>
    /// Builds the multi-line VOP text used by both the detail panel and the clipboard copy. The
    /// entered and sent names fall back to the creditor name when they were not recorded. Suggested
    /// name, check time and decision lines appear only when present.
    /// </summary>
    private static string FormatPaymentOrderVopDetails(PaymentOrderRecord order)
    {
        var lines = new List<string>
        {
            "Ergebnis: " + FormatVopResult(order),
            "Eingegebener Name: " + Display(order.EnteredCreditorName ?? order.CreditorName),
            "Gesendeter Name: " + Display(order.SentCreditorName ?? order.CreditorName)
        };
        if (!string.IsNullOrWhiteSpace(order.VopSuggestedName))
            lines.Add("Bankvorschlag: " + order.VopSuggestedName);
        if (order.VopCheckedAt is not null)
            lines.Add("Geprüft: " + FormatPaymentOrderTime(order.VopCheckedAt));
        if (!string.IsNullOrWhiteSpace(order.VopDecision))
            lines.Add("Entscheidung: " + order.VopDecision);
        return string.Join('\n', lines);
    }

    private void ClosePaymentOrderDetails_OnClick(object? sender, RoutedEventArgs e)
    {
        SetPaymentOrderDetailsVisibility(false);
        // Clearing the selection means that selecting the same row again counts as a new selection
        // and reopens the panel.
        PaymentOrdersGrid.SelectedItem = null;
    }

    /// <summary>
    /// Copies the same fields as the panel as plain text. The VOP block contains line breaks, so it
    /// continues over several lines after its label. Without a top level or clipboard, nothing is
    /// copied and no message is shown.
    /// </summary>
    private async void CopyPaymentOrderDetails_OnClick(object? sender, RoutedEventArgs e)
    {
        if (PaymentOrdersGrid.SelectedItem is not PaymentOrderListRow selected)
            return;
        var order = selected.Order;
        var details =
            $"FM-Auftragsnummer: {order.OrderNumber}\n" +
            $"Status: {selected.StatusDisplay}\n" +
            $"Betrag: {selected.AmountDisplay}\n" +
            $"Empfänger: {Display(order.CreditorName)}\n" +
            $"Empfänger-IBAN: {Display(order.CreditorIban)}\n" +
            $"Absender-IBAN: {Display(order.DebtorIban)}\n" +
            $"Verwendungszweck: {Display(order.RemittanceInformation)}\n" +
            $"Art / Ausführung: {selected.TypeDisplay} · {selected.ExecutionDisplay}\n" +
            $"Empfängerprüfung: {FormatPaymentOrderVopDetails(order)}\n" +
            $"End-to-End: {Display(order.EndToEndId)}\n" +
            $"Message-ID: {Display(order.MessageId)}\n" +
            $"Payment-ID: {Display(order.PaymentInformationId)}\n" +
            $"Bankreferenz: {Display(order.BankReference)}\n" +
            $"Erstellt: {FormatPaymentOrderTime(order.CreatedAt)}\n" +
            $"Übermittelt: {FormatPaymentOrderTime(order.SubmittedAt)}\n" +
            $"Abgeschlossen: {FormatPaymentOrderTime(order.CompletedAt)}\n" +
            $"Zuletzt aktualisiert: {FormatPaymentOrderTime(order.UpdatedAt)}\n" +
            $"Meldung: {Display(order.Summary)}";
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
            await clipboard.SetTextAsync(details);
    }

    private async void OpenPaymentOrderProtocols_OnClick(object? sender, RoutedEventArgs e)
    {
        if (PaymentOrdersGrid.SelectedItem is not PaymentOrderListRow selected)
            return;

        // The protocol page is shown and awaited first, so _storedProtocolRuns is searched only
        // after ShowProtocolPageAsync completes. If several runs belong to the order, the first
        // one in the stored order wins.
        await ShowProtocolPageAsync();
        var run = _storedProtocolRuns.FirstOrDefault(item => item.PaymentOrderId == selected.Order.Id);
        if (run is null)
        {
            ProtocolArchiveSummaryText.Text = "Zu diesem Zahlungsauftrag wurde noch kein Bankprotokoll gefunden.";
            return;
        }
        // Searching by the run's support id narrows the protocol list before the matching row is
        // selected by run id.
        ProtocolSearchBox.Text = run.SupportId;
        ApplyProtocolFilter();
        // If the grid's items are not protocol rows, or the run was filtered out, the selection
        // ends up null.
        ProtocolRunsGrid.SelectedItem = (ProtocolRunsGrid.ItemsSource as IEnumerable<BankProtocolListRow>)
            ?.FirstOrDefault(item => item.Run.Id == run.Id);
    }

    private void SetPaymentOrderDetailsVisibility(bool isVisible)
    {
        // The panel's width is saved only while it is visible and laid out, clamped to 320–760. A
        // splitter dragged to 900 is therefore restored as 760 the next time the panel opens.
        if (!isVisible && PaymentOrderDetailsPanel.IsVisible && PaymentOrderDetailsPanel.Bounds.Width > 0)
            _paymentOrderDetailsWidth = Math.Clamp(PaymentOrderDetailsPanel.Bounds.Width, 320, 760);
        // Column 1 holds the 6-pixel splitter and column 2 the panel; both collapse to zero when
        // hidden.
        PaymentOrdersPage.ColumnDefinitions[1].Width = isVisible ? new GridLength(6) : new GridLength(0);
        PaymentOrdersPage.ColumnDefinitions[2].Width = isVisible
            ? new GridLength(_paymentOrderDetailsWidth)
            : new GridLength(0);
        PaymentOrderDetailsSplitter.IsVisible = isVisible;
        PaymentOrderDetailsPanel.IsVisible = isVisible;
    }

    private async Task RenderSepaTransferPageAsync()
    {
        // The previous access and account ids are read before the lists are rebuilt, because the
        // option objects are replaced.
        var previousConnectionId = (SepaSourceAccountBox.SelectedItem as SepaSourceAccountOption)?.Access.Id;
        var previousAccountId = (SepaSourceAccountBox.SelectedItem as SepaSourceAccountOption)?.Account.Id;
        var visibleAccesses = VisibleBankAccesses(await _dataStore.LoadBankAccessesAsync());
        // Setting ItemsSource to null first makes the box pick up the reused list instance again;
        // it is detached before the list shrinks, so the box never reads a selection past its end.
        SepaSourceAccountBox.ItemsSource = null;
        _sepaSourceAccounts.Clear();
        // Only connected accesses with a non-blank IBAN qualify. Giro accounts always qualify,
        // while savings accounts qualify only on simulation accesses.
        _sepaSourceAccounts.AddRange(visibleAccesses
            .Where(access => access.IsConnected)
            .SelectMany(access => access.Accounts
                .Where(account => (account.Kind is StoredAccountKind.Giro ||
                                   access.IsSimulation && account.Kind is StoredAccountKind.Savings) &&
                                  !string.IsNullOrWhiteSpace(account.Iban))
                .Select(account => new SepaSourceAccountOption(access, account))));
        _sepaInternalDestinationAccounts.Clear();
        // The same eligibility rule as the source list applies to the internal destinations.
        _sepaInternalDestinationAccounts.AddRange(visibleAccesses
            .Where(access => access.IsConnected)
            .SelectMany(access => access.Accounts
                .Where(account => !string.IsNullOrWhiteSpace(account.Iban) &&
                                  (account.Kind is StoredAccountKind.Giro ||
                                   access.IsSimulation && account.Kind is StoredAccountKind.Savings))
                .Select(account => new SepaDestinationAccountOption(access, account))));
        SepaSourceAccountBox.ItemsSource = _sepaSourceAccounts;
        // The earlier selection is restored by matching both ids, otherwise the first option is
        // chosen. An empty list leaves nothing selected.
        SepaSourceAccountBox.SelectedItem = _sepaSourceAccounts.FirstOrDefault(option =>
            option.Access.Id == previousConnectionId && option.Account.Id == previousAccountId) ??
            _sepaSourceAccounts.FirstOrDefault();
        // With no eligible account the box is disabled and a gray hint explains why.
        SepaSourceAccountBox.IsEnabled = _sepaSourceAccounts.Count > 0;
        SetSepaFormStatus(_sepaSourceAccounts.Count == 0
            ? "Für eine SEPA-Überweisung ist noch kein geeignetes Online-Girokonto vorhanden."
            : null, Brushes.Gray);
        UpdateSepaSourceAccountDisplay();
        UpdateSepaContinueState();
    }

    /// <summary>
    /// The source display is updated first, then the destination list for the new source, and the
    /// continue state last, after both have changed.
    /// </summary>
    private void SepaSourceAccount_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateSepaSourceAccountDisplay();
        UpdateSepaDestinationAccounts();
        UpdateSepaContinueState();
    }
}
