/*
 * Builds the basket card for one bank access, and looks up the display name of an access's TAN
 * method. CreateAccessHierarchyGroup takes the drafts grouped under one access id. It draws a
 * header with an optional access-wide checkbox, an avatar, the institution, the draft count and
 * total, PIN cache control and delete button. Below the header is a collapsible list with one
 * order row per draft. Checkbox states follow the shared _selectedBasketDrafts set through
 * SetBasketSelection and a local SyncSelectors pass, and the expanded state outlives rebuilds
 * through _expandedBasketAccesses.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using FinTs.Core;
using static Finance.Manager.UiTheme;
using Space = Finance.Manager.AppSpacing;

namespace Finance.Manager;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared template that shows any item as a TextBlock bound to the item's DisplayName property.
    /// </summary>
    private static readonly FuncDataTemplate<object> DisplayNameTemplate =
        new((_, _) => new TextBlock { [!TextBlock.TextProperty] = new Binding("DisplayName") });

    /// <summary>
    /// Simulated accesses return their stored name at once. Otherwise the saved profile's
    /// parameters give a capability profile, whose TAN method matching access.TanMethod by
    /// SecurityFunction supplies the title. Each missing step (no profile, no parameters, no match,
    /// no option title) falls back to the stored name.
    /// </summary>
    private async Task<string> ResolveTanMethodNameAsync(StoredBankAccess access)
    {
        if (access.IsSimulation)
            return access.TanMethodName;
        try
        {
            // This identity tuple keys the saved profile, so all four parts must match what was
            // stored.
            var identity = new FinTsBankAccessIdentity(access.Endpoint, access.BankCode, access.UserId, access.CustomerId);
            var profile = await _dataStore.TryLoadBankAccessProfileAsync(identity);
            var capabilities = profile?.Parameters is null ? null : FinTsCapabilityProfileBuilder.Build(profile.Parameters);
            var method = capabilities?.TanMethods.FirstOrDefault(
                capability => capability.SecurityFunction == access.TanMethod);
            string name = method is not null
                ? TanMethodOption.FromCapability(method)?.Title ?? access.TanMethodName
                : access.TanMethodName;
            // The comparison is ordinal, so even a case-only change is written back, and an
            // unchanged name causes no store write.
            if (!string.Equals(name, access.TanMethodName, StringComparison.Ordinal))
                await _dataStore.UpdateTanMethodNameAsync(access.Id, name);
            return name;
        }
        catch (InvalidDataException)
        {
            // Unreadable stored data falls back to the stored name, and nothing is updated.
            return access.TanMethodName;
        }
    }

    /// <summary>
    /// The group key is the access id and the drafts are that access's payments. showSelector
    /// decides whether any checkbox is visible. The result is the outer card border.
    /// </summary>
    private Avalonia.Controls.Control CreateAccessHierarchyGroup(
        IGrouping<string, PaymentBasketDraft> group,
        HashSet<string> selected,
        bool showSelector,
        bool myDelivery)
    {
        // Every checkbox made for this card, paired with the editable drafts it controls.
        // SyncSelectors walks this list.
        var selectors = new List<(CheckBox Box, PaymentBasketDraft[] Drafts)>();
        // Raised while SyncSelectors assigns IsChecked, so the change handlers ignore those
        // programmatic changes instead of treating them as user clicks.
        bool syncing = false;

        CheckBox CreateSelector(string label, PaymentBasketDraft[] items)
        {
            // Only editable drafts are controlled. For an access with three drafts, one of them
            // locked, the checkbox toggles two. With no editable drafts, or while the basket is
            // busy, it is disabled.
            var editableItems = items.Where(draft => draft.IsEditable).ToArray();
            var checkbox = new CheckBox
            {
                IsEnabled = !_basketBusy && editableItems.Length != 0,
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(checkbox, label);
            selectors.Add((checkbox, editableItems));
            checkbox.IsCheckedChanged += delegate
            {
                if (syncing)
                    return;
                // An indeterminate state counts as unchecked. After the drafts change, every
                // selector in the card is resynced so the access box and the draft boxes agree
                // before the totals update.
                bool isChecked = checkbox.IsChecked ?? false;
                foreach (var draft in editableItems)
                    SetBasketSelection(draft.Id, isChecked);
                SyncSelectors();
                UpdateBasketTotals();
            };
            return checkbox;
        }

        void SyncSelectors()
        {
            syncing = true;
            foreach (var (box, drafts) in selectors)
            {
                int selectedCount = drafts.Count(item => _selectedBasketDrafts.Contains(item.Id));
                // Tri-state: none selected gives false, all give true, anything between gives
                // null. Two of three selected shows indeterminate. A selector with no drafts
                // always ends up false because the zero test comes first.
                box.IsChecked = selectedCount == 0 ? false : selectedCount == drafts.Length ? true : null;
            }
            syncing = false;
        }

        // The first account of this access is the primary one for title, subtitle and PIN key.
        // Without accounts the title falls back and the subtitle uses the group key as user id.
        var accounts = _sepaSourceAccounts.Where(item => item.Access.Id == group.Key).ToArray();
        long[] accountIds = accounts.Select(item => item.Account.Id).ToArray();
        var primaryAccount = accountIds.Length == 0 ? null : _sepaSourceAccounts.FirstOrDefault(item => item.Account.Id == accountIds[0]);
        // Each basket draft is one payment order of its own.
        int accessOrderCount = group.Count();
        string title = primaryAccount?.Access.InstitutionName ?? "Bankzugang nicht verfügbar";
        string subtitle = $"{Display(primaryAccount?.Access.BankCode)} · {Display(primaryAccount?.Account.AccountNumber)} · {primaryAccount?.Access.UserId ?? group.Key}";
        string workPackages = BasketCount(accessOrderCount);
        string tasks = BasketGroupCount([.. group]);
        // Read from the shared set so a rebuilt card reopens in the state the user left it.
        bool expanded = _expandedBasketAccesses.Contains(group.Key);

        var accessColumns = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        // Columns are taken in order, so without a selector every later element moves one column
        // left.
        int accessColumn = 0;
        if (showSelector)
        {
            // The access checkbox covers all drafts in the group, and the immediate sync gives it
            // its initial state from the current selection.
            var accessCheck = CreateSelector($"{title} vorauswählen", group.ToArray());
            accessCheck.Margin = new Thickness(0, 0, 3, 0);
            accessCheck.MinWidth = 0;
            Grid.SetColumn(accessCheck, accessColumn++);
            accessColumns.Children.Add(accessCheck);
            SyncSelectors();
        }

        var accessImage = new Avalonia.Controls.Image
        {
            Width = 20,
            Height = 20,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 6, 0)
        };
        AvatarRenderer.SetGroupIdentity(accessImage, title, group.Key);
        Grid.SetColumn(accessImage, accessColumn++);
        accessColumns.Children.Add(accessImage);
        // Every draft is one payment; those with an order record have reached the bank side.
        string paymentsSummary = $"{accessOrderCount} Zahlungen";
        // Counts drafts that already carry an OrderId.
        string serverOrders = $"{group.Count(item => item.OrderId is not null)} Bankaufträge";
        var accessChevron = new TextBlock
        {
            Text = "›",
            FontSize = 27,
            FontWeight = FontWeight.Bold,
            Foreground = BrushOf(Palette.Accent),
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
            Width = 25
        };
        accessColumns.Children.Add(accessChevron);

        var accessInfo = CreateStack(
            Space.Small,
            CreateText(title),
            CreateCompactMetric(subtitle, Space.Medium),
            CreateText(tasks, Palette.MutedText, 13));
        Grid.SetColumn(accessInfo, accessColumn++);
        accessColumns.Children.Add(accessInfo);
        // The total includes every draft in the group, editable or not.
        var accessAmount = BasketAmount(group.Sum(item => item.Amount));
        Grid.SetColumn(accessAmount, accessColumn++);
        accessColumns.Children.Add(accessAmount);

        var toggle = new Button { Classes = { "InlineMenu", "Secondary" }, Content = accessColumns, Padding = new Thickness(6, -1), Margin = new Thickness(0, -1, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch };
        toggle.Padding = new Thickness(2, 0, 8, 0);
        accessChevron.Text = expanded ? "⌄" : "›";
        var orders = new StackPanel { Spacing = Space.Medium };
        var orderList = new Border
        {
            IsVisible = expanded,
            Padding = new Thickness(10, 0, 0, 0),
            Child = orders
        };
        // Chevron and accessible name are both derived from the list's visibility, so they stay
        // consistent after each toggle.
        void SetAccessExpanded()
        {
            accessChevron.Text = orderList.IsVisible ? "⌄" : "›";
            AutomationProperties.SetName(
                toggle,
                $"{title}, {subtitle}, {accessAmount.Text} – {(orderList.IsVisible ? "einklappen" : "aufklappen")}");
        }
        SetAccessExpanded();
        toggle.Click += delegate
        {
            // The new state is also recorded in the shared set, so it survives the next rebuild.
            orderList.IsVisible = !orderList.IsVisible;
            if (orderList.IsVisible)
                _expandedBasketAccesses.Add(group.Key);
            else
                _expandedBasketAccesses.Remove(group.Key);
            SetAccessExpanded();
        };
        // The stored PIN is keyed by the primary account's access id, falling back to the group key
        // when there is no account.
        bool pinStored = _secretStore.IsAvailable && _secretStore.Contains(
            GetSecretKey(primaryAccount?.Access.Id ?? group.Key));
        var pinCacheControl = new PinCacheModeControl(pinStored)
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        if (!showSelector)
            pinCacheControl.Margin = new Thickness(0, 0, 8, 0);
        var accessHead = new Grid
        {
            Background = BrushOf(Palette.BackgroundSecondary),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        Grid.SetColumn(toggle, 0);
        accessHead.Children.Add(toggle);
        Grid.SetColumn(pinCacheControl, 1);
        accessHead.Children.Add(pinCacheControl);
        var accessDelete = CreateIconButton("trash.png", "Zugang endgültig entfernen");
        ApplyDestructiveGlyphButton(accessDelete);
        accessDelete.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(accessDelete, 2);
        accessHead.Children.Add(accessDelete);
        var panel = new Border
        {
            Background = BrushOf(Palette.BackgroundSecondary),
            BorderBrush = BrushOf(Palette.BorderSecondary),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = new StackPanel
            {
                Spacing = 0,
                Children = { accessHead, orderList }
            }
        };

        // Without selectors, the list opens with the bank order count line.
        if (!showSelector)
            orders.Children.Add(CreateText(serverOrders, Palette.MutedText, 13));

        // Rows follow the order of this access's accounts. A draft whose AccountId matches none of
        // them gets no row, though it still counts in the total and the access checkbox.
        foreach (long accountId in accountIds)
        {
            var account = _sepaSourceAccounts.First(item => item.Account.Id == accountId);
            // One order row per draft of the account; its selector is hidden when the card shows
            // none.
            foreach (var draft in group.Where(item => item.AccountId == account.Account.Id))
            {
                // Each draft gets its own selector, even when hidden, so it is still in the
                // selector list and gets synced.
                var draftCheck = CreateSelector($"{draft.CreditorName} auswählen", [draft]);
                draftCheck.IsVisible = showSelector;
                orders.Children.Add(BuildBasketOrderRow(draft, account.Access, draftCheck));
            }
        }
        // The final sync runs after every row checkbox exists, giving each one its initial state.
        SyncSelectors();
        // Outer frame around the header and order list.
        return new Border
        {
            Background = BrushOf(Palette.BackgroundControl),
            BorderBrush = BrushOf(Palette.BorderSecondary),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(10),
            Child = panel
        };
    }
}
