/*
 * Builds the Avalonia controls for the accounts overview: a header for each bank access, a table
 * header row, one row per stored account, and handlers that open and close an account-information
 * overlay. The table header and the rows both parse the same AccountOverviewColumns layout, so
 * header cells line up with row cells by column index. Each button carries its context in Tag (the
 * access itself, an AccountInformationRequest, a BalanceRefreshRequest or a
 * TransactionAccountChoice), and its click handler reads that context back. Enabled states read
 * _balanceRefreshRunning and access.IsConnected when the control is built, so they only change
 * when the controls are rebuilt. Opening the information overlay stores the request in
 * _accountInformationRequest, and closing it clears that field.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FinTs.Client;
using FinTs.Protocol;
using FinTs.Transport.Http;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Finance.Manager;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the header row for one bank access. It has institution name, identifiers, distinct
    /// account holders and a status line on the left, an optional PIN or demo-data button in column
    /// 1, and the refresh button in column 2.
    /// </summary>
    private Grid CreateBankAccessHeader(
        StoredBankAccess access,
        string tanMethodName)
    {
        // Gathers each account's owner name and FinTS primary and secondary names. It drops null
        // or blank values, trims the rest and removes duplicates case-insensitively under the
        // current culture, so two entries that differ only in case or outer spaces show once, in
        // the spelling seen first.
        string[] accountHolders = access.Accounts
            .SelectMany(account => new[]
            {
                account.OwnerName,
                account.FinTsInformation?.PrimaryName,
                account.FinTsInformation?.SecondaryName
            })
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim())
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        // The star column takes the text and the two Auto columns size to their buttons. The PIN
        // and demo buttons share column 1, but their conditions exclude each other (non-simulation
        // versus simulation), so at most one of them is placed there.
        var grid = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("*,Auto,Auto"),
            ColumnSpacing = 10,
            Margin = new Thickness(16, 12)
        };

        // The status text is chosen in priority order: a simulation wins even if IsConnected is
        // set, then a connected access shows its TAN method, and any other case is shown as
        // disconnected.
        var details = new TextBlock
        {
            Text = access.IsSimulation
                ? "Simulation · Keine Anmeldung und keine Bankübertragung"
                : access.IsConnected
                ? $"FinTS PIN/TAN · {tanMethodName} · Verfahren {access.TanMethod}"
                : "Bankverbindung getrennt · vorhandene Daten bleiben lokal verfügbar",
            FontSize = 12
        };
        details.Classes.Add("account-bank-detail");
        // Only the two non-normal states get an explicit warning colour, with a different shade
        // for simulation and for a disconnected access. A connected access keeps the style class
        // colour.
        if (access.IsSimulation || !access.IsConnected)
        {
            details.Foreground = new SolidColorBrush(Color.Parse(access.IsSimulation ? "#B26A00" : "#B54708"));
        }

        grid.Children.Add(new StackPanel
        {
            Spacing = 3,
            Children =
            {
                new TextBlock
                {
                    Text = access.InstitutionName,
                    FontSize = 19,
                    FontWeight = FontWeight.SemiBold
                },
                new TextBlock
                {
                    Text =
                        $"BIC {FullValue(access.Bic)} · BLZ {FullValue(access.BankCode)} · " +
                        $"Kontoinhaber {(accountHolders.Length == 0 ? "Nicht angegeben" : string.Join(", ", accountHolders))}",
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { "account-bank-detail" }
                },
                details
            }
        });

        // The PIN button needs an available secret store and a real bank access. It stays visible
        // but disabled while a balance refresh runs or the access is disconnected.
        if (_secretStore.IsAvailable && !access.IsSimulation)
        {
            var changePinButton = new Button
            {
                Content = "PIN ändern",
                Tag = access,
                IsEnabled = !_balanceRefreshRunning && access.IsConnected,
                VerticalAlignment = VerticalAlignment.Center
            };
            changePinButton.Classes.Add("valtero");
            changePinButton.Click += ChangeStoredPin_OnClick;
            Grid.SetColumn(changePinButton, 1);
            grid.Children.Add(changePinButton);
        }

        if (access.IsSimulation)
        {
            var generateDemoDataButton = new Button
            {
                Content = "Demodaten erzeugen",
                Tag = access,
                VerticalAlignment = VerticalAlignment.Center
            };
            generateDemoDataButton.Classes.Add("valtero");
            generateDemoDataButton.Click += GenerateSimulationDemoData_OnClick;
            // The tooltip tells the user that generating again replaces earlier demo data for
            // every simulation account of this access.
            ToolTip.SetTip(
                generateDemoDataButton,
                "Erzeugt für jedes Simulationskonto vier Jahre passende Demodaten. Bereits erzeugte Demodaten werden ersetzt.");
            Grid.SetColumn(generateDemoDataButton, 1);
            grid.Children.Add(generateDemoDataButton);
        }

        // The refresh button is always added, but it is only enabled for a connected,
        // non-simulation access with no refresh running and at least one account that supports
        // value retrieval. For a simulation access it is shown disabled.
        var refreshButton = new Button
        {
            Content = "Aktualisieren",
            Tag = access,
            IsEnabled = !access.IsSimulation &&
                        !_balanceRefreshRunning &&
                        access.IsConnected &&
                        access.Accounts.Any(account => account.SupportsAccountValueRetrieval),
            VerticalAlignment = VerticalAlignment.Center
        };
        refreshButton.Classes.Add("valtero");
        refreshButton.Click += RefreshBankBalances_OnClick;
        Grid.SetColumn(refreshButton, 2);
        grid.Children.Add(refreshButton);
        return grid;
    }

    /// <summary>
    /// Builds the static column header row. The six labels go to columns 0 to 5 by array index, so
    /// their order must match the cell columns used in CreateOnlineAccountRow.
    /// </summary>
    private static Border CreateAccountTableHeader()
    {
        string[] headers =
        [
            "Konto",
            "IBAN / Konto-Nr.",
            "Verfügbar",
            "Kontostand",
            "Aktualisiert",
            "Aktionen"
        ];

        var grid = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse(AccountOverviewColumns),
            ColumnSpacing = 16,
            Margin = new Thickness(16, 0),
            MinHeight = 40
        };

        for (var index = 0; index < headers.Length; index++)
        {
            var header = new TextBlock
            {
                Text = headers[index],
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = index is >= 2 and <= 3
                    ? TextAlignment.Right
                    : TextAlignment.Left
            };
            Grid.SetColumn(header, index);
            grid.Children.Add(header);
        }

        var border = new Border
        {
            Child = grid
        };
        border.Classes.Add("account-table-header");
        return border;
    }

    /// <summary>
    /// Builds one table row for an account. The columns are name with info button, IBAN and account
    /// number, available amount, balance or portfolio value, last update, and action buttons. The
    /// transactions are only used to work out the available amount.
    /// </summary>
    private Border CreateOnlineAccountRow(
        StoredBankAccess access,
        StoredAccount account,
        IReadOnlyList<StoredTransaction> transactions)
    {
        var grid = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse(AccountOverviewColumns),
            ColumnSpacing = 16,
            Margin = new Thickness(16, 0),
            MinHeight = 68
        };

        var nameGrid = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("Auto,Auto"),
            ColumnSpacing = 6,
            Children =
            {
                new TextBlock
                {
                    Text = account.Name,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        };

        // The round "i" button passes access and account to OpenAccountInformation_OnClick through
        // an AccountInformationRequest in Tag.
        var informationButton = new Button
        {
            Content = "i",
            Tag = new AccountInformationRequest(access, account),
            Classes = { "valtero", "account-information-button" },
            Width = 27,
            MinWidth = 27,
            Height = 27,
            MinHeight = 27,
            Padding = new Thickness(0),
            FontWeight = FontWeight.Bold,
            FontSize = 15,
            CornerRadius = new CornerRadius(14),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The visible content is only "i", so an automation name with the account name gives
        // assistive technology a meaningful label.
        AutomationProperties.SetName(
            informationButton,
            $"Kontoinformationen zu {account.Name}");
        informationButton.Click += OpenAccountInformation_OnClick;
        ToolTip.SetTip(informationButton, "Alle verfügbaren Kontoinformationen anzeigen");
        Grid.SetColumn(informationButton, 1);
        nameGrid.Children.Add(informationButton);

        var nameStack = new StackPanel
        {
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                nameGrid,
                new TextBlock
                {
                    Text = account.Currency ?? "Währung nicht angegeben",
                    Foreground = new SolidColorBrush(Color.Parse("#66758A"))
                }
            }
        };
        grid.Children.Add(nameStack);

        var detailsStack = new StackPanel
        {
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = $"IBAN: {FormatFullIban(account.Iban)}"
                },
                new TextBlock
                {
                    Text = $"Konto-Nr.: {FullValue(account.AccountNumber)}",
                    Foreground = new SolidColorBrush(Color.Parse("#66758A"))
                }
            }
        };
        Grid.SetColumn(detailsStack, 1);
        grid.Children.Add(detailsStack);

        // Portfolios have no available amount. Other accounts ask ResolveAvailableAmount with the
        // supplied transactions and fall back to Balance when it yields null.
        var availableAmount = account.IsPortfolio
            ? null
            : account.ResolveAvailableAmount(transactions);
        decimal? displayedAmount = account.IsPortfolio
            ? null
            : availableAmount?.Amount ?? account.Balance;
        // The currency falls back from the resolved amount's currency to BalanceCurrency, then
        // Currency, then empty. For example, no resolved amount with Balance 1234.5 and
        // BalanceCurrency "EUR" shows "1,234.50 EUR" (N2 under the current culture). With no
        // currency at all, TrimEnd removes the trailing space. For portfolios the currency is
        // computed but never shown, because the amount is null and "—" is displayed.
        var displayedCurrency = availableAmount?.Currency ?? account.BalanceCurrency ?? account.Currency ?? string.Empty;
        var availableText = new TextBlock
        {
            Text = displayedAmount is { } value
                ? $"{value:N2} {displayedCurrency}".TrimEnd()
                : "—",
            TextAlignment = TextAlignment.Right,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.Parse("#52647D"))
        };
        Grid.SetColumn(availableText, 2);
        grid.Children.Add(availableText);

        var balanceText = new TextBlock
        {
            Text = account.IsPortfolio ? account.PortfolioValueDisplay : account.BalanceDisplay,
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(balanceText, 3);
        grid.Children.Add(balanceText);

        var updated = new TextBlock
        {
            Text = account.LastAccountValueAt is { } lastUpdate
                ? $"{lastUpdate.ToLocalTime():dd.MM.yyyy, HH:mm}"
                : "Noch nicht abgerufen",
            Foreground = new SolidColorBrush(Color.Parse("#66758A")),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(updated, 4);
        grid.Children.Add(updated);

        // The per-account refresh request wraps just this one account in a list. The button is
        // only built into the row when the account supports value retrieval (see below), and even
        // then it is disabled for a simulation, a running refresh or a disconnected access.
        var refreshButton = new Button
        {
            Content = "↻",
            Tag = new BalanceRefreshRequest(access, [account]),
            IsEnabled = !access.IsSimulation &&
                        !_balanceRefreshRunning &&
                        access.IsConnected &&
                        account.SupportsAccountValueRetrieval,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 44,
            FontSize = 20,
            Padding = new Thickness(0)
        };
        refreshButton.Classes.Add("valtero");
        refreshButton.Click += RefreshAccountBalance_OnClick;
        ToolTip.SetTip(refreshButton, account.IsPortfolio ? "Depot aktualisieren" : "Saldo abrufen");

        // The transactions button is always enabled. Its choice label joins account name and
        // institution name for the transactions view.
        var transactionButton = new Button
        {
            Content = "€",
            Tag = new TransactionAccountChoice(
                access,
                account,
                $"{account.Name} · {access.InstitutionName}"),
            VerticalAlignment = VerticalAlignment.Center,
            Width = 44,
            MinWidth = 44,
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(0)
        };
        transactionButton.Classes.Add("valtero");
        transactionButton.Click += OpenAccountTransactions_OnClick;
        ToolTip.SetTip(transactionButton, "Umsätze anzeigen");

        // Transfers need a connected access, an account of kind Money and a non-blank IBAN. The
        // tooltip below is picked from this enabled state once, at construction.
        var transferButton = new Button
        {
            Content = "→",
            Tag = new AccountInformationRequest(access, account),
            IsEnabled = access.IsConnected &&
                        account.Kind == StoredAccountKind.Money &&
                        !string.IsNullOrWhiteSpace(account.Iban),
            VerticalAlignment = VerticalAlignment.Center,
            Width = 44,
            MinWidth = 44,
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(0)
        };
        transferButton.Classes.Add("valtero");
        transferButton.Click += OpenAccountTransfer_OnClick;
        ToolTip.SetTip(
            transferButton,
            transferButton.IsEnabled
                ? "Überweisung von diesem Konto erstellen"
                : "Überweisungen sind nur von einem aktiven Girokonto möglich");

        // The actions are ordered transactions, transfer, then refresh, and refresh is only
        // appended when the account supports value retrieval.
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { transactionButton, transferButton }
        };
        if (account.SupportsAccountValueRetrieval)
        {
            actions.Children.Add(refreshButton);
        }
        Grid.SetColumn(actions, 5);
        grid.Children.Add(actions);

        var border = new Border
        {
            Child = grid
        };
        border.Classes.Add("account-table-row");
        return border;
    }

    /// <summary>
    /// Fills and shows the account-information overlay. Clicks from anything other than a Button
    /// whose Tag is an AccountInformationRequest are ignored.
    /// </summary>
    private void OpenAccountInformation_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AccountInformationRequest request })
        {
            return;
        }

        var access = request.Access;
        var account = request.Account;
        // The request is kept in a field while the overlay is open, and closing the overlay clears
        // it again.
        _accountInformationRequest = request;
        var information = account.FinTsInformation;

        AccountInformationTitleText.Text = account.Name;
        AccountInformationSubtitleText.Text = access.InstitutionName;
        // The rows panel is cleared first so that opening the overlay again does not add rows
        // behind the previous account's rows.
        AccountInformationRowsPanel.Children.Clear();
        AddAccountInformationRow("IBAN", FormatFullIban(account.Iban));
        AddAccountInformationRow("BIC", FullValue(access.Bic));
        AddAccountInformationRow("BLZ", FullValue(access.BankCode));
        // FinTS information takes precedence where present, and the stored account values are the
        // fallback, for example PrimaryName before OwnerName and the product name before the
        // account name.
        AddAccountInformationRow(
            "Kontoinhaber",
            FullValue(information?.PrimaryName ?? account.OwnerName));
        AddAccountInformationRow("Weiterer Kontoinhaber", FullValue(information?.SecondaryName));
        AddAccountInformationRow(
            "Kontoprodukt",
            FullValue(information?.AccountProductName ?? account.Name));
        // A FinTS account type is shown as its raw code. Without it, the kind is mapped to a
        // German label, and any unlisted kind shows "Nicht angegeben".
        AddAccountInformationRow(
            "Kontoart",
            information?.AccountType is { } type
                ? $"Code {type}"
                : account.Kind switch
                {
                    StoredAccountKind.Money => "Girokonto",
                    StoredAccountKind.Savings => "Tagesgeldkonto",
                    StoredAccountKind.Portfolio => "Depot",
                    _ => "Nicht angegeben"
                });
        AddAccountInformationRow("Kontonummer", FullValue(account.AccountNumber));
        AddAccountInformationRow(
            "Unterkontonummer",
            FullValue(information?.LegacyAccount?.SubaccountNumber));
        AddAccountInformationRow("Kunden-ID", FullValue(information?.CustomerId));
        AddAccountInformationRow("Währung", FullValue(information?.Currency ?? account.Currency));
        AddAccountInformationRow("Kontolimit", FormatTransactionLimit(information?.AccountLimit));
        AddAccountInformationRow("Kontostand", account.BalanceDisplay);
        // Unlike the table row, this reads the stored AvailableAmount directly, with no
        // transactions and no fallback to Balance, so a missing value shows "Nicht angegeben". The
        // currency fallback chain and the TrimEnd work as in the row.
        AddAccountInformationRow(
            "Verfügbar",
            account.AvailableAmount is { } available
                ? $"{available:N2} {account.AvailableCurrency ?? account.BalanceCurrency ?? account.Currency}".TrimEnd()
                : "Nicht angegeben");
        AddAccountInformationRow(
            "Vorgemerkt",
            account.PendingBalance is { } pending
                ? $"{pending:N2} {account.PendingBalanceCurrency ?? account.BalanceCurrency ?? account.Currency}".TrimEnd()
                : "Nicht angegeben");
        // The explicit format with the current culture gives, for example, "05.03.2024, 14:30".
        // The null-conditional chain falls through to the placeholder when no fetch time is
        // stored.
        AddAccountInformationRow(
            "Letzte Aktualisierung",
            account.LastAccountValueAt?.ToLocalTime()
                .ToString("dd.MM.yyyy, HH:mm", System.Globalization.CultureInfo.CurrentCulture) ??
                "Noch nicht abgerufen");
        AddAccountInformationRow(
            "Erlaubte Geschäftsvorfälle",
            FormatAllowedTransactions(information));
        AddAccountInformationRow(
            "Kontobezogene Zusatzinformation",
            FullValue(information?.AccountData));
        AddAccountInformationRow(
            "Zugangsart",
            access.IsSimulation
                ? "Simulation – keine Bankverbindung"
                : $"FinTS PIN/TAN · {access.TanMethodName} · Verfahren {access.TanMethod}");
        // Simulation accesses override the capability flags for balance and portfolio rows with
        // fixed texts, whatever the account supports.
        AddAccountInformationRow(
            "Saldo",
            access.IsSimulation
                ? "Wird durch Simulationen lokal fortgeschrieben"
                : account.SupportsBalanceRetrieval
                    ? "Abruf unterstützt"
                    : "Abruf nicht unterstützt");
        AddAccountInformationRow(
            "Depotabruf",
            access.IsSimulation
                ? "Nicht Bestandteil der Simulation"
                : account.SupportsPortfolioRetrieval
                    ? "Unterstützt"
                    : "Nicht unterstützt");

        // The overlay is only made visible after all rows are filled.
        AccountInformationOverlay.IsVisible = true;
    }

    /// <summary>
    /// Hides the overlay and drops the stored request. The rows stay in the panel until the next
    /// open clears them.
    /// </summary>
    private void CloseAccountInformation_OnClick(object? sender, RoutedEventArgs e)
    {
        AccountInformationOverlay.IsVisible = false;
        _accountInformationRequest = null;
    }
}
