/*
 * Renders the payment basket view and keeps its selection, totals and navigation cue consistent.
 * RenderPaymentBasketAsync loads the drafts and bank accesses and rebuilds one card per bank, each
 * with collapsible per-access order lists and checkboxes. Shared fields carry state across
 * rebuilds: _basketDrafts holds the loaded drafts, _selectedBasketDrafts holds the selected draft
 * ids, _expandedBasketAccesses holds the expanded access ids, and _basketReview holds the current
 * review. Any selection change clears _basketReview, and UpdateBasketTotals then recomputes the
 * summary texts and button states. ReadBasketDraft turns the SEPA form into a validated draft and
 * keeps the identity fields of a draft that is being edited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using FinDS.Core;
using FinTs.Core;
using FinTs.Client;
using FinTs.Protocol;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Events;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using Microsoft.Data.Sqlite;

namespace Finance.Manager;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the whole basket UI from storage on every call, so nothing in the cards survives
    /// except the selection and expansion state kept in fields.
    /// </summary>
    private async Task RenderPaymentBasketAsync()
    {
        try
        {
            _basketDrafts = await _dataStore.LoadPaymentBasketAsync();
            // Only editable drafts count as open orders, so they alone drive the activity cue and
            // the surviving selection.
            var editableIds = _basketDrafts.Where(draft => draft.IsEditable).Select(draft => draft.Id).ToHashSet();
            SetBasketActivity(editableIds.Count > 0);
            // Drops selected ids that no longer exist or are no longer editable, so a stale
            // selection cannot reach the send step after a reload.
            _selectedBasketDrafts.RemoveAll(id => !editableIds.Contains(id));
            var accesses = VisibleBankAccesses(await _dataStore.LoadBankAccessesAsync()).ToDictionary(access => access.Id);
            // A known access groups by (BankCode, InstitutionName), so several accesses at one
            // bank share a card. A missing access keys on its ConnectionId, which gives each
            // unknown connection its own "not available" card.
            var groups = _basketDrafts.GroupBy(draft => accesses.TryGetValue(draft.ConnectionId, out var access) ? (access.BankCode, access.InstitutionName) : (draft.ConnectionId, "Bankzugang nicht verfügbar"));
            BasketBankGroups.Children.Clear();
            // Forgets expansion state for accesses that no longer have drafts, so the set does not
            // grow with removed entries.
            _expandedBasketAccesses.IntersectWith(_basketDrafts.Select(draft => draft.ConnectionId));
            foreach (var groupedAccess in groups)
            {
                BasketBankGroups.Children.Add(BuildBasketBankCard(groupedAccess.Key.Item2, groupedAccess.ToArray(), accesses));
            }
            // The empty notice is added after Clear, so it replaces the cards rather than
            // appearing beside them.
            if (_basketDrafts.Count == 0)
            {
                BasketBankGroups.Children.Add(new Border { Classes = { "finance-card" }, Child = new TextBlock { Text = "Dein Auftragskorb ist leer.", Classes = { "section-title" } } });
            }
            UpdateBasketTotals();
        }
        catch (SqliteException)
        {
            // Only SQLite failures are handled here. They disable both actions so nothing is sent
            // or cleared against a basket that failed to load; other exceptions propagate to the
            // caller.
            BasketStatusText.Text = "Der Auftragskorb konnte nicht geladen werden.";
            ClearBasketButton.IsEnabled = BasketSendButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// Drives both the visual dot and hint and the screen-reader name of the navigation button from
    /// one flag, so the two cannot disagree.
    /// </summary>
    private void SetBasketActivity(bool hasOpenOrders)
    {
        BasketMenuActivityDot.IsVisible = SepaBasketActivityHint.IsVisible = hasOpenOrders;
        AutomationProperties.SetName(PaymentBasketNavigationButton, hasOpenOrders ? "Auftragskorb – Aktive Aufträge" : "Auftragskorb");
    }

    /// <summary>
    /// Cheaper than a full render: it reloads drafts only to update the navigation cue and builds
    /// no UI.
    /// </summary>
    private async Task RefreshBasketActivityAsync()
    {
        try
        {
            var drafts = await _dataStore.LoadPaymentBasketAsync();
            SetBasketActivity(drafts.Any(draft => draft.IsEditable));
        }
        catch (SqliteException)
        {
            // The navigation cue is secondary; the detailed error is shown
            // when the user opens the basket itself.
        }
    }

    /// <summary>
    /// Builds one bank card with a bank-wide checkbox, then a row per access with its own checkbox
    /// and expand toggle, then that access's order rows. The local selectors list and syncing flag
    /// are shared by the nested functions below and by the checkbox handlers.
    /// </summary>
    private Border BuildBasketBankCard(string bankName, PaymentBasketDraft[] drafts, Dictionary<string, StoredBankAccess> accesses)
    {
        var panel = new StackPanel();
        var selectors = new List<(CheckBox Checkbox, PaymentBasketDraft[] Drafts)>();
        // Set while SyncSelectors writes IsChecked, so the change handlers ignore programmatic
        // updates instead of rewriting the selection in a loop.
        var syncing = false;
        var accessGroups = drafts.GroupBy(draft => draft.ConnectionId).ToArray();
        var headerGrid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,Auto,*,Auto"), ColumnSpacing = 12, Margin = new Thickness(16, 14) };
        headerGrid.Children.Add(BuildBasketSelector($"Alle Aufträge bei {bankName} auswählen", drafts));
        var icon = new Border { Classes = { "basket-bank-icon" }, Child = new PathIcon { Data = BasketBankIcon, Width = 18, Height = 18, Classes = { "basket-bank-icon" } } };
        Grid.SetColumn(icon, 1);
        headerGrid.Children.Add(icon);
        var titleArea = BasketLabels(bankName, $"{accessGroups.Length} {(accessGroups.Length == 1 ? "Zugang" : "Zugänge")} · {BasketGroupCount(drafts)}");
        Grid.SetColumn(titleArea, 2);
        headerGrid.Children.Add(titleArea);
        var groupAmount = BasketAmount(drafts.Sum(draft => draft.Amount));
        Grid.SetColumn(groupAmount, 3);
        headerGrid.Children.Add(groupAmount);
        panel.Children.Add(new Border { Classes = { "basket-bank-header" }, Child = headerGrid });
        foreach (var accessGroup in accessGroups)
        {
            accesses.TryGetValue(accessGroup.Key, out var access);
            var accessDrafts = accessGroup.ToArray();
            var accountIds = accessDrafts.Select(draft => draft.AccountId).Distinct().ToArray();
            // An account name is shown only when every draft of this access uses the same account;
            // with mixed accounts the title falls back to the access description.
            var account = accountIds.Length == 1 ? access?.Accounts.FirstOrDefault(account => account.Id == accountIds[0]) : null;
            var accessType = access == null ? "Zugang nicht verfügbar" : access.IsSimulation ? "Testbank-Zugang" : $"Zugang {MaskUserId(access.UserId)}";
            var title = account?.Name ?? accessType;
            var subtitle = account == null ? BasketGroupCount(accessDrafts) : $"{accessType} · {BasketGroupCount(accessDrafts)}";
            var orders = new StackPanel();
            foreach (var draft in accessDrafts)
            {
                orders.Children.Add(BuildBasketOrderRow(draft, access, BuildBasketSelector($"{draft.CreditorName} auswählen", draft)));
            }
            // Initial visibility comes from the shared set, so an expanded access stays open after
            // the basket is re-rendered.
            var orderList = new Border { Classes = { "basket-order-list" }, Child = orders, IsVisible = _expandedBasketAccesses.Contains(accessGroup.Key) };
            var accessRow = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,*"), ColumnSpacing = 12, Margin = new Thickness(16, 7) };
            accessRow.Children.Add(BuildBasketSelector($"{title}, {accessType} auswählen", accessDrafts));
            var accessContent = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto,18"), ColumnSpacing = 10 };
            accessContent.Children.Add(BasketLabels(title, subtitle));
            var accessAmount = BasketAmount(accessDrafts.Sum(draft => draft.Amount));
            Grid.SetColumn(accessAmount, 1);
            accessContent.Children.Add(accessAmount);
            var chevron = new TextBlock { FontSize = 18, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(chevron, 2);
            accessContent.Children.Add(chevron);
            var accessToggle = new Button { Classes = { "basket-access-toggle" }, Content = accessContent };
            // Derives visibility, chevron and accessible name from set membership alone, so the
            // click handler only has to change the set.
            void UpdateState() { orderList.IsVisible = _expandedBasketAccesses.Contains(accessGroup.Key); chevron.Text = orderList.IsVisible ? "⌃" : "⌄"; AutomationProperties.SetName(accessToggle, (orderList.IsVisible ? "Aufträge von " : "Aufträge der Bank ") + bankName + " ausblenden"); }
            // Toggling only flips this list in place; it does not re-render the basket.
            accessToggle.Click += (_, _) => { if (!orderList.IsVisible) _expandedBasketAccesses.Add(accessGroup.Key); else _expandedBasketAccesses.Remove(accessGroup.Key); UpdateState(); };
            UpdateState();
            Grid.SetColumn(accessToggle, 1);
            accessRow.Children.Add(accessToggle);
            panel.Children.Add(new Border { Classes = { "basket-access" }, Child = accessRow });
            panel.Children.Add(orderList);
        }
        // Runs once all selectors of the card exist, so bank, access and order checkboxes start in
        // agreement.
        SyncSelectors();
        var card = new Border { Classes = { "finance-card", "basket-bank-card" }, Child = panel };
        return card;

        // A selector covers a set of drafts and is checked only when all of them are selected.
        // Checking or unchecking applies to every draft in the set and then resyncs the card. For
        // example, ticking both orders of an access that holds only those two also ticks the
        // access box.
        CheckBox BuildBasketSelector(string automationName, params PaymentBasketDraft[] selectedDrafts)
        {
            // Selectors are created disabled while a basket operation is busy; the next render
            // enables them again.
            var checkbox = new CheckBox { VerticalAlignment = VerticalAlignment.Center, IsChecked = selectedDrafts.All(draft => _selectedBasketDrafts.Contains(draft.Id)), IsEnabled = !_basketBusy };
            AutomationProperties.SetName(checkbox, automationName);
            selectors.Add((checkbox, selectedDrafts));
            checkbox.IsCheckedChanged += (_, _) =>
            {
                if (syncing) return;
                foreach (var draft in selectedDrafts) SetBasketSelection(draft.Id, checkbox.IsChecked == true);
                SyncSelectors(); UpdateBasketTotals();
            };
            return checkbox;
        }

        // Only updates this card's checkboxes; a draft appears in just one card, so other cards
        // need no sync.
        void SyncSelectors()
        {
            syncing = true;
            foreach (var selector in selectors)
                selector.Checkbox.IsChecked = selector.Drafts.All(draft => _selectedBasketDrafts.Contains(draft.Id));
            syncing = false;
        }
    }

    /// <summary>
    /// Order row: checkbox, creditor with a details line, and amount on top; open and remove
    /// actions below, spanning the label and amount columns.
    /// </summary>
    private Border BuildBasketOrderRow(PaymentBasketDraft draft, StoredBankAccess? access, CheckBox checkbox)
    {
        var sourceAccount = access?.Accounts.FirstOrDefault(account => account.Id == draft.AccountId)?.Name ?? "Konto nicht verfügbar";
        // A draft without an OrderState is shown as a plain draft; otherwise its bank order state
        // is formatted.
        var labels = BasketLabels(draft.CreditorName, $"{sourceAccount} · {BasketPaymentType(draft)} · {draft.Purpose} · {(draft.OrderState is { } state ? FormatPaymentOrderState(state) : "Entwurf")}");
        var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,*,Auto"), RowDefinitions = RowDefinitions.Parse("Auto,Auto"), ColumnSpacing = 12, RowSpacing = 6, Margin = new Thickness(20, 10, 16, 8) };
        grid.Children.Add(checkbox);
        Grid.SetColumn(labels, 1); grid.Children.Add(labels);
        var amount = BasketAmount(draft.Amount); Grid.SetColumn(amount, 2); grid.Children.Add(amount);
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var edit = new Button { Content = "Überweisung öffnen", IsEnabled = !_basketBusy, Classes = { "valtero" } };
        edit.Click += async (_, _) => await OpenBasketDraftAsync(draft); actions.Children.Add(edit);
        // Removal is offered only when the draft allows it. Non-editable drafts get a wording that
        // removes them from the basket only.
        if (draft.CanRemoveFromBasket)
        {
            var remove = new Button { Content = draft.IsEditable ? "Entfernen" : "Aus Korb entfernen", IsEnabled = !_basketBusy, Classes = { "valtero", "quiet" } };
            remove.Click += async (_, _) => await RemoveBasketDraftAsync(draft); actions.Children.Add(remove);
        }
        Grid.SetColumn(actions, 1); Grid.SetColumnSpan(actions, 2); Grid.SetRow(actions, 1); grid.Children.Add(actions);
        return new Border { Classes = { "basket-order-row" }, Child = grid };
    }

    private static StackPanel BasketLabels(string title, string description) => new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        Spacing = 3,
        Children =
        {
            new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
            new TextBlock { Text = description, Classes = { "basket-secondary" }, TextWrapping = TextWrapping.Wrap }
        }
    };

    private static TextBlock BasketAmount(decimal amount) => new()
    {
        Text = $"{amount:N2} €",
        VerticalAlignment = VerticalAlignment.Center,
        FontWeight = FontWeight.SemiBold
    };

    private static string BasketPaymentType(PaymentBasketDraft draft) => draft.IsInstant ? "Echtzeitüberweisung" : "Standardüberweisung";

    /// <summary>
    /// Splits the count into editable and other drafts. For example, 3 drafts with 2 editable give
    /// "2 Aufträge offen · 1 mit Bankstatus", and 0 editable of 1 give "1 Auftrag mit Bankstatus".
    /// </summary>
    private static string BasketGroupCount(PaymentBasketDraft[] drafts)
    {
        var editable = drafts.Count(item => item.IsEditable);
        var unavailable = drafts.Length - editable;
        return unavailable == 0 ? $"{BasketCount(editable)} offen" : editable == 0 ? BasketCount(unavailable) + " mit Bankstatus" : $"{BasketCount(editable)} offen · {unavailable} mit Bankstatus";
    }

    /// <summary>
    /// Below a width of 780 the summary card moves under the list (row 1, column 0) and the second
    /// column collapses to zero width; otherwise it sits in a 320-wide right column.
    /// </summary>
    private void BasketLayout_OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        var narrow = e.NewSize.Width < 780;
        var row = narrow ? 1 : 0;
        // The summary card's current row shows which layout is active, so the grid is only changed
        // when the layout switches, not on every resize.
        if (Grid.GetRow(BasketSummaryCard) == row)
        {
            return;
        }
        BasketLayout.ColumnDefinitions[1].Width = new GridLength(narrow ? 0 : 320);
        BasketLayout.ColumnSpacing = narrow ? 0 : 18;
        BasketLayout.RowSpacing = narrow ? 14 : 0;
        Grid.SetRow(BasketSummaryCard, row);
        Grid.SetColumn(BasketSummaryCard, narrow ? 0 : 1);
    }

    /// <summary>
    /// Shows only the last four characters: "12345678" becomes "•••• 5678", and values of four or
    /// fewer characters are fully masked.
    /// </summary>
    private static string MaskUserId(string value) => value.Length <= 4 ? "••••" : "•••• " + value[^4..];

    private static string BasketCount(int count) => count == 1 ? "1 Auftrag" : $"{count} Aufträge";

    /// <summary>
    /// Any selection change discards the current review, because that review described the previous
    /// selection; adds skip ids already present.
    /// </summary>
    private void SetBasketSelection(long id, bool selected)
    {
        _basketReview = null;
        if (!selected)
        {
            _selectedBasketDrafts.Remove(id);
        }
        else if (!_selectedBasketDrafts.Contains(id))
        {
            _selectedBasketDrafts.Add(id);
        }
    }

    /// <summary>
    /// Totals count only editable drafts. A selected id whose draft is not editable, which a
    /// bank-wide checkbox can add, is ignored in the selection sum. Sending needs a non-busy basket
    /// and at least one selected editable draft.
    /// </summary>
    private void UpdateBasketTotals()
    {
        var editable = _basketDrafts.Where(draft => draft.IsEditable).ToArray();
        var selected = editable.Where(draft => _selectedBasketDrafts.Contains(draft.Id)).ToArray();
        BasketOpenAmountText.Text = $"{editable.Sum(draft => draft.Amount):N2} €";
        BasketTotalsText.Text = BasketCount(editable.Length) + " insgesamt offen";
        BasketSelectionText.Text = $"{BasketCount(selected.Length)} · {selected.Sum(draft => draft.Amount):N2} €";
        BasketSelectionHint.IsVisible = selected.Length == 0 && editable.Length != 0;
        BasketReviewPanel.IsVisible = BasketReviewBackButton.IsVisible = _basketReview is not null;
        // The button label tells whether a review of the current selection exists; a selection
        // change resets it to the review step.
        BasketSendButton.Content = _basketReview is null ? "Auswahl prüfen" : "Testversand starten";
        BasketSendButton.IsEnabled = !_basketBusy && selected.Length != 0;
        ClearBasketButton.IsEnabled = !_basketBusy && _basketDrafts.Any(draft => draft.CanRemoveFromBasket);
    }

    /// <summary>
    /// Returns to the selection step by dropping the review and refreshing the labels and panel
    /// visibility.
    /// </summary>
    private void BasketReviewBack_OnClick(object? sender, RoutedEventArgs e)
    {
        _basketReview = null;
        UpdateBasketTotals();
    }

    /// <summary>
    /// Builds a basket draft from the SEPA form, or throws InvalidOperationException with a
    /// user-facing message.
    /// </summary>
    private PaymentBasketDraft ReadBasketDraft(SepaSourceAccountOption source, decimal amount)
    {
        if (SepaScheduledPaymentBox.IsChecked == true)
        {
            // Scheduled transfers are refused before validation, so they never enter the basket.
            throw new InvalidOperationException("Terminüberweisungen können derzeit nicht im Auftragskorb gespeichert werden.");
        }
        // Validation is done against today's local date.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var validation = FinTsSepaCreditTransferValidator.Validate(
            new FinTsSepaCreditTransferDraft(
                source.Account.Iban,
                source.Access.Bic,
                source.Account.OwnerName ?? source.Account.FinTsInformation?.PrimaryName ?? source.Account.Name,
                SepaCreditorNameBox.Text,
                SepaCreditorIbanBox.Text,
                amount,
                "EUR",
                SepaPurposeBox.Text), today);
        // When validation yields no transfer, all issue messages are joined into one exception
        // message.
        if (validation.Transfer is not { } transfer)
        {
            throw new InvalidOperationException(string.Join(" ", validation.Issues.Select(issue => issue.Message)));
        }
        // Stored fields come from the validated transfer, not from the raw text boxes. When
        // editing, id, revision, creation time and order fields are kept; a new draft uses id 0,
        // revision 0 and the current UTC time.
        return new PaymentBasketDraft(
            _editingBasketDraft?.Id ?? 0, _editingBasketDraft?.Revision ?? 0, source.Access.Id, source.Account.Id, transfer.DebtorIban,
            transfer.CreditorName, transfer.CreditorIban, transfer.Amount, transfer.RemittanceInformation ?? "",
            _editingBasketDraft?.CreatedAt ?? DateTimeOffset.UtcNow, _editingBasketDraft?.OrderId,
            _editingBasketDraft?.OrderState, _editingBasketDraft?.OrderSummary, SepaInstantPaymentBox.IsChecked == true);
    }
}
