/*
 * Runs the main window's workspace copy, contacts page, payment basket dispatch and local password
 * settings. Basket sending takes two clicks: the first stores the selected editable drafts in
 * _basketReview, and the second sends exactly those drafts. Drafts for simulation accesses are
 * booked locally. Drafts for FinTS accesses are grouped per access, and each group runs behind one
 * PIN prompt and a bank payment dialog. In that dialog every draft gets a balance read, is
 * recorded in the order book, and is then executed and assessed. The flags _basketBusy,
 * _sepaPaymentRunning and _savingContact block re-entry while an await is pending, and every path
 * clears the PIN buffer at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using FinTs.Client;
using FinTs.Core;
using FinTs.Protocol;
using FinTs.Transport.Http;
using FinDS.Core;
using LiveChartsCore;
using LiveChartsCore.Kernel.Events;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Avalonia;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace Finance.Manager;

/// <summary>
/// Hauptfenster der Anwendung „IXBAN“.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Asks for a folder and passes its local path to CopyCurrent together with the current
    /// workspace. Success and failure reporting are left to ExecuteWorkspaceAction.
    /// </summary>
    private async void CopyWorkspace_OnClick(object? sender, RoutedEventArgs e)
    {
        var source = await PickFolderAsync("Leeren Zielordner für die Workspace-Kopie auswählen");
        // A cancelled picker, or a folder without a local path, ends the handler without touching
        // the workspace.
        if (source is null)
        {
            return;
        }

        ExecuteWorkspaceAction(() => _workspaceManager.CopyCurrent(_workspace, source), "Der aktuelle Workspace wurde vollständig kopiert.");
    }

    /// <summary>
    /// Runs a workspace operation synchronously and reports the new root path from the returned
    /// WorkspaceInfo. Only IO, access, invalid-operation and SQLite exceptions are turned into a
    /// dialog; any other exception leaves this method unhandled.
    /// </summary>
    private void ExecuteWorkspaceAction(Func<WorkspaceInfo> action, string message)
    {
        try
        {
            var result = action();
            // The status text says the new location applies only after a restart, so the running
            // window keeps using the current _workspace.
            WorkspaceChangeStatusText.Text = message + "\nNeuer Pfad: " + result.RootPath + "\nDer Wechsel wird nach einem Neustart von IXBAN wirksam.";
            WorkspaceChangeStatusBorder.IsVisible = true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or SqliteException)
        {
            // The dialog task is not awaited, so the method returns while the error dialog is
            // still open.
            new InformationWindow("Workspace", "Workspace konnte nicht übernommen werden", exception.Message).ShowDialog(this);
        }
    }

    private async Task<string?> PickFolderAsync(string title)
    {
        // AllowMultiple is false, so at most the first entry of the selection is used.
        var selection = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        });
        // An empty selection maps to null, and so does a folder for which TryGetLocalPath finds no
        // file system path.
        return selection.Count == 0 ? null : selection[0].TryGetLocalPath();
    }

    /// <summary>
    /// Resets the user menu to its closed look; every page switch calls this first.
    /// </summary>
    private void CloseUserMenu()
    {
        UserMenuPanel.IsVisible = false;
        UserMenuChevron.Text = "⌃";
    }

    /// <summary>
    /// The page is made visible before the contacts load, so the empty page shows while the data
    /// store query runs.
    /// </summary>
    private async void ContactsNavigation_OnClick(object? sender, RoutedEventArgs e)
    {
        ShowContactsPage();
        await LoadContactsPageAsync();
    }

    /// <summary>
    /// Shows the contacts page alone and marks only its navigation button as selected.
    /// HidePaymentBasket also drops any pending basket review, so the next send click has to review
    /// again.
    /// </summary>
    private void ShowContactsPage()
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
        HidePaymentBasket();
        PaymentOrdersPage.IsVisible = false;
        FinTsProtocolPage.IsVisible = false;
        ContactsPage.IsVisible = true;
        AccountCreationNavigationButton.Classes.Set("selected", false);
        AccountsOverviewNavigationButton.Classes.Set("selected", false);
        TransactionsNavigationButton.Classes.Set("selected", false);
        TransactionsView2NavigationButton.Classes.Set("selected", false);
        IncomeExpenseReportNavigationButton.Classes.Set("selected", false);
        SepaTransferNavigationButton.Classes.Set("selected", false);
        PaymentOrdersNavigationButton.Classes.Set("selected", false);
        ProtocolNavigationButton.Classes.Set("selected", false);
        ContactsNavigationButton.Classes.Set("selected", true);
    }

    /// <summary>
    /// Binds the stored contacts to the grid and shows the empty hint only for a list of zero
    /// items. On any exception, only the status text changes; the grid keeps its previous items and
    /// the empty hint its previous visibility.
    /// </summary>
    private async Task LoadContactsPageAsync()
    {
        try
        {
            IReadOnlyList<StoredPaymentContact> contacts = await _dataStore.LoadPaymentContactsAsync();
            ContactsGrid.ItemsSource = contacts;
            ContactsEmptyText.IsVisible = contacts.Count == 0;
        }
        catch (Exception)
        {
            ContactsStatusText.Text = "Die Kontakte konnten nicht geladen werden.";
        }
    }

    /// <summary>
    /// Turns the selected row of the second transactions grid into a prefilled new contact. The
    /// handler does nothing while a save is running or when no TransactionListRow is selected.
    /// </summary>
    private async void CreateContactFromTransaction_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_savingContact || TransactionsView2Grid.SelectedItem is not TransactionListRow row)
        {
            return;
        }

        ShowContactsPage();
        // The editor is reset to create mode before prefilling, because SetContactEditor clears
        // every field and the status text.
        SetContactEditor(null);
        ContactNameBox.Text = row.Transaction.PartnerName;
        ContactIbanBox.Text = row.Transaction.PartnerIban;
        // The hint about a missing IBAN is written after the reset so that it stays visible. A
        // failing reload afterwards replaces it with the load error.
        ContactsStatusText.Text = string.IsNullOrWhiteSpace(row.Transaction.PartnerIban)
            ? "Für diesen Umsatz wurde keine Gegenkonto-IBAN übernommen. Ergänze die IBAN, um den Kontakt zu speichern."
            : string.Empty;
        await LoadContactsPageAsync();
    }

    /// <summary>
    /// The clicked button's DataContext is the grid row's contact. Clicks during a save, or from a
    /// button without a contact, are ignored.
    /// </summary>
    private void EditContact_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_savingContact || sender is not Button { DataContext: StoredPaymentContact contact })
        {
            return;
        }

        SetContactEditor(contact);
        ContactEditor.BringIntoView();
        ContactNameBox.Focus();
    }

    private void CancelContactEdit_OnClick(object? sender, RoutedEventArgs e)
    {
        SetContactEditor(null);
    }

    /// <summary>
    /// A null contact puts the editor in create mode. A contact puts it in edit mode, keyed by the
    /// Id in _editingContactId, which SaveContact_OnClick reads to choose between update and add.
    /// Missing address parts become empty text.
    /// </summary>
    private void SetContactEditor(StoredPaymentContact? contact)
    {
        _editingContactId = contact?.Id;
        ContactEditorTitle.Text = contact is null ? "Kontakt anlegen" : "Kontakt bearbeiten";
        SaveContactButton.Content = contact is null ? "Kontakt speichern" : "Kontakt aktualisieren";
        CancelContactEditButton.IsVisible = contact is not null;
        ContactNameBox.Text = contact?.Name ?? string.Empty;
        ContactIbanBox.Text = contact?.Iban ?? string.Empty;
        ContactStreetBox.Text = contact?.Address?.StreetAddress ?? string.Empty;
        ContactPostalCodeBox.Text = contact?.Address?.PostalCode ?? string.Empty;
        ContactCityBox.Text = contact?.Address?.City ?? string.Empty;
        ContactCountryBox.Text = contact?.Address?.Country ?? string.Empty;
        ContactsStatusText.Text = string.Empty;
    }

    /// <summary>
    /// The input checks run in a fixed order: a non-blank trimmed name, then an IBAN that is
    /// exactly GermanIban.CompactLength characters long after removing whitespace, then
    /// GermanIban.TryGetBankCode. The first failing check writes its message and stops.
    /// </summary>
    private async void SaveContact_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_savingContact)
        {
            return;
        }

        string name = ContactNameBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            ContactsStatusText.Text = "Bitte gib einen Namen ein.";
            return;
        }

        // Every whitespace character is removed, so an IBAN typed in groups of four with spaces
        // between them passes the length check when its characters add up.
        string iban = new((ContactIbanBox.Text ?? string.Empty).Where(character => !char.IsWhiteSpace(character)).ToArray());
        if (iban.Length != GermanIban.CompactLength)
        {
            ContactsStatusText.Text = "Bitte gib eine vollständige deutsche IBAN mit 22 Stellen ein.";
            return;
        }

        if (!GermanIban.TryGetBankCode(iban, out string bankCode, out string reason))
        {
            // The reason text comes from GermanIban and is shown as it is.
            ContactsStatusText.Text = reason;
            return;
        }

        // The id is captured before any await because SetContactEditor(null) clears
        // _editingContactId on success. The success message must still know whether this was an
        // update.
        long? contactId = _editingContactId;
        ContactAddress address = new(ContactStreetBox.Text, ContactPostalCodeBox.Text, ContactCityBox.Text, ContactCountryBox.Text);
        // The flag and the disabled editor keep a second save, an edit switch or a transaction
        // import from starting while the data store call is pending.
        _savingContact = true;
        ContactEditor.IsEnabled = false;
        try
        {
            // An existing id updates that contact; otherwise a new contact is added. A false
            // result from either call is reported as a duplicate IBAN or a contact that no longer
            // exists.
            bool saved = contactId is { } editingId
                ? await _dataStore.TryUpdatePaymentContactAsync(editingId, name, iban, address)
                : await _dataStore.TryAddPaymentContactAsync(name, iban, address);
            if (!saved)
            {
                ContactsStatusText.Text = "Diese IBAN ist bereits einem anderen Kontakt zugeordnet oder der Kontakt ist nicht mehr vorhanden.";
                return;
            }

            // The editor is reset first, because SetContactEditor clears the status text and would
            // erase the success message written next.
            SetContactEditor(null);
            ContactsStatusText.Text = contactId is null ? "Kontakt gespeichert." : "Kontakt aktualisiert.";
            await LoadContactsPageAsync();
        }
        catch (Exception)
        {
            ContactsStatusText.Text = "Der Kontakt konnte nicht gespeichert werden.";
        }
        finally
        {
            // The finally block re-enables the editor on every exit, including the early return
            // for an unsaved contact.
            ContactEditor.IsEnabled = true;
            _savingContact = false;
        }
    }

    /// <summary>
    /// The first click reviews the selection, the second sends exactly the reviewed drafts: drafts
    /// of the simulation bank are booked locally, FinTS drafts go to their bank in one group per
    /// access.
    /// </summary>
    private async void BasketSend_OnClick(object? sender, RoutedEventArgs e)
    {
        // Clicks are ignored while a basket send or a single SEPA payment is running.
        if (_basketBusy || _sepaPaymentRunning)
        {
            return;
        }

        // Only drafts that are both editable and ticked take part, in the order they have in
        // _basketDrafts.
        var selection = _basketDrafts
            .Where(draft => draft.IsEditable && _selectedBasketDrafts.Contains(draft.Id))
            .ToArray();
        if (selection.Length == 0)
        {
            return;
        }

        // The review is compared with the selection by sorted Ids. A review of {3, 7} against a
        // selection of {7, 3} matches and sends; a selection of {3, 7, 9} becomes a new review and
        // needs another click.
        if (_basketReview is null
            || !_basketReview.Select(draft => draft.Id).Order().SequenceEqual(selection.Select(draft => draft.Id).Order()))
        {
            // The stored array holds the draft objects from this click, and the second click sends
            // these objects.
            _basketReview = selection;
            // The status shows the draft count and the sum with two decimals; for example, drafts
            // of 10.00 and 5.50 report 15.50.
            BasketStatusText.Text = $"{BasketCount(selection.Length)} · {selection.Sum(draft => draft.Amount):N2} € geprüft. Starte den Versand, um sie zu übermitteln.";
            UpdateBasketTotals();
            return;
        }

        var review = _basketReview;
        // The busy flag is set before the first await, so the guard at the top blocks further
        // clicks during the send.
        _basketBusy = true;
        UpdateBasketTotals();
        try
        {
            // ToDictionary raises an ArgumentException if two accesses share an Id; the catch
            // below shows its message.
            var accesses = (await _dataStore.LoadBankAccessesAsync()).ToDictionary(access => access.Id);
            // Any draft whose bank access has disappeared stops the whole send before anything is
            // booked or sent. This return leaves through the finally block and skips the basket
            // re-render at the end.
            if (review.FirstOrDefault(draft => !accesses.ContainsKey(draft.ConnectionId)) is { } orphan)
            {
                BasketStatusText.Text = $"Der Bankzugang für die Zahlung an {orphan.CreditorName} ist nicht mehr verfügbar.";
                return;
            }

            // Simulation drafts are booked before any FinTS draft is sent.
            var simulated = review.Where(draft => accesses[draft.ConnectionId].IsSimulation).ToArray();
            // Amounts are summed per source account, so several drafts from one account are
            // checked together. With a balance of 100 and drafts of 60 and 50, the first is booked
            // and the second throws at a running total of 110.
            var spent = new Dictionary<long, decimal>();
            foreach (var draft in simulated)
            {
                var access = accesses[draft.ConnectionId];
                // A draft whose account is gone or archived throws. Drafts booked earlier in this
                // loop stay booked.
                var account = access.Accounts.FirstOrDefault(item => item.Id == draft.AccountId && !item.IsArchived)
                    ?? throw new InvalidOperationException("Ein Absenderkonto hat sich geändert. Öffne den Auftrag zur Prüfung.");
                spent[account.Id] = spent.GetValueOrDefault(account.Id) + draft.Amount;
                // An account without a balance skips the coverage check.
                if (account.Balance is { } simulatedBalance && spent[account.Id] > simulatedBalance)
                {
                    throw new InvalidOperationException("Der Betrag überschreitet den verfügbaren Simulationssaldo.");
                }

                // The simulated transfer is validated against today's date. The debtor name falls
                // back from OwnerName to the FinTS primary name to the account name.
                var validation = FinTsSepaCreditTransferValidator.Validate(new FinTsSepaCreditTransferDraft(
                    account.Iban,
                    access.Bic,
                    account.OwnerName ?? account.FinTsInformation?.PrimaryName ?? account.Name,
                    draft.CreditorName,
                    draft.CreditorIban,
                    draft.Amount,
                    "EUR",
                    draft.Purpose), DateOnly.FromDateTime(DateTime.Today));
                var transfer = validation.Transfer
                    ?? throw new InvalidOperationException(string.Join(" ", validation.Issues.Select(issue => issue.Message)));
                var payment = PrepareBasketSimulation(new SepaSourceAccountOption(access, account), transfer, draft, accesses.Values.ToArray())!;
                await BookSimulatedSepaPaymentAsync(payment, draft);
                // The progress count is the draft's position within the simulation drafts, so the
                // second simulated draft reports two.
                BasketStatusText.Text = BasketCount(Array.IndexOf(simulated, draft) + 1) + " in der Simulation gebucht.";
            }

            // Whatever is not simulated goes to the banks after the simulation bookings.
            var bankDrafts = review.Except(simulated).ToArray();
            if (bankDrafts.Length > 0)
            {
                await SendFinTsBasketAsync(bankDrafts, accesses);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or SqliteException)
        {
            BasketStatusText.Text = exception.Message;
        }
        finally
        {
            // Busy state and the review are cleared on every exit, so the next click after any
            // outcome starts a new review.
            _basketBusy = false;
            _basketReview = null;
        }

        // Reached only when the try block neither returns nor throws an exception that is not
        // caught here.
        await RenderPaymentBasketAsync();
    }

    /// <summary>
    /// Sends the bank drafts one access at a time. GroupBy keeps the order in which each access
    /// first appears. The shared counter rises through the onAccepted callback. A cancel or a
    /// listed failure in one group stops all later groups: with three drafts at access A and two at
    /// B, a failure at A's second draft reports one accepted, and B is never contacted.
    /// </summary>
    private async Task SendFinTsBasketAsync(IReadOnlyList<PaymentBasketDraft> selection, Dictionary<string, StoredBankAccess> accesses)
    {
        int sent = 0;
        foreach (var group in selection.GroupBy(draft => draft.ConnectionId))
        {
            // The key is present, because the caller already stopped on any draft without a stored
            // access.
            StoredBankAccess access = accesses[group.Key];
            try
            {
                await SendFinTsBasketAccessAsync(access, group.ToArray(), () => sent++);
            }
            catch (OperationCanceledException)
            {
                BasketStatusText.Text = "Versand abgebrochen · " + BasketCount(sent) + " von der Bank angenommen.";
                return;
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or FormatException or HttpRequestException or IOException or SqliteException)
            {
                BasketStatusText.Text = "Versand pausiert · " + BasketCount(sent) + " von der Bank angenommen. " + exception.Message;
                return;
            }
        }

        // Reached only when every group finished without an exception, so the count then equals
        // the number of bank drafts.
        BasketStatusText.Text = BasketCount(sent) + " von der Bank angenommen und ins Auftragsbuch übernommen.";
    }

    private async Task SendFinTsBasketAccessAsync(StoredBankAccess access, PaymentBasketDraft[] drafts, Action onAccepted)
    {
        // Loads the stored FinTS profile and TAN method for this access; the second tuple element
        // is not used here.
        var (profile, _, method) = await LoadFinTsAccessAsync(access);
        // The signature is reserved before the PIN prompt. A cancelled prompt hands both the
        // loaded and the reserved profile to the data store before giving up.
        FinTsBankAccessProfile reserved = ReserveSignature(profile, access.TanMethod);
        // One draft reads "eine Zahlung"; three drafts read "3 Zahlungen".
        string requestText = drafts.Length == 1 ? "eine Zahlung" : drafts.Length + " Zahlungen";
        PinEntryWindow pinPrompt = new(access.InstitutionName, access.TanMethodName, access.TanMethod, false, requestText + " bei " + access.InstitutionName + " einreichen");
        // The PIN arrives as a char array so the finally block can wipe it. A closed or cancelled
        // dialog yields null.
        char[]? pin = (await pinPrompt.ShowDialog<PinEntryResult?>(this))?.Pin;
        if (pin is null)
        {
            var currentReserved = await _dataStore.TryUpdateFinTsBankAccessProfileAsync(access.Id, profile, reserved, default);
            if (currentReserved is null)
            {
                // A null result from the profile update is reported as a changed stored access and
                // ends this group with an InvalidOperationException.
                throw new InvalidOperationException("STORED_ACCESS_TAMPERED");
            }
            LogProtocol("APP pin-cancel; checkpoint=before-server-response; payment-submission=unknown-do-not-resend", (null, access.InstitutionName));
            // SendFinTsBasketAsync catches this cancellation and stops all remaining groups.
            throw new OperationCanceledException("PIN-Eingabe abgebrochen. Das Profil bleibt wiederherstellbar, und der bestehende Auftrag wird nicht von IXBAN erneut abgesendet.");
        }

        // The user and customer ids are set as protocol redactions before the first protocol entry
        // of this session.
        _protocolRedactions = [access.UserId, access.CustomerId];
        LogProtocol(
            $"APP session-start; operation=payment; bank-code={access.BankCode}; source=basket; orders={drafts.Length}; " +
            "raw-messages=false; secrets=false",
            (null, access.InstitutionName));
        // The client has no timeout of its own, so a request waits until the bank answers or the
        // connection fails.
        using var httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        var probe = CreateKnownAccessProbe(CreateTransport(httpClient));
        var options = CreateOptions(access, access.TanMethod);
        // Stays null until a dialog is open, so the finally block closes a dialog only when one
        // was actually opened.
        FinTsKnownAccessProbeResult? current = null;
        try
        {
            // The capability report is evaluated once from this first dialog and is reused for
            // every draft, including after a dialog is reopened.
            current = await OpenFinTsPaymentDialogAsync(probe, options, profile, pin, method, access.TanMethod);
            var report = FinTsPaymentCapabilityEvaluator.Evaluate(current.CapabilityProfile);
            // Each draft's instant or standard availability is merged into the running value, so
            // one draft whose type the bank does not offer blocks the whole group. The error
            // message below names only the first draft's type.
            var paymentAvailability = drafts.Aggregate(FinTsBankPaymentAvailability.Available, (aggregate, draft) =>
            {
                // Accounts are matched by normalized IBAN. A draft whose debtor IBAN matches no
                // reported account counts as NotAuthorized.
                var accountCapabilities = report.Accounts.FirstOrDefault(item =>
                    NormalizePaymentIban(item.Account.Iban) == NormalizePaymentIban(draft.DebtorIban));
                FinTsBankPaymentAvailability availability = accountCapabilities?.Get(draft.IsInstant
                        ? FinTsPaymentOperationType.InstantPayment
                        : FinTsPaymentOperationType.CreditTransfer).BankAvailability
                    ?? FinTsBankPaymentAvailability.NotAuthorized;
                return MergeBasketAvailabilityConfidence(aggregate, availability);
            });
            if (paymentAvailability != FinTsBankPaymentAvailability.Available)
            {
                throw new InvalidOperationException(
                    $"Die Bank bestätigt für diesen Auftragsversand nicht genau die {BasketPaymentType(drafts[0])}. Der Auftrag wurde nicht gesendet.");
            }

            for (int index = 0; index < drafts.Length; index++)
            {
                PaymentBasketDraft draft = drafts[index];
                // An order that ended its dialog (for example an instant payment whose status was
                // still open) leaves the next one without a dialog, so a new one is opened.
                if (current.PaymentDialog is null)
                {
                    // The reopened dialog uses the profile stored under the current identity, or
                    // the in-memory profile when the store returns null.
                    var stored = await _dataStore.TryLoadBankAccessProfileAsync(current.BankAccessProfile.Identity)
                        ?? current.BankAccessProfile;
                    current = await OpenFinTsPaymentDialogAsync(probe, options, stored, pin, method, access.TanMethod);
                }

                // Throws if the source account changed or the bank cannot prepare this payment
                // type. In that case the draft is not recorded.
                var preparation = PrepareFinTsBasketPayment(access, draft, current.BankAccessProfile, report, method.Capability);
                // The balance is read in the same dialog before the order is sent, and an amount
                // the account does not cover stops the group before anything is submitted.
                var accountIndex = ResolveKernelAccountIndex(current.CapabilityProfile, preparation.Source.Account);
                // The reserved profile is saved before the balance request, and the profile
                // returned by the bank is persisted right after it. The same save, request,
                // persist order is used around the dialog close.
                var balanceReserved = ReserveSignature(current.BankAccessProfile, access.TanMethod);
                await _dataStore.SaveProfileAsync(balanceReserved);
                current = await probe.ReadPaymentDialogBalanceAsync(current.PaymentDialog!, pin, accountIndex);
                await PersistReservedPaymentProfileAsync(current.BankAccessProfile, balanceReserved, access.TanMethod);
                // Only the first reported balance is used.
                FinTsBalanceResponse balance = current.Balances?.FirstOrDefault()
                    ?? throw new InvalidOperationException("Die Bank hat keinen Saldo zur SEPA-Einreichung gemeldet.");
                // The returned text is kept for the status line after a successful dispatch.
                string remainingBalanceReview = BuildFinTsBasketBalanceReview(
                    preparation.Source.Account.DisplayName,
                    draft.Amount,
                    balance);
                // The bank can end the dialog during the balance query; this check runs before the
                // order is recorded, so nothing is sent.
                if (current.PaymentDialog is null)
                {
                    throw new InvalidOperationException("Die Bank hat den Zahlungsdialog nach der Saldoabfrage beendet. Der Auftrag wurde nicht gesendet.");
                }

                // The order is recorded before it is sent, so an answer that never arrives still
                // leaves it in the order book and locks the draft against a second dispatch.
                var registration = await RegisterSepaPaymentAsync(
                    PaymentOrderRecord.Create(access.Id, preparation.Payment, preparation.Transfer, preparation.ProcessingDate, DateTimeOffset.UtcNow, draft.CreditorName),
                    draft);
                // An existing order for this draft stops the group without a second submission.
                if (!registration.Created)
                {
                    throw new InvalidOperationException($"Für die Zahlung an {draft.CreditorName} steht bereits ein Auftrag im Auftragsbuch ({registration.Order.OrderNumber}). Der Auftrag wurde nicht erneut gesendet.");
                }

                long orderId = registration.Order.Id;
                try
                {
                    var outcome = await ExecuteFinTsPaymentAsync(probe, options, current, pin, preparation, method, orderId, orderId);
                    current = outcome.Result;
                    if (outcome.Decision is { } decision)
                    {
                        // Any decision other than proceeding leaves the order unsent; the draft
                        // becomes editable again for the correction.
                        await _dataStore.UpdatePaymentOrderVopAsync(
                            orderId,
                            outcome.Evaluation?.OverallResultCode?.ToString() ?? FinTsVopResultCode.NoMatch.ToString(),
                            decision.SuggestedName ?? outcome.Evaluation?.SingleResult?.DifferentName,
                            decision.Action.ToString(),
                            DateTimeOffset.UtcNow);
                        await _dataStore.UpdatePaymentOrderAsync(
                            orderId,
                            PaymentOrderState.NotSubmitted,
                            "Der Auftrag wurde nach der Empfängerprüfung nicht freigegeben.",
                            null);
                        LogProtocol($"APP payment-not-submitted; reason=vop-mismatch; decision={decision.Action}", (orderId, access.InstitutionName));
                        throw new InvalidOperationException(
                            $"Empfängerprüfung für „{draft.CreditorName}“: Der Auftrag wurde nicht freigegeben. Öffne ihn zur Korrektur.");
                    }

                    // The assessment sets the stored order state and message and is logged with
                    // the request code, before the success check.
                    var assessment = AssessFinTsPayment(preparation, current, outcome.Evaluation, outcome.MismatchAuthorized);
                    await _dataStore.UpdatePaymentOrderAsync(orderId, assessment.State, "Bankausgang: " + assessment.Message, current.InstantPaymentOrderId);
                    LogPaymentOutcome(current, preparation.Payment.RequestCode, assessment, (orderId, access.InstitutionName));
                    // A rejected or unclear order ends the group. Earlier drafts in this group
                    // stay recorded in the order book, and later drafts are not sent.
                    if (!assessment.IsPositive)
                    {
                        throw new InvalidOperationException($"„{draft.CreditorName}“ bei {access.InstitutionName}: {assessment.Title}. {assessment.Message}");
                    }
                }
                catch (Exception exception) when (exception is HttpRequestException or IOException or FormatException)
                {
                    // The order may have reached the bank, so it is never sent again automatically.
                    await MarkSepaOrderUnknownAsync(orderId, "Der Bankauftrag ist nach einem Verbindungsfehler nicht sicher abgeschlossen; es erfolgt keine automatische erneute Übertragung.", null);
                    // The rethrown exception reaches SendFinTsBasketAsync, which pauses the send
                    // and reports the count so far.
                    throw;
                }

                string dispatchMessage = $"„{preparation.Source.Account.DisplayName}“: Der bankbestätigte SEPA-Auftrag bleibt im Auftragsbuch.";
                // For the last draft, the status shows only the dispatch note and the balance
                // text. With three drafts, the first success reads "1 von 3 bankbestätigt".
                BasketStatusText.Text = index + 1 == drafts.Length
                    ? $"{dispatchMessage} {remainingBalanceReview}"
                    : $"{index + 1} von {drafts.Length} bankbestätigt und ins Auftragsbuch übernommen. {dispatchMessage} {remainingBalanceReview}";
                // This runs only after recording and the assessment succeed, so the caller's
                // count covers only orders that got this far.
                onAccepted();
            }
        }
        finally
        {
            // A dialog the bank keeps open for a further order is ended here, and the profile is
            // persisted once more. A failure of that close is swallowed, so any exception already
            // thrown from the loop is the one that propagates.
            if (current is not null)
            {
                await CloseFinTsPaymentDialogAsync(probe, current, pin, access);
            }

            // The PIN is wiped after the dialog close, because the close request still needs it.
            ClearSecret(pin);
        }
    }

    /// <summary>
    /// Ends a payment dialog the bank kept open for a further order and persists the profile. A
    /// failure of that close is only logged, so an exception already on its way is the one that
    /// propagates.
    /// </summary>
    private async Task CloseFinTsPaymentDialogAsync(FinTsKnownAccessProbe probe, FinTsKnownAccessProbeResult result, char[] pin, StoredBankAccess access)
    {
        // Without an open payment dialog there is nothing to close and nothing is persisted.
        if (result.PaymentDialog is not { } openDialog)
        {
            return;
        }

        try
        {
            // The signature is reserved and saved before the close request, and the returned
            // profile is persisted after it, as with the balance read.
            var closeReserved = ReserveSignature(result.BankAccessProfile, access.TanMethod);
            await _dataStore.SaveProfileAsync(closeReserved);
            var closed = await probe.ClosePaymentDialogAsync(openDialog, pin);
            await PersistReservedPaymentProfileAsync(closed.BankAccessProfile, closeReserved, access.TanMethod);
        }
        catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException or IOException or FormatException)
        {
            LogProtocol("APP basket-dialog-close-failed; type=" + exception.GetType().Name, (null, access.InstitutionName));
        }
    }

    /// <summary>
    /// The weaker availability wins: anything but Available in either value stays in the result.
    /// </summary>
    private static FinTsBankPaymentAvailability MergeBasketAvailabilityConfidence(
        FinTsBankPaymentAvailability aggregate,
        FinTsBankPaymentAvailability availability) =>
        aggregate == FinTsBankPaymentAvailability.Available ? availability : aggregate;

    /// <summary>
    /// Polls the bank for the status of an instant payment through its verification continuation.
    /// The basket flag decides whether progress goes to the basket status text or to the
    /// single-payment busy panel. The reserved profile is persisted after every poll that does not
    /// return a dialog.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> VerifyBasketInstantPaymentAsync(FinTsKnownAccessProbe probe, FinTsKnownAccessProbeResult initial, char[] pin, FinTsBankAccessProfile reserved, StoredBankAccess access, long orderId, bool basket)
    {
        FinTsInstantPaymentVerificationContinuation? continuation = initial.InstantPaymentVerificationContinuation;
        FinTsVopDecoupledAuthorizationState state = FinTsVopDecoupledAuthorizationState.Pending;
        bool statusRequestSent = initial.InstantPaymentStatusRequestSent;
        try
        {
            // Counting starts at 2 when the first status request was already sent. With the cap at
            // 13, that allows 12 polls, each preceded by a 5 second wait, so at most 60 seconds of
            // waiting.
            int attempt = initial.InstantPaymentStatusRequestSent ? 2 : 1;
            while (attempt <= 13 && continuation is not null)
            {
                // A single transfer shows the check on its own busy panel, not on the basket page.
                var status = $"IXBAN prüft den Status der Echtzeitüberweisung bei {access.InstitutionName} (Abfrage {attempt}) …";
                if (basket)
                    BasketStatusText.Text = status;
                else
                    SetSepaPaymentBusy(true, status);
                if (attempt > 1)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }

                // Each answer carries the continuation for the next poll; a null continuation ends
                // the loop.
                FinTsKnownAccessProbeResult result = await probe.ContinueInstantPaymentStatusAsync(continuation, pin);
                continuation = result.InstantPaymentVerificationContinuation;
                LogProtocol($"APP instant-payment-status-poll; attempt={attempt}; state={result.VopAuthorizationState}; payment-resubmission=false", new(orderId, access.InstitutionName));
                // A result with an open payment dialog is returned as it is, without persisting
                // its profile here; the finally block still runs.
                if (result.PaymentDialog is not null)
                {
                    return result;
                }

                await PersistReservedPaymentProfileAsync(result.BankAccessProfile, reserved, access.TanMethod);
                statusRequestSent = true;
                // A missing state keeps the previous one, so Pending survives answers that carry
                // no state.
                state = result.VopAuthorizationState ?? state;
                // Any state other than Pending stops polling. The method then falls through and
                // returns `initial` marked with the last state the bank reported.
                if (result.VopAuthorizationState is not FinTsVopDecoupledAuthorizationState.Pending)
                {
                    break;
                }
                attempt++;
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or FormatException or InvalidOperationException or OperationCanceledException)
        {
            // A failed poll is only logged, and the method still returns the initial result with
            // the last known state.
            LogProtocol("APP instant-payment-status-poll; source=basket; status=failed; type=" + exception.GetType().Name, new(orderId, access.InstitutionName));
        }
        finally
        {
            // An unconsumed continuation is closed so the bank-side verification is not left open.
            // A failure of that close is only logged.
            if (continuation is not null && !continuation.IsConsumed)
            {
                try
                {
                    FinTsKnownAccessProbeResult closed = await probe.CloseInstantPaymentVerificationAsync(continuation, pin);
                    await PersistReservedPaymentProfileAsync(closed.BankAccessProfile, reserved, access.TanMethod);
                }
                catch (Exception exception) when (exception is HttpRequestException or IOException or FormatException or InvalidOperationException or OperationCanceledException)
                {
                    LogProtocol("APP basket-dialog-close-failed; type=" + exception.GetType().Name, new(orderId, access.InstitutionName));
                }
            }
        }

        // Every path except an early dialog return ends here, and the result reports the last
        // state the bank gave (Pending when none arrived) with no continuation.
        return initial with
        {
            VopAuthorizationState = state,
            InstantPaymentStatusRequestSent = statusRequestSent,
            InstantPaymentVerificationContinuation = null
        };
    }

    /// <summary>
    /// Checks that the selected amount is covered and builds the summary text. The available amount
    /// is preferred; the booked balance is used only when no available amount is reported. A
    /// missing balance, a currency other than exactly "EUR", or a shortfall throws with a message
    /// naming the account.
    /// </summary>
    internal static string BuildFinTsBasketBalanceReview(string accountName, decimal selectedAmount, FinTsBalanceResponse balance)
    {
        if (balance is null)
        {
            throw new InvalidOperationException("Die Bankantwort enthält keinen passenden Saldo für „" + accountName + "“.");
        }

        if (balance.AvailableAmount is { } available)
        {
            if (available.Currency != "EUR")
            {
                throw new InvalidOperationException("Die Bank hat für „" + accountName + "“ keinen verfügbaren Betrag in EUR gemeldet.");
            }
            // An equal amount passes. With 120.00 available and 45.50 selected, the text ends with
            // 74.50 remaining.
            if (available.Value < selectedAmount)
            {
                throw new InvalidOperationException($"„{accountName}“: {available.Value:N2} € verfügbar · {selectedAmount:N2} € ausgewählt.");
            }
            return $"{accountName}: {available.Value:N2} € verfügbar · {selectedAmount:N2} € ausgewählt · {available.Value - selectedAmount:N2} € verbleiben";
        }

        // Without an available amount, the booked balance must exist. The text then warns that
        // pending entries can reduce the real coverage.
        FinTsMoney booked = balance.BookedBalance?.Amount
            ?? throw new InvalidOperationException("Die Bank hat für „" + accountName + "“ keinen Buchsaldo gemeldet.");
        if (booked.Currency != "EUR")
        {
            throw new InvalidOperationException("Die Bank hat für „" + accountName + "“ keinen Buchsaldo in EUR gemeldet.");
        }
        if (booked.Value < selectedAmount)
        {
            throw new InvalidOperationException($"„{accountName}“: Buchsaldo {booked.Value:N2} € · {selectedAmount:N2} € ausgewählt. Der Buchsaldo reicht nicht aus.");
        }
        return $"{accountName}: Buchsaldo {booked.Value:N2} € · {selectedAmount:N2} € ausgewählt. "
            + "Die Bank meldet keinen verfügbaren Betrag. Vormerkungen können die tatsächliche Deckung verringern.";
    }

    /// <summary>
    /// Turns a basket draft into a frozen FinTS payment for one source account. The account must
    /// match the draft by Id, must not be archived, and must have the same normalized IBAN. Its
    /// capability for the draft's type must allow preparation. Issues reported by the preparer are
    /// joined into one exception message.
    /// </summary>
    private static SepaPreparedPayment PrepareFinTsBasketPayment(
        StoredBankAccess access,
        PaymentBasketDraft draft,
        FinTsBankAccessProfile profile,
        FinTsPaymentCapabilityReport report,
        FinTsTanMethodCapability method)
    {
        StoredAccount account = access.Accounts.FirstOrDefault(item =>
                item.Id == draft.AccountId
                && !item.IsArchived
                && NormalizePaymentIban(item.Iban) == NormalizePaymentIban(draft.DebtorIban))
            ?? throw new InvalidOperationException("Ein Absenderkonto hat sich geändert. Öffne den Auftrag zur Prüfung.");
        FinTsAccountPaymentCapabilities accountCapabilities = ResolvePaymentAccountCapabilities(report, account);
        FinTsPaymentOperationType operation = draft.IsInstant ? FinTsPaymentOperationType.InstantPayment : FinTsPaymentOperationType.CreditTransfer;
        FinTsPaymentCapability capability = accountCapabilities.Get(operation);
        if (!capability.CanPrepare)
        {
            throw new InvalidOperationException($"Für „{account.Name}“ ist der Auftragstyp „{BasketPaymentType(draft)}“ bei der Bank nicht verfügbar.");
        }

        // The message, payment and end-to-end ids share one local timestamp with 14 digits and an
        // eight-character upper-case hex nonce taken from a GUID.
        DateTimeOffset createdAt = DateTimeOffset.Now;
        string nonce = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture)[..8].ToUpperInvariant();
        FinTsSepaCreditTransferDocumentContext documentContext = new(
            $"MSG-{createdAt:yyyyMMddHHmmss}-{nonce}",
            $"PMT-{createdAt:yyyyMMddHHmmss}-{nonce}",
            $"E2E-{createdAt:yyyyMMddHHmmss}-{nonce}",
            createdAt);
        // The requested execution date is the local calendar date of the creation time.
        DateOnly requestedExecutionDate = DateOnly.FromDateTime(createdAt.LocalDateTime);
        FinTsSepaCreditTransferPreparationResult result = FinTsSepaCreditTransferPreparer.Prepare(
            new FinTsSepaCreditTransferDraft(
                account.Iban,
                access.Bic,
                account.FinTsInformation?.PrimaryName ?? account.OwnerName,
                draft.CreditorName,
                draft.CreditorIban,
                draft.Amount,
                "EUR",
                draft.Purpose),
            capability,
            requestedExecutionDate,
            documentContext);
        FinTsSepaCreditTransferPreparation? preparation = result.Preparation;
        if (preparation is null)
        {
            throw new InvalidOperationException(string.Join(" ", result.Issues.Select(issue => issue.Message)));
        }
        // The envelope freezes the prepared transfer together with its document ids and the
        // account's legacy account data.
        FinTsFrozenPaymentEnvelope envelope = FinTsFrozenPaymentEnvelope.Freeze(
            preparation,
            documentContext,
            accountCapabilities.Account.LegacyAccount);

        return new SepaPreparedPayment(new SepaSourceAccountOption(access, account), profile, capability, method, preparation.Transfer, envelope, requestedExecutionDate);
    }
    /// <summary>
    /// Fills the profile labels and loads the local user only when the workspace database file
    /// exists. Keychain credentials are created only for a loaded user, so each settings section
    /// shows only when its object exists. The password fields are cleared when the window closes.
    /// </summary>
    private void InitializeLocalUserSettings(string name, string initials)
    {
        ProfileInitialsText.Text = ManagedUserInitialsText.Text = initials;
        ProfileNameText.Text = ManagedUserNameText.Text = name;
        ProfileUserNameText.Text = "Benutzername: " + name;
        ManagedUserDetailsText.Text = "Lokales Profil · Benutzername: " + name;
        if (File.Exists(_workspace.DatabasePath))
        {
            _localAuthentication = new LocalAuthenticationService(_workspace);
            _localUser = _localAuthentication.ReadUser();
            if (_localUser is not null)
            {
                _localLoginCredentials = LocalLoginCredentials.ForCurrentPlatform(_workspace, _localUser);
            }
        }
        LocalSecuritySection.IsVisible = _localUser is not null;
        LocalKeychainSection.IsVisible = _localLoginCredentials is not null;
        Closed += (_, _) => ClearPasswordFields();
    }

    /// <summary>
    /// Shows whether a password is stored and enables removal only then. An
    /// InvalidOperationException from the keychain is shown as unavailability and disables the
    /// removal button.
    /// </summary>
    private void RefreshLocalKeychainStatus()
    {
        if (_localLoginCredentials is null)
        {
            return;
        }

        try
        {
            bool hasPassword = _localLoginCredentials.HasSavedPassword;
            LocalKeychainStatusText.Text = hasPassword
                ? "Passwort im Schlüsselbund gespeichert."
                : "Kein Passwort im Schlüsselbund gespeichert.";
            RemoveSavedPasswordButton.IsEnabled = hasPassword;
        }
        catch (InvalidOperationException)
        {
            LocalKeychainStatusText.Text = "Der Schlüsselbund ist gerade nicht verfügbar.";
            RemoveSavedPasswordButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// Opens the change panel with an empty status and focuses the current-password box.
    /// </summary>
    private void OpenPasswordChange_OnClick(object? sender, RoutedEventArgs e)
    {
        PasswordChangeStatusText.Text = "";
        PasswordChangePanel.IsVisible = true;
        CurrentLocalPasswordBox.Focus();
    }

    private void CancelPasswordChange_OnClick(object? sender, RoutedEventArgs e)
    {
        ClosePasswordChange();
    }

    /// <summary>
    /// Clears all three password boxes, hides the panel and empties the status text.
    /// </summary>
    private void ClosePasswordChange()
    {
        ClearPasswordFields();
        PasswordChangePanel.IsVisible = false;
        PasswordChangeStatusText.Text = "";
    }

    private void ClearPasswordFields()
    {
        CurrentLocalPasswordBox.Text = "";
        NewLocalPasswordBox.Text = "";
        ConfirmLocalPasswordBox.Text = "";
    }

    /// <summary>
    /// Checks run in order: the new password must pass IsValidPassword, whose message names 12 to
    /// 256 characters; the confirmation must match; and the new password must differ from the
    /// current one. Only then is the current password checked by TryChangePassword, where false
    /// means it was wrong.
    /// </summary>
    private void SaveChangedPassword_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_localAuthentication is null || _localUser is null)
        {
            return;
        }

        string currentPassword = CurrentLocalPasswordBox.Text ?? "";
        string newPassword = NewLocalPasswordBox.Text ?? "";
        if (!LocalAuthenticationService.IsValidPassword(newPassword))
        {
            PasswordChangeStatusText.Text = "Das neue Passwort muss 12 bis 256 Zeichen lang sein.";
            return;
        }
        if (newPassword != ConfirmLocalPasswordBox.Text)
        {
            PasswordChangeStatusText.Text = "Die neuen Passwörter stimmen nicht überein.";
            return;
        }
        if (currentPassword == newPassword)
        {
            PasswordChangeStatusText.Text = "Wähle ein neues Passwort, das sich vom aktuellen unterscheidet.";
            return;
        }

        try
        {
            if (!_localAuthentication.TryChangePassword(_localUser, currentPassword, newPassword))
            {
                PasswordChangeStatusText.Text = "Das aktuelle Passwort ist nicht korrekt. Prüfe deine Eingabe.";
                return;
            }
        }
        catch (SqliteException)
        {
            PasswordChangeStatusText.Text = "Das Passwort konnte im Arbeitsbereich nicht gespeichert werden.";
            return;
        }

        // The panel is closed first because ClosePasswordChange empties the status text that the
        // following lines fill.
        ClosePasswordChange();
        try
        {
            // The keychain entry is rewritten only if a password was already saved there. A failed
            // rewrite keeps the changed password and asks the user to log in again to store it.
            if (_localLoginCredentials?.HasSavedPassword == true)
            {
                _localLoginCredentials.Save(newPassword);
            }
            PasswordChangeStatusText.Text = "Das Passwort wurde geändert.";
        }
        catch (InvalidOperationException)
        {
            PasswordChangeStatusText.Text = "Das Passwort wurde geändert. Der Schlüsselbund konnte nicht aktualisiert werden. Melde dich mit dem neuen Passwort an, um es erneut zu speichern.";
        }
        RefreshLocalKeychainStatus();
    }

    /// <summary>
    /// Deletes the stored keychain password and refreshes the status. A failed delete leaves the
    /// button state unchanged and only reports the error.
    /// </summary>
    private void RemoveSavedPassword_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_localLoginCredentials is null)
        {
            return;
        }

        try
        {
            _localLoginCredentials.Delete();
            RefreshLocalKeychainStatus();
        }
        catch (InvalidOperationException)
        {
            LocalKeychainStatusText.Text = "Das Passwort konnte nicht aus dem Schlüsselbund entfernt werden.";
        }
    }

    /// <summary>
    /// Hiding the basket also drops the pending review, so coming back always starts with a fresh
    /// review click.
    /// </summary>
    private void HidePaymentBasket()
    {
        PaymentBasketPage.IsVisible = false;
        _basketReview = null;
        PaymentBasketNavigationButton.Classes.Set("selected", false);
    }

    /// <summary>
    /// Navigation to the basket is blocked while a single payment or a basket send runs. Otherwise
    /// every other page is hidden and every other button deselected before the basket is rendered.
    /// </summary>
    private async void PaymentBasketNavigation_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_sepaPaymentRunning || _basketBusy)
        {
            return;
        }
        CloseUserMenu();
        SettingsShell.IsVisible = false;
        AppShell.IsVisible = true;
        AccountCreationPage.IsVisible = false;
        AccountsOverviewPage.IsVisible = false;
        TransactionsPage.IsVisible = false;
        TransactionsView2Page.IsVisible = false;
        IncomeExpenseReportPage.IsVisible = false;
        SepaTransferPage.IsVisible = false;
        PaymentOrdersPage.IsVisible = false;
        FinTsProtocolPage.IsVisible = false;
        ContactsPage.IsVisible = false;
        foreach (Button navigationButton in new[]
        {
            AccountCreationNavigationButton,
            AccountsOverviewNavigationButton,
            TransactionsNavigationButton,
            TransactionsView2NavigationButton,
            IncomeExpenseReportNavigationButton,
            SepaTransferNavigationButton,
            PaymentOrdersNavigationButton,
            ProtocolNavigationButton,
            ContactsNavigationButton
        })
        {
            navigationButton.Classes.Set("selected", false);
        }
        PaymentBasketNavigationButton.Classes.Set("selected", true);
        PaymentBasketPage.IsVisible = true;
        await RenderPaymentBasketAsync();
    }
}
