/*
 * Runs the SEPA transfer form of the main window: it keeps the source and destination choices, the
 * creditor name and IBAN, the execution mode and the amount consistent with one another, and it
 * enables the continue and draft buttons. On continue it checks every field again and handles the
 * basket draft or a duplicate check. It then builds either a local simulated order or a
 * FinTS-prepared, frozen payment and shows it for review. Reentrancy flags stop the handlers from
 * triggering each other, and only one of `_preparedSepaPayment` or `_preparedSimulatedSepaPayment`
 * is set after a preparation.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using System.Globalization;
using FinTs.Core;

namespace Finance.Manager;

public partial class MainWindow
{
    /// <summary>
    /// Builds the balance line from the selected source account. The balance and the available
    /// amount are formatted with N2 in the current culture, and a balance that was never fetched
    /// shows placeholder text instead. With no selection, the text resets to a dash and the
    /// simulation notice is hidden.
    /// </summary>
    private void UpdateSepaSourceAccountDisplay()
    {
        if (SepaSourceAccountBox.SelectedItem is not SepaSourceAccountOption selectedAccount)
        {
            SepaBalanceText.Text = "—";
            SepaSimulationNotice.IsVisible = false;
            return;
        }

        var account = selectedAccount.Account;
        // The currency falls back from the balance currency to the account currency, then to EUR.
        // The available amount uses its own currency when one is set, otherwise this value.
        var currency = account.BalanceCurrency ?? account.Currency ?? "EUR";
        var balance = account.Balance is { } balanceAmount ? $"{balanceAmount:N2} {currency}" : "Noch nicht abgerufen";
        var availableAmount = account.AvailableAmount is { } availableValue
            ? $" (max. verfügbar {availableValue:N2} {account.AvailableCurrency ?? currency})"
            : string.Empty;
        var accountName = account.FinTsInformation?.AccountProductName ?? account.Name;
        SepaBalanceText.Text = $"{balance}{availableAmount} · {accountName}";
        SepaSimulationNotice.IsVisible = selectedAccount.Access.IsSimulation;
    }

    /// <summary>
    /// Rebuilds the destination list for the current source and then tries to keep the previous
    /// destination. A match needs both the same account id and the same access id, and otherwise
    /// the first entry is chosen.
    /// </summary>
    private void UpdateSepaDestinationAccounts()
    {
        var selectedSource = SepaSourceAccountBox.SelectedItem as SepaSourceAccountOption;
        var previousDestination = SepaDestinationAccountBox.SelectedItem as SepaDestinationAccountOption;
        // Unbound before the list changes, so the box never looks up its old selection in a
        // shorter list.
        SepaDestinationAccountBox.ItemsSource = null;
        _sepaDestinationAccounts.Clear();
        // With no source selected, the comparison is null against Savings and is therefore true,
        // so the external option is offered. A savings source gets only internal targets.
        if (selectedSource?.Account.Kind != StoredAccountKind.Savings)
        {
            _sepaDestinationAccounts.Add(SepaDestinationAccountOption.External);
        }
        // An internal option is dropped only when both its access id and its account id equal the
        // source's, so the source account never appears as its own target.
        _sepaDestinationAccounts.AddRange(_sepaInternalDestinationAccounts.Where(option =>
            selectedSource is null || option.Access?.Id != selectedSource.Access.Id || option.Account?.Id != selectedSource.Account.Id));
        // Reassigning ItemsSource forces the dropdown and its selected item to be realized, so the first assignment cannot leave it blank.
        SepaDestinationAccountBox.ItemsSource = _sepaDestinationAccounts;
        // A previous selection without an account, such as the external option, is never kept
        // explicitly and falls to the first entry. An empty list gives a null selection.
        SepaDestinationAccountBox.SelectedItem = previousDestination?.Account is { } previousAccount
            ? _sepaDestinationAccounts.FirstOrDefault(option =>
                option.Account?.Id == previousAccount.Id
                && option.Access?.Id == previousDestination.Access?.Id)
                ?? _sepaDestinationAccounts.FirstOrDefault()
            : _sepaDestinationAccounts.FirstOrDefault();
    }

    /// <summary>
    /// Switches the creditor fields between manual entry and an own account.
    /// `_sepaOwnDestinationSelected` records whether the fields were filled from an own account, so
    /// moving back to the external option clears only that prefilled data and leaves typed data
    /// alone.
    /// </summary>
    private void SepaDestinationAccount_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Selecting a FinTS-supported destination account resolves its own name and IBAN without log polling.
        var destinationAccount = (SepaDestinationAccountBox.SelectedItem as SepaDestinationAccountOption)?.Account;
        if (destinationAccount is null)
        {
            if (_sepaOwnDestinationSelected)
            {
                SepaCreditorNameBox.Text = string.Empty;
                SepaCreditorIbanBox.Text = string.Empty;
                SepaInstitutionText.Text = "Wird automatisch eingetragen";
            }
            _sepaOwnDestinationSelected = false;
            SepaCreditorNameBox.IsReadOnly = false;
            SepaCreditorIbanBox.IsReadOnly = false;
            UpdateSepaContinueState();
            return;
        }

        _sepaOwnDestinationSelected = true;
        // The name prefers the FinTS primary name over the stored owner name and is trimmed. If
        // neither exists the field becomes empty, and the warning below is shown.
        SepaCreditorNameBox.Text = (destinationAccount.FinTsInformation?.PrimaryName ?? destinationAccount.OwnerName)?.Trim() ?? string.Empty;
        SepaCreditorIbanBox.Text = destinationAccount.Iban;
        SepaCreditorNameBox.IsReadOnly = false;
        SepaCreditorIbanBox.IsReadOnly = false;
        // This warning is matched by its text prefix in SepaRequiredField_OnTextChanged, so that
        // handler can clear it once a name is typed. Both strings must change together.
        if (string.IsNullOrWhiteSpace(SepaCreditorNameBox.Text))
        {
            SetSepaFormStatus("Für das ausgewählte Zielkonto ist kein Kontoinhaber hinterlegt. Bitte den Empfänger prüfen und manuell eintragen.", Brushes.DarkGoldenrod);
        }
        UpdateSepaContinueState();
    }

    /// <summary>
    /// Reloads the stored contacts from the data store on every opening, selects the first one when
    /// any exist, and shows the empty hint otherwise.
    /// </summary>
    private async void SepaTemplates_OnClick(object? sender, RoutedEventArgs e)
    {
        _sepaPaymentContacts = await _dataStore.LoadPaymentContactsAsync();
        SepaTemplateListBox.ItemsSource = _sepaPaymentContacts;
        SepaTemplateListBox.SelectedIndex = _sepaPaymentContacts.Count > 0 ? 0 : -1;
        SepaTemplatesEmptyText.IsVisible = _sepaPaymentContacts.Count == 0;
        SepaTemplatesPanel.IsVisible = true;
        LogLocalSepaTest("Vorlagenliste lokal geöffnet");
    }

    private void SepaTemplatesCancel_OnClick(object? sender, RoutedEventArgs e) => SepaTemplatesPanel.IsVisible = false;

    private void SepaTemplatesApply_OnClick(object? sender, RoutedEventArgs e)
    {
        // Pressing apply with no selection only shows the empty hint and leaves the panel open.
        if (SepaTemplateListBox.SelectedItem is not StoredPaymentContact template)
        {
            SepaTemplatesEmptyText.IsVisible = true;
            return;
        }

        // The external option is selected before name and IBAN are written. The selection handler
        // clears the fields when an own account was active, so the template values written
        // afterwards survive.
        SepaDestinationAccountBox.SelectedItem = SepaDestinationAccountOption.External;
        SepaCreditorNameBox.Text = template.Name;
        SepaCreditorIbanBox.Text = template.Iban;
        SepaTemplatesPanel.IsVisible = false;
        LogLocalSepaTest("Gespeicherten Bankkontakt übernommen");
    }

    private void SepaInstantPayment_OnIsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        // `_updatingSepaExecutionMode` guards reentry: unchecking the scheduled box below raises
        // its handler, which then returns at once. Unchecking the instant box itself changes
        // nothing here.
        if (_updatingSepaExecutionMode || SepaInstantPaymentBox.IsChecked != true) return;
        _updatingSepaExecutionMode = true;
        SepaScheduledPaymentBox.IsChecked = false;
        SepaExecutionDatePicker.IsVisible = false;
        _updatingSepaExecutionMode = false;
        LogLocalSepaTest("Echtzeitüberweisung ausgewählt");
        UpdateSepaContinueState();
    }

    private void SepaScheduledPayment_OnIsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        // Scheduled and instant modes exclude each other; only turning scheduling on clears the
        // instant box.
        if (_updatingSepaExecutionMode) return;
        var scheduled = SepaScheduledPaymentBox.IsChecked == true;
        _updatingSepaExecutionMode = true;
        if (scheduled) SepaInstantPaymentBox.IsChecked = false;
        // Shows the date row only while a future-dated standard SEPA transfer is active.
        SepaExecutionDatePicker.IsVisible = scheduled;
        // The default of tomorrow is set only when no date was picked, so a date chosen earlier is
        // kept when scheduling is toggled off and on again.
        if (scheduled && SepaExecutionDatePicker.SelectedDate is null)
            SepaExecutionDatePicker.SelectedDate = DateTime.Today.AddDays(1);
        _updatingSepaExecutionMode = false;
        LogLocalSepaTest(scheduled
            ? "Terminüberweisung mit Datumsauswahl aktiviert"
            : "Terminüberweisung deaktiviert");
        UpdateSepaContinueState();
    }

    private void SepaRequiredField_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Only the missing-owner warning is cleared as the name fills in; other status messages
        // stay. The null checks let the handler run before all controls are assigned.
        if (!string.IsNullOrWhiteSpace(SepaCreditorNameBox?.Text)
            && SepaFormStatusText?.Text?.StartsWith("Für das ausgewählte Zielkonto ist kein Kontoinhaber hinterlegt.", StringComparison.Ordinal) == true)
        {
            SetSepaFormStatus(null);
        }

        UpdateSepaContinueState();
    }

    private void SepaExecutionDate_OnSelectedDateChanged(object? sender, SelectionChangedEventArgs e) => UpdateSepaContinueState();

    private void SepaCreditorIban_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Rewrites the IBAN into groups of four as the user types, for example "de89 3704-0044"
        // becomes "DE89 3704 0044". `_formattingSepaIban` stops the handler from reformatting its
        // own write, and the caret moves to the end of the text.
        if (!_formattingSepaIban)
        {
            var formatted = FormatIbanInput(NormalizePaymentIban(SepaCreditorIbanBox.Text));
            if (!string.Equals(SepaCreditorIbanBox.Text, formatted, StringComparison.Ordinal))
            {
                _formattingSepaIban = true;
                SepaCreditorIbanBox.Text = formatted;
                SepaCreditorIbanBox.CaretIndex = formatted.Length;
                _formattingSepaIban = false;
            }
        }

        // The institution is looked up only for an IBAN that yields a bank code; any other input
        // resets the placeholder text.
        if (!GermanIban.TryGetBankCode(SepaCreditorIbanBox.Text, out var bankCode, out _))
        {
            SepaInstitutionText.Text = "Wird automatisch eingetragen";
            UpdateSepaContinueState();
            return;
        }
        // Simulated banks are merged with the loaded directory records (or with none if no
        // directory is loaded), and the first record with an ordinally equal bank code supplies
        // the name.
        var institution = FmSimulationBank.MergeWith(_finDsDirectory?.Records ?? Array.Empty<FinDsBankRecord>())
            .FirstOrDefault(record => string.Equals(record.BankCode, bankCode, StringComparison.Ordinal));
        SepaInstitutionText.Text = institution?.InstitutionName ?? "Kreditinstitut nicht im lokalen Verzeichnis gefunden";
        UpdateSepaContinueState();
    }

    private void UpdateSepaContinueState()
    {
        if (SepaContinueButton is null) return;
        // `&&` binds tighter than `||`, so the date matters only while scheduling is checked, and
        // it must be today or later by local date.
        var scheduledDateValid = SepaScheduledPaymentBox?.IsChecked != true || SepaExecutionDatePicker?.SelectedDate is DateTime executionDate && executionDate.Date >= DateTimeOffset.Now.Date;
        SepaContinueButton.IsEnabled = SepaSourceAccountBox?.SelectedItem is SepaSourceAccountOption
            && !string.IsNullOrWhiteSpace(SepaCreditorNameBox?.Text)
            && GermanIban.TryGetBankCode(SepaCreditorIbanBox?.Text, out _, out _)
            && TryParseSepaAmount(out var amount) && amount > 0m
            && scheduledDateValid;
        // Saving a basket draft additionally requires that scheduling is off, matching the refusal
        // of scheduled transfers in SepaContinue_OnClick.
        if (SaveBasketDraftButton is not null)
            SaveBasketDraftButton.IsEnabled = SepaContinueButton.IsEnabled && SepaScheduledPaymentBox?.IsChecked != true;
    }

    private bool TryParseSepaAmount(out decimal amount) => TryParseAmountText(SepaAmountBox?.Text, out amount);

    /// <summary>
    /// Null or blank input fails all three attempts and leaves the amount at 0. Excluding group
    /// separators in the first pass keeps "12.50" under a German culture from reading as 1250; that
    /// pass fails, and the invariant pass then yields 12.50.
    /// </summary>
    private static bool TryParseAmountText(string? input, out decimal amount)
    {
        var text = input?.Trim() ?? string.Empty;
        // The current culture is tried first without group separators; if it fails, commas become
        // dots under the invariant culture, so "12,50" parses as 12.50 even in an English locale.
        // Only then are group separators of the current culture accepted, as in "1.234,56".
        return decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out amount)
               || decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount)
               || decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out amount);
    }

    /// <summary>
    /// A null or blank message hides the status panel. Without a brush the text is drawn in
    /// Firebrick, the error colour.
    /// </summary>
    private void SetSepaFormStatus(string? message, Avalonia.Media.IBrush? foreground = null)
    {
        SepaFormStatusText.Text = message ?? string.Empty;
        SepaFormStatusText.Foreground = foreground ?? Brushes.Firebrick;
        SepaFormStatusPanel.IsVisible = !string.IsNullOrWhiteSpace(message);
    }

    /// <summary>
    /// Checks every field again with a specific message for each, because the enabled state of the
    /// button is only computed from the same rules. It then either opens the simulated review or
    /// prepares a FinTS payment for review.
    /// </summary>
    private async void SepaContinue_OnClick(object? sender, RoutedEventArgs e)
    {
        // Ignores clicks while a basket operation or a payment run is in progress.
        if (_basketBusy || _sepaPaymentRunning) return;
        if (SepaSourceAccountBox.SelectedItem is not SepaSourceAccountOption source)
        {
            SetSepaFormStatus("Bitte ein Absenderkonto auswählen.");
            return;
        }
        if (string.IsNullOrWhiteSpace(SepaCreditorNameBox.Text))
        {
            SetSepaFormStatus("Bitte den Empfänger eingeben.");
            return;
        }
        if (!GermanIban.TryGetBankCode(SepaCreditorIbanBox.Text, out _, out var ibanError))
        {
            SetSepaFormStatus(ibanError);
            return;
        }
        if (!TryParseSepaAmount(out var amount) || amount <= 0m)
        {
            SetSepaFormStatus("Bitte einen gültigen Betrag größer als 0,00 EUR eingeben.");
            return;
        }
        if (SepaScheduledPaymentBox.IsChecked == true && (SepaExecutionDatePicker.SelectedDate is not DateTime selectedDate || selectedDate.Date < DateTimeOffset.Now.Date))
        {
            SetSepaFormStatus("Bitte ein gültiges Ausführungsdatum auswählen.");
            return;
        }
        // Scheduled transfers pass validation but stop here, so no scheduled order is ever
        // prepared.
        if (SepaScheduledPaymentBox.IsChecked == true)
        {
            SetSepaFormStatus("Terminüberweisungen sind noch nicht an den sicheren Zahlungsablauf angebunden.");
            return;
        }
        // `_basketBusy` covers the draft save or the duplicate check, and the finally block resets
        // it on every return or handled exception.
        _basketBusy = true;
        try
        {
            // When a basket draft is being edited, it is saved with the current values and the
            // returned copy replaces it. A null result ends the click without preparing anything.
            if (_editingBasketDraft is not null)
            {
                var editedDraft = await SaveBasketDraftAsync(source, amount);
                if (editedDraft is null) return;
                _editingBasketDraft = editedDraft;
            }
            else if (!await ConfirmPotentialBasketDuplicateAsync(ReadBasketDraft(source, amount), "Trotzdem weiter"))
            {
                // The user declined to continue with a possible duplicate basket entry.
                return;
            }
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Keeps the open operation form when the local basket draft cannot be stored safely.
            SetSepaFormStatus(exception.Message);
            return;
        }
        finally
        {
            _basketBusy = false;
        }

        var templateSaved = false;
        // The contact is stored before preparation, so it stays saved even when the preparation
        // below fails.
        if (SepaSaveTemplateBox.IsChecked == true)
        {
            await _dataStore.SavePaymentContactAsync(SepaCreditorNameBox.Text, SepaCreditorIbanBox.Text, SepaInstitutionText.Text);
            templateSaved = true;
            LogLocalSepaTest("Bankkontakt lokal gespeichert");
        }

        try
        {
            // Exceptions thrown by the simulated preparation are handled by the catch block at the
            // end of this method, like those of the FinTS path.
            if (source.Access.IsSimulation)
            {
                // Simulated FinTS exposes no supported payment uploads, so FM persists a local order document only.
                PrepareSimulatedSepaPayment(source, amount, templateSaved);
                return;
            }
            // The stored FinTS profile is found by endpoint, bank code, user id and customer id of
            // the source access.
            var identity = new FinTsBankAccessIdentity(
                source.Access.Endpoint,
                source.Access.BankCode,
                source.Access.UserId,
                source.Access.CustomerId);
            var profile = await _dataStore.TryLoadBankAccessProfileAsync(identity)
                          ?? throw new InvalidOperationException("Für das Absenderkonto fehlt der gespeicherte FinTS-Zustand.");
            if (profile.Parameters is null)
                throw new InvalidOperationException("Für das Absenderkonto fehlen aktuelle Bankparameter.");
            // Capabilities come from the stored bank parameters. The source account is matched by
            // normalized IBAN, and the operation follows the instant checkbox.
            var report = FinTsPaymentCapabilityEvaluator.Evaluate(profile.Parameters);
            var accountCapabilities = ResolvePaymentAccountCapabilities(report, source.Account);
            var operation = SepaInstantPaymentBox.IsChecked == true
                ? FinTsPaymentOperationType.InstantPayment
                : FinTsPaymentOperationType.CreditTransfer;
            var capability = accountCapabilities.Get(operation);
            if (!capability.CanPrepare)
                throw new InvalidOperationException(operation == FinTsPaymentOperationType.InstantPayment
                    ? "Die Bank gibt für dieses Konto keine unterstützte Echtzeitüberweisung frei."
                    : "Die Bank gibt für dieses Konto keine unterstützte SEPA-Überweisung frei.");

            // The executable payment path snapshots one unambiguous create/change segment and never fakes protocol versions.
            var createdAt = DateTimeOffset.Now;
            // The token is the first eight hex digits of a new GUID, upper-cased. Together with a
            // 14-digit local timestamp it makes the message, payment and end-to-end ids share one
            // recognisable suffix per attempt.
            var attemptToken = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture)[..8].ToUpperInvariant();
            var documentContext = new FinTsSepaCreditTransferDocumentContext(
                $"MSG-{createdAt:yyyyMMddHHmmss}-{attemptToken}",
                $"PMT-{createdAt:yyyyMMddHHmmss}-{attemptToken}",
                $"E2E-{createdAt:yyyyMMddHHmmss}-{attemptToken}",
                createdAt);
            var draft = new FinTsSepaCreditTransferDraft(
                source.Account.Iban,
                source.Access.Bic,
                source.Account.FinTsInformation?.PrimaryName ?? source.Account.OwnerName,
                SepaCreditorNameBox.Text,
                SepaCreditorIbanBox.Text,
                amount,
                "EUR",
                SepaPurposeBox.Text);
            // Today is taken from the same instant as the ids, so the date check and the document
            // timestamps agree.
            var today = DateOnly.FromDateTime(createdAt.LocalDateTime);
            var preparation = FinTsSepaCreditTransferPreparer.Prepare(draft, capability, today, documentContext);
            // A missing preparation carries its issues, and their messages are joined into one
            // status text.
            if (preparation.Preparation is null)
                throw new InvalidOperationException(string.Join(" ", preparation.Issues.Select(issue => issue.Message)));

            // Corebanking executes the snapshotted own account, not the HBCI deposit account selected for parameter lookup.
            var storedOwnAccount = accountCapabilities.Account;
            var frozenOrder = FinTsFrozenPaymentEnvelope.Freeze(
                preparation.Preparation,
                documentContext,
                storedOwnAccount.LegacyAccount);
            // HKTAN must use the negotiated bank method, not the user's later selection while multiple methods are active.
            var paymentTanMethod = report.TanMethods
                .Where(method => method.SecurityFunction == source.Access.TanMethod)
                .OrderByDescending(method => method.HitansVersion)
                .FirstOrDefault()
                ?? throw new InvalidOperationException("Das gespeicherte TAN-Verfahren ist in den Bankparametern nicht verfügbar.");
            // Among the parameter TAN methods with the stored security function, the one with the
            // highest HITANS version was taken. Payments are then limited to the kinds
            // IsPaymentTanMethodReleased accepts.
            if (!IsPaymentTanMethodReleased(paymentTanMethod))
                throw new InvalidOperationException("Dieses TAN-Verfahren ist für den Zahlungsverkehr noch nicht sicher freigegeben.");
            // Keeps the prepared FinTS payment and clears the simulated one, so the review and any
            // later step see only one prepared order.
            _preparedSepaPayment = new SepaPreparedPayment(
                source,
                profile,
                capability,
                paymentTanMethod,
                preparation.Preparation.Transfer,
                frozenOrder,
                today);
            _preparedSimulatedSepaPayment = null;
            ShowSepaReview(_preparedSepaPayment);
            SetSepaFormStatus(templateSaved ? "Bankkontakt wurde lokal gespeichert." : null, Brushes.SeaGreen);
            LogLocalSepaTest($"{capability.RequestCode}-Kontrollansicht lokal vorbereitet – kein Bankkontakt");
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            // A failed preparation discards any earlier prepared FinTS payment, so no stale order
            // remains for review.
            _preparedSepaPayment = null;
            SetSepaFormStatus(exception.Message);
            LogLocalSepaTest("Zahlungsvorbereitung lokal gesperrt");
        }
    }

    /// <summary>
    /// Builds a local simulated order with plain validation instead of capability-based
    /// preparation. The amount is checked against the simulated balance only when a balance is
    /// known.
    /// </summary>
    private void PrepareSimulatedSepaPayment(SepaSourceAccountOption source, decimal amount, bool templateSaved)
    {
        if (source.Account.Balance is { } simulatedBalance && amount > simulatedBalance)
            throw new InvalidOperationException("Der Betrag überschreitet den verfügbaren Simulationssaldo.");

        // Keeps simulated destinations local even when their IBAN differs from the sender's bank.
        var createdAt = DateTimeOffset.Now;
        var today = DateOnly.FromDateTime(createdAt.LocalDateTime);
        // The debtor name prefers the stored owner name here, the reverse of the FinTS path, and
        // ends at a fixed test label.
        var validation = FinTsSepaCreditTransferValidator.Validate(new FinTsSepaCreditTransferDraft(
            source.Account.Iban,
            source.Access.Bic,
            source.Account.OwnerName ?? source.Account.FinTsInformation?.PrimaryName ?? "FM Testkonto",
            SepaCreditorNameBox.Text,
            SepaCreditorIbanBox.Text,
            amount,
            "EUR",
            SepaPurposeBox.Text), today);
        var transfer = validation.Transfer
            ?? throw new InvalidOperationException(string.Join(" ", validation.Issues.Select(issue => issue.Message)));
        // The order record is created for the simulation access with the validated transfer and
        // the creditor name as typed.
        var order = PaymentOrderRecord.CreateSimulation(
            source.Access.Id,
            transfer,
            today,
            createdAt,
            SepaCreditorNameBox.Text);
        // Keeps exact-IBAN internal targets available without a FinTS endpoint. External beneficiaries remain legitimately unresolved.
        var destination = _sepaInternalDestinationAccounts
            .FirstOrDefault(option => option.Access?.IsSimulation == true
                && string.Equals(NormalizePaymentIban(option.Account?.Iban), NormalizePaymentIban(transfer.CreditorIban), StringComparison.Ordinal));
        // Mirrors the FinTS path: only the simulated prepared payment is kept.
        _preparedSepaPayment = null;
        _preparedSimulatedSepaPayment = new SimulatedSepaPreparedPayment(
            source,
            destination,
            transfer,
            order,
            SepaInstantPaymentBox.IsChecked == true);
        ShowSimulatedSepaReview(_preparedSimulatedSepaPayment);
        SetSepaFormStatus(templateSaved ? "Bankkontakt wurde lokal gespeichert." : null, Brushes.SeaGreen);
        LogLocalSepaTest("Simulationsauftrag lokal vorbereitet – keine Bankverbindung");
    }

    /// <summary>
    /// SingleOrDefault throws InvalidOperationException when two parameter accounts share the
    /// normalized IBAN. SepaContinue_OnClick catches that type and shows the message like the
    /// missing-account case.
    /// </summary>
    private static FinTsAccountPaymentCapabilities ResolvePaymentAccountCapabilities(
        FinTsPaymentCapabilityReport report,
        StoredAccount storedAccount)
    {
        var iban = NormalizePaymentIban(storedAccount.Iban);
        return report.Accounts.SingleOrDefault(item => string.Equals(NormalizePaymentIban(item.Account.Iban), iban, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("Das Absenderkonto ist in den aktuellen FinTS-Kontoparametern nicht enthalten.");
    }

    /// <summary>
    /// Only SMS, photo, decoupled and chip TAN kinds are accepted for payments; every other kind is
    /// refused.
    /// </summary>
    private static bool IsPaymentTanMethodReleased(FinTsTanMethodCapability method) =>
        // Benutzerfreie TAN-Zahlungsläufe brauchen einen server-verifizierbaren Bezug zur einzelnen Zahlung.
        method.Kind is FinTsTanMethodKind.SmsTan
            or FinTsTanMethodKind.PhotoTan
            or FinTsTanMethodKind.Decoupled
            or FinTsTanMethodKind.ChipTan;

    /// <summary>
    /// Keeps letters and digits only and upper-cases them, so spacing, dashes and case do not
    /// affect comparisons. Null becomes an empty string.
    /// </summary>
    private static string NormalizePaymentIban(string? value) =>
        new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Splits the compact IBAN into (length + 3) / 4 groups. A 22-character IBAN gives 6 groups,
    /// the last with 2 characters, and empty input gives an empty string.
    /// </summary>
    internal static string FormatIbanInput(string? value)
    {
        var compact = NormalizePaymentIban(value);
        return string.Join(' ', Enumerable.Range(0, (compact.Length + 3) / 4)
            .Select(index => compact.Substring(index * 4, Math.Min(4, compact.Length - index * 4))));
    }

    /// <summary>
    /// Hands the new width to the responsive SEPA layout each time the workflow area is resized.
    /// </summary>
    private void SepaWorkflow_OnSizeChanged(object? sender, Avalonia.Controls.SizeChangedEventArgs e)
    {
        ApplySepaResponsiveLayout(e.NewSize.Width);
    }
}
