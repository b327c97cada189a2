using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using FinTs.Client;
using FinTs.Core;
using FinTs.Protocol;
using Microsoft.Data.Sqlite;

namespace Finance.Manager;

public partial class MainWindow
{
    private void ApplySepaResponsiveLayout(double width)
    {
        // Two breakpoints: below 860 the processing and completion side panels move under the main
        // content, and below 700 the label columns shrink and the form margins drop to zero.
        var compact = width < 860;
        var veryCompact = width < 700;
        SepaEntryPanel.Width = Math.Min(920, width);
        SepaAccountSelectionGrid.ColumnDefinitions[0].Width = new GridLength(
            veryCompact ? 130 : 180);

        SepaToolsGrid.ColumnDefinitions[0].Width = new GridLength(
            veryCompact ? 130 : 180);

        SepaEntryFieldsGrid.ColumnDefinitions[0].Width = new GridLength(
            veryCompact ? 130 : 180);

        SepaPaymentFieldsGrid.ColumnDefinitions[0].Width = new GridLength(
            veryCompact ? 130 : 180);

        var formContentMargin = veryCompact ? new Thickness(0) : new Thickness(24, 0);
        SepaFormContentGrid.Margin = formContentMargin;
        SepaRecipientContentGrid.Margin = formContentMargin;
        SepaPaymentContentGrid.Margin = formContentMargin;

        // Row count and column assignment change together. In compact mode the side panel takes
        // row 1 of a single full-width column, and the second column collapses to zero width.
        EnsureAutoRows(SepaProcessingGrid, compact ? 2 : 1);
        SepaProcessingGrid.ColumnDefinitions[0].Width = new GridLength(
            compact ? 1 : 2,
            GridUnitType.Star);
        SepaProcessingGrid.ColumnDefinitions[1].Width = compact
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);
        Grid.SetColumn(SepaProcessingSidePanel, compact ? 0 : 1);
        Grid.SetRow(SepaProcessingSidePanel, compact ? 1 : 0);

        EnsureAutoRows(SepaCompletionDetailsGrid, compact ? 2 : 1);
        SepaCompletionDetailsGrid.ColumnDefinitions[0].Width = new GridLength(
            1,
            GridUnitType.Star);

        SepaCompletionDetailsGrid.ColumnDefinitions[1].Width = compact
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);

        Grid.SetColumn(SepaCompletionStatusGrid, compact ? 0 : 1);
        Grid.SetRow(SepaCompletionStatusGrid, compact ? 1 : 0);

        // Refreshed here because every panel switch also calls this method.
        UpdateSepaStepLabels();
    }

    /// <summary>
    /// Grows or shrinks the row list to exactly the requested count. Rows are only ever added or
    /// removed at the end, so existing row indices stay stable.
    /// </summary>
    private static void EnsureAutoRows(Grid grid, int count)
    {
        while (grid.RowDefinitions.Count < count)
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        while (grid.RowDefinitions.Count > count)
            grid.RowDefinitions.RemoveAt(grid.RowDefinitions.Count - 1);
    }

    private void UpdateSepaStepLabels()
    {
        // The most advanced visible panel wins: completion is 4, processing 3, review 2, and
        // anything else counts as entry, which is 1.
        var current = SepaCompletionPanel.IsVisible
            ? 4
            : SepaProcessingPanel.IsVisible
                ? 3
                : SepaReviewPanel.IsVisible
                    ? 2
                    : 1;

        SepaStep1Text.Text = current > 1 ? "✓  Erstellt" : "1  Erstellen";
        SepaStep2Text.Text = current > 2 ? "✓  Geprüft" : "2  Prüfen";
        SepaStep3Text.Text = current > 3 ? "✓  Übermittelt" : "3  Übermitteln";
        SepaStep4Text.Text = "4  Ergebnis";
    }

    /// <summary>
    /// stage is 1-based. For stage 3, badges 0 and 1 are complete, badge 2 is active and badge 3
    /// has neither class.
    /// </summary>
    private void SetSepaWorkflowStage(int stage)
    {
        var badges = new[]
        {
            SepaStep1Badge,
            SepaStep2Badge,
            SepaStep3Badge,
            SepaStep4Badge
        };

        for (var index = 0; index < badges.Length; index++)
        {
            badges[index].Classes.Set("active", index == stage - 1);
            badges[index].Classes.Set("complete", index < stage - 1);
        }

        UpdateSepaStepLabels();
    }

    /// <summary>
    /// Returns null for an IBAN whose bank code cannot be extracted. Otherwise it returns the first
    /// record whose bank code matches exactly. Simulation bank records are merged into the list, so
    /// they can match even when no FinDS directory is loaded.
    /// </summary>
    private FinDsBankRecord? ResolveSepaCreditorBank(string iban)
    {
        if (!GermanIban.TryGetBankCode(iban, out var bankCode, out _))
            return null;

        return FmSimulationBank.MergeWith(_finDsDirectory?.Records ?? Array.Empty<FinDsBankRecord>())
            .FirstOrDefault(record => string.Equals(
                record.BankCode,
                bankCode,
                StringComparison.Ordinal));
    }

    private void ShowSepaReview(SepaPreparedPayment payment)
    {
        var transfer = payment.Transfer;

        SepaEntryPanel.IsVisible = false;
        SepaProcessingPanel.IsVisible = false;
        SepaCompletionPanel.IsVisible = false;
        SepaReviewPanel.IsVisible = true;
        SetSepaWorkflowStage(2);

        SepaReviewTypeText.Text = payment.Capability.Operation == FinTsPaymentOperationType.InstantPayment
            ? "SEPA-Echtzeitüberweisung"
            : "SEPA-Überweisung";
        SepaReviewSourceText.Text = FormatPaymentAccountOption(payment.Source.Account) +
            " · " + payment.Source.Access.InstitutionName;
        SepaReviewDebtorText.Text = transfer.DebtorName;
        SepaReviewDebtorIbanText.Text = FormatFullIban(transfer.DebtorIban);
        SepaReviewDebtorBankCodeText.Text = payment.Source.Access.BankCode;
        SepaReviewDebtorBicText.Text = transfer.DebtorBic ?? "Nicht angegeben";
        SepaReviewDebtorBankText.Text = payment.Source.Access.InstitutionName;
        SepaReviewCreditorText.Text = transfer.CreditorName;
        SepaReviewIbanText.Text = FormatFullIban(transfer.CreditorIban);
        var creditorBank = ResolveSepaCreditorBank(transfer.CreditorIban);
        // The bank code is read again on its own because the record lookup can fail while the code
        // is still known.
        GermanIban.TryGetBankCode(transfer.CreditorIban, out var creditorBankCode, out _);
        SepaReviewCreditorBankCodeText.Text = string.IsNullOrWhiteSpace(creditorBankCode)
            ? "Nicht ermittelt"
            : creditorBankCode;
        SepaReviewCreditorBicText.Text = string.IsNullOrWhiteSpace(creditorBank?.Bic)
            ? "Nicht im FinDS-Bestand"
            : creditorBank.Bic;
        // When the lookup finds no record, the institution text from the entry form is shown
        // instead.
        SepaReviewCreditorBankText.Text = creditorBank?.InstitutionName
            ?? SepaInstitutionText.Text
            ?? "Nicht ermittelt";
        SepaReviewAmountText.Text = $"{transfer.Amount:N2} {transfer.Currency}";
        SepaReviewPurposeText.Text = string.IsNullOrWhiteSpace(transfer.RemittanceInformation)
            ? "Kein Verwendungszweck"
            : transfer.RemittanceInformation;
        SepaReviewExecutionText.Text = payment.Capability.Operation == FinTsPaymentOperationType.InstantPayment
            ? "Sofort als Echtzeitüberweisung"
            : "Sofort als Standardüberweisung";
        SepaReviewVopText.Text = payment.Capability.Vop.IsApplicable
            ? "Die Bank sieht eine Empfängerprüfung vor. Das Ergebnis wird erst im realen Bankdialog ermittelt."
            : "Laut den gespeicherten Bankparametern ist für diesen Auftrag keine Empfängerprüfung vorgesehen.";
        SepaTransmissionPreviewText.Text = BuildSepaTransmissionPreview(payment);

        // The confirmation is reset on every review, so the release button always needs a fresh
        // tick.
        SepaPaymentConfirmationBox.IsChecked = false;
        SepaReviewStatusText.Foreground = Brushes.SeaGreen;
        SepaReviewStatusText.Text =
            "Alle Angaben wurden lokal geprüft. Es wurde noch nichts an die Bank gesendet.";
        SepaPaymentBusyPanel.IsVisible = false;
        SepaLiveReleaseButton.Content = "Prüfen und freigeben  ›";
        SepaLiveReleaseButton.IsEnabled = false;
        ApplySepaResponsiveLayout(SepaWorkflowLayout.Bounds.Width);
    }

    private void ShowSimulatedSepaReview(SimulatedSepaPreparedPayment payment)
    {
        var transfer = payment.Transfer;

        SepaEntryPanel.IsVisible = false;
        SepaProcessingPanel.IsVisible = false;
        SepaCompletionPanel.IsVisible = false;
        SepaReviewPanel.IsVisible = true;
        SetSepaWorkflowStage(2);

        SepaReviewTypeText.Text = payment.Instant
            ? "Simulierte Echtzeitüberweisung"
            : "Simulierte SEPA-Überweisung";
        SepaReviewSourceText.Text = FormatPaymentAccountOption(payment.Source.Account) +
            " · " + payment.Source.Access.InstitutionName;
        SepaReviewDebtorText.Text = transfer.DebtorName;
        SepaReviewDebtorIbanText.Text = FormatFullIban(transfer.DebtorIban);
        SepaReviewDebtorBankCodeText.Text = payment.Source.Access.BankCode;
        SepaReviewDebtorBicText.Text = transfer.DebtorBic ?? "Nicht angegeben";
        SepaReviewDebtorBankText.Text = payment.Source.Access.InstitutionName;
        SepaReviewCreditorText.Text = transfer.CreditorName;
        SepaReviewIbanText.Text = FormatFullIban(transfer.CreditorIban);
        var creditorBank = ResolveSepaCreditorBank(transfer.CreditorIban);
        GermanIban.TryGetBankCode(transfer.CreditorIban, out var creditorBankCode, out _);
        // Unlike the live review, there is no "Nicht ermittelt" fallback here, so an IBAN without
        // an extractable code shows an empty field.
        SepaReviewCreditorBankCodeText.Text = creditorBankCode;
        SepaReviewCreditorBicText.Text = string.IsNullOrWhiteSpace(creditorBank?.Bic)
            ? "Nicht im FinDS-Bestand"
            : creditorBank.Bic;
        SepaReviewCreditorBankText.Text = creditorBank?.InstitutionName
            ?? SepaInstitutionText.Text
            ?? "Nicht ermittelt";
        SepaReviewAmountText.Text = $"{transfer.Amount:N2} {transfer.Currency}";
        SepaReviewPurposeText.Text = string.IsNullOrWhiteSpace(transfer.RemittanceInformation)
            ? "Kein Verwendungszweck"
            : transfer.RemittanceInformation;
        SepaReviewExecutionText.Text = payment.Instant
            ? "Sofort als simulierte Echtzeitüberweisung"
            : "Sofort als simulierte Standardüberweisung";
        SepaReviewVopText.Text =
            "In der Simulation findet keine bankseitige Empfängerprüfung statt.";
        SepaTransmissionPreviewText.Text = BuildSimulatedSepaTransmissionPreview(payment);

        SepaPaymentConfirmationBox.IsChecked = false;
        SepaReviewStatusText.Foreground = Brushes.DarkGoldenrod;
        SepaReviewStatusText.Text =
            "Simulation: Es findet keine Anmeldung und keine Übertragung an eine Bank statt.";
        SepaPaymentBusyPanel.IsVisible = false;
        SepaLiveReleaseButton.Content = "Simulation ausführen  ›";
        SepaLiveReleaseButton.IsEnabled = false;
        ApplySepaResponsiveLayout(SepaWorkflowLayout.Bounds.Width);
    }

    private void ShowSepaProcessing(string message)
    {
        SepaEntryPanel.IsVisible = false;
        SepaReviewPanel.IsVisible = false;
        SepaCompletionPanel.IsVisible = false;
        SepaProcessingPanel.IsVisible = true;
        SepaProcessingAuthorizationText.Text = "Bankanforderung wird ermittelt …";
        SepaProcessingStatusText.Text = "Noch keine Bankrückmeldung empfangen.";
        SetSepaWorkflowStage(3);
        SetSepaProcessingStage(1, message);
        ApplySepaResponsiveLayout(SepaWorkflowLayout.Bounds.Width);
    }

    /// <summary>
    /// activeStage is 0-based, unlike SetSepaWorkflowStage. Passing 4 marks the first four cards
    /// complete and the response card active.
    /// </summary>
    private void SetSepaProcessingStage(int activeStage, string message)
    {
        var cards = new[]
        {
            SepaProcessPreparedCard,
            SepaProcessConnectionCard,
            SepaProcessTransmitCard,
            SepaProcessBankCard,
            SepaProcessResponseCard
        };
        var icons = new[]
        {
            SepaProcessPreparedIcon,
            SepaProcessConnectionIcon,
            SepaProcessTransmitIcon,
            SepaProcessBankIcon,
            SepaProcessResponseIcon
        };

        for (var index = 0; index < cards.Length; index++)
        {
            cards[index].Classes.Set("active", index == activeStage);
            cards[index].Classes.Set("complete", index < activeStage);
            icons[index].Text = index < activeStage
                ? "✓"
                : index == activeStage ? "…" : (index + 1).ToString(CultureInfo.InvariantCulture);
            icons[index].Foreground = index <= activeStage ? Brushes.SeaGreen : Brushes.Gray;
        }

        SepaPaymentBusyPanel.IsVisible = true;
        SepaPaymentBusyText.Text = message;
    }

    private static string BuildBankStatusDetails(FinTsKnownAccessProbeResult result)
    {
        // The groups are taken in a fixed order, missing ones are skipped, and duplicates by code
        // and text are removed. The unit separator character keeps, for example, code "12" with
        // text "3x" distinct from code "123" with text "x".
        var messages = new IReadOnlyList<FinTsReturnMessage>?[]
            {
                result.InitializationReturnMessages,
                result.VopBankResponse?.ReturnMessages,
                result.VopPollingResponse?.ReturnMessages,
                result.VopAuthorizationReturnMessages,
                result.InstantPaymentStatusReturnMessages
            }
            .Where(group => group is not null)
            .SelectMany(group => group!)
            .DistinctBy(message => $"{message.Code}\u001F{message.Text}")
            .ToArray();

        // With no messages at all, the evaluator is not called and a fixed hint is returned
        // instead.
        if (messages.Length == 0)
        {
            return
                "Die Bank hat keine zusätzliche FinTS-Rückmeldung geliefert. Weitere technische Einzelheiten stehen im geschützten Protokoll.";
        }

        return FormatBankFeedbackAssessment(BankFeedbackEvaluator.Evaluate(messages, null));
    }

    private static string FormatBankFeedbackAssessment(BankFeedbackAssessment assessment)
    {
        // Without a bank response only the customer explanation is shown; the title and the
        // technical lines are left out.
        if (!assessment.HasBankResponse)
            return assessment.CustomerExplanation;

        var technicalMessages = assessment.AllMessages.Select(item =>
            $"{FormatRole(item.Role)}: {item.Message.Code}  {item.Message.Text}");
        return
            $"{assessment.CustomerTitle}\n{assessment.CustomerExplanation}\n\n{string.Join("\n", technicalMessages)}";
    }

    private static string FormatBankFeedbackDetails(
        BankFeedbackAssessment assessment,
        string institutionName)
    {
        var displayBankName = string.IsNullOrWhiteSpace(institutionName)
            ? "Bank"
            : institutionName.Trim();
        var technicalMessages = assessment.AllMessages.Select(item =>
            $"{item.Message.Code} – {item.Message.Text}");
        return
            $"{displayBankName}\n{string.Join("\n", technicalMessages)}";
    }

    private static string BuildSepaTransmissionPreview(SepaPreparedPayment payment)
    {
        var transfer = payment.Transfer;
        return "NOCH NICHT VERSENDET\n" +
            "────────────────────────────────────────────────────────\n" +
            $"Absender: {transfer.DebtorName}\n" +
            $"Absender-IBAN: {FormatFullIban(transfer.DebtorIban)}\n" +
            $"Empfänger: {transfer.CreditorName}\n" +
            $"Empfänger-IBAN: {FormatFullIban(transfer.CreditorIban)}\n" +
            $"Betrag: {transfer.Amount:N2} {transfer.Currency}\n" +
            $"Verwendungszweck: {transfer.RemittanceInformation ?? "nicht angegeben"}\n" +
            $"Ausführung: {(payment.Capability.Operation == FinTsPaymentOperationType.InstantPayment
                ? "Sofort als Echtzeitüberweisung"
                : "Sofort als Standardüberweisung")}\n\n" +
            "Die technischen Versanddaten werden geschützt im Sendeprotokoll dokumentiert.";
    }

    private static string BuildSimulatedSepaTransmissionPreview(
        SimulatedSepaPreparedPayment payment)
    {
        var transfer = payment.Transfer;

        return "SIMULATION – KEINE BANKÜBERTRAGUNG\n" +
            "────────────────────────────────────────────────────────\n" +
            $"Absender: {transfer.DebtorName}\n" +
            $"Absender-IBAN: {FormatFullIban(transfer.DebtorIban)}\n" +
            $"Empfänger: {transfer.CreditorName}\n" +
            $"Empfänger-IBAN: {FormatFullIban(transfer.CreditorIban)}\n" +
            $"Betrag: {transfer.Amount:N2} {transfer.Currency}\n" +
            $"Verwendungszweck: {transfer.RemittanceInformation ?? "nicht angegeben"}\n\n" +
            "Der Vorgang wird ausschließlich lokal in BELTAFEN simuliert.";
    }

    private async void CopySepaTransmissionPreview_OnClick(
        object? sender,
        RoutedEventArgs e)
    {
        // The top level or its clipboard can be absent, in which case the click does nothing.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;

        if (clipboard is null)
            return;

        await clipboard.SetTextAsync(SepaTransmissionPreviewText.Text ?? string.Empty);
        SepaReviewStatusText.Foreground = Brushes.SeaGreen;
        SepaReviewStatusText.Text =
            "Die Zahlungsübersicht wurde kopiert. Es wurde nichts an die Bank gesendet.";
    }

    private void SepaPaymentConfirmation_OnIsCheckedChanged(
        object? sender,
        RoutedEventArgs e)
    {
        // Without a prepared payment of either kind, checkbox changes are ignored.
        if (_preparedSepaPayment is null && _preparedSimulatedSepaPayment is null)
            return;

        var confirmed = SepaPaymentConfirmationBox.IsChecked == true;
        // Even a ticked box keeps the button disabled while a payment is running.
        SepaLiveReleaseButton.IsEnabled = confirmed && !_sepaPaymentRunning;
        SepaReviewStatusText.Foreground = confirmed
            ? Brushes.DarkGoldenrod
            : Brushes.SeaGreen;
        SepaReviewStatusText.Text = _preparedSimulatedSepaPayment is not null
            ? confirmed
                ? "Kontrolle bestätigt. Der nächste Klick führt ausschließlich die lokale Simulation aus."
                : "Simulation: Es findet keine Anmeldung und keine Übertragung an eine Bank statt."
            : confirmed
                ? "Kontrolle bestätigt. Der nächste Klick startet den zahlungswirksamen Bankdialog."
                : "Der Auftrag ist lokal vorbereitet. Bitte Empfänger, IBAN und Betrag kontrollieren.";
    }

    private async System.Threading.Tasks.Task ExecuteSimulatedSepaPaymentAsync(
        SimulatedSepaPreparedPayment payment,
        PaymentBasketDraft? draft)
    {
        // A simple reentrancy flag is enough because every access happens on the UI thread. It is
        // cleared in the finally block.
        if (_sepaPaymentRunning)
            return;

        _sepaPaymentRunning = true;
        _activeSepaPaymentOrderId = 0;
        try
        {
            ShowSepaProcessing(
                "Der Simulationsauftrag wird ausschließlich lokal verarbeitet …");
            SepaProcessingAuthorizationText.Text = "Simulation – ohne PIN/TAN";
            SepaProcessingStatusText.Text =
                "Es wird keine Verbindung zu einer Bank hergestellt.";
            SetSepaProcessingStage(
                2,
                "Keine Bankverbindung erforderlich – Netzwerkzugriff bleibt deaktiviert …");

            // Any failure here, including a duplicate order, surfaces as InvalidOperationException
            // or SqliteException and sends the user back to the simulated review with the error
            // message.
            var (orderId, reference) = await BookSimulatedSepaPaymentAsync(payment, draft);
            _activeSepaPaymentOrderId = orderId;
            SetSepaProcessingStage(4, "Simulierter Umsatz und Kontostand wurden lokal gespeichert …");
            _sepaAuthorizationDisplay = "Simulation – ohne PIN/TAN";
            _sepaBankStatusDetails = payment.Destination is null
                ? "Lokale Simulation erfolgreich. Keine Anmeldung, keine TAN und keine Bankübertragung."
                : "Interne Simulation erfolgreich. Betrag wurde beim Absender abgebucht und dem Zielkonto gutgeschrieben; keine Bankübertragung.";

            ShowSepaCompletion(
                new PaymentOutcomeAssessment(
                    PaymentOrderState.Completed,
                    "Simulation abgeschlossen",
                    payment.Destination is null
                        ? "Die Überweisung wurde lokal simuliert. Es wurden keine Daten an eine Bank übertragen."
                        : "Die Überweisung wurde zwischen den FM-Simulationskonten intern verrechnet.",
                    true),
                payment.Order.EndToEndId,
                reference,
                _sepaBankStatusDetails);
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or SqliteException)
        {
            ShowSimulatedSepaReview(payment);
            SepaReviewStatusText.Foreground = Brushes.Firebrick;
            SepaReviewStatusText.Text = exception.Message;
        }
        finally
        {
            if (draft is not null)
                await RefreshBasketActivityAsync();
            _sepaPaymentRunning = false;
            // Re-enabled only when a failure has returned the user to the review panel and the box
            // is still ticked.
            SepaLiveReleaseButton.IsEnabled = SepaReviewPanel.IsVisible &&
                SepaPaymentConfirmationBox.IsChecked == true;
        }
    }

    private async System.Threading.Tasks.Task<(long OrderId, string Reference)> BookSimulatedSepaPaymentAsync(
        SimulatedSepaPreparedPayment payment,
        PaymentBasketDraft? draft)
    {
        // Duplicate protection applies to simulations as well: an identical existing order throws
        // before anything is booked or logged.
        var registration = await RegisterSepaPaymentAsync(payment.Order, draft);
        if (!registration.Created)
        {
            throw new InvalidOperationException(
                $"Duplikatschutz: Ein gleicher Simulationsauftrag ist bereits als " +
                $"{FormatPaymentOrderState(registration.Order)} gespeichert.");
        }

        var context = (registration.Order.Id, payment.Source.Access.InstitutionName);
        LogProtocol(
            "APP session-start; operation=payment; " +
            $"bank-code={payment.Source.Access.BankCode}; simulation=true; network=false; " +
            "raw-messages=false; " +
            "secrets=false",
            context);

        try
        {
            var now = DateTimeOffset.UtcNow;
            // D8 pads the order id to eight digits, so id 42 becomes "FM-SIM-00000042".
            var reference = $"FM-SIM-{registration.Order.Id:D8}";
            // The booking date is the local calendar date of the UTC timestamp, so a transfer
            // shortly after local midnight is booked on the new local day.
            var bookingDate = DateOnly.FromDateTime(now.LocalDateTime);
            var debitBooking = new FinTsCamtTransaction(
                FinTsCamtBookingStatus.Booked,
                bookingDate,
                bookingDate,
                payment.Transfer.Amount,
                payment.Transfer.Currency,
                FinTsCreditDebitIndicator.Debit,
                false,
                payment.Transfer.CreditorName,
                payment.Transfer.CreditorIban,
                payment.Transfer.RemittanceInformation,
                payment.Order.EndToEndId,
                reference,
                payment.Destination is null ? "SIMULATION" : "SIMULATION-INTERNAL");
            FinTsCamtTransaction? creditBooking = null;
            // A credit booking is created only for an internal transfer between simulation
            // accounts. Otherwise only the debit side is booked.
            if (payment.Destination?.Account is { } destinationAccount)
            {
                // The first non-null value is used: the owner name, then the FinTS primary name,
                // then the account name.
                var sourceOwner = payment.Source.Account.OwnerName ??
                    payment.Source.Account.FinTsInformation?.PrimaryName ??
                    payment.Source.Account.Name;
                creditBooking = new FinTsCamtTransaction(
                    FinTsCamtBookingStatus.Booked,
                    bookingDate,
                    bookingDate,
                    payment.Transfer.Amount,
                    payment.Transfer.Currency,
                    FinTsCreditDebitIndicator.Credit,
                    false,
                    sourceOwner,
                    payment.Source.Account.Iban,
                    payment.Transfer.RemittanceInformation,
                    payment.Order.EndToEndId,
                    reference,
                    "SIMULATION-INTERNAL");
            }

            // The debit, the optional credit and the order id are passed in one call to the data
            // store.
            await _dataStore.ApplySimulationTransferAsync(
                payment.Source.Account.Id,
                payment.Destination?.Account.Id,
                debitBooking,
                creditBooking,
                now,
                registration.Order.Id);
            LogProtocol(
                "APP payment-post-submit; type=simulation; simulation=true; network=false; " +
                "journal-state=Completed; automatic-resubmission=false",
                context);

            return (registration.Order.Id, reference);
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or SqliteException)
        {
            // The order is marked as failed before the exception is rethrown, so the journal does
            // not keep it as pending.
            await _dataStore.MarkBasketSimulationFailedAsync(registration.Order.Id);
            LogProtocol(
                "APP payment-failed; type=simulation; network=false; " +
                "automatic-resubmission=false",
                context);
            throw;
        }
    }

    private async void SepaLiveRelease_OnClick(object? sender, RoutedEventArgs e)
    {
        // Whether this is a simulation is decided by the policy flag, not by which prepared
        // payment is set. With the flag set, a prepared live payment is never sent.
        if (_simulatedSepaPaymentPolicySet)
        {
            var simulatedPayment = _preparedSimulatedSepaPayment;
            if (simulatedPayment is null)
                return;

            await ExecuteSimulatedSepaPaymentAsync(
                simulatedPayment,
                _activeSimulatedSepaDraft);
            // The draft is cleared after both success and failure, so a retry from the review
            // screen is no longer linked to the basket draft.
            _activeSimulatedSepaDraft = null;
            return;
        }

        var preparedPayment = _preparedSepaPayment;
        if (preparedPayment is null || _sepaPaymentRunning)
        {
            return;
        }

        var paymentCapability = preparedPayment.Capability;
        var access = preparedPayment.Source.Access;
        var institutionName = access.InstitutionName;

        // Set before the first await so that a second click arriving while the bank dialog runs
        // returns at the guard above instead of starting a second submission.
        _sepaPaymentRunning = true;
        // Reset to 0 so the catch blocks only mark an order as unknown once this attempt has
        // actually registered one; a leftover id from an earlier payment would otherwise be marked
        // instead.
        _activeSepaPaymentOrderId = 0;
        try
        {
            ShowSepaProcessing(
                "Der Auftrag wird an die Bank übertragen. Bitte diesen Dialog nicht wiederholt starten.");
            var (_, guard) = _sepaBankMembershipGuard.Enter(institutionName, access.BankCode);
            await using (guard)
            {
                LogProtocol(
                    "APP session-start; operation=payment; " +
                    $"bank-code={access.BankCode}; usage=bank-allowed; raw-messages=false; " +
                    "secrets=false",
                    (null, institutionName));

                await using var store = CreateStore();
                var basePolicy = PaymentPolicyCodec.TryReadPolicy(
                    access.PaymentPolicyJson,
                    out var storedPolicy)
                    ? storedPolicy
                    : PaymentPolicyCodec.CreateConservativePolicy();
                var policy = PaymentPolicyCodec.WithPainProfile(
                    basePolicy,
                    paymentCapability.PainProfile);

                var client = CreateClient(store, institutionName);
                await using var session = await client.ConnectAsync(
                    _activeConnectionSettings ?? CreateConnectionSettings(
                        store,
                        allowBankAccess: true),
                    CancellationToken.None);
                session.ApplyPaymentPolicy(policy);
                PrepareSessionForAccess(session, access);
                LogProtocol(
                    $"APP payment-policy-applied; {DescribePaymentPolicy(policy)}; " +
                    "client-instance=new",
                    (null, institutionName));
                // Registration happens after the session is connected and the policy applied, so a
                // connection failure leaves no journal entry behind. Once it succeeds, any later
                // exception marks this order as unknown instead of leaving it pending.
                var registration = await RegisterSepaPaymentAsync(
                    preparedPayment.Order,
                    _activeSepaPaymentDraft);
                _activeSepaPaymentOrderId = registration.Order.Id;
                // An identical order already exists in the journal, so nothing is sent to the
                // bank. The existing entry is marked unknown and the journal modal shows its
                // current state.
                if (!registration.Created)
                {
                    await MarkSepaOrderUnknownAsync(
                        registration.Order.Id,
                        "Duplikatschutz: ein gleicher Bankauftrag ist bereits im Journal vorhanden.",
                        null);
                    LogProtocol(
                        "APP payment-duplicate; live-submission-suppressed=true; " +
                        $"state={registration.Order.State}; reference-length={registration.Order.ReferenceField.Length}",
                        (registration.Order.Id, institutionName));
                    ShowPaymentJournalModal(
                        new PaymentOutcomeAssessment(
                            registration.Order.State,
                            "Auftrag nicht erneut übertragen",
                            "Die identischen Auftragsdaten sind im Journal bereits vorhanden; das App-Protokoll bleibt nach einem App-Neustart oder kurz nach der Einreichung aktiv.",
                            true),
                        paymentCapability.Operation,
                        preparedPayment.Source.Account.DisplayName,
                        preparedPayment.Source.Account.Iban,
                        preparedPayment.Transfer.Amount,
                        preparedPayment.Transfer.Currency,
                        result: null,
                        _sepaAuthorizationDisplay,
                        null,
                        preparedPayment.Transfer.RemittanceInformation,
                        bankStatusDetails: null,
                        draft: _activeSepaPaymentDraft);
                    return;
                }
                LogProtocol(
                    $"APP payment-prepared; state={registration.Order.State}; " +
                    $"reference-length={registration.Order.ReferenceField.Length}; " +
                    $"remittance={(string.IsNullOrWhiteSpace(preparedPayment.Transfer.RemittanceInformation) ? "none" : "present")}",
                    (registration.Order.Id, institutionName));
                var result = await session.SubmitSepaCreditTransferAsync(
                    preparedPayment.Account,
                    preparedPayment.Transfer,
                    CancellationToken.None);
                LogProtocol(
                    "APP payment-post-submit; " +
                    $"outcome={result.Kind}; requirement={result.AuthenticationRequirement}; " +
                    $"response-rejected={result.RejectedAutoResponseReference is not null}",
                    (registration.Order.Id, institutionName));
                // The bank may have received the order even though its outcome could not be
                // confirmed. The order is only flagged here, never resubmitted, and processing
                // continues so the user still sees the completion view.
                if (result.OutcomeUnknown)
                {
                    await MarkSepaOrderUnknownAsync(
                        registration.Order.Id,
                        "Die Payment-Initiation kann nach der Übertragung nicht bestätigt werden; es erfolgt kein automatischer Resubmission-Versuch.",
                        result);
                }
                // This check is independent of the OutcomeUnknown check above. Both can apply to
                // the same result, in which case MarkSepaOrderUnknownAsync runs twice for the same
                // order.
                if (IsBankResponseRejection(result))
                {
                    await MarkSepaOrderUnknownAsync(
                        registration.Order.Id,
                        "Die Bankrückmeldung wurde vom Bankverbindungsmanager als fehlerhaft erkannt; BELTAFEN protokolliert sie bankseitig, anstatt die Zahlung an diesem Arbeitsplatz zu bestätigen.",
                        result);
                }

                // Each return message becomes one line. DefaultIfEmpty guarantees at least one
                // element, so Aggregate never throws on an empty sequence. Two messages "A" and
                // "B" produce "A\nB".
                var authorizationDisplay = result.ReturnMessages
                    .Select(FormatPaymentReturnMessage)
                    .DefaultIfEmpty(
                        result.Kind == FinTsPaymentSubmissionResultKind.RequiresDecoupledConfirmation
                            ? "Bitte SecureGo plus in der Banking-App bestätigen."
                            : "Eingabe kann erforderlich sein oder die Bank meldet einen Fehler.")
                    .Aggregate((left, right) => $"{left}\n{right}");
                var bankStatusDetails = BuildPaymentBankStatusDetails(result);
                var bankStatus = RenderPaymentBankStatus(bankStatusDetails);
                // The protocol records only a hash, the length and the line count of the bank
                // status, never its text.
                LogProtocol(
                    "APP payment-bank-status; " +
                    $"outcome={result.Kind}; status-hash={ComputeSensitiveHash(bankStatusDetails)}; " +
                    $"status-length={bankStatusDetails.Length}; detail-lines={CountTextLines(bankStatusDetails)}; raw-included=false",
                    (registration.Order.Id, institutionName));
                // The stored order state comes from the result kind alone. The earlier unknown
                // markings are overwritten by this update.
                var persistedState = ToPaymentOrderState(result.Kind);
                var statusGuidance = string.IsNullOrWhiteSpace(bankStatus)
                    ? "Die Bankrückmeldung liegt in der Diagnossesektion; bitte den aktuellen Kontostand prüfen."
                    : $"{bankStatus}\nBitte den aktuellen Kontostand prüfen, bevor Sie den Auftrag erneut prüfen.";

                var assessment = PaymentOutcomeEvaluator.Assess(
                    persistedState,
                    "Die Bank-Rückmeldung wurde gelesen. Lokale Umsätze und Kontostand werden aus der Bank-Rückmeldung aktualisiert.");
                await _dataStore.UpdatePaymentOrderAsync(
                    registration.Order.Id,
                    persistedState,
                    "Bankausgang: " + assessment.UserMessage,
                    null);
                _sepaAuthorizationDisplay = authorizationDisplay;
                string paymentDiagnostics = BuildPaymentTransmissionDiagnostics(result);
                // A fixed explanatory text is shown when the transmission diagnostics are empty;
                // otherwise the diagnostics are shown as they are.
                _sepaBankStatusDetails = paymentDiagnostics.Length == 0
                    ? $"{institutionName}\nBankverbindungsmanager aktiv. Die Bank-Rückmeldung wurde gelesen. Lokale Umsätze und Kontostand werden aus der Bank-Rückmeldung aktualisiert. Bankausgang: {statusGuidance} Kein automatischer Erneut-Versuch; der Kontostand wird im Rahmen der Auftragsabwicklung aufgefrischt, falls die Bank ihn eindeutig nach der Buchung liefert; Details sind im fugenlosen Bankverbindungsmanager-Protokoll und in der lokalen Umsatzbestätigung vorhanden."
                    : paymentDiagnostics;

                ShowSepaCompletion(
                    assessment,
                    preparedPayment.Transfer.EndToEndId ?? preparedPayment.Order.EndToEndId,
                    result,
                    _sepaBankStatusDetails);
            }
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or System.Security.SecurityException or FinTsClientException)
        {
            // Only an order that has already been registered is marked unknown. A failure before
            // registration, for example while connecting, leaves no journal entry to update.
            if (_activeSepaPaymentOrderId > 0)
            {
                await MarkSepaOrderUnknownAsync(
                    _activeSepaPaymentOrderId,
                    "Der Bankauftrag ist nach einem Verarbeitungsfehler nicht sicher abgeschlossen; es erfolgt keine automatische erneute Übertragung.",
                    null);
            }
            LogProtocol(
                "APP payment-failed; " +
                $"type={exception.GetType().FullName ?? exception.GetType().Name}; " +
                $"message-length={exception.Message.Length}; " +
                "sender-visible=true; " +
                "reference-included=false",
                (_activeSepaPaymentOrderId > 0 ? _activeSepaPaymentOrderId : null, institutionName));
            ShowSepaReview(preparedPayment);
            SepaReviewStatusText.Foreground = Brushes.Firebrick;
            SepaReviewStatusText.Text = exception.Message;
        }
        catch (OperationCanceledException exception)
        {
            // Handled separately from the filtered catch above because cancellation is not among
            // its listed types. It gets the same "no automatic resubmission" treatment.
            if (_activeSepaPaymentOrderId > 0)
            {
                await MarkSepaOrderUnknownAsync(
                    _activeSepaPaymentOrderId,
                    "Die Ausführung wurde abgebrochen; es erfolgt keine automatische erneute Übertragung.",
                    null);
            }
            LogProtocol(
                "APP payment-cancelled; sender-visible=true; reference-included=false",
                (_activeSepaPaymentOrderId > 0 ? _activeSepaPaymentOrderId : null, institutionName));
            ShowSepaReview(preparedPayment);
            SepaReviewStatusText.Foreground = Brushes.Firebrick;
            SepaReviewStatusText.Text = exception.Message;
        }
        finally
        {
            // Runs even on the duplicate path's early return, so basket activity and the release
            // flag are always restored.
            if (_activeSepaPaymentDraft is not null)
                await RefreshBasketActivityAsync();
            _sepaPaymentRunning = false;
            // The release button is re-enabled only when the review panel is showing again and the
            // confirmation box is still ticked, which in practice means after an error. After a
            // completion it stays disabled.
            SepaLiveReleaseButton.IsEnabled =
                SepaReviewPanel.IsVisible && SepaPaymentConfirmationBox.IsChecked == true;
        }
    }

    private System.Threading.Tasks.Task UpdateSepaAuthorizationOrderAsync(
        long? basketOrderId,
        PaymentOrderState state,
        string summary)
    {
        // Uses the basket order when an id is given, and otherwise the active payment order.
        return basketOrderId is { } orderId
            ? _dataStore.UpdatePaymentOrderAsync(orderId, state, summary, null)
            : UpdateActivePaymentOrderAsync(state, summary, null);
    }
}
