/*
 * Drives the desktop app headlessly through its main window, clicking the same buttons a user
 * would and reading texts back by control name. Each test opens a window from its own AppHarness
 * and waits with WaitUntil for asynchronously updated UI. Some tests start on a fresh workspace.
 * Others first write a FinTS access with two accounts straight into the workspace database, then
 * build the main window on it. Shared helpers set up simulation accounts, show the overview and
 * find owned dialogs, so steps run in the order open, set up, show overview, inspect.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Finance.Manager;
using Microsoft.Data.Sqlite;
using static IXBAN.Tests.AppHarness;

namespace IXBAN.Tests.App;

/// <summary>
/// Bank access setup and the accounts overview, driven through the main
/// window's own buttons on a fresh workspace.
/// </summary>
public sealed class AccountsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test gets its own harness and
    /// nothing is shared between tests.
    /// </summary>
    private readonly AppHarness _harness = new();

    public void Dispose() => _harness.Dispose();

    /// <summary>
    /// Waits for the bank directory to report loaded before opening the account creation page, so
    /// the IBAN lookup and bank search that follow run against a loaded directory.
    /// </summary>
    private async Task<Finance.Manager.MainWindow> OpenAsync()
    {
        var window = _harness.OpenMainWindow();
        await WaitUntil(() => Find<TextBlock>(window, "FinDsStatusText").Text == "Bankverzeichnis geladen");
        Click(Find<Button>(window, "AccountCreationNavigationButton"));
        return window;
    }

    /// <summary>
    /// Sets the text directly instead of sending keys. It then runs pending dispatcher jobs so
    /// handlers reacting to the change, such as the IBAN regrouping asserted below, finish before
    /// the next assertion.
    /// </summary>
    private static void Type(Window window, string box, string text)
    {
        Find<TextBox>(window, box).Text = text;
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Returns the first button under root whose Content equals the given string. Buttons with
    /// non-string content never match, and First throws when nothing matches, which fails the test.
    /// </summary>
    private static Button ButtonIn(Control root, string content)
        => root.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, content));

    [AvaloniaFact]
    public async Task Iban_finds_the_bank_and_search_finds_it_by_name()
    {
        var window = await OpenAsync();
        // After opening, the test expects the bundled directory to report five institutes and
        // exactly one zip package in the workspace's FinDS folder.
        Assert.Contains("5 Institute", Find<TextBlock>(window, "FinDsMetadataText").Text);
        Assert.Single(Directory.GetFiles(WorkspaceInfo.FromRoot(Path.Combine(_harness.Root, "workspace")).FindsPath, "*.zip"));
        // Typed without spaces; the box is expected to regroup the IBAN into blocks of four and to
        // resolve the bank code from it.
        Type(window, "IbanBox", "DE02120300000000202051");
        Assert.Equal("DE02 1203 0000 0000 2020 51", Find<TextBox>(window, "IbanBox").Text);
        Assert.Contains("BLZ 12030000", Find<TextBlock>(window, "IbanMessageText").Text);
        Assert.Equal("Deutsche Kreditbank Berlin (DKB) AG", Find<TextBlock>(window, "SelectedBankNameText").Text);
        // The same IBAN with check digits 03 instead of 02, so only the checksum is wrong.
        Type(window, "IbanBox", "DE03120300000000202051");
        Assert.Equal("Die Prüfsumme der IBAN ist nicht gültig.", Find<TextBlock>(window, "IbanMessageText").Text);

        // A short lower-case search term is expected to return, among other results, the record
        // with this BIC.
        Type(window, "BankSearchBox", "ing");
        Click(Find<Button>(window, "BankSearchButton"));
        var grid = Find<DataGrid>(window, "BankResultsGrid");
        Assert.Contains(grid.ItemsSource!.Cast<FinDsBankRecord>(), record => record.Bic == "INGDDEFFXXX");
        window.Close();
    }

    [AvaloniaFact]
    public async Task Edited_bank_record_is_accepted_with_an_https_url_only()
    {
        var window = await OpenAsync();
        Type(window, "IbanBox", "DE02120300000000202051");
        Click(Find<Button>(window, "EditSelectedBankButton"));
        // An http URL is refused: the test expects the edit panel's message to become visible.
        Type(window, "SelectedBankFinTsBox", "http://localhost:3000/");
        Click(ButtonIn(Find<Control>(window, "SelectedBankEditPanel"), "Übernehmen"));
        Assert.True(Find<TextBlock>(window, "SelectedBankEditMessageText").IsVisible);

        // With an https URL the edit is taken over. Confirming the bank then carries the edited
        // name into the setup step and enables online setup.
        Type(window, "SelectedBankNameBox", "DKB Test");
        Type(window, "SelectedBankFinTsBox", "https://localhost:3000/");
        Click(ButtonIn(Find<Control>(window, "SelectedBankEditPanel"), "Übernehmen"));
        Assert.Equal("https://localhost:3000/", Find<TextBlock>(window, "SelectedBankFinTsText").Text);
        Click(ButtonIn(Find<Control>(window, "SelectedBankDisplayPanel"), "Bank übernehmen"));
        Assert.True(Find<Control>(window, "SetupTypePanel").IsVisible);
        Assert.Equal("DKB Test", Find<TextBlock>(window, "ConfirmedBankNameText").Text);
        Assert.True(Find<Button>(window, "OnlineSetupButton").IsEnabled);
        window.Close();
    }

    /// <summary>Sets up an FM Testbank account of the given kind through the setup page.</summary>
    private static async Task SetUpSimulationAccountAsync(Window window, int kind, decimal initialValue, string? typed = null)
    {
        // Starts again from the account creation page each time, so it works after an earlier
        // setup in the same window.
        Click(Find<Button>(window, "AccountCreationNavigationButton"));
        Click(ButtonIn(Find<Control>(window, "SimulationBankOptionPanel"), "Testbank verwenden"));
        Click(ButtonIn(Find<Control>(window, "SelectedBankDisplayPanel"), "Bank übernehmen"));
        Click(Find<Button>(window, "OnlineSetupButton"));
        // The simulation panel appears asynchronously after the online setup click, so the type
        // and value are set only after it is visible.
        await WaitUntil(() => Find<Control>(window, "SimulationSetupPanel").IsVisible);
        // kind is the combo box index; the tests use 0, 1 and 2.
        Find<ComboBox>(window, "SimulationAccountTypeBox").SelectedIndex = kind;
        // Without typed text the value is entered in the current culture's N2 format, e.g. 1000
        // gives "1,000.00" under an English culture.
        Type(window, "SimulationInitialValueBox", typed ?? initialValue.ToString("N2"));
        Click(Find<Button>(window, "CreateSimulationAccountButton"));
        await WaitUntil(() => Find<Control>(window, "SetupCompletedPanel").IsVisible);
    }

    private static async Task ShowOverviewAsync(Window window)
    {
        // An empty panel means the list of stored accesses has not been filled yet; callers reach
        // this only after creating at least one account.
        Click(Find<Button>(window, "AccountsOverviewNavigationButton"));
        await WaitUntil(() => Find<StackPanel>(window, "StoredBankAccessesPanel").Children.Count > 0);
    }

    /// <summary>
    /// Collects each TextBlock's text, with null as "", in the order GetVisualDescendants yields
    /// them. Assert.Equal on the result therefore depends on that order.
    /// </summary>
    private static string[] Texts(Control root)
        => root.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text ?? "").ToArray();

    [AvaloniaFact]
    public async Task Simulation_giro_and_depot_are_set_up_with_their_initial_values()
    {
        var window = await OpenAsync();
        await SetUpSimulationAccountAsync(window, 0, 1000m);
        // Kind 0 is expected to create an account that comes with demo bookings.
        Assert.Contains("Demobuchungen", Find<TextBlock>(window, "SetupCompletedText").Text);
        // A decimal comma is the decimal mark also where the culture takes it for a group separator.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Under the invariant culture a comma groups thousands, which makes "2500,50" the hard
        // case. Restoring the culture in finally keeps the change from leaking into later tests on
        // this thread.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        try { await SetUpSimulationAccountAsync(window, 2, 2500.50m, "2500,50"); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        await ShowOverviewAsync(window);

        var overview = Texts(Find<Control>(window, "StoredBankAccessesPanel"));
        Assert.Contains("FM Testbank", overview);
        // Expected texts are formatted with N2 in the current culture, so they match the app's
        // formatting whatever the machine's culture is.
        Assert.Contains($"{1000m:N2} EUR", overview);
        Assert.Contains($"Depotwert: {2500.50m:N2} EUR", overview);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Manual_account_is_saved_without_online_access()
    {
        var window = await OpenAsync();
        Type(window, "IbanBox", "DE02120300000000202051");
        Click(ButtonIn(Find<Control>(window, "SelectedBankDisplayPanel"), "Bank übernehmen"));
        Click(ButtonIn(Find<Control>(window, "SetupTypePanel"), "Manuell anlegen"));
        // The manual setup is expected to carry over the IBAN from the bank step, already grouped.
        Assert.Equal("DE02 1203 0000 0000 2020 51", Find<TextBox>(window, "ManualIbanBox").Text);
        Type(window, "ManualAccountNameBox", "Haushaltskonto");
        Click(ButtonIn(Find<Control>(window, "ManualSetupPanel"), "Konto speichern"));
        await WaitUntil(() => Find<Control>(window, "SetupCompletedPanel").IsVisible);
        await ShowOverviewAsync(window);

        var overview = Texts(Find<Control>(window, "StoredBankAccessesPanel"));
        Assert.Contains("Haushaltskonto", overview);
        // Manual accounts show a note instead of an online balance.
        Assert.Contains("Kein Online-Saldoabruf", overview);
        window.Close();
    }

    /// <summary>Writes a FinTS access with two accounts (EUR with a pending amount, USD) into the store.</summary>
    private static async Task AddFinTsAccessAsync(WorkspaceInfo workspace)
    {
        // Loads through the store once before the raw inserts, which need the bank_accesses and
        // accounts tables to exist.
        await new FinanceDataStore(workspace.DatabasePath).LoadBankAccessesAsync();
        await using var connection = new SqliteConnection($"Data Source={workspace.DatabasePath}");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // Access fints-1 holds a EUR account with balance 1200.50 and pending -20.25, and a USD
        // account with 300 and no pending amount. Amounts are stored as text, and fints-1 is also
        // the id the PIN test hashes into its key.
        command.CommandText = """
            INSERT INTO bank_accesses (id, kind, institution_name, endpoint, bank_code, bic, user_id, customer_id,
                                       tan_method, tan_method_name, created_at)
            VALUES ('fints-1', 0, 'Deutsche Kreditbank Berlin (DKB) AG', 'https://localhost:3000/', '12030000',
                    'BYLADEM1001', 'user', 'user', '942', 'App', '2026-01-01T00:00:00Z');
            INSERT INTO accounts (bank_access_id, kernel_index, iban, account_number, name, currency, kind,
                                  supports_balance, balance, balance_currency, last_balance_at,
                                  pending_balance, pending_balance_currency)
            VALUES ('fints-1', 1, 'DE02120300000000202051', '202051', 'DKB Giro', 'EUR', 0, 1, '1200.50', 'EUR',
                    '2026-01-01T00:00:00Z', '-20.25', 'EUR'),
                   ('fints-1', 2, 'DE48120300000000202052', '202052', 'DKB Dollar', 'USD', 0, 1, '300', 'USD',
                    '2026-01-01T00:00:00Z', NULL, NULL);
            """;
        await command.ExecuteNonQueryAsync();
    }

    private async Task<Finance.Manager.MainWindow> OpenWithFinTsAccessAsync()
    {
        // Builds the window directly on a new harness workspace rather than through
        // OpenMainWindow, so the inserted rows are in place before the window first loads.
        var workspace = _harness.CreateWorkspace();
        await AddFinTsAccessAsync(workspace);
        var window = new Finance.Manager.MainWindow("Erika Muster", _harness.Manager, workspace);
        window.Show();
        await ShowOverviewAsync(window);
        return window;
    }

    [AvaloniaFact]
    public async Task Overview_totals_per_currency_with_pending_and_archived_accounts()
    {
        var window = await OpenWithFinTsAccessAsync();
        // Kind 1 with 99.50 adds a simulation account in EUR next to the FinTS accounts.
        await SetUpSimulationAccountAsync(window, 1, 99.50m);
        await ShowOverviewAsync(window);

        // Totals are per currency: EUR is 1200.50 + 99.50 = 1300.00 and USD stays separate at
        // 300.00. The pending -20.25 appears only in its own panel.
        Assert.Equal([$"{1300m:N2} EUR", $"{300m:N2} USD"], Texts(Find<Control>(window, "TotalBalancesPanel")));
        Assert.Equal([$"{-20.25m:N2} EUR"], Texts(Find<Control>(window, "PendingBalancesPanel")));
        // The giro row shows its balance with the pending amount applied: 1200.50 + (-20.25) =
        // 1180.25.
        Assert.Contains($"{1180.25m:N2} EUR", Texts(Find<Control>(window, "StoredBankAccessesPanel")));

        // ButtonIn takes the first "i" button. The archived-panel assertion below shows it belongs
        // to the FinTS giro account.
        Click(ButtonIn(Find<Control>(window, "StoredBankAccessesPanel"), "i"));
        Click(ButtonIn(Find<Control>(window, "AccountInformationOverlay"), "Konto verwalten"));
        Click(ButtonIn(await DialogAsync<AccountManagementWindow>(window), "Archivieren"));
        await WaitUntil(() => Find<Control>(window, "ArchivedAccountsExpander").IsVisible);
        Assert.Contains("DKB Giro", Texts(Find<Control>(window, "ArchivedAccountsPanel")));
        // With the giro archived its 1200.50 drops out, leaving the simulation account's 99.50 as
        // the EUR total.
        Assert.Equal([$"{99.50m:N2} EUR", $"{300m:N2} USD"], Texts(Find<Control>(window, "TotalBalancesPanel")));
        window.Close();
    }

    private static async Task<T> DialogAsync<T>(Window owner) where T : Window
    {
        // Waits for a window of type T owned by owner; Single then fails the test if more than one
        // is open.
        await WaitUntil(() => owner.OwnedWindows.OfType<T>().Any());
        var dialog = owner.OwnedWindows.OfType<T>().Single();
        // Builds the dialog's layout so its buttons are in the visual tree before ButtonIn
        // searches it.
        dialog.UpdateLayout();
        return dialog;
    }

    [AvaloniaFact]
    public async Task Information_overlay_and_archive_restore_delete_with_impact()
    {
        var window = await OpenAsync();
        await SetUpSimulationAccountAsync(window, 0, 1000m);
        await ShowOverviewAsync(window);

        Click(ButtonIn(Find<Control>(window, "StoredBankAccessesPanel"), "i"));
        Assert.True(Find<Control>(window, "AccountInformationOverlay").IsVisible);
        var information = Texts(Find<Control>(window, "AccountInformationRowsPanel"));
        // The first simulation account is expected to get this fixed IBAN, the same one
        // DataStoreTests expects for account number 0000000001.
        Assert.Contains("DE93 9999 9999 0000 0000 01", information);
        Assert.Contains("Simulation – keine Bankverbindung", information);

        Click(ButtonIn(Find<Control>(window, "AccountInformationOverlay"), "Konto verwalten"));
        Click(ButtonIn(await DialogAsync<AccountManagementWindow>(window), "Archivieren"));
        await WaitUntil(() => Find<Control>(window, "ArchivedAccountsExpander").IsVisible);
        // After archiving the only account, the overview shows its empty state while the archived
        // expander appears.
        Assert.True(Find<Control>(window, "NoStoredAccountsPanel").IsVisible);
        Click(ButtonIn(Find<Control>(window, "ArchivedAccountsPanel"), "Wiederherstellen"));
        await WaitUntil(() => !Find<Control>(window, "ArchivedAccountsExpander").IsVisible);

        Click(ButtonIn(Find<Control>(window, "StoredBankAccessesPanel"), "i"));
        Click(ButtonIn(Find<Control>(window, "AccountInformationOverlay"), "Konto verwalten"));
        Click(ButtonIn(await DialogAsync<AccountManagementWindow>(window), "Dauerhaft entfernen"));
        var removal = await DialogAsync<PermanentAccountRemovalWindow>(window);
        // The removal dialog is expected to list a nonzero count of related bookings, since setup
        // created demo bookings.
        Assert.Contains(Texts(removal), text => text.EndsWith("zugehörige Umsatzbuchung(en)") && !text.StartsWith("• 0 "));
        // The dialog's only text box takes the confirmation text; running the jobs lets the
        // confirm button react before it is clicked.
        removal.GetVisualDescendants().OfType<TextBox>().Single().Text = "0001";
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Click(ButtonIn(removal, "Konto dauerhaft entfernen"));
        // Removal is done once the empty state shows and the information overlay has closed.
        await WaitUntil(() => Find<Control>(window, "NoStoredAccountsPanel").IsVisible && !Find<Control>(window, "AccountInformationOverlay").IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Forgetting_the_pin_and_disconnecting_remove_the_stored_pin()
    {
        // Walks up from the test output folder until it finds a folder holding
        // stubs/keychain/security. At the file system root GetDirectoryName gives null and
        // Path.Combine then throws, so the loop cannot run forever.
        var stubs = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(stubs, "stubs", "keychain", "security")))
            stubs = Path.GetDirectoryName(stubs)!;
        var path = Environment.GetEnvironmentVariable("PATH");
        var previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // With the stub folder first on PATH, a process named security resolves to the stub.
        // XDG_DATA_HOME moves its data into the harness root, and both variables are restored in
        // finally.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs", "keychain") + Path.PathSeparator + path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _harness.Root);
        try
        {
            var window = await OpenWithFinTsAccessAsync();
            var store = new SystemCredentialSecretStore();
            // The key the test expects the app to use: the uppercase hex SHA-256 of the
            // workspace's full path, a newline and the access id fints-1.
            var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(Path.Combine(_harness.Root, "workspace")) + "\nfints-1")));
            store.Save(key, "12345");

            // Choosing to change the PIN is expected to delete the stored PIN at once and report
            // that in the status text.
            Click(ButtonIn(Find<Control>(window, "StoredBankAccessesPanel"), "PIN ändern"));
            Assert.False(store.Contains(key));
            Assert.Contains("gespeicherte PIN", Find<TextBlock>(window, "AccountsOverviewStatusText").Text);

            // The PIN is saved again so that disconnecting is checked on its own.
            store.Save(key, "12345");
            Click(ButtonIn(Find<Control>(window, "StoredBankAccessesPanel"), "i"));
            Click(ButtonIn(Find<Control>(window, "AccountInformationOverlay"), "Konto verwalten"));
            Click(ButtonIn(await DialogAsync<AccountManagementWindow>(window), "Verbindung trennen"));
            await WaitUntil(() => Texts(Find<Control>(window, "StoredBankAccessesPanel")).Any(text => text.StartsWith("Bankverbindung getrennt")));
            Assert.False(store.Contains(key));
            window.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
        }
    }

    [AvaloniaFact]
    public async Task Demo_data_is_generated_for_the_simulation_accounts()
    {
        var window = await OpenAsync();
        // Kind 1 with 5000 makes a single simulation account, so the status is expected to name
        // exactly one account.
        await SetUpSimulationAccountAsync(window, 1, 5000m);
        await ShowOverviewAsync(window);

        Click(ButtonIn(Find<Control>(window, "StoredBankAccessesPanel"), "Demodaten erzeugen"));
        await WaitUntil(() => Find<TextBlock>(window, "AccountsOverviewStatusText").Text?.Contains("Demobuchungen") == true);
        Assert.Contains("für 1 Konto/Konten", Find<TextBlock>(window, "AccountsOverviewStatusText").Text);
        window.Close();
    }
}
