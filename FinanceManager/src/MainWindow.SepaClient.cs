/*
 * Runs the SEPA transfer workflow of the main window through four panels: entry, review,
 * processing and completion. It also keeps the step badges, processing cards and grid layout in
 * line with whichever panel is visible. A prepared payment, live or simulated, is shown for
 * review, and ticking the confirmation box enables the release button. Releasing a simulated
 * payment registers it in the journal and books it locally through the data store. Releasing a
 * live payment asks for the PIN, registers the order, opens a FinTS payment dialog, submits the
 * order with payee verification and TAN or app approval, and stores the assessed outcome. The flag
 * `_sepaPaymentRunning` blocks a second run, `_activeSepaPaymentOrderId` links any failure to its
 * journal entry, and a signature is reserved and saved before each bank call.
 */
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
    /// <summary>
    /// Uses two breakpoints. Below 860 is compact and stacks the side panels under the main
    /// content; below 700 is very compact and also narrows the label columns and drops the side
    /// margins. Example: width 800 keeps 180-wide labels and 24 margins but moves both side panels
    /// to row 1. Width 1000 keeps the two-column layout, with the entry panel capped at 920.
    /// </summary>
    private void ApplySepaResponsiveLayout(double width)
    {
        var compact = width < 860;
        var veryCompact = width < 700;
        // The panel follows the window width up to 920 and stays at 920 beyond that.
        SepaEntryPanel.Width = Math.Min(920, width);
        // The four form grids share one label column width: 130 below 700 and 180 otherwise.
        SepaAccountSelectionGrid.ColumnDefinitions[0].Width = new GridLength(
            veryCompact ? 130 : 180);

        SepaToolsGrid.ColumnDefinitions[0].Width = new GridLength(
            veryCompact ? 130 : 180);

        SepaEntryFieldsGrid.ColumnDefinitions[0].Width = new GridLength(
            veryCompact ? 130 : 180);

        SepaPaymentFieldsGrid.ColumnDefinitions[0].Width = new GridLength(
            veryCompact ? 130 : 180);

        // The 24-unit horizontal inset is removed only in the very compact layout.
        var formContentMargin = veryCompact ? new Thickness(0) : new Thickness(24, 0);
        SepaFormContentGrid.Margin = formContentMargin;
        SepaRecipientContentGrid.Margin = formContentMargin;
        SepaPaymentContentGrid.Margin = formContentMargin;

        // A stacked layout needs a second Auto row so that row 1 exists for the side panel. The
        // wide layout keeps one row and splits the columns 2:1.
        EnsureAutoRows(SepaProcessingGrid, compact ? 2 : 1);
        SepaProcessingGrid.ColumnDefinitions[0].Width = new GridLength(
            compact ? 1 : 2,
            GridUnitType.Star);
        // In compact mode column 1 collapses to zero width, so only the star-sized column 0 takes
        // space.
        SepaProcessingGrid.ColumnDefinitions[1].Width = compact
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);
        // The side panel moves between row 0, column 1 (wide) and row 1, column 0 (compact),
        // matching the row count set above.
        Grid.SetColumn(SepaProcessingSidePanel, compact ? 0 : 1);
        Grid.SetRow(SepaProcessingSidePanel, compact ? 1 : 0);

        // Same stacking as the processing grid, but the wide layout splits the columns 1:1 instead
        // of 2:1.
        EnsureAutoRows(SepaCompletionDetailsGrid, compact ? 2 : 1);
        SepaCompletionDetailsGrid.ColumnDefinitions[0].Width = new GridLength(
            1,
            GridUnitType.Star);

        SepaCompletionDetailsGrid.ColumnDefinitions[1].Width = compact
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);

        Grid.SetColumn(SepaCompletionStatusGrid, compact ? 0 : 1);
        Grid.SetRow(SepaCompletionStatusGrid, compact ? 1 : 0);

        // Step labels are derived from panel visibility, so they are refreshed whenever the layout
        // is reapplied after a panel switch.
        UpdateSepaStepLabels();
    }

    /// <summary>
    /// Appends Auto rows or removes rows from the end until exactly `count` remain. Rows that
    /// already exist keep their heights. Example: one row and count 2 adds one Auto row; three rows
    /// and count 1 removes the last two.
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
        // Visibility is checked from the last stage back to the first, so the furthest visible
        // panel wins. If none of the three later panels is visible, the entry step (1) counts as
        // current.
        var current = SepaCompletionPanel.IsVisible
            ? 4
            : SepaProcessingPanel.IsVisible
                ? 3
                : SepaReviewPanel.IsVisible
                    ? 2
                    : 1;

        // Each step before the current one shows a check mark and a past-tense label. Step 4 never
        // gets one because `current` tops out at 4.
        SepaStep1Text.Text = current > 1 ? "✓  Erstellt" : "1  Erstellen";
        SepaStep2Text.Text = current > 2 ? "✓  Geprüft" : "2  Prüfen";
        SepaStep3Text.Text = current > 3 ? "✓  Übermittelt" : "3  Übermitteln";
        SepaStep4Text.Text = "4  Ergebnis";
    }

    /// <summary>
    /// `stage` is 1-based: badge `stage - 1` becomes active and every badge before it becomes
    /// complete. Example: stage 3 marks badges 0 and 1 complete, makes badge 2 active and leaves
    /// badge 3 plain. Stage 0 leaves all four plain.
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
    /// Returns null when no bank code can be taken from the IBAN. Otherwise it searches the
    /// simulation bank records merged with the loaded FinDS records (an empty set when no directory
    /// is loaded) and returns the first record whose bank code matches ordinally.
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

    /// <summary>
    /// Switches to the review panel and fills every field from the prepared live payment. The
    /// confirmation box is unchecked and the release button disabled at the end, so each display of
    /// the review needs a fresh confirmation through the checkbox handler.
    /// </summary>
    private void ShowSepaReview(SepaPreparedPayment payment)
    {
        var transfer = payment.Transfer;

        SepaEntryPanel.IsVisible = false;
        SepaProcessingPanel.IsVisible = false;
        SepaCompletionPanel.IsVisible = false;
        SepaReviewPanel.IsVisible = true;
        SetSepaWorkflowStage(2);

        // The review label depends only on the operation type the bank capability selected; every
        // other operation is shown as a standard transfer.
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
        // The bank code is read straight from the IBAN as well as through the directory lookup. A
        // code can therefore be shown even when no directory record matches; the BIC then falls
        // back to the "not in stock" text.
        var creditorBank = ResolveSepaCreditorBank(transfer.CreditorIban);
        GermanIban.TryGetBankCode(transfer.CreditorIban, out var creditorBankCode, out _);
        SepaReviewCreditorBankCodeText.Text = string.IsNullOrWhiteSpace(creditorBankCode)
            ? "Nicht ermittelt"
            : creditorBankCode;
        SepaReviewCreditorBicText.Text = string.IsNullOrWhiteSpace(creditorBank?.Bic)
            ? "Nicht im FinDS-Bestand"
            : creditorBank.Bic;
        // The institution name falls back first to the institution text from the entry form and
        // then to "Nicht ermittelt".
        SepaReviewCreditorBankText.Text = creditorBank?.InstitutionName
            ?? SepaInstitutionText.Text
            ?? "Nicht ermittelt";
        // `N2` uses the current culture, so 1234.5 appears as "1.234,50" under a German culture
        // and "1,234.50" under an English one.
        SepaReviewAmountText.Text = $"{transfer.Amount:N2} {transfer.Currency}";
        SepaReviewPurposeText.Text = string.IsNullOrWhiteSpace(transfer.RemittanceInformation)
            ? "Kein Verwendungszweck"
            : transfer.RemittanceInformation;
        SepaReviewExecutionText.Text = payment.Capability.Operation == FinTsPaymentOperationType.InstantPayment
            ? "Sofort als Echtzeitüberweisung"
            : "Sofort als Standardüberweisung";
        // This text comes from the stored bank parameters only; the actual payee check happens
        // later in the bank dialog.
        SepaReviewVopText.Text = payment.Capability.Vop.IsApplicable
            ? "Die Bank sieht eine Empfängerprüfung vor. Das Ergebnis wird erst im realen Bankdialog ermittelt."
            : "Laut den gespeicherten Bankparametern ist für diesen Auftrag keine Empfängerprüfung vorgesehen.";
        // The preview text is also what the copy button puts on the clipboard.
        SepaTransmissionPreviewText.Text = BuildSepaTransmissionPreview(payment);

        SepaPaymentConfirmationBox.IsChecked = false;
        SepaReviewStatusText.Foreground = Brushes.SeaGreen;
        SepaReviewStatusText.Text =
            "Alle Angaben wurden lokal geprüft. Es wurde noch nichts an die Bank gesendet.";
        SetSepaPaymentBusy(false, null);
        SepaLiveReleaseButton.Content = "Prüfen und freigeben  ›";
        SepaLiveReleaseButton.IsEnabled = false;
        // Reapplies the layout at the current width so the rows, columns and step labels match the
        // panel that is now visible.
        ApplySepaResponsiveLayout(SepaWorkflowLayout.Bounds.Width);
    }

    /// <summary>
    /// Mirrors the live review for a simulated payment. It differs in the type and execution
    /// labels, a fixed payee-check text, goldenrod status text, the busy panel being hidden
    /// directly and the release button caption. The checkbox is also reset here, so the simulation
    /// needs its own confirmation.
    /// </summary>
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
        // The simulated preview states that nothing goes to a bank and lists no execution line.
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

    /// <summary>
    /// Shows workflow step 3 and processing card index 1, the connection card, as active. This
    /// leaves the "prepared" card complete before any network step begins.
    /// </summary>
    private void ShowSepaProcessing(string message)
    {
        SepaEntryPanel.IsVisible = false;
        SepaReviewPanel.IsVisible = false;
        SepaCompletionPanel.IsVisible = false;
        SepaProcessingPanel.IsVisible = true;
        // Resets both processing texts so that nothing from an earlier run stays visible.
        SepaProcessingAuthorizationText.Text = "Bankanforderung wird ermittelt …";
        SepaProcessingStatusText.Text = "Noch keine Bankrückmeldung empfangen.";
        SetSepaWorkflowStage(3);
        SetSepaProcessingStage(1, message);
        ApplySepaResponsiveLayout(SepaWorkflowLayout.Bounds.Width);
    }

    /// <summary>
    /// `activeStage` is a 0-based index into the five cards, unlike the 1-based workflow stage.
    /// Example: activeStage 2 shows ✓ on cards 0 and 1 and "…" on card 2, and numbers "4" and "5"
    /// in gray on cards 3 and 4. The busy panel is always shown with the given message.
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
            // Cards up to and including the active one are green; later cards are gray.
            icons[index].Foreground = index <= activeStage ? Brushes.SeaGreen : Brushes.Gray;
        }

        SepaPaymentBusyPanel.IsVisible = true;
        SepaPaymentBusyText.Text = message;
    }

    private static string BuildBankStatusDetails(FinTsKnownAccessProbeResult result)
    {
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

        // With no messages at all a fixed explanation is returned and the evaluator is not called.
        if (messages.Length == 0)
        {
            return
                "Die Bank hat keine zusätzliche FinTS-Rückmeldung geliefert. Weitere technische Einzelheiten stehen im geschützten Protokoll.";
        }

        return FormatBankFeedbackAssessment(BankFeedbackEvaluator.Evaluate(messages, null));
    }

    private static string FormatBankFeedbackAssessment(BankFeedbackAssessment assessment)
    {
        // Without a bank response only the customer explanation is returned, with no title and no
        // message lines.
        if (!assessment.HasBankResponse)
            return assessment.CustomerExplanation;

        // Each message becomes one line: role, code and text. The lines follow the title and
        // explanation after a blank line.
        var technicalMessages = assessment.AllMessages.Select(item =>
            $"{FormatRole(item.Role)}: {item.Message.Code}  {item.Message.Text}");
        return
            $"{assessment.CustomerTitle}\n{assessment.CustomerExplanation}\n\n{string.Join("\n", technicalMessages)}";
    }

    private static string FormatBankFeedbackDetails(
        BankFeedbackAssessment assessment,
        string institutionName)
    {
        // A blank institution name is shown as "Bank"; otherwise the name is trimmed and put on
        // the first line above one line per message code and text.
        var displayBankName = string.IsNullOrWhiteSpace(institutionName)
            ? "Bank"
            : institutionName.Trim();
        var technicalMessages = assessment.AllMessages.Select(item =>
            $"{item.Message.Code} – {item.Message.Text}");
        return
            $"{displayBankName}\n{string.Join("\n", technicalMessages)}";
    }

    /// <summary>
    /// Builds a readable summary for the review panel. It is plain text, not the message sent to
    /// the bank.
    /// </summary>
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

    /// <summary>
    /// The handler is async void, as an event handler must be. Without a top-level clipboard it
    /// returns silently and the status text stays unchanged. An empty preview is copied as an empty
    /// string.
    /// </summary>
    private async void CopySepaTransmissionPreview_OnClick(
        object? sender,
        RoutedEventArgs e)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;

        if (clipboard is null)
            return;

        await clipboard.SetTextAsync(SepaTransmissionPreviewText.Text ?? string.Empty);
        // The status changes only after the clipboard write has finished.
        SepaReviewStatusText.Foreground = Brushes.SeaGreen;
        SepaReviewStatusText.Text =
            "Die Zahlungsübersicht wurde kopiert. Es wurde nichts an die Bank gesendet.";
    }

    private void SepaPaymentConfirmation_OnIsCheckedChanged(
        object? sender,
        RoutedEventArgs e)
    {
        // The handler does nothing while neither a live nor a simulated payment is prepared, so
        // unchecking the box elsewhere produces no status text.
        if (_preparedSepaPayment is null && _preparedSimulatedSepaPayment is null)
            return;

        var confirmed = SepaPaymentConfirmationBox.IsChecked == true;
        // The button stays disabled during a running payment even when the box is checked. The
        // finally blocks re-evaluate it once the run ends.
        SepaLiveReleaseButton.IsEnabled = confirmed && !_sepaPaymentRunning;
        SepaReviewStatusText.Foreground = confirmed
            ? Brushes.DarkGoldenrod
            : Brushes.SeaGreen;
        // When a simulated payment is prepared, its texts take precedence over the live ones.
        SepaReviewStatusText.Text = _preparedSimulatedSepaPayment is not null
            ? confirmed
                ? "Kontrolle bestätigt. Der nächste Klick führt ausschließlich die lokale Simulation aus."
                : "Simulation: Es findet keine Anmeldung und keine Übertragung an eine Bank statt."
            : confirmed
                ? "Kontrolle bestätigt. Der nächste Klick startet den zahlungswirksamen Bankdialog."
                : "Der Auftrag ist lokal vorbereitet. Bitte Empfänger, IBAN und Betrag kontrollieren.";
    }

    /// <summary>
    /// Runs a prepared simulation and skips the call when a payment is already running. Only
    /// `InvalidOperationException` and `SqliteException` return to the simulated review with the
    /// error text; any other exception propagates to the caller.
    /// </summary>
    private async System.Threading.Tasks.Task ExecuteSimulatedSepaPaymentAsync(
        SimulatedSepaPreparedPayment payment,
        PaymentBasketDraft? draft)
    {
        if (_sepaPaymentRunning)
            return;

        _sepaPaymentRunning = true;
        // The order id is reset first so that no id from an earlier run is carried into this one.
        _activeSepaPaymentOrderId = 0;
        try
        {
            ShowSepaProcessing(
                "Der Simulationsauftrag wird ausschließlich lokal verarbeitet …");
            SepaProcessingAuthorizationText.Text = "Simulation – ohne PIN/TAN";
            SepaProcessingStatusText.Text =
                "Es wird keine Verbindung zu einer Bank hergestellt.";
            // Card index 2, the transmit card, becomes active; no network access takes place in
            // this path.
            SetSepaProcessingStage(
                2,
                "Keine Bankverbindung erforderlich – Netzwerkzugriff bleibt deaktiviert …");

            // A duplicate or a failed booking throws here, before the completion view is reached.
            var (orderId, reference) = await BookSimulatedSepaPaymentAsync(payment, draft);
            _activeSepaPaymentOrderId = orderId;
            // The accounts are read again so the form shows the sender's balance after the booking.
            await RenderSepaTransferPageAsync();
            // Index 4 makes the response card active and marks the first four cards complete.
            SetSepaProcessingStage(4, "Simulierter Umsatz und Kontostand wurden lokal gespeichert …");
            _sepaAuthorizationDisplay = "Simulation – ohne PIN/TAN";
            // A null destination means the recipient is outside the simulation accounts, so only
            // the sender is debited. With a destination, both sides are booked.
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
            // The basket is refreshed only when the payment came from a draft. After a successful
            // run the completion panel is visible, so the button ends up disabled.
            if (draft is not null)
                await RefreshBasketActivityAsync();
            _sepaPaymentRunning = false;
            SepaLiveReleaseButton.IsEnabled = SepaReviewPanel.IsVisible &&
                SepaPaymentConfirmationBox.IsChecked == true;
        }
    }

    /// <summary>
    /// Registers the order, then books it. A registration that finds an identical order throws
    /// before anything is logged or booked, so the duplicate's stored state is left unchanged.
    /// </summary>
    private async System.Threading.Tasks.Task<(long OrderId, string Reference)> BookSimulatedSepaPaymentAsync(
        SimulatedSepaPreparedPayment payment,
        PaymentBasketDraft? draft)
    {
        var registration = await RegisterSepaPaymentAsync(payment.Order, draft);
        if (!registration.Created)
        {
            throw new InvalidOperationException(
                $"Duplikatschutz: Ein gleicher Simulationsauftrag ist bereits als " +
                $"{FormatPaymentOrderState(registration.Order)} gespeichert.");
        }

        // The context pairs the journal order id with the institution name for every protocol
        // entry of this booking.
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
            // The order id is zero-padded to at least eight digits. For example, id 42 gives
            // "FM-SIM-00000042", and longer ids are not shortened.
            var reference = $"FM-SIM-{registration.Order.Id:D8}";
            // The booking date is the local calendar date of the UTC timestamp, and it is used as
            // both booking and value date.
            var bookingDate = DateOnly.FromDateTime(now.LocalDateTime);
            // The debit side names the creditor as counterparty and is tagged as internal only
            // when a destination account exists.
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
            // The credit side exists only for an internal destination. Its counterparty name falls
            // back from the owner name to the FinTS primary name and then to the account name.
            if (payment.Destination?.Account is { } destinationAccount)
            {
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

            // Passes both bookings, the timestamp and the order id in a single data store call.
            // For an external recipient the destination id and credit booking are null.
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
            // The order is marked failed before the exception is rethrown, so the caller can show
            // the review with the message.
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
        // Whether this is a simulation is decided by the prepared simulated payment; preparing
        // either kind clears the other, so a prepared live payment is never sent here.
        if (_preparedSimulatedSepaPayment is not null)
        {
            var simulatedPayment = _preparedSimulatedSepaPayment;
            if (simulatedPayment is null)
                return;

            // The draft is cleared once the simulation call returns, whether the simulation
            // succeeded or failed.
            await ExecuteSimulatedSepaPaymentAsync(
                simulatedPayment,
                _editingBasketDraft);
            _editingBasketDraft = null;
            return;
        }

        // Returns without effect when nothing live is prepared or a payment is already running.
        var preparedPayment = _preparedSepaPayment;
        if (preparedPayment is null || _sepaPaymentRunning)
        {
            return;
        }

        // The payment details are read into locals once, so the whole run uses the values captured
        // at the click.
        var paymentCapability = preparedPayment.Capability;
        var access = preparedPayment.Source.Access;
        var institutionName = access.InstitutionName;
        var activeDraft = _editingBasketDraft;

        _sepaPaymentRunning = true;
        _activeSepaPaymentOrderId = 0;
        _sepaAuthorizationDisplay = "Noch nicht ermittelt";
        // `paymentDialogOpened` decides how a failure is recorded. `pin` starts as an empty array
        // so the finally block can clear it even when no PIN was entered.
        var paymentDialogOpened = false;
        var pin = Array.Empty<char>();
        try
        {
            ShowSepaProcessing(
                "Der Auftrag wird an die Bank übertragen. Bitte diesen Dialog nicht wiederholt starten.");
            var (profile, _, method) = await LoadFinTsAccessAsync(access);
            // Redactions are set from the access's user and customer ids before the first protocol
            // entry of this run.
            _protocolRedactions = [access.UserId, access.CustomerId];
            // A null result means the PIN entry was cancelled. The exception reaches the
            // cancellation handler while the order id is still 0, so no journal entry is updated.
            var credentials = await RequestFinTsPinAsync(access, method, "payment", "Überweisung bei der Bank freigeben")
                ?? throw new OperationCanceledException("Die PIN-Eingabe wurde abgebrochen. Es wurde nichts an die Bank gesendet.");
            pin = credentials.Pin;
            LogProtocol(
                "APP session-start; operation=payment; " +
                $"bank-code={access.BankCode}; usage=bank-allowed; raw-messages=false; " +
                "secrets=false",
                (null, institutionName));
            LogProtocol(
                $"APP payment-policy-applied; {DescribePaymentPolicy(paymentCapability)}; " +
                "client-instance=new",
                (null, institutionName));
            // Registration happens once the PIN is at hand and right before the first bank
            // contact, so a cancelled PIN entry leaves no journal entry behind. Once it succeeds,
            // any later exception marks this order as unknown instead of leaving it pending.
            var registration = await RegisterSepaPaymentAsync(
                PaymentOrderRecord.Create(
                    access.Id,
                    preparedPayment.Payment,
                    preparedPayment.Transfer,
                    preparedPayment.ProcessingDate,
                    DateTimeOffset.UtcNow,
                    SepaCreditorNameBox.Text),
                activeDraft);
            // The order id is stored in the field so that the catch blocks and
            // `MarkFailedSepaOrderAsync` can find the registered order.
            _activeSepaPaymentOrderId = registration.Order.Id;
            // An identical order already exists in the journal, so nothing is sent to the bank.
            // The existing entry is marked unknown and the completion view shows its current state.
            if (!registration.Created)
            {
                await MarkSepaOrderUnknownAsync(
                    registration.Order.Id,
                    "Duplikatschutz: ein gleicher Bankauftrag ist bereits im Journal vorhanden.",
                    null);
                LogProtocol(
                    "APP payment-not-submitted; reason=duplicate; live-submission-suppressed=true; " +
                    $"state={registration.Order.State}; reference-length={registration.Order.RemittanceInformation.Length}",
                    (registration.Order.Id, institutionName));
                ShowSepaCompletion(
                    new PaymentOutcomeAssessment(
                        registration.Order.State,
                        "Auftrag nicht erneut übertragen",
                        "Die identischen Auftragsdaten sind im Journal bereits vorhanden; das App-Protokoll bleibt nach einem App-Neustart oder kurz nach der Einreichung aktiv.",
                        true),
                    registration.Order.EndToEndId,
                    registration.Order.BankReference);
                return;
            }
            // The protocol records only the length of the reference and whether remittance text is
            // present, not the text itself.
            LogProtocol(
                $"APP payment-prepared; state={registration.Order.State}; " +
                $"reference-length={registration.Order.RemittanceInformation.Length}; " +
                $"remittance={(string.IsNullOrWhiteSpace(preparedPayment.Transfer.RemittanceInformation) ? "none" : "present")}",
                (registration.Order.Id, institutionName));

            SetSepaProcessingStage(1, "Die Verbindung zur Bank wird aufgebaut …");
            // `Timeout.InfiniteTimeSpan` turns off the client's own timeout, by default 100
            // seconds, for every bank request of this dialog. The client is disposed when the
            // method ends.
            using var httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            var probe = CreateKnownAccessProbe(CreateTransport(httpClient));
            var options = CreateOptions(access, access.TanMethod);
            // The flag is set only after the dialog has opened, so a failure during opening is
            // recorded as not submitted.
            var dialog = await OpenFinTsPaymentDialogAsync(probe, options, profile, pin, method, access.TanMethod);
            paymentDialogOpened = true;
            SetSepaProcessingStage(2, "Empfängerprüfung und Auftrag werden an die Bank übermittelt …");
            // Passes null for `basketOrderId`, so authorization updates go to the active order.
            var outcome = await ExecuteFinTsPaymentAsync(
                probe, options, dialog, pin, preparedPayment, method, registration.Order.Id, null);
            var result = outcome.Result;
            // The dialog is closed before the decision is checked, so it is ended even when the
            // order goes back to the form.
            await CloseFinTsPaymentDialogAsync(probe, result, pin, access);
            // The PIN is saved only when the user asked for it and initialization succeeded.
            if (credentials.SaveEnteredPin && result.InitializationStatus == FinTsInitializationEvaluationStatus.Succeeded)
            {
                _secretStore.Save(GetSecretKey(access.Id), pin);
            }

            // A close match or no match that the user did not release goes back to the form; the
            // order was not authorized at the bank.
            if (outcome.Decision is { } decision)
            {
                LogProtocol(
                    $"APP payment-not-submitted; reason=vop-mismatch; decision={decision.Action}",
                    (registration.Order.Id, institutionName));
                // The bank's suggested name is passed on only for the suggestion action. The
                // stored result code falls back to NoMatch when the evaluation has none.
                await ReturnSepaMismatchToFormAsync(
                    decision.Action == VopMismatchAction.UseBankSuggestion ? decision.SuggestedName : null,
                    decision.Action switch
                    {
                        VopMismatchAction.UseBankSuggestion =>
                            "Der Namensvorschlag der Bank wurde übernommen. Bitte den Auftrag erneut prüfen und freigeben.",
                        VopMismatchAction.Correct =>
                            "Bitte Empfängername und IBAN prüfen und korrigieren. Der Auftrag wurde nicht freigegeben.",
                        _ => "Der Auftrag wurde nach der Empfängerprüfung zurückgestellt und nicht freigegeben."
                    },
                    decision.Action.ToString(),
                    outcome.Evaluation?.OverallResultCode?.ToString() ?? FinTsVopResultCode.NoMatch.ToString());
                return;
            }

            // A payee check that needed no decision is kept with the order as released; a
            // mismatch released despite the check was stored with that decision.
            if (!outcome.MismatchAuthorized)
                await PersistActiveVopEvaluationAsync(outcome.Evaluation, "Released");

            // Index 4 marks the response card active while the result is assessed.
            SetSepaProcessingStage(4, "Die Bankrückmeldung wird ausgewertet …");
            if (result.VopAuthorizationState == FinTsVopDecoupledAuthorizationState.Blocked)
            {
                await MarkSepaOrderUnknownAsync(
                    registration.Order.Id,
                    "Die Payment-Initiation kann nach der Übertragung nicht bestätigt werden; es erfolgt kein automatischer Resubmission-Versuch.",
                    result);
            }
            // This check is independent of the check above. Both can apply to the same result, in
            // which case MarkSepaOrderUnknownAsync runs twice for the same order.
            if (IsBankResponseRejection(result))
            {
                await MarkSepaOrderUnknownAsync(
                    registration.Order.Id,
                    "Die Bankrückmeldung wurde vom Bankverbindungsmanager als fehlerhaft erkannt; IXBAN protokolliert sie bankseitig, anstatt die Zahlung an diesem Arbeitsplatz zu bestätigen.",
                    result);
            }

            // Each authorization return message becomes one line. `DefaultIfEmpty` supplies one
            // fallback line, so `Aggregate` always has at least one element and never throws on an
            // empty sequence.
            var authorizationDisplay = (result.VopAuthorizationReturnMessages ?? [])
                .Select(FormatPaymentReturnMessage)
                .DefaultIfEmpty(
                    method.Capability.IsDecoupled
                        ? "Freigabe in der Banking-App angefordert."
                        : "Eingabe kann erforderlich sein oder die Bank meldet einen Fehler.")
                .Aggregate((left, right) => $"{left}\n{right}");
            // The protocol gets a hash, a length and a line count of the details instead of the
            // text.
            var bankStatusDetails = BuildBankStatusDetails(result);
            LogProtocol(
                "APP payment-bank-status; " +
                $"outcome={result.VopAuthorizationState}; status-hash={ComputeSensitiveHash(bankStatusDetails)}; " +
                $"status-length={bankStatusDetails.Length}; detail-lines={CountTextLines(bankStatusDetails)}; raw-included=false",
                (registration.Order.Id, institutionName));
            // The stored order state comes from the assessment of the bank's answer. The earlier
            // unknown markings are overwritten by this update.
            var assessment = AssessFinTsPayment(preparedPayment, result, outcome.Evaluation, outcome.MismatchAuthorized);
            await _dataStore.UpdatePaymentOrderAsync(
                registration.Order.Id,
                assessment.State,
                "Bankausgang: " + assessment.Message,
                result.InstantPaymentOrderId);
            LogPaymentOutcome(result, preparedPayment.Payment.RequestCode, assessment, (registration.Order.Id, institutionName));
            _sepaAuthorizationDisplay = authorizationDisplay;
            // The institution name goes on the first line of the details shown on the completion
            // panel.
            _sepaBankStatusDetails = $"{institutionName}\n{bankStatusDetails}";

            ShowSepaCompletion(
                assessment,
                preparedPayment.Payment.EndToEndId,
                result.InstantPaymentOrderId,
                _sepaBankStatusDetails);
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or System.Security.SecurityException or HttpRequestException
                or IOException or FormatException or ArgumentException or SqliteException
                or System.ComponentModel.Win32Exception)
        {
            // Only an order that has already been registered is marked. A failure before
            // registration, for example while loading the access, leaves no journal entry to update.
            if (_activeSepaPaymentOrderId > 0)
            {
                await MarkFailedSepaOrderAsync(
                    paymentDialogOpened,
                    "Der Bankauftrag ist nach einem Verarbeitungsfehler nicht sicher abgeschlossen; es erfolgt keine automatische erneute Übertragung.");
            }
            LogProtocol(
                "APP payment-failed; " +
                $"type={exception.GetType().FullName ?? exception.GetType().Name}; " +
                $"message-length={exception.Message.Length}; " +
                "sender-visible=true; " +
                "reference-included=false",
                (_activeSepaPaymentOrderId > 0 ? _activeSepaPaymentOrderId : null, institutionName));
            // Showing the review again unchecks the confirmation box, so a new attempt needs a new
            // confirmation.
            ShowSepaReview(preparedPayment);
            SepaReviewStatusText.Foreground = Brushes.Firebrick;
            SepaReviewStatusText.Text = BuildCurrentBankFailureText(exception, institutionName);
        }
        catch (OperationCanceledException exception)
        {
            if (_activeSepaPaymentOrderId > 0)
            {
                // `MarkFailedSepaOrderAsync` records the order as not submitted if the dialog
                // never opened, and as unknown once it had.
                await MarkFailedSepaOrderAsync(
                    paymentDialogOpened,
                    "Die Ausführung wurde abgebrochen; es erfolgt keine automatische erneute Übertragung.");
            }
            LogProtocol(
                "APP payment-failed; reason=cancelled; sender-visible=true; reference-included=false",
                (_activeSepaPaymentOrderId > 0 ? _activeSepaPaymentOrderId : null, institutionName));
            ShowSepaReview(preparedPayment);
            SepaReviewStatusText.Foreground = Brushes.Firebrick;
            SepaReviewStatusText.Text = exception.Message;
        }
        finally
        {
            // The PIN array is cleared on every path, including an early return for a duplicate or
            // a mismatch.
            ClearSecret(pin);
            if (activeDraft is not null)
                await RefreshBasketActivityAsync();
            _sepaPaymentRunning = false;
            // The button is enabled again only when the run ended back on the review panel and the
            // box is checked. Because `ShowSepaReview` unchecks the box, it stays disabled after a
            // failure until the user confirms again.
            SepaLiveReleaseButton.IsEnabled =
                SepaReviewPanel.IsVisible && SepaPaymentConfirmationBox.IsChecked == true;
        }
    }

    /// <summary>
    /// Reserves a signature, opens a payment dialog at the bank and completes a strong
    /// authentication the login may ask for. The returned result carries the open dialog.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> OpenFinTsPaymentDialogAsync(
        FinTsKnownAccessProbe probe,
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile profile,
        char[] pin,
        TanMethodOption method,
        string tanMethod)
    {
        // The reserved profile is saved before the bank call. The profile the bank returns is then
        // stored against that reservation.
        var reserved = ReserveSignature(profile, tanMethod);
        await _dataStore.SaveProfileAsync(reserved);
        var result = await probe.OpenPaymentDialogAsync(options, profile, pin);
        await PersistReservedPaymentProfileAsync(result.BankAccessProfile, reserved, tanMethod);
        // A strong-authentication step requested by the login completes here with the same
        // reserved profile.
        result = await ContinueKnownAccessScaAsync(probe, result, pin, method, reserved);
        // A result without a payment dialog throws `InvalidOperationException`. Because the
        // caller's flag is still unset, the order is marked not submitted.
        return result.PaymentDialog is not null
            ? result
            : throw new InvalidOperationException("Die Bank hat den Zahlungsdialog nicht geöffnet. Es wurde kein Auftrag gesendet.");
    }

    /// <summary>
    /// Sends one confirmed payment in the open dialog: payee verification, then TAN or app
    /// approval, then the status of an instant payment. A close match or no match opens the
    /// mismatch window; only the decision to proceed sends the order once more, bound to exactly
    /// the result the user saw. Any other decision is returned for the caller to carry out.
    /// </summary>
    private async Task<(FinTsKnownAccessProbeResult Result, VopMismatchDecision? Decision, FinTsVopResponseEvaluation? Evaluation, bool MismatchAuthorized)> ExecuteFinTsPaymentAsync(
        FinTsKnownAccessProbe probe,
        FinTsReadOnlyProbeOptions options,
        FinTsKnownAccessProbeResult dialog,
        char[] pin,
        SepaPreparedPayment payment,
        TanMethodOption method,
        long orderId,
        long? basketOrderId)
    {
        var access = payment.Source.Access;
        // The authorization is bound to the payment's fingerprint, so it covers exactly the
        // prepared payment.
        var authorization = FinTsConfirmedPaymentAuthorization.Confirm(payment.Payment, payment.Payment.Fingerprint);
        // A new signature is reserved for the submission and saved before the bank sees it.
        var reserved = ReserveSignature(dialog.BankAccessProfile, access.TanMethod);
        await _dataStore.SaveProfileAsync(reserved);
        var result = await probe.SubmitPaymentInDialogAsync(dialog.PaymentDialog!, pin, payment.Payment, authorization);
        await PersistReservedPaymentProfileAsync(result.BankAccessProfile, reserved, access.TanMethod);
        var mismatchAuthorized = false;
        if (TryGetUnconfirmedVopMismatch(result, out var evaluation))
        {
            // Closing the window without a choice is treated as a Defer decision.
            var decision = await new VopMismatchDecisionWindow(
                        evaluation!,
                        payment.Transfer.CreditorName,
                        payment.Transfer.CreditorIban,
                        payment.Payment.SupportsAuthorizationAfterMismatch)
                    .ShowDialog<VopMismatchDecision?>(this)
                ?? new VopMismatchDecision(VopMismatchAction.Defer);
            LogProtocol(
                $"APP vop-mismatch-decision; result={evaluation!.OverallResultCode}; decision={decision.Action}",
                (orderId, access.InstitutionName));
            if (decision.Action != VopMismatchAction.ProceedDespiteMismatch)
            {
                // The caller carries out any decision other than proceeding, returning the order
                // to the form; the mismatch is not marked as authorized.
                return (result, decision, evaluation, false);
            }

            // The check result, the differing name and the decision are stored with the order
            // before it is sent again.
            await _dataStore.UpdatePaymentOrderVopAsync(
                orderId,
                evaluation.OverallResultCode?.ToString() ?? FinTsVopResultCode.NoMatch.ToString(),
                evaluation.SingleResult?.DifferentName,
                decision.Action.ToString(),
                DateTimeOffset.UtcNow);
            // The first dialog ended before any authorization, so the order goes out once more in
            // a new dialog together with the confirmation of exactly this result.
            var mismatch = FinTsConfirmedVopMismatchAuthorization.Confirm(payment.Payment, evaluation, payment.Payment.Fingerprint);
            // The latest stored profile is preferred for the new reservation. The profile from the
            // result is used when none is stored.
            var profile = await _dataStore.TryLoadBankAccessProfileAsync(result.BankAccessProfile.Identity)
                ?? result.BankAccessProfile;
            reserved = ReserveSignature(profile, access.TanMethod);
            await _dataStore.SaveProfileAsync(reserved);
            result = await probe.BeginVopPaymentAuthorizationAfterMismatchAsync(
                options, profile, pin, payment.Payment, authorization, mismatch);
            await PersistReservedPaymentProfileAsync(result.BankAccessProfile, reserved, access.TanMethod);
            mismatchAuthorized = true;
        }

        // At most one continuation runs: photo TAN takes precedence over an app approval.
        if (result.TanContinuation is { } continuation)
        {
            result = await ContinueSepaPhotoTanAsync(probe, result, continuation, pin, payment, method, reserved, basketOrderId);
        }
        else if (result.VopDecoupledContinuation is { } decoupled)
        {
            result = await ContinueSepaPushTanAsync(probe, result, decoupled, pin, payment, method, reserved, basketOrderId);
        }

        // The basket flag is true only when a basket order id was given.
        if (result.InstantPaymentVerificationContinuation is not null)
        {
            result = await VerifyBasketInstantPaymentAsync(probe, result, pin, reserved, access, orderId, basketOrderId.HasValue);
        }

        // The polling response's evaluation is preferred over the first bank response; without
        // either, the mismatch evaluation seen by the user is returned.
        return (result, null, (result.VopPollingResponse ?? result.VopBankResponse)?.VopEvaluation ?? evaluation, mismatchAuthorized);
    }

    private static PaymentOutcomeAssessment AssessFinTsPayment(
        SepaPreparedPayment payment,
        FinTsKnownAccessProbeResult result,
        FinTsVopResponseEvaluation? evaluation,
        bool mismatchAuthorized)
    {
        // The evaluation is passed on with the null-forgiving operator. The evaluator's result is
        // used unless the override below applies.
        var assessment = PaymentOutcomeEvaluator.Evaluate(
            payment.Payment.RequestCode,
            evaluation!,
            result.VopAuthorizationState,
            result.InstantPaymentStatusRequestSent,
            result.InstantPaymentOrderId,
            mismatchAuthorized,
            result.VopBankResponse);
        // A dialog the bank ended before any authorization never carried the order out.
        return assessment.State == PaymentOrderState.OutcomeUnknown && result.VopStoppedBeforeAuthorization
            ? new PaymentOutcomeAssessment(
                PaymentOrderState.NotSubmitted,
                "Auftrag nicht freigegeben",
                "Die Empfängerprüfung der Bank ließ keine Freigabe zu. Der Auftrag wurde nicht ausgeführt und kann nach Prüfung neu erstellt werden.",
                false)
            : assessment;
    }

    /// <summary>
    /// Before the payment dialog is open no part of the order has gone to the bank, so it is marked
    /// not submitted and may be sent again; after that its outcome is unknown.
    /// </summary>
    private Task MarkFailedSepaOrderAsync(bool paymentDialogOpened, string unknownSummary) =>
        paymentDialogOpened
            ? MarkSepaOrderUnknownAsync(_activeSepaPaymentOrderId, unknownSummary, null)
            : UpdateActivePaymentOrderAsync(
                PaymentOrderState.NotSubmitted,
                "Der Zahlungsdialog der Bank wurde nicht geöffnet; der Auftrag wurde nicht gesendet.");

    /// <summary>
    /// Records the order as unknown, with the instant-payment order id when a result is given, and
    /// adds a local test entry naming the state.
    /// </summary>
    private async Task MarkSepaOrderUnknownAsync(long orderId, string summary, FinTsKnownAccessProbeResult? result)
    {
        await _dataStore.UpdatePaymentOrderAsync(
            orderId,
            PaymentOrderState.OutcomeUnknown,
            summary,
            result?.InstantPaymentOrderId);
        LogLocalSepaTest("Auftragsjournal: " + FormatPaymentOrderState(PaymentOrderState.OutcomeUnknown));
    }

    /// <summary>
    /// True when the client could not accept the bank's answer to the payment message: no, several
    /// or unreadable payee-verification results, or a result bound to another payment.
    /// </summary>
    private static bool IsBankResponseRejection(FinTsKnownAccessProbeResult result) =>
        result.VopBankResponse?.Status is FinTsVopBankResponseEvaluationStatus.AmbiguousVopResponse
            or FinTsVopBankResponseEvaluationStatus.AmbiguousTanChallenge
            or FinTsVopBankResponseEvaluationStatus.BindingMismatch
            or FinTsVopBankResponseEvaluationStatus.InvalidResponse;

    /// <summary>
    /// Example line: "request=…; version=none; …; vop=false", where a missing segment version or
    /// pain format prints "none" and the payee-check flag is lowercased.
    /// </summary>
    private static string DescribePaymentPolicy(FinTsPaymentCapability capability) =>
        $"request={capability.RequestCode.Value}; version={capability.SelectedSegmentVersion?.ToString(CultureInfo.InvariantCulture) ?? "none"}; " +
        $"pain={capability.PreferredPainFormat ?? "none"}; pin-tan={capability.PinTanRequirement}; vop={capability.Vop.IsApplicable.ToString().ToLowerInvariant()}";

    private static string FormatPaymentReturnMessage(FinTsReturnMessage message) =>
        $"{message.Code}  {message.Text}";

    /// <summary>
    /// The first 16 hex characters of the SHA-256 of the text, enough to tell two protocol
    /// entries apart without revealing their content.
    /// </summary>
    private static string ComputeSensitiveHash(string value) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)))[..16];

    /// <summary>
    /// An empty string counts as 0 lines. "a\nb" counts as 2, and so does "a\n", because the
    /// trailing newline adds an empty part.
    /// </summary>
    private static int CountTextLines(string value) =>
        value.Length == 0 ? 0 : value.Split('\n').Length;

    private System.Threading.Tasks.Task UpdateSepaAuthorizationOrderAsync(
        long? basketOrderId,
        PaymentOrderState state,
        string summary)
    {
        // With a basket order id, that order is updated directly. Otherwise the update goes to the
        // active order without an instant-payment id.
        return basketOrderId is { } orderId
            ? _dataStore.UpdatePaymentOrderAsync(orderId, state, summary, null)
            : UpdateActivePaymentOrderAsync(state, summary, null);
    }
}
