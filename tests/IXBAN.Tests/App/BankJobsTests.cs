/*
 * Drives the finance manager's main window headless through bank work against one StandInBank
 * shared by the whole test class: online access setup, balance and transaction fetches, single and
 * instant SEPA transfers, a payment basket and the protocol archive. Each test opens its own
 * window through AppHarness and combines the private helpers in the order the UI needs.
 * ChooseTanMethodAsync runs before connecting, SetUpAccessAsync before any job, and Fill, Review
 * and ReleaseTransferAsync build up a payment. PIN, TAN and approval dialogs are answered by
 * waiting for an owned window of the expected type. Assertions compare the window's visible text
 * and its stored orders with the bank's own State, which changes as orders reach the bank.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Finance.Manager;
using IXBAN.Tests.Bank;
using static IXBAN.Tests.AppHarness;

namespace IXBAN.Tests.App;

/// <summary>
/// The bank jobs run headless from the main window's own handlers
/// against the stand-in bank (stubs/FinTsBank), started by the class on a free port.
/// </summary>
public sealed class BankJobsTests(BankJobsTests.TrustedBank trusted) : IDisposable, IClassFixture<BankJobsTests.TrustedBank>
{
    /// <summary>
    /// The default source account for transfers, and the first money account expected in the fetch
    /// dialog.
    /// </summary>
    private const string GiroIban = "DE87123456781234567890";
    /// <summary>
    /// The creditor IBAN for most transfers; in the protocol test it is also the source account of
    /// user "max".
    /// </summary>
    private const string MaxIban = "DE24123456782345678901";
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh harness and
    /// workspace, and Dispose releases it afterwards.
    /// </summary>
    private readonly AppHarness _harness = new();

    public void Dispose() => _harness.Dispose();

    /// <summary>
    /// One stand-in bank for the class. The app's own HttpClient trusts its self-signed certificate
    /// because the certificate goes into the directory this test process trusts (SSL_CERT_DIR, set
    /// at process start by IXBAN.Tests.runsettings), as the app is started with SSL_CERT_FILE.
    /// </summary>
    public sealed class TrustedBank : IAsyncLifetime
    {
        /// <summary>
        /// Stays empty until InitializeAsync writes the PEM file; DisposeAsync deletes whatever
        /// path is stored here.
        /// </summary>
        private string _certificate = "";

        /// <summary>
        /// Set by InitializeAsync, which xUnit completes before any test of the class reads the
        /// fixture.
        /// </summary>
        internal StandInBank Bank { get; private set; } = null!;

        public async Task InitializeAsync()
        {
            Bank = await StandInBank.StartAsync();
            // A missing variable fails the fixture immediately, because the app could not trust
            // the bank's certificate without this directory.
            var directory = Environment.GetEnvironmentVariable("SSL_CERT_DIR")
                ?? throw new InvalidOperationException("SSL_CERT_DIR is not set (IXBAN.Tests.runsettings)");
            Directory.CreateDirectory(directory);
            // A fresh GUID in the file name keeps this fixture's certificate from overwriting
            // another PEM file in the shared directory.
            _certificate = Path.Combine(directory, $"fintsbank-{Guid.NewGuid():N}.pem");
            await File.WriteAllTextAsync(_certificate, Bank.Host.Certificate.ExportCertificatePem());
            // .NET rereads the trusted directory at most every five seconds.
            using var client = new HttpClient();
            // Polls the bank until a request gets through the TLS handshake. Any HTTP answer
            // returns, and only an HttpRequestException retries. Attempts 0 to 39 each wait 250
            // ms, so about ten seconds pass before the failure of attempt 40 escapes the filter
            // and fails the fixture.
            for (var attempt = 0; ; attempt++)
            {
                try { await client.GetAsync(Bank.Host.Endpoint); return; }
                catch (HttpRequestException) when (attempt < 40) { await Task.Delay(250); }
            }
        }

        public async Task DisposeAsync()
        {
            // The certificate file is removed before the bank stops, so the trusted directory does
            // not keep it.
            File.Delete(_certificate);
            await Bank.DisposeAsync();
        }
    }

    /// <summary>
    /// The shared bank, whose State the tests read to compute expected balances, bookings and TANs.
    /// </summary>
    private StandInBank Bank => trusted.Bank;

    /// <summary>The database of the workspace the harness opened.</summary>
    private string DatabasePath => Directory.GetFiles(_harness.Root, "finance-manager.db", SearchOption.AllDirectories).Single();

    /// <summary>
    /// Takes the first logical descendant whose Content equals the text. First throws if no such
    /// button exists, so a renamed button fails the test at once.
    /// </summary>
    private static Button ButtonWith(Control root, string content) =>
        root.GetLogicalDescendants().OfType<Button>().First(button => Equals(button.Content, content));

    /// <summary>
    /// Joins the visible, non-blank TextBlocks with " | " so tests can check substrings. Because
    /// IsEffectivelyVisible is required, text inside a collapsed panel never satisfies a Contains
    /// check.
    /// </summary>
    private static string Texts(Control root) =>
        string.Join(" | ", root.GetLogicalDescendants().OfType<TextBlock>().Where(text => text.IsEffectivelyVisible && !string.IsNullOrWhiteSpace(text.Text)).Select(text => text.Text));

    private static async Task<T> DialogAsync<T>(Window owner) where T : Window
    {
        T? dialog = null;
        // The assignment inside the predicate keeps the window that was found. LastOrDefault takes
        // the most recently added owned window when several of type T are open.
        await WaitUntil(() => (dialog = owner.OwnedWindows.OfType<T>().LastOrDefault()) is not null);
        return dialog!;
    }

    private static async Task EnterPinAsync(Window owner, string pin = StandInBank.Pin)
    {
        // Waits for the PIN window that a job opens after it starts. Callers pass a different pin
        // only to provoke a rejection.
        var dialog = await DialogAsync<PinEntryWindow>(owner);
        Find<TextBox>(dialog, "PinBox").Text = pin;
        Click(Find<Button>(dialog, "ContinueButton"));
    }

    /// <summary>Types the TAN the bank printed into the SCA window and returns it.</summary>
    private async Task<string> EnterTanAsync(Window owner)
    {
        // The bank is read only after the SCA window appears, by which point the bank has already
        // issued the TAN for this step.
        var sca = await DialogAsync<BankScaWindow>(owner);
        var tan = new string(Bank.LastTan());
        Find<TextBox>(sca, "TanBox").Text = tan;
        Click(Find<Button>(sca, "ContinueButton"));
        // Waiting for the window to close keeps the next DialogAsync call from finding this same
        // window again.
        await WaitUntil(() => !owner.OwnedWindows.Contains(sca));
        return tan;
    }

    /// <summary>Confirms the app approval twice: the bank answers the first status request "pending" and grants at the second.</summary>
    private static async Task ApproveInAppAsync(Window owner, int times = 2)
    {
        for (var count = 0; count < times; count++)
        {
            var sca = await DialogAsync<BankScaWindow>(owner);
            // A hidden TAN panel shows that the window is in app approval mode rather than TAN
            // entry.
            Assert.False(Find<Control>(sca, "TanPanel").IsVisible);
            Click(Find<Button>(sca, "ContinueButton"));
            // As in EnterTanAsync, the wait keeps the next round from picking up the window just
            // confirmed.
            await WaitUntil(() => !owner.OwnedWindows.Contains(sca));
        }
    }

    /// <summary>The bundled directory entry, its PIN/TAN URL set with the edit form, TAN methods, one of them chosen.</summary>
    private async Task ChooseTanMethodAsync(Finance.Manager.MainWindow window, string user, string pin, string method)
    {
        Click(Find<Button>(window, "AccountCreationNavigationButton"));
        // The bank search only works once the bank directory has finished loading.
        await WaitUntil(() => Find<TextBlock>(window, "FinDsStatusText").Text == "Bankverzeichnis geladen");
        Find<TextBox>(window, "BankSearchBox").Text = "12345678";
        Click(Find<Button>(window, "BankSearchButton"));
        var grid = Find<DataGrid>(window, "BankResultsGrid");
        // Forces a layout pass before the result grid's ItemsSource is read.
        window.UpdateLayout();
        // Single throws if the search returns no entry with this institution name, or more than
        // one.
        grid.SelectedItem = grid.ItemsSource!.Cast<FinDsBankRecord>().Single(record => record.InstitutionName == "FinTS Stand-in Bank (Testsystem)");
        Click(Find<Button>(window, "EditSelectedBankButton"));
        // Points the entry's PIN/TAN URL at the bank running in this process, whose port is chosen
        // anew for each run.
        Find<TextBox>(window, "SelectedBankFinTsBox").Text = Bank.Host.Endpoint.AbsoluteUri;
        // Changes are confirmed in the edit panel first; only then is the bank taken over from the
        // display panel.
        Click(ButtonWith(Find<Control>(window, "SelectedBankEditPanel"), "Übernehmen"));
        Click(ButtonWith(Find<Control>(window, "SelectedBankDisplayPanel"), "Bank übernehmen"));
        Click(Find<Button>(window, "OnlineSetupButton"));
        Find<TextBox>(window, "UserIdBox").Text = user;
        Find<TextBox>(window, "PinBox").Text = pin;
        Click(Find<Button>(window, "DiscoverMethodsButton"));
        // The discover button is re-enabled when discovery ends, whether it succeeded or failed.
        await WaitUntil(() => Find<Button>(window, "DiscoverMethodsButton").IsEnabled);
        // The connection status is used as the failure message, so a failed discovery reports why
        // it failed.
        Assert.True(Find<Control>(window, "TanMethodsPanel").IsVisible, Find<TextBlock>(window, "ConnectionStatusText").Text);
        // Each radio button's Tag holds a TanMethodOption. The button whose security function
        // equals the method code, for example "942", is checked, and Single throws if that code is
        // not offered.
        Find<StackPanel>(window, "TanMethodListPanel").GetLogicalDescendants().OfType<RadioButton>()
            .Single(radio => ((TanMethodOption)radio.Tag!).SecurityFunction == method).IsChecked = true;
    }

    /// <summary>
    /// The TAN method chosen, login with the SMS TAN (942) or app approval (946), all accounts
    /// taken. Returns the TAN used.
    /// </summary>
    private async Task<string?> SetUpAccessAsync(Finance.Manager.MainWindow window, string user = "erika", string pin = StandInBank.Pin, string method = "942")
    {
        await ChooseTanMethodAsync(window, user, pin, method);
        Click(Find<Button>(window, "ConnectBankButton"));
        string? tan = null;
        // Method "942" is answered with a typed TAN; any other method gets two app approvals, and
        // then null is returned.
        if (method == "942")
            tan = await EnterTanAsync(window);
        else
            await ApproveInAppAsync(window);
        // The connect button is re-enabled once the login finishes, so the AccountsPanel check
        // reads the final state.
        await WaitUntil(() => Find<Button>(window, "ConnectBankButton").IsEnabled);
        // TanMethodMessageText is used as the failure message, so a failed login shows the app's
        // error text.
        Assert.True(Find<Control>(window, "AccountsPanel").IsVisible, Find<TextBlock>(window, "TanMethodMessageText").Text);
        Click(ButtonWith(Find<Control>(window, "AccountsPanel"), "Ausgewählte Konten übernehmen"));
        // The completed panel confirms that the chosen accounts were stored before the caller goes
        // on.
        await WaitUntil(() => Find<Control>(window, "SetupCompletedPanel").IsVisible);
        return tan;
    }

    private static async Task FillTransferAsync(Finance.Manager.MainWindow window, string creditor, string iban, string amount, bool instant = false, string source = GiroIban)
    {
        Click(Find<Button>(window, "SepaTransferNavigationButton"));
        var sources = Find<ComboBox>(window, "SepaSourceAccountBox");
        // The source list fills asynchronously, so it is empty just after navigating to the page.
        await WaitUntil(() => sources.Items.Count > 0);
        // Each combo item exposes an Account property, read by reflection, holding a
        // StoredAccount. The item with the matching IBAN is selected, and Single throws if that
        // IBAN is missing or appears twice.
        sources.SelectedItem = sources.Items.Single(item => ((StoredAccount)item!.GetType().GetProperty("Account")!.GetValue(item)!).Iban == source);
        Find<TextBox>(window, "SepaCreditorNameBox").Text = creditor;
        Find<TextBox>(window, "SepaCreditorIbanBox").Text = iban;
        Find<TextBox>(window, "SepaAmountBox").Text = amount;
        Find<TextBox>(window, "SepaPurposeBox").Text = "Test " + creditor;
        // Set on every call, so an instant flag from an earlier transfer never carries over.
        Find<CheckBox>(window, "SepaInstantPaymentBox").IsChecked = instant;
    }

    private static async Task ReviewTransferAsync(Finance.Manager.MainWindow window, string creditor, string iban, string amount, bool instant = false, string source = GiroIban, bool repeated = false)
    {
        await FillTransferAsync(window, creditor, iban, amount, instant, source);
        Click(Find<Button>(window, "SepaContinueButton"));
        // The journal holds the same order of today; the warning is confirmed.
        if (repeated)
            Click(ButtonWith(await DialogAsync<Window>(window), "Trotzdem weiter"));
        // Waits for either outcome, so a form the app rejects fails quickly with its status text
        // instead of waiting until the timeout.
        await WaitUntil(() => Find<Control>(window, "SepaReviewPanel").IsVisible || Find<Control>(window, "SepaFormStatusPanel").IsVisible);
        Assert.True(Find<Control>(window, "SepaReviewPanel").IsVisible, Find<TextBlock>(window, "SepaFormStatusText").Text);
    }

    /// <summary>A transfer up to the bank: form, review, confirmation, release, PIN.</summary>
    private static async Task ReleaseTransferAsync(Finance.Manager.MainWindow window, string creditor, string iban, string amount, bool instant = false, string source = GiroIban, string pin = StandInBank.Pin, bool repeated = false)
    {
        await ReviewTransferAsync(window, creditor, iban, amount, instant, source, repeated);
        // The payment confirmation can only be checked after a successful review; this assertion
        // fails if the release stays blocked.
        Assert.True(Find<CheckBox>(window, "SepaPaymentConfirmationBox").IsEnabled);
        Find<CheckBox>(window, "SepaPaymentConfirmationBox").IsChecked = true;
        Click(Find<Button>(window, "SepaLiveReleaseButton"));
        // Releasing asks for the PIN next; a wrong PIN is passed here to test how the bank rejects
        // it.
        await EnterPinAsync(window, pin);
    }

    private static async Task<PaymentOrderRecord[]> OrdersAsync(Finance.Manager.MainWindow window)
    {
        Click(Find<Button>(window, "PaymentOrdersNavigationButton"));
        var grid = Find<DataGrid>(window, "PaymentOrdersGrid");
        // Waits until at least one row exists, so this helper cannot observe an empty order book.
        await WaitUntil(() => grid.ItemsSource?.Cast<object>().Any() == true);
        // Grid rows wrap the stored record in an Order property that is read by reflection.
        return grid.ItemsSource!.Cast<object>()
            .Select(row => (PaymentOrderRecord)row.GetType().GetProperty("Order")!.GetValue(row)!).ToArray();
    }

    [AvaloniaFact]
    public async Task Online_setup_shows_the_bank_accounts()
    {
        var window = _harness.OpenMainWindow();
        // Uses the defaults: user "erika", the bank's PIN and SMS-TAN method 942.
        await SetUpAccessAsync(window);

        Click(Find<Button>(window, "AccountsOverviewNavigationButton"));
        // Accounts appear asynchronously; the depot's text marks that the whole list has been
        // rendered.
        await WaitUntil(() => Texts(Find<Control>(window, "AccountsOverviewPage")).Contains("Depot"));
        var overview = Texts(Find<Control>(window, "AccountsOverviewPage"));
        // The overview prints IBANs in groups of four characters.
        Assert.Contains("DE87 1234 5678 1234 5678 90", overview);
        Assert.Contains("DE60 1234 5678 1234 5678 91", overview);
        Assert.Contains("FinTS PIN/TAN · SMS-TAN · Verfahren 942", overview);

        // The accounts have no balance before the first refresh; the grid page says so.
        Click(Find<Button>(window, "TransactionsView2NavigationButton"));
        await WaitUntil(() => Find<TextBlock>(window, "TransactionView2BalanceText").Text == "Noch nicht abgerufen");
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_login_whose_workspace_cannot_be_written_reports_the_failure()
    {
        var window = _harness.OpenMainWindow();
        // Only the TAN method is chosen, so the workspace already exists but no profile has been
        // stored yet.
        await ChooseTanMethodAsync(window, "erika", StandInBank.Pin, "942");

        // The workspace database is gone when the login stores its profile.
        File.Move(DatabasePath, DatabasePath + ".moved");
        // Clearing the pools makes the app's next database use open a new connection to the
        // original path instead of reusing a pooled handle to the moved file.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Click(Find<Button>(window, "ConnectBankButton"));
        await WaitUntil(() => Find<Button>(window, "ConnectBankButton").IsEnabled);
        // The app reports the storage failure as its message and does not crash.
        Assert.StartsWith("Vorgang fehlgeschlagen: SQLite Error", Find<TextBlock>(window, "TanMethodMessageText").Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Refreshing_all_balances_stores_balances_and_depot_value()
    {
        var window = _harness.OpenMainWindow();
        await SetUpAccessAsync(window);
        Click(Find<Button>(window, "AccountsOverviewNavigationButton"));
        Click(Find<Button>(window, "RefreshAllBalancesButton"));
        // Refreshing all balances needs one PIN entry.
        await EnterPinAsync(window);
        // Completion needs both an enabled button and the final status text, because the button
        // alone could be read before the refresh had started.
        await WaitUntil(() => Find<Button>(window, "RefreshAllBalancesButton").IsEnabled && Find<TextBlock>(window, "AccountsOverviewStatusText").Text?.EndsWith("aktualisiert.") == true, 30);
        await WaitUntil(() => Texts(Find<Control>(window, "AccountsOverviewPage")).Contains("Depotwert"));

        var overview = Texts(Find<Control>(window, "AccountsOverviewPage"));
        // Expected values come from the bank's own data: an account balance is the sum of its
        // bookings.
        var accounts = Bank.State.Customers[0].Accounts;
        Assert.Contains($"{accounts[0].Bookings.Sum(booking => booking.Amount):N2} EUR", overview);
        Assert.Contains($"{accounts[1].Bookings.Sum(booking => booking.Amount):N2} EUR", overview);
        // The expected depot value rounds each holding's quantity times price to two decimals
        // before summing.
        Assert.Contains($"Depotwert: {accounts[2].Holdings.Sum(holding => Math.Round(holding.Quantity * holding.Price, 2)):N2} EUR", overview);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Fetching_transactions_of_the_money_accounts_stores_their_bookings()
    {
        var window = _harness.OpenMainWindow();
        await SetUpAccessAsync(window);
        Click(Find<Button>(window, "TransactionsNavigationButton"));
        Click(Find<Button>(window, "RefreshTransactionsButton"));
        // The overlay asks which accounts to fetch before anything is sent to the bank.
        await WaitUntil(() => Find<Control>(window, "BankFetchOverlay").IsVisible);
        // The depot has no statements and is not offered; the money accounts are chosen.
        Assert.Equal(["Girokonto · " + GiroIban, "Tagesgeld · DE60123456781234567891"],
            Find<StackPanel>(window, "BankFetchAccountsPanel").Children.OfType<CheckBox>().Where(check => check.IsChecked == true).Select(check => (string)check.Content!));
        // Both checked money accounts are fetched one after the other.
        Click(Find<Button>(window, "BankFetchConfirmButton"));
        // Each account is fetched in its own session with its own PIN request.
        await EnterPinAsync(window);
        await EnterPinAsync(window);
        // The context text changes to the bank fetch summary only when the whole run is done.
        await WaitUntil(() => Find<Button>(window, "RefreshTransactionsButton").IsEnabled && Find<TextBlock>(window, "TransactionContextText").Text?.StartsWith("Bankabruf") == true, 30);

        var today = DateOnly.FromDateTime(DateTime.Today);
        // The expected bookings are those of the first two accounts dated within the last 90 days
        // up to today.
        var bookings = Bank.State.Customers[0].Accounts.Take(2).SelectMany(account => account.BookingsBetween(today.AddDays(-90), today)).ToArray();
        // The summary counts accounts and processed bookings; the count must match the bank's list
        // exactly.
        Assert.Equal($"Bankabruf abgeschlossen: 2 Konto/Konten, {bookings.Length} Buchung(en) verarbeitet.", Find<TextBlock>(window, "TransactionContextText").Text);
        window.UpdateLayout();
        var list = Texts(Find<Control>(window, "TransactionGroupsItemsControl"));
        // Every expected booking must show its counterparty in the rendered transaction groups.
        Assert.All(bookings, booking => Assert.Contains(booking.Counterparty, list));

        // Another program holds the workspace database: the fetch of the account is listed as not done.
        await using (var other = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DatabasePath))
        {
            await other.OpenAsync();
            // With deferred set to false the transaction takes the write lock at once, so the
            // app's writes get SQLite error 5 (busy) until the block ends; the transaction is
            // never committed.
            using var transaction = other.BeginTransaction(deferred: false);
            Click(Find<Button>(window, "RefreshTransactionsButton"));
            await WaitUntil(() => Find<Control>(window, "BankFetchOverlay").IsVisible);
            // The last checkbox is cleared, leaving only the Girokonto, so this run needs a single
            // PIN.
            Find<StackPanel>(window, "BankFetchAccountsPanel").Children.OfType<CheckBox>().Last().IsChecked = false;
            Click(Find<Button>(window, "BankFetchConfirmButton"));
            await EnterPinAsync(window);
            // "Bankabruf: 0" means no account was completed; this wait has a longer limit than the
            // other waits.
            await WaitUntil(() => Find<Button>(window, "RefreshTransactionsButton").IsEnabled && Find<TextBlock>(window, "TransactionContextText").Text?.StartsWith("Bankabruf: 0") == true, 60);
        }
        // Read after the using block has released the lock; the summary names the failed account
        // and the busy error.
        Assert.Contains("Nicht abgeschlossen: Girokonto: Vorgang fehlgeschlagen: SQLite Error 5", Find<TextBlock>(window, "TransactionContextText").Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Instant_transfer_released_despite_no_match_is_approved_in_the_app_and_its_status_followed()
    {
        var window = _harness.OpenMainWindow();
        // Method 946 makes every SCA step an app approval instead of a TAN.
        await SetUpAccessAsync(window, method: "946");
        var giro = Bank.State.Customers[0].Accounts[0];
        // The bank balance before the transfer is the sum of its bookings, used to check the debit
        // of exactly 25.
        var before = giro.Bookings.Sum(booking => booking.Amount);
        await ReleaseTransferAsync(window, "Moritz Beispiel", MaxIban, "25", instant: true);
        // The bank reports that the payee name and IBAN do not match, so the mismatch window
        // opens.
        var mismatch = await DialogAsync<VopMismatchDecisionWindow>(window);
        // The window's single checkbox has to be checked before the transfer may go on despite the
        // mismatch.
        mismatch.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = true;
        Click(ButtonWith(mismatch, "Trotz Abweichung fortfahren"));
        // The approval window checks by itself after ten seconds; its handler is raised at once here.
        await ApproveInAppAsync(window);
        await WaitUntil(() => Find<Control>(window, "SepaCompletionPanel").IsVisible, 30);

        Assert.Equal("Echtzeitüberweisung abgeschlossen", Find<TextBlock>(window, "SepaCompletionTitleText").Text);
        // The bank has booked the debit, so the Giro balance fell by exactly 25.
        Assert.Equal(before - 25m, giro.Bookings.Sum(booking => booking.Amount));
        var order = Assert.Single(await OrdersAsync(window));
        // The order book records the instant transfer as completed, with creditor and amount.
        Assert.Equal((PaymentOrderState.Completed, "Moritz Beispiel", 25m), (order.State, order.CreditorName, order.Amount));
        // The busy panel is hidden again, otherwise the next release would stay blocked.
        Assert.False(Find<Control>(window, "SepaPaymentBusyPanel").IsVisible);

        // The next transfer can be released again.
        await ReviewTransferAsync(window, "Max Mustermann", MaxIban, "1");
        Assert.True(Find<CheckBox>(window, "SepaPaymentConfirmationBox").IsEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Transfer_to_a_mismatching_payee_is_stopped_in_the_mismatch_window()
    {
        var window = _harness.OpenMainWindow();
        await SetUpAccessAsync(window);
        var giro = Bank.State.Customers[0].Accounts[0];
        // The booking count shows whether anything reached the bank's account.
        var bookings = giro.Bookings.Count;
        await ReleaseTransferAsync(window, "Moritz Beispiel", MaxIban, "30");
        var mismatch = await DialogAsync<VopMismatchDecisionWindow>(window);
        Assert.Contains("Name und IBAN stimmen nicht überein", Texts(mismatch));
        // Choosing to correct the data returns to the entry form without sending the transfer.
        Click(ButtonWith(mismatch, "Daten korrigieren"));
        await WaitUntil(() => Find<Control>(window, "SepaEntryPanel").IsVisible, 30);

        Assert.Equal("Bitte Empfängername und IBAN prüfen und korrigieren. Der Auftrag wurde nicht freigegeben.", Find<TextBlock>(window, "SepaFormStatusText").Text);
        Assert.Equal(bookings, giro.Bookings.Count);
        // The stopped transfer is kept as a Deferred order.
        Assert.Equal(PaymentOrderState.Deferred, Assert.Single((await OrdersAsync(window))).State);

        // The deferred order may be sent again; a wrong PIN keeps the bank from opening the
        // dialog, so that order never left and the same transfer goes out with the right PIN.
        await ReleaseTransferAsync(window, "Moritz Beispiel", MaxIban, "30", pin: "99999", repeated: true);
        // The bank's rejection of the wrong PIN appears in the review status text.
        await WaitUntil(() => Find<TextBlock>(window, "SepaReviewStatusText").Text?.Contains("PIN") == true, 30);
        Assert.Equal(bookings, giro.Bookings.Count);
        // The same transfer again with the right PIN; repeated is needed because the journal now
        // holds two matching orders of today.
        await ReleaseTransferAsync(window, "Moritz Beispiel", MaxIban, "30", repeated: true);
        mismatch = await DialogAsync<VopMismatchDecisionWindow>(window);
        mismatch.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = true;
        Click(ButtonWith(mismatch, "Trotz Abweichung fortfahren"));
        // After the mismatch is accepted, the SMS-TAN login method asks for a TAN to release the
        // transfer.
        await EnterTanAsync(window);
        await WaitUntil(() => Find<Control>(window, "SepaCompletionPanel").IsVisible, 30);
        // Only this last release reached the bank, so exactly one booking was added.
        Assert.Equal(bookings + 1, giro.Bookings.Count);

        // Every listed order falls into the status group its state means.
        var orders = await OrdersAsync(window);
        // In creation order: the stopped order is Deferred, the wrong-PIN attempt is NotSubmitted
        // and the released one is Accepted.
        Assert.Equal([PaymentOrderState.Deferred, PaymentOrderState.NotSubmitted, PaymentOrderState.Accepted], orders.OrderBy(order => order.Id).Select(order => order.State));
        // The wrong-PIN attempt has no submission time, because the bank never opened a dialog for
        // it.
        Assert.Null(orders.Single(order => order.State == PaymentOrderState.NotSubmitted).SubmittedAt);
        var groups = Enumerable.Range(1, 3).Select(index =>
        {
            // Each status filter index from 1 to 3 is selected and the grid rows are counted right
            // away; index 0 is not checked.
            Find<ComboBox>(window, "PaymentOrdersStatusComboBox").SelectedIndex = index;
            return Find<DataGrid>(window, "PaymentOrdersGrid").ItemsSource!.Cast<object>().Count();
        }).ToArray();
        // The counts 0, 1 and 2 add up to the three orders, so each order appears in exactly one
        // status group.
        Assert.Equal([0, 1, 2], groups);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Basket_sends_two_bank_drafts_with_one_pin()
    {
        var window = _harness.OpenMainWindow();
        await SetUpAccessAsync(window);
        var giro = Bank.State.Customers[0].Accounts[0];
        var before = giro.Bookings.Sum(booking => booking.Amount);
        // Two drafts from the same Giro source with the amounts 11 and 22, so 33 in total.
        foreach (var (creditor, iban, amount) in new[] { ("Max Mustermann", MaxIban, "11"), ("Stadtwerke Musterstadt GmbH", "DE28500500000087654321", "22") })
        {
            await FillTransferAsync(window, creditor, iban, amount);
            Click(Find<Button>(window, "SaveBasketDraftButton"));
            // The form clears once a draft is saved, which shows that the save finished before the
            // next draft is filled in.
            await WaitUntil(() => string.IsNullOrEmpty(Find<TextBox>(window, "SepaCreditorNameBox").Text));
        }
        Click(Find<Button>(window, "PaymentBasketNavigationButton"));
        await WaitUntil(() => Find<StackPanel>(window, "BasketBankGroups").GetLogicalDescendants().OfType<CheckBox>().Any());
        // Checks the first checkbox in the bank groups; the test then expects both drafts to be
        // sent.
        Find<StackPanel>(window, "BasketBankGroups").GetLogicalDescendants().OfType<CheckBox>().First().IsChecked = true;
        Click(Find<Button>(window, "BasketSendButton"));
        Click(Find<Button>(window, "BasketSendButton"));
        // Both drafts go out in one dialog with a single PIN, and each order then asks for its own
        // TAN.
        await EnterPinAsync(window);
        await EnterTanAsync(window);
        await EnterTanAsync(window);
        await WaitUntil(() => Find<TextBlock>(window, "BasketStatusText").Text?.Contains("angenommen") == true, 30);

        Assert.Equal("2 Aufträge von der Bank angenommen und ins Auftragsbuch übernommen.", Find<TextBlock>(window, "BasketStatusText").Text);
        // 11 plus 22 gives the expected debit of 33 on the bank's Giro account.
        Assert.Equal(before - 33m, giro.Bookings.Sum(booking => booking.Amount));
        // Sorted, so the check does not depend on the order in which the bank or the grid lists
        // the orders.
        Assert.Equal(["Max Mustermann", "Stadtwerke Musterstadt GmbH"], (await OrdersAsync(window)).Select(order => order.CreditorName).Order());
        window.Close();
    }

    [AvaloniaFact]
    public async Task Protocol_archive_holds_the_runs_without_pin_or_tan()
    {
        // A PIN different from the bank's default, so its absence from the archive really tests
        // this run.
        const string pin = "54321";
        var window = _harness.OpenMainWindow();
        // With method 942 the setup returns the login TAN, which is never null here; it is
        // collected for the archive check.
        var tans = new List<string> { (await SetUpAccessAsync(window, "max", pin))! };
        // The transfer runs the other way, from user max's account to the Giro IBAN, so the payee
        // check matches.
        await ReleaseTransferAsync(window, "Erika Mustermann", GiroIban, "5", source: MaxIban, pin: pin);
        tans.Add(await EnterTanAsync(window));
        await WaitUntil(() => Find<Control>(window, "SepaCompletionPanel").IsVisible, 30);
        // The matched payee check is kept with the order.
        var order = Assert.Single(await OrdersAsync(window));
        // A matched payee check is stored with the order as result "Match" and decision
        // "Released".
        Assert.Equal(("Match", "Released"), (order.VopResult, order.VopDecision));

        // The main window's private _dataStore field is read by reflection so the test can query
        // the archive directly.
        var store = (FinanceDataStore)typeof(Finance.Manager.MainWindow).GetField("_dataStore", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(window)!;
        // The archive is written in the background; the page shows what is stored when it opens.
        for (var tries = 0; (await store.LoadBankProtocolRunsAsync(10)).Count < 3; tries++)
        {
            // At most 500 tries of 20 ms, about ten seconds, before the test fails.
            Assert.True(tries < 500);
            await Task.Delay(20);
        }
        Click(Find<Button>(window, "ProtocolNavigationButton"));
        var grid = Find<DataGrid>(window, "ProtocolRunsGrid");
        // The protocol page is opened only after at least three runs are stored, so the grid shows
        // all of them.
        await WaitUntil(() => grid.ItemsSource?.Cast<object>().Count() >= 3);
        // Grid rows wrap each run in a Run property that is read by reflection.
        var runs = grid.ItemsSource!.Cast<object>().Select(row => (BankProtocolRun)row.GetType().GetProperty("Run")!.GetValue(row)!).ToArray();
        // Sorted names of the three runs so far: TAN discovery, the login connection and the
        // payment.
        Assert.Equal(["connect-bank", "discover-tan-methods", "payment"], runs.Select(run => run.Operation).Order());
        // Joins the status, sent and bank feedback texts of every stored case into one string to
        // search.
        var archive = string.Join("\n", (await store.LoadAllBankProtocolCasesAsync()).Select(item => item.StatusText + item.SendText + item.BankFeedbackText));
        // HKCCS, the FinTS segment for a SEPA transfer, shows that the payment's messages were
        // archived.
        Assert.Contains("HKCCS", archive);
        Assert.DoesNotContain(pin, archive);
        // Neither the login TAN nor the payment TAN appears anywhere in the archive.
        Assert.All(tans, tan => Assert.DoesNotContain(tan, archive));
        window.Close();
    }
}
