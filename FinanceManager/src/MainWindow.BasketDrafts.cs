using System.Globalization;
using System.Text.Json;
using System.Numerics;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using FinTs.Client;
using FinTs.Core;
using FinTs.Transport.Http;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using SkiaSharp;

namespace Finance.Manager;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reads the form into a draft and returns the stored draft, or null when the user declines the
    /// duplicate warning. A draft that compares equal to the one opened for editing is returned
    /// unchanged, with no duplicate check and no write, and callers still treat that as a
    /// successful save.
    /// </summary>
    private async Task<PaymentBasketDraft?> SaveBasketDraftAsync(SepaSourceAccountOption source, decimal amount)
    {
        var draft = ReadBasketDraft(source, amount);
        if (_editingBasketDraft == draft)
        {
            return draft;
        }

        return await ConfirmPotentialBasketDuplicateAsync(draft, "Trotzdem speichern")
            ? await _dataStore.SavePaymentBasketDraftAsync(draft)
            : null;
    }

    /// <summary>
    /// Throws when a matching order is still running or has an open bank status. Otherwise it asks
    /// the user only when a same-day duplicate exists in the basket or the order book, and returns
    /// true when none is found.
    /// </summary>
    private async Task<bool> ConfirmPotentialBasketDuplicateAsync(PaymentBasketDraft draft, string confirmAction)
    {
        var baskets = await _dataStore.LoadPaymentBasketAsync();
        // A basket entry is a duplicate when it has a different id, the same local creation day,
        // the same debtor and creditor IBAN, and the same amount. The purpose is compared ignoring
        // case, so "Miete" and "MIETE" match.
        var existing = baskets.FirstOrDefault(candidate =>
            candidate.Id != draft.Id
            && candidate.CreatedAt.LocalDateTime.Date == draft.CreatedAt.LocalDateTime.Date
            && candidate.DebtorIban == draft.DebtorIban
            && candidate.CreditorIban == draft.CreditorIban
            && candidate.Amount == draft.Amount
            && string.Equals(candidate.Purpose, draft.Purpose, StringComparison.OrdinalIgnoreCase));
        var orders = await _dataStore.FindMatchingBasketOrdersAsync(draft);
        // The draft's own order is excluded. The check relies on enum order: every state up to and
        // including Submitting blocks, as do AwaitingBankStatus and OutcomeUnknown. Callers catch
        // the exception and show its message as the form status.
        if (orders.Any(order => order.Id != draft.OrderId && (order.State is <= PaymentOrderState.Submitting or PaymentOrderState.AwaitingBankStatus or PaymentOrderState.OutcomeUnknown)))
        {
            throw new InvalidOperationException("Für dieselbe Zahlung läuft bereits ein Auftrag oder sein Bankstatus ist noch offen. Bitte prüfe das Auftragsbuch.");
        }

        // Orders in other states only warn when they were created on the same local day as the
        // draft. A matching order from an earlier day passes without a prompt.
        var order = orders.FirstOrDefault(order =>
            order.Id != draft.OrderId
            && order.CreatedAt.LocalDateTime.Date == draft.CreatedAt.LocalDateTime.Date);
        if (existing is not null || order is not null)
        {
            // When both a basket entry and an order match, the message names the basket entry.
            var location = existing is not null
                ? $"im Auftragskorb (Entwurf {existing.Id})"
                : $"im Auftragsbuch ({order!.OrderNumber} · {FormatPaymentOrderState(order)})";
            return await ConfirmBasketActionAsync(
                "Gleicher Auftrag am selben Tag",
                "Eine identische Zahlung steht bereits " + location + ". Möchtest du trotzdem fortfahren?",
                confirmAction);
        }

        return true;
    }

    private async void SaveBasketDraft_OnClick(object? sender, RoutedEventArgs e)
    {
        // Both busy flags block a second save while a basket change or a payment is in progress.
        // An invalid amount or a missing source account ends the handler silently.
        if (_basketBusy || _sepaPaymentRunning
            || SepaSourceAccountBox.SelectedItem is not SepaSourceAccountOption source
            || !TryParseSepaAmount(out var amount))
        {
            return;
        }

        _basketBusy = true;
        try
        {
            // Null means the user declined the duplicate prompt, so the form keeps its values and
            // the basket indicator is not touched.
            if (await SaveBasketDraftAsync(source, amount) is null)
            {
                return;
            }

            SetBasketActivity(true);
            StartNewSepaTransfer();
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            SetSepaFormStatus(exception.Message);
        }
        finally
        {
            _basketBusy = false;
        }
    }

    private async Task OpenBasketDraftAsync(PaymentBasketDraft draft)
    {
        if (_basketBusy || _sepaPaymentRunning)
        {
            return;
        }

        // Drafts that can no longer be edited are shown as information only and never loaded into
        // the form.
        if (!draft.IsEditable)
        {
            await new InformationWindow("Auftragskorb", "Bankstatus prüfen", draft.OrderSummary ?? "Der Auftrag wurde bereits gestartet. Prüfe die Bankrückmeldung im Auftragsbuch.")
                .ShowDialog(this);
            return;
        }

        // The page is reset and rendered before the fields are filled, so the draft's values are
        // the last ones written to the controls.
        ShowSepaTransferPage();
        StartNewSepaTransfer();
        await RenderSepaTransferPageAsync();
        // The original account is looked up by connection id and account id. If it is gone, the
        // selection becomes null and the status text asks for an explicit choice instead of
        // showing the summary.
        var source = _sepaSourceAccounts.FirstOrDefault(option =>
            option.Access.Id == draft.ConnectionId && option.Account.Id == draft.AccountId);
        SepaSourceAccountBox.SelectedItem = source;
        // Scheduling and template saving are always switched off for a reopened draft; only the
        // instant flag comes from the draft.
        SepaScheduledPaymentBox.IsChecked = false;
        SepaInstantPaymentBox.IsChecked = draft.IsInstant;
        SepaSaveTemplateBox.IsChecked = false;
        SepaCreditorNameBox.Text = draft.CreditorName;
        SepaCreditorIbanBox.Text = draft.CreditorIban;
        // Formats the amount with two decimals in the current culture, so 12.5 becomes "12,50"
        // under a German culture.
        SepaAmountBox.Text = draft.Amount.ToString("0.00", CultureInfo.CurrentCulture);
        SepaPurposeBox.Text = draft.Purpose;
        // Remembering the opened draft is what lets SaveBasketDraftAsync skip the save when
        // nothing changed.
        _editingBasketDraft = draft;
        SaveBasketDraftButton.Content = "Änderungen im Auftragskorb speichern";
        SetSepaFormStatus(
            source is null
                ? "Das bisherige Absenderkonto ist nicht verfügbar. Wähle ausdrücklich ein anderes Konto."
                : draft.OrderSummary,
            Brushes.Gray);
    }

    private Task RemoveBasketDraftAsync(PaymentBasketDraft draft)
    {
        // Entries that cannot leave the basket are ignored without a prompt. Editable drafts and
        // already started orders get different wording, but both are removed the same way.
        if (!draft.CanRemoveFromBasket)
        {
            return Task.CompletedTask;
        }

        return draft.IsEditable
            ? RemoveBasketEntriesAsync([draft], "Entwurf entfernen", "Soll die Überweisung an " + draft.CreditorName + " aus dem Auftragskorb entfernt werden?", "Entfernen")
            : RemoveBasketEntriesAsync([draft], "Auftrag aus dem Korb entfernen", "Der Auftrag bleibt mit seinem Bankstatus im Auftragsbuch. Bei der Bank wird dadurch nichts geändert.", "Entfernen");
    }

    private async void ClearBasket_OnClick(object? sender, RoutedEventArgs e)
    {
        // Only removable entries are taken. Example: 5 entries in the basket, 4 removable, 3 of
        // them editable. The message then lists 3 drafts, 1 order with unclear status, and notes
        // that running orders stay.
        var entries = _basketDrafts.Where(draft => draft.CanRemoveFromBasket).ToArray();
        if (entries.Length == 0)
        {
            return;
        }

        var editable = entries.Count(draft => draft.IsEditable);
        var message = BasketCount(entries.Length) + " aus dem Auftragskorb entfernen?";
        if (editable > 0)
        {
            message += $"\n\nZu löschende Entwürfe: {editable}.";
        }

        if (entries.Length > editable)
        {
            message += $"\n\nAus dem Korb zu entfernende Aufträge mit unklarem Bankstatus: {entries.Length - editable}. Sie bleiben im Auftragsbuch.";
        }

        if (entries.Length < _basketDrafts.Count)
        {
            message += "\n\nLaufende Aufträge bleiben im Korb.";
        }

        await RemoveBasketEntriesAsync(entries, "Auftragskorb leeren", message, "Aus Korb entfernen");
    }

    /// <summary>
    /// Builds a small modal window and returns true only when the confirm button is pressed.
    /// Cancelling or closing the window by other means yields false.
    /// </summary>
    private Task<bool> ConfirmBasketActionAsync(string title, string message, string action)
    {
        var confirm = new Button { Content = action, Classes = { "valtero", "primary" } };
        var cancel = new Button { Content = "Abbrechen", Classes = { "valtero" } };
        var content = new Grid
        {
            Margin = new Thickness(24),
            RowDefinitions = RowDefinitions.Parse("*,Auto"),
            RowSpacing = 14,
            Children =
            {
                new ScrollViewer
                {
                    // Horizontal scrolling is disabled so long messages wrap within the fixed
                    // 510-pixel width instead of widening the content.
                    HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                    Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    [Grid.RowProperty] = 1,
                    Children =
                    {
                        cancel,
                        confirm
                    }
                }
            }
        };
        var window = new Window
        {
            Title = title,
            Width = 510,
            Height = 250,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = content
        };
        confirm.Click += (_, _) => window.Close(true);
        cancel.Click += (_, _) => window.Close(false);
        return window.ShowDialog<bool>(this);
    }


    /// <summary>
    /// Asks once and then takes the entries out of the basket: drafts are deleted, started orders
    /// only leave the basket and stay in the order book.
    /// </summary>
    private async Task RemoveBasketEntriesAsync(IReadOnlyList<PaymentBasketDraft> entries, string title, string message, string action)
    {
        // The busy check runs before the prompt, but the flag is only set after confirmation. A
        // declined prompt therefore returns without re-rendering the basket.
        if (_basketBusy || _sepaPaymentRunning || !await ConfirmBasketActionAsync(title, message, action))
        {
            return;
        }

        _basketBusy = true;
        try
        {
            // The entries are filtered again, so the confirmed list cannot remove anything that is
            // not removable. The status reports the count returned by the store, which may be
            // lower than the number of entries.
            var removed = await _dataStore.RemovePaymentBasketDraftsAsync(
                entries.Where(draft => draft.CanRemoveFromBasket).Select(draft => draft.Id));
            // Selection is cleared for every given entry, including any the store did not remove.
            _selectedBasketDrafts.RemoveAll(id => entries.Any(draft => draft.Id == id));
            // The cached review is dropped because the basket content has changed.
            _basketReview = null;
            BasketStatusText.Text = BasketCount(removed) + " aus dem Auftragskorb entfernt.";
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            BasketStatusText.Text = "Der Auftragskorb konnte nicht geändert werden.";
        }
        finally
        {
            _basketBusy = false;
        }

        // Re-rendering runs after both success and a database error, so the view reflects whatever
        // the store now holds.
        await RenderPaymentBasketAsync();
    }

    private async Task<PaymentOrderRegistrationResult> RegisterSepaPaymentAsync(PaymentOrderRecord order, PaymentBasketDraft? draft)
    {
        // Without a draft the order is registered on its own; with a draft the store registers it
        // together with that basket entry.
        return draft is null
            ? await _dataStore.TryRegisterPaymentOrderAsync(order)
            : await _dataStore.TryRegisterBasketPaymentAsync(order, draft);
    }

    private static SimulatedSepaPreparedPayment? PrepareBasketSimulation(SepaSourceAccountOption source, FinTsNormalizedSepaCreditTransfer transfer, PaymentBasketDraft draft, IReadOnlyList<StoredBankAccess> accesses)
    {
        // The credited account is searched only among connected simulation accesses and their
        // default or savings accounts, matching on normalized IBANs. When nothing matches, the
        // destination stays null.
        var destination = accesses
            .Where(access => access.IsSimulation && access.IsConnected)
            .SelectMany(access => access.Accounts
                .Where(account => account.Kind is StoredAccountKind.Default or StoredAccountKind.Savings)
                .Select(account => new SepaDestinationAccountOption(access, account)))
            .FirstOrDefault(option => NormalizePaymentIban(option.Account?.Iban) == NormalizePaymentIban(transfer.CreditorIban));

        // The simulated order uses today's local date as its execution date and the current UTC
        // time as its timestamp.
        var order = PaymentOrderRecord.CreateSimulation(
            source.Access.Id,
            transfer,
            DateOnly.FromDateTime(DateTime.Today),
            DateTimeOffset.UtcNow,
            draft.CreditorName);
        return new SimulatedSepaPreparedPayment(
            source,
            destination,
            transfer,
            order,
            draft.IsInstant);
    }

    /// <summary>
    /// The Windows catalog endpoint wins when both are set; null means no update service is
    /// configured for this build.
    /// </summary>
    private static Uri? UpdateEndpoint =>
        WindowsUpdateCatalog.CurrentEndpoint ?? MacUpdateCatalog.CurrentEndpoint;

    private void InitializeUpdateSettings()
    {
        InstalledUpdateVersionText.Text = $"Installierte Version: {MacUpdateCatalog.InstalledVersion}";
        AutomaticUpdateCheckToggle.IsChecked = _workspaceManager.LoadAutomaticUpdateCheckEnabled();
        var available = UpdateEndpoint is not null;
        AutomaticUpdateCheckToggle.IsEnabled = available;
        CheckForUpdatesButton.IsEnabled = available;
        UpdateCheckStatusText.Text = available ? "" : "Für diesen Build ist kein Versionsdienst eingerichtet.";
        // The ready flag is set only after the toggle is initialized, so its change handler
        // ignores the initial assignment.
        _updateSettingsReady = true;
        // The automatic check starts when the window opens, and any check still running is
        // cancelled when it closes.
        Opened += (_, _) =>
        {
            if (AutomaticUpdateCheckToggle.IsChecked == true)
            {
                _ = RefreshUpdateAsync();
            }
        };
        Closed += (_, _) => CancelUpdateCheck();
    }

    internal Task OpenUpdateSettingsAsync()
    {
        CloseUserMenu();
        OpenSettings(0);
        return RefreshUpdateAsync();
    }

    private async void AutomaticUpdateCheck_OnIsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        if (!_updateSettingsReady)
        {
            return;
        }

        var enabled = AutomaticUpdateCheckToggle.IsChecked == true;
        try
        {
            _workspaceManager.SaveAutomaticUpdateCheckEnabled(enabled);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // The ready flag is lowered while the toggle is reverted so the revert does not
            // trigger this handler again and write the setting back.
            _updateSettingsReady = false;
            AutomaticUpdateCheckToggle.IsChecked = !enabled;
            _updateSettingsReady = true;
            UpdateCheckStatusText.Text = "Die Einstellung konnte nicht gespeichert werden.";
            return;
        }

        if (enabled)
        {
            await RefreshUpdateAsync();
        }
        else
        {
            CancelUpdateCheck();
            // Cancelling clears the running check, so that check's cleanup skips re-enabling the
            // button and it is re-enabled here instead.
            CheckForUpdatesButton.IsEnabled = UpdateEndpoint is not null;
            SetAvailableUpdate(null);
            UpdateCheckStatusText.Text = "Die automatische Updateprüfung ist ausgeschaltet.";
        }
    }

    private async void CheckForUpdates_OnClick(object? sender, RoutedEventArgs e)
    {
        await RefreshUpdateAsync();
    }

    private async void UpdateAvailable_OnClick(object? sender, RoutedEventArgs e)
    {
        // Nothing happens while an install dialog is open, a check is running, no version is
        // known, or the app is not a classic desktop app.
        if (_updateInstalling || _updateCheck is not null || _availableUpdate is not { } version
            || Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            return;
        }

        CloseUserMenu();
        // Restarting is refused while any bank, payment, basket or refresh work runs. The check
        // method itself is passed to the install window so it can test again before restarting.
        if (!CanRestartForUpdate())
        {
            await new InformationWindow("IXBAN Update", "Bankoperation läuft", "Starte das Update nach Abschluss der laufenden Bankoperation.").ShowDialog(this);
            return;
        }

        // The flag hides nothing but disables both install buttons while the dialog is open; the
        // finally block re-enables them even if the dialog throws.
        _updateInstalling = true;
        UpdateInstallButtons();
        try
        {
            if (await new UpdateInstallWindow(version, CanRestartForUpdate).ShowDialog<bool>(this))
            {
                desktop.Shutdown();
            }
        }
        finally
        {
            _updateInstalling = false;
            UpdateInstallButtons();
        }
    }

    private void SetAvailableUpdate(Version? version)
    {
        _availableUpdate = version;
        // The same tooltip goes on both buttons. Without a version the tooltip is removed and
        // generic accessible names are used.
        var tip = version is null ? null : $"IXBAN {version} ist verfügbar.";
        ToolTip.SetTip(UpdateAvailableButton, tip);
        ToolTip.SetTip(InstallUpdateButton, tip);
        AutomationProperties.SetName(UpdateAvailableButton, tip ?? "Update verfügbar");
        AutomationProperties.SetName(InstallUpdateButton, version is null ? "Update installieren" : $"IXBAN {version} installieren");
        UpdateInstallButtons();
    }

    private void UpdateInstallButtons()
    {
        var available = _availableUpdate is not null;
        UpdateAvailableButton.IsVisible = InstallUpdateButton.IsVisible = available;
        // The buttons are visible whenever a version is known, but only enabled when no check or
        // install is in progress.
        UpdateAvailableButton.IsEnabled = InstallUpdateButton.IsEnabled = available && _updateCheck is null && !_updateInstalling;
    }

    private bool CanRestartForUpdate() =>
        !_bankOperationRunning
        && !_sepaPaymentRunning
        && !_basketBusy
        && !_balanceRefreshRunning
        && !_transactionRefreshRunning;

    private async Task RefreshUpdateAsync()
    {
        // Only one check runs at a time. The running check is identified by the token source held
        // in _updateCheck.
        if (_updateInstalling || _updateCheck is not null || UpdateEndpoint is not { } endpoint)
        {
            return;
        }

        using var request = new CancellationTokenSource();
        try
        {
            _updateCheck = request;
            CheckForUpdatesButton.IsEnabled = false;
            UpdateInstallButtons();
            UpdateCheckStatusText.Text = "IXBAN sucht nach Updates …";
            var version = OperatingSystem.IsWindows()
                ? await WindowsUpdateCatalog.CheckAsync(endpoint, request.Token)
                : await MacUpdateCatalog.CheckAsync(endpoint, request.Token);
            // A check cancelled while awaiting, by turning off the automatic check or closing the
            // window, discards its result.
            if (request.IsCancellationRequested)
            {
                return;
            }

            var status = version is null ? "IXBAN ist auf dem neuesten Stand." : $"IXBAN {version} ist verfügbar.";
            SetAvailableUpdate(version);
            UpdateCheckStatusText.Text = status;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or JsonException or OperationCanceledException)
        {
            // An exception caused by this check's own cancellation is silent. Any other listed
            // failure clears the offered update and shows an error.
            if (request.IsCancellationRequested)
            {
                return;
            }

            SetAvailableUpdate(null);
            UpdateCheckStatusText.Text = "Die Updateprüfung konnte nicht abgeschlossen werden.";
        }
        finally
        {
            // Only the check that still owns the field resets it. After CancelUpdateCheck the
            // field is null, so a cancelled check leaves the button state to the code that
            // cancelled it.
            if (ReferenceEquals(_updateCheck, request))
            {
                _updateCheck = null;
                CheckForUpdatesButton.IsEnabled = true;
                UpdateInstallButtons();
            }
        }
    }

    private void CancelUpdateCheck()
    {
        // The field is cleared before Cancel is called so the running RefreshUpdateAsync no longer
        // sees itself as the owner when its finally block runs.
        var request = _updateCheck;
        _updateCheck = null;
        request?.Cancel();
    }
}
