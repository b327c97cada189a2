/*
 * Account-related actions of the main window: the manage dialog (archive, disconnect, permanent
 * delete), rows for archived and manual accounts, formatting helpers for the account information
 * panel, jumps to the transactions and SEPA transfer pages, balance and transaction refreshes,
 * simulation demo data and removal of a stored PIN. Buttons built here carry their payload in Tag,
 * and each click handler pattern-matches that Tag and quietly returns when it does not fit.
 * Persistent changes go through _dataStore, PINs through _secretStore keyed by GetSecretKey(access
 * id), and the running flags _balanceRefreshRunning and _transactionRefreshRunning keep a refresh
 * from being started twice. Most successful actions end by re-rendering the affected pages and
 * writing a status line.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FinTs.Protocol;

namespace Finance.Manager;

public partial class MainWindow : Window
{
    private async void ManageAccount_OnClick(
        object? sender,
        RoutedEventArgs e)
    {
        // The handler works on the account currently shown in the information overlay; with no
        // open request there is nothing to manage.
        if (_accountInformationRequest is not { } request)
        {
            return;
        }

        var action = await new AccountManagementWindow(
                request.Access,
                request.Account)
            .ShowDialog<AccountManagementAction?>(this);
        // A null result means the dialog was closed without choosing an action, so nothing is
        // changed.
        if (action is null)
        {
            return;
        }

        try
        {
            switch (action)
            {
                case AccountManagementAction.Archive:
                    await _dataStore.ArchiveAccountAsync(
                        request.Account.Id);
                    SetAccountsOverviewStatus(
                        $"{request.Account.Name} wurde archiviert. "
                        + "Umsätze, Aufträge und Protokolle bleiben erhalten.");
                    break;

                // The PIN is removed only when the secret store is usable; otherwise the access is
                // still disconnected and the PIN deletion is skipped without error. The secret is
                // deleted before the data store call runs.
                case AccountManagementAction.DisconnectBankAccess:
                    if (_secretStore.IsAvailable)
                    {
                        _secretStore.Delete(
                            GetSecretKey(request.Access.Id));
                    }

                    await _dataStore.DisconnectBankAccessAsync(
                        request.Access.Id);
                    SetAccountsOverviewStatus(
                        $"Die Bankverbindung zu {request.Access.InstitutionName} wurde getrennt. "
                        + "Vorhandene Daten bleiben erhalten.");
                    break;

                case AccountManagementAction.DeletePermanently:
                    // The removal impact is loaded before the confirmation dialog so the dialog
                    // can show it, and the same value later decides whether the shared bank access
                    // is torn down too.
                    var impact = await _dataStore.GetAccountRemovalImpactAsync(
                        request.Account.Id);
                    var confirmed = await new PermanentAccountRemovalWindow(
                            request.Access,
                            request.Account,
                            impact)
                        .ShowDialog<bool>(this);
                    if (!confirmed)
                    {
                        return;
                    }

                    // The PIN is stored per access, not per account, so it is deleted only when no
                    // other account still uses this access.
                    if (!impact.HasOtherAccounts && _secretStore.IsAvailable)
                    {
                        _secretStore.Delete(
                            GetSecretKey(request.Access.Id));
                    }

                    await _dataStore.DeleteAccountAsync(
                        request.Account.Id);
                    // The access is disconnected only after its last account is gone; with other
                    // accounts left it stays connected.
                    if (!impact.HasOtherAccounts)
                    {
                        await _dataStore.DisconnectBankAccessAsync(
                            request.Access.Id);
                    }

                    SetAccountsOverviewStatus(
                        $"{request.Account.Name} wurde dauerhaft aus IXBAN entfernt. "
                        + "Zahlungsaufträge und Bankprotokolle bleiben als Nachweis erhalten.");
                    break;
            }

            // This runs only after a completed action; a declined confirmation returns earlier and
            // an exception skips it, so in both cases the overlay stays open.
            AccountInformationOverlay.IsVisible = false;
            _accountInformationRequest = null;
            await RenderAccountsOverviewAsync();
            await RenderSepaTransferPageAsync();
        }
        catch (Exception exception) when (
            exception is InvalidOperationException
                or IOException
                or Microsoft.Data.Sqlite.SqliteException
                or System.ComponentModel.Win32Exception)
        {
            // Only the four exception kinds in the filter are reported here; the error flag marks
            // the status line as a failure.
            SetAccountsOverviewStatus(
                $"Die Kontoverwaltung konnte nicht abgeschlossen werden: {exception.Message}",
                true);
        }
    }

    /// <summary>
    /// Builds one card for an archived account. The open button carries a TransactionAccountChoice
    /// that OpenAccountTransactions_OnClick reads, and the restore button carries the bare account
    /// id (long) that RestoreArchivedAccount_OnClick matches.
    /// </summary>
    private Border CreateArchivedAccountRow(StoredBankAccess access, StoredAccount account)
    {
        var openButton = new Button
        {
            Content = "Umsätze anzeigen",
            Tag = new TransactionAccountChoice(
                access,
                account,
                $"{account.Name} · {access.InstitutionName} · archiviert"),
            Classes = { "valtero" },
            VerticalAlignment = VerticalAlignment.Center
        };
        openButton.Click += OpenAccountTransactions_OnClick;

        var restoreButton = new Button
        {
            Content = "Wiederherstellen",
            Tag = account.Id,
            Classes = { "valtero" },
            VerticalAlignment = VerticalAlignment.Center
        };
        restoreButton.Click += RestoreArchivedAccount_OnClick;

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { openButton, restoreButton }
        };

        var rowLayout = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"),
            ColumnSpacing = 18,
            Children =
            {
                new StackPanel
                {
                    Spacing = 3,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = account.Name,
                            FontWeight = FontWeight.SemiBold
                        },
                        new TextBlock
                        {
                            Text = $"{access.InstitutionName} · {account.Identifier}",
                            Foreground = new SolidColorBrush(
                                Color.Parse("#66758A"))
                        }
                    }
                },
                actions
            }
        };
        // Moves the button panel into the right-hand Auto column; the name and institution stack
        // stays in column 0.
        Grid.SetColumn(actions, 1);

        return new Border
        {
            Classes = { "finance-card" },
            Padding = new Thickness(16, 12),
            Child = rowLayout
        };
    }

    private async void RestoreArchivedAccount_OnClick(
        object? sender,
        RoutedEventArgs e)
    {
        // Only a button whose Tag is a long account id, as set in CreateArchivedAccountRow,
        // triggers a restore.
        if (sender is not Button { Tag: long accountId })
        {
            return;
        }

        try
        {
            await _dataStore.RestoreAccountAsync(accountId);
            // Both views are rebuilt so the restored account shows up again wherever active
            // accounts are listed.
            await RenderAccountsOverviewAsync();
            await RenderSepaTransferPageAsync();
            SetAccountsOverviewStatus(
                "Das Konto wurde wiederhergestellt.");
        }
        catch (Exception exception) when (
            exception is InvalidOperationException
                or Microsoft.Data.Sqlite.SqliteException)
        {
            SetAccountsOverviewStatus(
                $"Das Konto konnte nicht wiederhergestellt werden: {exception.Message}",
                true);
        }
    }

    /// <summary>
    /// Appends one label/value line to AccountInformationRowsPanel. The "—" placeholder returned by
    /// FullValue and FormatFullIban counts as missing here, just like blank text, and is shown as
    /// "Nicht angegeben".
    /// </summary>
    private void AddAccountInformationRow(string label, string value)
    {
        var rowLayout = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("200,*"),
            ColumnSpacing = 18,
            Margin = new Thickness(0, 10)
        };
        rowLayout.Children.Add(new TextBlock
        {
            Text = label,
            FontWeight = FontWeight.SemiBold
        });

        var valueText = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(value) || value == "—"
                ? "Nicht angegeben"
                : value,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse("#52647D"))
        };
        Grid.SetColumn(valueText, 1);
        rowLayout.Children.Add(valueText);

        AccountInformationRowsPanel.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#E1E7EF")),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = rowLayout
        });
    }

    private static string FormatAllowedTransactions(
        FinTsAccountInformation? information)
    {
        // The pattern is false both when information is null and when the list is empty, so either
        // case gives the fallback text.
        if (information?.AllowedTransactions.Count is not > 0)
        {
            return "Nicht angegeben";
        }

        // Each entry becomes its code plus the signature count, with the plural ending only when
        // the count is not 1: a code "ABC" needing 2 signatures gives "ABC (2 Signaturen)", one
        // needing 1 gives "ABC (1 Signatur)".
        return string.Join(", ", information.AllowedTransactions.Select(
            transaction =>
                $"{transaction.Code.Value} ({transaction.RequiredSignatures} Signatur"
                + $"{(transaction.RequiredSignatures == 1 ? string.Empty : "en")})"));
    }

    private static string FormatTransactionLimit(FinTsTransactionLimit? limit)
    {
        if (limit is null)
        {
            return "Nicht angegeben";
        }

        // Enum values without a German label fall back to their enum name.
        var type = limit.Type switch
        {
            FinTsLimitType.PerOrder => "Je Auftrag",
            FinTsLimitType.Daily => "Täglich",
            FinTsLimitType.Weekly => "Wöchentlich",
            FinTsLimitType.Monthly => "Monatlich",
            FinTsLimitType.TimeLimited => "Zeitlich begrenzt",
            _ => limit.Type.ToString()
        };
        // The amount and day parts are each added only when present, so a Daily limit with
        // AmountValue "500", Currency "EUR" and no Days yields "Täglich · 500 EUR".
        var amount = string.IsNullOrWhiteSpace(limit.AmountValue)
            ? string.Empty
            : $" · {limit.AmountValue} {limit.Currency}";
        var days = limit.Days is null
            ? string.Empty
            : $" · {limit.Days} Tag(e)";

        return $"{type}{amount}{days}";
    }

    private static string FullValue(string? value)
    {
        // Returns the "—" placeholder for missing values, which AddAccountInformationRow turns
        // into "Nicht angegeben".
        return string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
    }

    private static string FormatFullIban(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "—";
        }

        // Drops every character that is not a letter or digit, so spaces and dashes from the input
        // disappear before regrouping.
        var compact = new string(value
            .Where(char.IsLetterOrDigit)
            .ToArray())
            .ToUpperInvariant();
        // (Length + 3) / 4 rounds the group count up, and the last group takes whatever is left:
        // "de12 3456-7890" compacts to 12 characters, giving 3 groups "DE12 3456 7890". Input made
        // only of separators is not blank, so it passes the first check, compacts to nothing and
        // returns an empty string.
        return string.Join(" ", Enumerable.Range(0, (compact.Length + 3) / 4)
            .Select(index =>
                compact.Substring(index * 4, Math.Min(4, compact.Length - (index * 4)))));
    }

    private async void OpenAccountTransactions_OnClick(
        object? sender,
        RoutedEventArgs e)
    {
        // The Tag must be a TransactionAccountChoice with a non-null Account, because the page is
        // rendered for that account's id.
        if (sender is not Button { Tag: TransactionAccountChoice { Account: { } account } })
        {
            return;
        }

        // Every other page is hidden and every other navigation button is deselected, so only the
        // second transactions view appears as active.
        AccountCreationPage.IsVisible = false;
        AccountsOverviewPage.IsVisible = false;
        TransactionsPage.IsVisible = false;
        TransactionsView2Page.IsVisible = true;
        IncomeExpenseReportPage.IsVisible = false;
        SepaTransferPage.IsVisible = false;
        HidePaymentBasket();
        PaymentOrdersPage.IsVisible = false;
        ContactsPage.IsVisible = false;
        ContactsNavigationButton.Classes.Set("selected", false);
        FinTsProtocolPage.IsVisible = false;
        AccountCreationNavigationButton.Classes.Set("selected", false);
        AccountsOverviewNavigationButton.Classes.Set("selected", false);
        TransactionsNavigationButton.Classes.Set("selected", false);
        TransactionsView2NavigationButton.Classes.Set("selected", true);
        IncomeExpenseReportNavigationButton.Classes.Set("selected", false);
        SepaTransferNavigationButton.Classes.Set("selected", false);
        PaymentOrdersNavigationButton.Classes.Set("selected", false);
        ProtocolNavigationButton.Classes.Set("selected", false);
        await RenderTransactionsView2PageAsync(account.Id);
    }

    private async void OpenAccountTransfer_OnClick(
        object? sender,
        RoutedEventArgs e)
    {
        // A transfer can only start from a connected access and a bank-kind account that has an
        // IBAN; any other Tag is ignored.
        if (sender is not Button
            {
                Tag: AccountInformationRequest
                {
                    Access: { IsConnected: true } access,
                    Account: { Kind: StoredAccountKind.Bank, Iban: not null } account
                }
            })
        {
            return;
        }

        // The settings shell and user menu are closed first so the transfer page is shown inside
        // the normal app shell even if the click came from there.
        CloseUserMenu();
        SettingsShell.IsVisible = false;
        AppShell.IsVisible = true;
        AccountCreationPage.IsVisible = false;
        AccountsOverviewPage.IsVisible = false;
        TransactionsPage.IsVisible = false;
        TransactionsView2Page.IsVisible = false;
        IncomeExpenseReportPage.IsVisible = false;
        HidePaymentBasket();
        PaymentOrdersPage.IsVisible = false;
        ContactsPage.IsVisible = false;
        ContactsNavigationButton.Classes.Set("selected", false);
        FinTsProtocolPage.IsVisible = false;
        SepaTransferPage.IsVisible = true;
        AccountCreationNavigationButton.Classes.Set("selected", false);
        AccountsOverviewNavigationButton.Classes.Set("selected", false);
        TransactionsNavigationButton.Classes.Set("selected", false);
        TransactionsView2NavigationButton.Classes.Set("selected", false);
        IncomeExpenseReportNavigationButton.Classes.Set("selected", false);
        ProtocolNavigationButton.Classes.Set("selected", false);
        PaymentOrdersNavigationButton.Classes.Set("selected", false);
        SepaTransferNavigationButton.Classes.Set("selected", true);
        // Resets the transfer form as if the new-transfer button had been pressed, before the page
        // is rendered.
        SepaNewTransfer_OnClick(null, new RoutedEventArgs());

        await RenderSepaTransferPageAsync();
        // The source account is selected only after rendering, from the options in
        // _sepaSourceAccounts; both the access id and the account id must match, and with no match
        // the selection is set to null.
        SepaSourceAccountBox.SelectedItem = _sepaSourceAccounts.FirstOrDefault(option =>
            option.Access.Id == access.Id
            && option.Account.Id == account.Id);
    }

    /// <summary>
    /// Manual accounts have no bank connection, so the row has no buttons and a fixed note instead
    /// of a balance.
    /// </summary>
    private static Grid CreateManualAccountRow(StoredManualAccount account)
    {
        var layout = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"),
            ColumnSpacing = 22
        };
        layout.Children.Add(new StackPanel
        {
            Spacing = 3,
            Children =
            {
                new TextBlock
                {
                    Text = account.AccountName,
                    FontWeight = FontWeight.SemiBold
                },
                new TextBlock
                {
                    Text = $"{account.InstitutionName} · {account.Identifier} · BLZ {account.BankCode}",
                    Foreground = new SolidColorBrush(Color.Parse("#66758A"))
                }
            }
        });
        var balance = new TextBlock
        {
            Text = "Kein Online-Saldoabruf",
            Foreground = new SolidColorBrush(Color.Parse("#66758A")),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(balance, 1);
        layout.Children.Add(balance);
        return layout;
    }

    private async void RefreshAccountBalance_OnClick(
        object? sender,
        RoutedEventArgs e)
    {
        if (sender is not Button { Tag: BalanceRefreshRequest request })
        {
            return;
        }

        // Refreshes only the accounts listed in the request, as an interactive refresh.
        await RefreshBalancesAsync(
            request.Access,
            request.Accounts,
            interactive: true);
    }

    private async void RefreshBankBalances_OnClick(
        object? sender,
        RoutedEventArgs e)
    {
        if (sender is not Button { Tag: StoredBankAccess access })
        {
            return;
        }

        // Refreshes every account of the access, also interactively.
        await RefreshBalancesAsync(
            access,
            access.Accounts,
            interactive: true);
    }

    private async void GenerateSimulationDemoData_OnClick(
        object? sender,
        RoutedEventArgs e)
    {
        // Demo data is generated only when simulation is enabled and the button belongs to a
        // simulation access.
        if (!_simulationEnabled
            || sender is not Button button
            || button.Tag is not StoredBankAccess simulationAccess
            || !simulationAccess.IsSimulation)
        {
            return;
        }

        // Only bank, credit card and savings accounts get demo bookings; other kinds are skipped.
        var eligibleAccounts = simulationAccess.Accounts
            .Where(static account => account.Kind is StoredAccountKind.Bank or StoredAccountKind.CreditCard or StoredAccountKind.Savings)
            .ToArray();
        if (eligibleAccounts.Length == 0)
        {
            SetAccountsOverviewStatus(
                "Für die Demodaten wurde kein geeignetes Simulationskonto gefunden.",
                true);
            return;
        }

        // The button is disabled while the data is written so it cannot start a second run;
        // finally re-enables it on success and on failure.
        button.IsEnabled = false;
        try
        {
            // One end date is shared by all accounts so their generated ranges line up.
            var throughDate = DateOnly.FromDateTime(DateTime.Today);
            var totalCount = 0;
            DateOnly? fromDate = null;
            foreach (var account in eligibleAccounts)
            {
                var dataSet = FmSimulationDemoData.Create(
                    throughDate,
                    FmSimulationDemoData.ResolveProfile(account.Kind, account.Name));
                // Replaces each account's simulation demo transactions and adds the returned count
                // to the total reported in the status line.
                totalCount += await _dataStore.ReplaceSimulationDemoTransactionsAsync(
                    account.Id,
                    dataSet.Transactions,
                    DateTimeOffset.Now);
                // Only the first data set's start date is kept for the message.
                fromDate ??= dataSet.FromDate;
            }

            await RenderAccountsOverviewAsync();
            SetAccountsOverviewStatus(
                $"{totalCount:N0} passende Demobuchungen für {eligibleAccounts.Length:N0} Konto/Konten "
                + $"vom {fromDate:dd.MM.yyyy} bis {throughDate:dd.MM.yyyy} wurden erzeugt. "
                + "Eigene simulierte Überweisungen bleiben erhalten.",
                false);
        }
        catch (Exception exception)
        {
            SetAccountsOverviewStatus(
                $"Die Demoumsätze konnten nicht erzeugt werden: {exception.Message}",
                true);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private void ChangeStoredPin_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: StoredBankAccess access })
        {
            return;
        }

        try
        {
            // Only the stored PIN is deleted; the next retrieval for this access has to prompt for
            // the PIN again, as the status text states.
            _secretStore.Delete(GetSecretKey(access.Id));
            SetAccountsOverviewStatus(
                $"Die gespeicherte PIN für {access.InstitutionName} wurde entfernt. "
                + "Beim nächsten Abruf wird die neue PIN abgefragt.");
        }
        catch (Exception exception) when (
            exception is InvalidOperationException
                or System.ComponentModel.Win32Exception)
        {
            SetAccountsOverviewStatus(
                $"Die gespeicherte PIN konnte nicht entfernt werden: {exception.Message}",
                true);
        }
    }

    private async void RefreshAllBalances_OnClick(
        object? sender,
        RoutedEventArgs e)
    {
        // Ignores the click while a balance refresh is already running.
        if (_balanceRefreshRunning)
        {
            return;
        }

        var accesses = await _dataStore.LoadBankAccessesAsync();
        // Only FinTS accesses that are connected and have at least one account are refreshed.
        var eligibleAccesses = accesses
            .Where(item => item.Kind == BankConnectionKind.FinTs
                && item.IsConnected
                && item.Accounts.Count > 0)
            .ToArray();
        foreach (var access in eligibleAccesses)
        {
            // Accesses are refreshed one after another without the interactive flag, and the loop
            // stops at the first access whose refresh returns false; the remaining accesses are
            // not tried.
            if (!await RefreshBalancesAsync(access, access.Accounts))
            {
                break;
            }
        }

        // The overview is re-rendered whether the loop finished or stopped early.
        await RenderAccountsOverviewAsync();
    }

    private async void RefreshTransactions_OnClick(
        object? sender,
        RoutedEventArgs e)
    {
        if (_transactionRefreshRunning)
        {
            return;
        }

        // Both dates must be set and the range control must validate before a bank request is
        // made.
        if (!TransactionsDateRange.Validate()
            || TransactionsDateRange.StartDate is not { } startDate
            || TransactionsDateRange.EndDate is not { } endDate)
        {
            TransactionContextText.Text = "Bitte wählen Sie einen vollständigen Zeitraum aus.";
            return;
        }

        if (startDate > endDate)
        {
            TransactionContextText.Text = "Das Startdatum darf nicht nach dem Enddatum liegen.";
            return;
        }

        var selectedChoice = TransactionAccountComboBox.SelectedItem as TransactionAccountChoice;
        // Progress messages go straight to the context text; a null result means there is no final
        // message, and the page is left as it is.
        var resultMessage = await RefreshTransactionDataAsync(
            selectedChoice,
            startDate,
            endDate,
            message => TransactionContextText.Text = message);
        if (resultMessage is null)
        {
            return;
        }

        // The final message is set after re-rendering, so it is the text that remains visible.
        await RenderTransactionsPageAsync(selectedChoice?.Account?.Id);
        TransactionContextText.Text = resultMessage;
    }

    private async void RefreshTransactionsView2_OnClick(
        object? sender,
        RoutedEventArgs e)
    {
        if (_transactionRefreshRunning)
        {
            return;
        }

        // Same checks as RefreshTransactions_OnClick, but for the second transactions view and its
        // own date range and summary text.
        if (!TransactionsView2DateRange.Validate()
            || TransactionsView2DateRange.StartDate is not { } startDate
            || TransactionsView2DateRange.EndDate is not { } endDate)
        {
            TransactionsView2SummaryText.Text = "Bitte wählen Sie einen vollständigen Zeitraum aus.";
            return;
        }

        if (startDate > endDate)
        {
            TransactionsView2SummaryText.Text = "Das Startdatum darf nicht nach dem Enddatum liegen.";
            return;
        }

        var selectedChoice = TransactionView2AccountComboBox.SelectedItem as TransactionAccountChoice;
        var resultMessage = await RefreshTransactionDataAsync(
            selectedChoice,
            startDate,
            endDate,
            message => TransactionsView2SummaryText.Text = message);
        if (resultMessage is null)
        {
            return;
        }

        // Re-renders for the selected account, or with a null id when no account is chosen, then
        // shows the result message.
        await RenderTransactionsView2PageAsync(selectedChoice?.Account?.Id);
        TransactionsView2SummaryText.Text = resultMessage;
    }
}
