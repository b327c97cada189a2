/*
 * Turns stored banking data into page content for the main window: German labels for payment order
 * states, handlers that leave or reset the SEPA transfer workflow, and rebuilders for the accounts
 * overview and two transaction pages. Each render method reloads its data from _dataStore and
 * clears its panels before adding rows, so calling it again replaces content rather than
 * duplicating it. The account totals are summed separately per currency and never converted
 * between currencies. Both transaction pages refill the shared _transactionAccountChoices list and
 * _storedTransactions field while _renderingTransactions is held true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Collections;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Avalonia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using FinTs.Core;
using FinTs.Protocol;
using Microsoft.Win32;

namespace Finance.Manager;

public partial class MainWindow
{
    /// <summary>
    /// Maps each known state to its German UI label; any enum value without a case falls back to
    /// its enum name through ToString, so a new state still shows something readable.
    /// </summary>
    private static string FormatPaymentOrderState(PaymentOrderState state)
    {
        return state switch
        {
            PaymentOrderState.Prepared => "Vorbereitet",
            PaymentOrderState.SubmissionStarted => "Bankkontakt begonnen",
            PaymentOrderState.AwaitingRecipientDecision => "Empfängerabweichung – Entscheidung erforderlich",
            PaymentOrderState.AwaitingAuthorization => "Wartet auf Freigabe",
            PaymentOrderState.Accepted => "Von der Bank angenommen – Buchung kann noch ausstehen",
            PaymentOrderState.AwaitingBankStatus => "Echtzeitüberweisung beauftragt – Geldausgang in Prüfung",
            PaymentOrderState.DebitPending => "Echtzeitüberweisung beauftragt – Belastung vorgemerkt",
            PaymentOrderState.Debited => "Betrag vom Konto abgebucht",
            PaymentOrderState.Completed => "Bankseitig abgeschlossen",
            PaymentOrderState.Rejected => "Abgelehnt",
            PaymentOrderState.RecipientVerificationFailed => "Empfängerprüfung fehlgeschlagen – nicht freigegeben",
            PaymentOrderState.Deferred => "Zur Prüfung zurückgestellt – nicht gesendet",
            PaymentOrderState.OutcomeUnknown => "Ausgang unklar – nicht erneut senden",
            PaymentOrderState.NotSubmitted => "Nicht gesendet – Bankdialog fehlgeschlagen",
            PaymentOrderState.PreparationFailed => "Vor Bankkontakt fehlgeschlagen",
            _ => state.ToString()
        };
    }

    /// <summary>
    /// Only a simulated order in the Completed state gets its own label; every other simulated
    /// state shows the same text as a live order, e.g. IsSimulation true with State Rejected yields
    /// "Abgelehnt".
    /// </summary>
    private static string FormatPaymentOrderState(PaymentOrderRecord order)
    {
        return order.IsSimulation && order.State == PaymentOrderState.Completed
            ? "Simulation abgeschlossen"
            : FormatPaymentOrderState(order.State);
    }

    private void SepaReviewBack_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // While a payment submission is running the review cannot be left, so the prepared payment
        // stays in place for the code that is sending it.
        if (_sepaPaymentRunning)
        {
            return;
        }

        // Both prepared payments are discarded, so nothing from this review stays attached; unlike
        // StartNewSepaTransfer, the entered form values are kept for editing.
        _preparedSepaPayment = null;
        _preparedSimulatedSepaPayment = null;
        SepaLiveReleaseButton.Content = "Prüfen und freigeben  ›";
        SepaPaymentConfirmationBox.IsChecked = false;
        SepaReviewPanel.IsVisible = false;
        SepaProcessingPanel.IsVisible = false;
        SepaCompletionPanel.IsVisible = false;
        SepaEntryPanel.IsVisible = true;
        SetSepaWorkflowStage(1);
        LogLocalSepaTest("Kontrollansicht ohne Bankkontakt verlassen");
    }

    private void SepaCompletionTransactions_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The completion panel buttons reuse the navigation handlers and pass the same sender and
        // event args through.
        TransactionsView2Navigation_OnClick(sender, e);
    }

    private void SepaCompletionOrders_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        PaymentOrdersNavigation_OnClick(sender, e);
    }

    private void SepaNewTransfer_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        StartNewSepaTransfer();
    }

    /// <summary>
    /// Full reset of the transfer workflow: besides what SepaReviewBack_OnClick resets, it also
    /// ends basket draft editing, empties every form field and clears the active order id.
    /// </summary>
    private void StartNewSepaTransfer()
    {
        _editingBasketDraft = null;
        SaveBasketDraftButton.Content = "In den Auftragskorb";
        _preparedSepaPayment = null;
        _preparedSimulatedSepaPayment = null;
        SepaLiveReleaseButton.Content = "Prüfen und freigeben  ›";
        SepaPaymentConfirmationBox.IsChecked = false;
        SepaReviewPanel.IsVisible = false;
        SepaProcessingPanel.IsVisible = false;
        SepaCompletionPanel.IsVisible = false;
        SepaEntryPanel.IsVisible = true;
        SetSepaWorkflowStage(1);
        // The destination defaults to the external option only when the current destination list
        // contains it; otherwise nothing is selected.
        SepaDestinationAccountBox.SelectedItem = _sepaDestinationAccounts.Contains(SepaDestinationAccountOption.External)
            ? SepaDestinationAccountOption.External
            : null;
        SepaCreditorNameBox.Text = string.Empty;
        SepaCreditorIbanBox.Text = string.Empty;
        SepaAmountBox.Text = string.Empty;
        SepaPurposeBox.Text = string.Empty;
        SepaInstantPaymentBox.IsChecked = false;
        SepaScheduledPaymentBox.IsChecked = false;
        SepaExecutionDatePicker.SelectedDate = null;
        SepaSaveTemplateBox.IsChecked = false;
        SepaTemplatesPanel.IsVisible = false;
        SetSepaFormStatus(null, null);
        // Zero is the reset value for the active order id.
        _activeSepaPaymentOrderId = 0;
        // Runs last so the continue state is computed from the fully emptied form.
        UpdateSepaContinueState();
    }

    private async Task RenderAccountsOverviewAsync()
    {
        // Active and archived accesses both pass through VisibleBankAccesses; manual accounts and
        // transactions are used as loaded.
        var storedAccesses = VisibleBankAccesses(await _dataStore.LoadBankAccessesAsync());
        var archivedAccesses = VisibleBankAccesses(await _dataStore.LoadArchivedBankAccessesAsync());
        var manualAccounts = await _dataStore.LoadManualAccountsAsync();
        var storedTransactions = await _dataStore.LoadTransactionsAsync();
        // Both panels are cleared before rebuilding, so repeated renders never stack duplicate
        // cards.
        StoredBankAccessesPanel.Children.Clear();
        ArchivedAccountsPanel.Children.Clear();
        // Counts accounts of active accesses plus manual accounts; archived accounts are not
        // counted. Example: accesses with 3 and 0 accounts plus 1 manual account give 4, so the
        // empty placeholder is hidden.
        var visibleAccounts = storedAccesses.Sum(access => access.Accounts.Count) + manualAccounts.Count;
        NoStoredAccountsPanel.IsVisible = visibleAccounts == 0;
        RenderTotalBalance(storedAccesses, storedTransactions);
        // Enabled only when no balance refresh is running and at least one connected access has an
        // account that supports value retrieval.
        RefreshAllBalancesButton.IsEnabled = !_balanceRefreshRunning && storedAccesses.Any(access => access.IsConnected && access.Accounts.Any(
            account => account.SupportsAccountValueRetrieval));

        // Accesses without accounts get no card; the TAN method name is awaited per access, one
        // access after another.
        foreach (var access in storedAccesses.Where(item => item.Accounts.Count > 0))
        {
            var tanMethod = await ResolveTanMethodNameAsync(access);
            var accountStack = new StackPanel { Spacing = 0 };
            accountStack.Children.Add(CreateBankAccessHeader(access, tanMethod));
            accountStack.Children.Add(CreateAccountTableHeader());

            foreach (var account in access.Accounts)
            {
                accountStack.Children.Add(CreateOnlineAccountRow(access, account, storedTransactions));
            }

            StoredBankAccessesPanel.Children.Add(new Border
            {
                Classes = { "finance-card", "account-bank-section" },
                Child = accountStack
            });
        }

        // Archived accounts are listed as flat rows without the bank header or table header used
        // for active accesses.
        foreach (var access in archivedAccesses.Where(item => item.Accounts.Count > 0))
        {
            foreach (var account in access.Accounts)
            {
                ArchivedAccountsPanel.Children.Add(CreateArchivedAccountRow(access, account));
            }
        }

        // The archive expander is hidden whenever no archived row was added.
        ArchivedAccountsExpander.IsVisible = ArchivedAccountsPanel.Children.Count > 0;

        // The manual-accounts card is added only when such accounts exist, and it goes into the
        // same panel after all online bank cards.
        if (manualAccounts.Count > 0)
        {
            var manualStack = new StackPanel { Spacing = 12 };
            manualStack.Children.Add(new StackPanel
            {
                Spacing = 3,
                Children =
                {
                    new TextBlock { Text = "Manuell geführte Konten", FontSize = 19, FontWeight = FontWeight.SemiBold },
                    new TextBlock
                    {
                        Text = "Diese Konten besitzen keinen Online-Bankzugang.",
                        Foreground = new SolidColorBrush(Color.Parse("#66758A"))
                    }
                }
            });
            manualStack.Children.Add(new Border
            {
                Height = 1,
                Background = new SolidColorBrush(Color.Parse("#D6DFEB"))
            });
            foreach (var account in manualAccounts)
            {
                manualStack.Children.Add(CreateManualAccountRow(account));
            }

            StoredBankAccessesPanel.Children.Add(new Border
            {
                Classes = { "finance-card" },
                Padding = new Thickness(20),
                Child = manualStack
            });
        }
    }

    private void RenderTotalBalance(
        IReadOnlyList<StoredBankAccess> accesses,
        IReadOnlyList<StoredTransaction> transactions)
    {
        // Only accounts that support value retrieval count as online accounts here; manual
        // accounts are not part of any total.
        var onlineAccounts = accesses
            .SelectMany(access => access.Accounts)
            .Where(account => account.SupportsAccountValueRetrieval)
            .ToArray();
        var accountsWithBalanceValue = onlineAccounts
            .Where(account => account.AccountValue.HasValue)
            .ToArray();
        // The total-balance card is shown whenever there is at least one
        // configured online account. If no online account has a cached
        // value yet, the card shows explicit placeholder states.
        TotalBalanceCard.IsVisible = onlineAccounts.Length > 0;
        TotalBalancesPanel.Children.Clear();
        AvailableBalancesPanel.Children.Clear();
        PendingBalancesPanel.Children.Clear();
        // With no fetched balance at all, each of the three panels gets its placeholder and the
        // method stops before computing any sums.
        if (accountsWithBalanceValue.Length == 0)
        {
            TotalBalanceCoverageText.Text = "Noch für kein Online-Konto wurde ein Saldo abgerufen.";
            AddEmptyAccountSummary(TotalBalancesPanel, "Noch nicht abgerufen");
            AddEmptyAccountSummary(AvailableBalancesPanel, "Noch nicht verfügbar");
            AddEmptyAccountSummary(PendingBalancesPanel, "Keine Vormerkungen");
            return;
        }
        // Example: 5 online accounts of which 3 have a value gives "3 von 5 Online-Konten
        // berücksichtigt · 2 ohne Saldo".
        var missingBalanceCount = onlineAccounts.Length - accountsWithBalanceValue.Length;
        TotalBalanceCoverageText.Text = missingBalanceCount == 0
            ? $"Alle {onlineAccounts.Length:N0} Online-Konten sind berücksichtigt."
            : $"{accountsWithBalanceValue.Length:N0} von {onlineAccounts.Length:N0} Online-Konten berücksichtigt · {missingBalanceCount:N0} ohne Saldo.";
        // A missing currency is grouped under the label "Ohne Währung" instead of being dropped.
        AddAccountSummary(
            TotalBalancesPanel,
            accountsWithBalanceValue.Select(
                account => (account.AccountValue!.Value, account.AccountValueCurrency ?? "Ohne Währung")));
        // The available total leaves out portfolio accounts, so it can be lower than the overall
        // total or fall back to its placeholder.
        AddAccountSummary(
            AvailableBalancesPanel,
            accountsWithBalanceValue.Where(account => !account.IsPortfolio)
                .Select(account => (account.AccountValue!.Value, account.AccountValueCurrency ?? "Ohne Währung")),
            "Noch nicht verfügbar");
        // Pending amounts are resolved from the stored transactions for every non-portfolio online
        // account, including accounts without a fetched balance; accounts with no pending result
        // are skipped.
        AddAccountSummary(
            PendingBalancesPanel,
            onlineAccounts
                .Where(account => !account.IsPortfolio)
                .Select(account => account.ResolvePendingAmount(transactions))
                .Where(pending => pending is not null)
                .Select(pending => (pending!.Amount, pending.Currency)),
            "Keine Vormerkungen");
    }

    /// <summary>
    /// Sums values per currency, one line per currency; the callers pass a specific empty text for
    /// panels whose placeholder differs from the default.
    /// </summary>
    private static void AddAccountSummary(
        StackPanel panel,
        IEnumerable<(decimal Value, string Currency)> values,
        string emptyText = "Noch nicht abgerufen")
    {
        // Currency keys match case-insensitively, so "EUR" and "eur" merge into one group whose
        // key is the first value's spelling. Example: (100, EUR), (50.5, eur), (20, USD) gives
        // "150.50 EUR" then "20.00 USD", with separators from the current culture.
        var totals = values
            .GroupBy(value => value.Currency, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        // An empty sequence, e.g. only portfolio accounts for the available total, shows the empty
        // text instead of a zero sum.
        if (totals.Length == 0)
        {
            AddEmptyAccountSummary(panel, emptyText);
            return;
        }
        foreach (var total in totals)
        {
            panel.Children.Add(new TextBlock
            {
                Text = $"{total.Sum(value => value.Value):N2} {total.Key}",
                FontSize = 24,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            });
        }
    }

    private static void AddEmptyAccountSummary(StackPanel panel, string text)
    {
        panel.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Color.Parse("#66758A")),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        });
    }

    private async Task RenderTransactionsPageAsync(long? preferredAccountId = null)
    {
        // The flag is true only while the account choices and transactions are reloaded and is
        // reset in finally, even when a load throws.
        _renderingTransactions = true;
        try
        {
            // An explicit preferred account wins over the current selection; the current selection
            // is read here, before the choice list is cleared.
            var previousAccountId = preferredAccountId ?? (TransactionAccountComboBox.SelectedItem as TransactionAccountChoice)?.Account?.Id;
            var accesses = VisibleBankAccesses(await _dataStore.LoadBankAccessesAsync());
            var archivedAccesses = VisibleBankAccesses(await _dataStore.LoadArchivedBankAccessesAsync());
            _transactionAccountChoices.Clear();
            // The first choice has no access and no account and stands for all accounts; it is
            // also the fallback selection.
            _transactionAccountChoices.Add(new TransactionAccountChoice(null, null, "Alle Konten"));
            foreach (var access in accesses)
            {
                foreach (var account in access.Accounts)
                {
                    _transactionAccountChoices.Add(new TransactionAccountChoice(access, account, $"{account.Name} · {access.InstitutionName}"));
                }
            }

            foreach (var access in archivedAccesses)
            {
                foreach (var account in access.Accounts)
                {
                    _transactionAccountChoices.Add(new TransactionAccountChoice(access, account, $"{account.Name} · {access.InstitutionName} · archiviert"));
                }
            }

            // The combo box gets an array copy, so later changes to the shared choice list do not
            // alter its items.
            TransactionAccountComboBox.ItemsSource = _transactionAccountChoices.ToArray();
            // If the remembered account id is no longer among the choices, e.g. the account was
            // removed, the selection falls back to "Alle Konten".
            TransactionAccountComboBox.SelectedItem = previousAccountId.HasValue
                ? _transactionAccountChoices.FirstOrDefault(choice => choice.Account?.Id == previousAccountId.Value) ?? _transactionAccountChoices[0]
                : _transactionAccountChoices[0];

            // Loaded transactions are narrowed with both active and archived accesses, so
            // transactions of archived accounts can still be shown.
            _storedTransactions = FilterVisibleTransactions(
                await _dataStore.LoadTransactionsAsync(),
                accesses,
                archivedAccesses);
            // Refreshing needs no running refresh and at least one connected active access that
            // has accounts; archived accesses never enable it.
            RefreshTransactionsButton.IsEnabled = !_transactionRefreshRunning && accesses.Any(access => access.IsConnected && access.Accounts.Count > 0);
        }
        finally
        {
            _renderingTransactions = false;
        }

        // Context and filter are applied after the flag is cleared and outside the try, so they
        // are skipped when loading threw.
        RenderTransactionContext();
        ApplyTransactionFilter();
    }

    /// <summary>
    /// Same loading steps as RenderTransactionsPageAsync but for the second transaction view; it
    /// refills the same shared choice list and _storedTransactions, replacing what the other page
    /// loaded.
    /// </summary>
    private async Task RenderTransactionsView2PageAsync(long? preferredAccountId = null)
    {
        _renderingTransactions = true;
        try
        {
            var previousAccountId = preferredAccountId ?? (TransactionView2AccountComboBox.SelectedItem as TransactionAccountChoice)?.Account?.Id;
            var accesses = VisibleBankAccesses(await _dataStore.LoadBankAccessesAsync());
            var archivedAccesses = VisibleBankAccesses(await _dataStore.LoadArchivedBankAccessesAsync());
            _transactionAccountChoices.Clear();
            _transactionAccountChoices.Add(new TransactionAccountChoice(null, null, "Alle Konten"));
            foreach (var access in accesses)
            {
                foreach (var account in access.Accounts)
                {
                    _transactionAccountChoices.Add(new TransactionAccountChoice(access, account, $"{account.Name} · {access.InstitutionName}"));
                }
            }

            foreach (var access in archivedAccesses)
            {
                foreach (var account in access.Accounts)
                {
                    _transactionAccountChoices.Add(new TransactionAccountChoice(access, account, $"{account.Name} · {access.InstitutionName} · archiviert"));
                }
            }

            TransactionView2AccountComboBox.ItemsSource = _transactionAccountChoices.ToArray();
            TransactionView2AccountComboBox.SelectedItem = previousAccountId.HasValue
                ? _transactionAccountChoices.FirstOrDefault(choice => choice.Account?.Id == previousAccountId.Value) ?? _transactionAccountChoices[0]
                : _transactionAccountChoices[0];

            _storedTransactions = FilterVisibleTransactions(
                await _dataStore.LoadTransactionsAsync(),
                accesses,
                archivedAccesses);
            RefreshTransactionsView2Button.IsEnabled = !_transactionRefreshRunning && accesses.Any(access => access.IsConnected && access.Accounts.Count > 0);
        }
        finally
        {
            _renderingTransactions = false;
        }

        // The filter settings are captured first so the context and the filtered list below work
        // from the current filter values.
        CaptureTransactionView2Filter();
        RenderTransactionView2Context();
        ApplyTransactionView2Filter();
    }
}
