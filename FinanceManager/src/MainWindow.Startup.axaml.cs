/*
 * Sets up the main window and switches between its pages. The constructors fill in a default
 * display name and workspace, open the data store, read saved settings, adjust the title bar on
 * macOS, and give every list, combo box and date range its starting values before events are
 * attached. Loading data waits for the Opened event: stored secrets are encrypted, the category
 * catalog is imported, and then every page renders at the same time. Each navigation handler shows
 * exactly one page and marks exactly one navigation button as selected, then redraws that page
 * from the store.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Collections.ObjectModel;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using System.Runtime.InteropServices;
using System.Data.Common;
using Valtero.Theme.Dates;

namespace Finance.Manager;

public partial class MainWindow : Window
{
    /// <summary>
    /// Chains to the main constructor with a demo name and a "workspace" folder. That folder sits
    /// under the process's current working directory, so starting the app from another directory
    /// opens a different workspace.
    /// </summary>
    public MainWindow()
        : this("Demo Benutzer", new WorkspaceManager(), WorkspaceInfo.FromRoot(Path.Combine(Environment.CurrentDirectory, "workspace")))
    {
    }

    public MainWindow(string displayName)
        : this(displayName, new WorkspaceManager(), WorkspaceInfo.FromRoot(Path.Combine(Environment.CurrentDirectory, "workspace")))
    {
    }

    private string _appliedTransactionSearch = "";
    /// <summary>
    /// Keeps each CheckBox together with the account choice it was built for, so ticked boxes map
    /// straight back to their choices.
    /// </summary>
    private readonly List<(CheckBox Check, TransactionAccountChoice Choice)> _bankFetchChecks = [];
    /// <summary>
    /// The constructor reads IsAvailable to decide whether the option to save the PIN is shown and
    /// ticked at all.
    /// </summary>
    private readonly SystemCredentialSecretStore _secretStore = new();
    /// <summary>
    /// Set as BankResultsGrid.ItemsSource in the constructor. Because it is an
    /// ObservableCollection, adding or removing items updates the grid without assigning the source
    /// again.
    /// </summary>
    private readonly ObservableCollection<FinDsBankRecord> _bankSearchResults = [];
    private readonly List<TransactionAccountChoice> _transactionAccountChoices = [];
    private readonly List<IncomeExpenseAccountChoice> _incomeExpenseAccountChoices = [];
    private readonly List<IncomeExpenseAccountChoice> _categoryReportAccountChoices = [];
    private readonly List<IncomeExpenseAccountChoice> _counterpartyReportAccountChoices = [];
    /// <summary>
    /// These read-only lists are replaced as a whole rather than changed in place. For example,
    /// LoadCategoryCatalogAsync assigns _categories again on every load.
    /// </summary>
    private IReadOnlyList<StoredCategory> _categories = [];
    private IReadOnlyList<StoredTransaction> _storedTransactions = [];
    private IReadOnlyList<PaymentOrderRecord> _storedPaymentOrders = [];
    private readonly List<TanMethodOption> _tanMethods = [];
    private readonly List<SelectableBankAccount> _availableAccounts = [];
    /// <summary>
    /// Bound to SepaSourceAccountBox.ItemsSource in the constructor. A List raises no change
    /// notifications, so the box does not see contents changed later on its own.
    /// </summary>
    private readonly List<SepaSourceAccountOption> _sepaSourceAccounts = [];
    private readonly List<SepaDestinationAccountOption> _sepaInternalDestinationAccounts = [];
    private readonly List<SepaDestinationAccountOption> _sepaDestinationAccounts = [];
    private IReadOnlyList<StoredPaymentContact> _sepaPaymentContacts = [];
    private readonly List<string> _localSepaTestEvents = [];
    private readonly List<string> _diagnosticProtocolEntries = [];
    private readonly List<string> _diagnosticStatusEntries = [];
    private readonly List<string> _diagnosticSendEntries = [];
    private readonly List<FinTs.Protocol.FinTsReturnMessage> _activeBankFeedback = [];
    private readonly object _protocolArchiveGate = new();
    private IReadOnlyList<BankProtocolRun> _storedProtocolRuns = [];
    private IReadOnlyList<BankFeedbackPatternSummary> _storedBankFeedbackPatterns = [];
    /// <summary>
    /// Starting texts, shown until real authorization and bank status values take their place.
    /// </summary>
    private string _sepaAuthorizationDisplay = "Noch nicht ermittelt";
    private string _sepaBankStatusDetails = "Noch keine Bankrückmeldung empfangen.";
    private double _expandedSidebarWidth = 270;
    private double _compactTransactionBalanceStep = 1;
    private double _transactionView2DetailsWidth = 390;
    private double _paymentOrderDetailsWidth = 410;
    private double _protocolDetailsWidth = 520;
    private string[] _protocolRedactions = [];
    /// <summary>
    /// Holds the numeric ids of the basket drafts that are currently selected.
    /// </summary>
    private readonly List<long> _selectedBasketDrafts = [];
    private IReadOnlyList<PaymentBasketDraft> _basketDrafts = [];
    /// <summary>
    /// Uses ordinal comparison, so keys match only if every character is identical: "abc" and "ABC"
    /// count as two different entries.
    /// </summary>
    private readonly HashSet<string> _expandedBasketAccesses = new(StringComparer.Ordinal);

    /// <summary>
    /// The order of steps matters here. Workspace, store and settings fields are set before
    /// InitializeComponent, and the macOS window hints are set before it too. Every access to a
    /// named control must come after it.
    /// </summary>
    public MainWindow(string displayName, WorkspaceManager workspaceManager, WorkspaceInfo workspace)
    {
        _workspaceManager = workspaceManager;
        _workspace = workspace;
        _dataStore = new FinanceDataStore(workspace.DatabasePath);
        _loginProfileCatalog = BundledFinDsLoginProfiles.Load();
        _simulationEnabled = _workspaceManager.LoadSimulationEnabled();
        _transactionChartVisible = _workspaceManager.LoadTransactionChartVisible();
        _transactionView2ColumnSettingsPath = TransactionView2ColumnSettings.GetPath(workspace.RootPath);
        _transactionView2ColumnPreferences = TransactionView2ColumnSettings.Load(_transactionView2ColumnSettingsPath);

        // On macOS the window content extends into a 38-pixel title bar area, so the app's own
        // controls share that strip with the system window buttons.
        var isMacOs = OperatingSystem.IsMacOS();
        if (isMacOs)
        {
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaTitleBarHeightHint = 38;
        }

        // Creates the named controls from the markup. Any use of them before this line would find
        // them unset.
        InitializeComponent();

        if (isMacOs)
        {
            // Shifts the sidebar button right so it sits beside the window buttons that macOS
            // draws at the top left of the extended area, not under them.
            TitleBarSidebarButton.Margin = new Thickness(82, 0, 0, 0);
        }

        TransactionView2BalanceChart.Tooltip = new TransactionBalanceChartTooltip();
        // The final true argument (handledEventsToo) makes these handlers run even after the chart
        // has marked a pointer release or wheel event as handled.
        TransactionView2BalanceChart.AddHandler(InputElement.PointerReleasedEvent, TransactionView2BalanceChart_OnPointerReleased, RoutingStrategies.Bubble, true);
        TransactionView2BalanceChart.AddHandler(InputElement.PointerWheelChangedEvent, TransactionView2BalanceChart_OnPointerWheelChanged, RoutingStrategies.Bubble, true);

        // The flag is raised only while the toggle takes the loaded value, so code that checks it
        // can tell this programmatic change apart from a user click.
        _updatingSimulationSetting = true;
        SimulationEnabledToggle.IsChecked = _simulationEnabled;
        _updatingSimulationSetting = false;
        ApplySimulationFeatureVisibility();
        ApplyTransactionView2ChartVisibility();
        TransactionView2DetailCategoryPicker.CategoryPicked += TransactionView2DetailCategory_OnPicked;
        ApplyTransactionView2ColumnSettings();

        // The save-PIN checkbox is visible and ticked only when the credential store is available.
        // Otherwise the help text says the PIN is used just for the current operation.
        SaveSetupPinCheckBox.IsVisible = _secretStore.IsAvailable;
        SaveSetupPinCheckBox.IsChecked = _secretStore.IsAvailable;
        if (!_secretStore.IsAvailable)
        {
            SetupPinStorageHelpText.Text = "Die PIN wird nur für diesen Vorgang verwendet und niemals in SQLite gespeichert.";
        }

        UserNameText.Text = displayName;
        // Initials come from the first letter of the first two space-separated words, in upper
        // case. "Demo Benutzer" gives "DB", "  anna  " gives "A", and an empty name gives "".
        // Because empty entries are removed, part[0] always exists.
        UserInitialsText.Text = string.Concat(displayName
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(part => char.ToUpperInvariant(part[0])));
        // The ?? "" only satisfies the nullable Text property: string.Concat never returns null
        // here.
        InitializeLocalUserSettings(displayName, UserInitialsText.Text ?? "");

        SepaSourceAccountBox.ItemsSource = _sepaSourceAccounts;
        // Runs after ItemsSource is bound, so the continue state reflects the account list as it
        // is now.
        UpdateSepaContinueState();

        // Trailing separators are trimmed first because Path.GetFileName returns "" for a path
        // ending in a separator. For example, "/home/u/ws/" becomes "/home/u/ws", which gives
        // "ws".
        WorkspaceNameText.Text = Path.GetFileName(workspace.RootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        CurrentWorkspaceText.Text = workspace.RootPath;
        WorkspaceDatabaseText.Text = workspace.DatabasePath;
        WorkspaceFindsText.Text = workspace.FindsPath;
        WorkspaceImportText.Text = workspace.ImportPath;
        WorkspaceExportText.Text = workspace.ExportPath;

        BankResultsGrid.ItemsSource = _bankSearchResults;
        // Both transaction views start with the same status entries, each on the first entry.
        TransactionStatusComboBox.ItemsSource = new[] { "Alle Buchungen", "Gebucht", "Vorgemerkt" };
        TransactionStatusComboBox.SelectedIndex = 0;
        TransactionView2StatusComboBox.ItemsSource = new[] { "Alle Buchungen", "Gebucht", "Vorgemerkt" };
        TransactionView2StatusComboBox.SelectedIndex = 0;
        // Index 1 selects the twelve-month entry, which matches the twelve-month range set on
        // IncomeExpenseDateRange below.
        IncomeExpensePeriodComboBox.ItemsSource = new[] { "Letzte 6 Monate", "Letzte 12 Monate", "Aktuelles Jahr", "Vorjahr" };
        IncomeExpensePeriodComboBox.SelectedIndex = 1;
        CategoryReportDirectionComboBox.ItemsSource = new[] { "Ausgaben", "Einnahmen" };
        CategoryReportDirectionComboBox.SelectedIndex = 0;
        CounterpartyReportDirectionComboBox.ItemsSource = new[] { "Empfänger", "Auftraggeber" };
        CounterpartyReportDirectionComboBox.SelectedIndex = 0;
        UpdatePaymentOrderTypeOptions();
        PaymentOrdersStatusComboBox.ItemsSource = new[] { "Alle Aufträge", "In Bearbeitung", "Abgeschlossen", "Handlungsbedarf" };
        PaymentOrdersStatusComboBox.SelectedIndex = 0;
        ProtocolPeriodComboBox.ItemsSource = new[] { "Alle Zeiträume", "Heute", "Letzte 7 Tage", "Letzte 30 Tage" };
        ProtocolPeriodComboBox.SelectedIndex = 0;
        ProtocolOperationComboBox.ItemsSource = new[] { "Alle Vorgänge", "Zahlungen", "Umsätze", "Saldo", "Bankzugang" };
        ProtocolOperationComboBox.SelectedIndex = 0;
        ProtocolStateComboBox.ItemsSource = new[] { "Alle Status", "Erfolgreich", "Warnung / offen", "Fehler" };
        ProtocolStateComboBox.SelectedIndex = 0;
        // Starts with only the "all banks" entry, since no protocol data has been loaded yet.
        ProtocolBankComboBox.ItemsSource = new[] { "Alle Banken" };
        ProtocolBankComboBox.SelectedIndex = 0;

        // Both transaction views cover the last 90 days up to and including today.
        TransactionsDateRange.SetRange(DateOnly.FromDateTime(DateTime.Today.AddDays(-90)), DateOnly.FromDateTime(DateTime.Today));
        TransactionsView2DateRange.SetRange(DateOnly.FromDateTime(DateTime.Today.AddDays(-90)), DateOnly.FromDateTime(DateTime.Today));
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The start is the first day of the current month moved back eleven months, so the range
        // covers twelve calendar months including the current one. If today is in March, the range
        // starts on the first of April of the previous year.
        IncomeExpenseDateRange.SetRange(new DateOnly(today.Year, today.Month, 1).AddMonths(-11), today);
        CategoryReportDateRange.SetRange(new DateOnly(today.Year, today.Month, 1).AddMonths(-11), today);
        CounterpartyReportDateRange.SetRange(new DateOnly(today.Year, today.Month, 1).AddMonths(-11), today);
        // The shared helper strips the same extra parts from all five date ranges, so they look
        // the same.
        HideTransactionDateRangeExtras(TransactionsDateRange);
        HideTransactionDateRangeExtras(TransactionsView2DateRange);
        HideTransactionDateRangeExtras(IncomeExpenseDateRange);
        HideTransactionDateRangeExtras(CategoryReportDateRange);
        HideTransactionDateRangeExtras(CounterpartyReportDateRange);
        // Handlers are attached only after SetRange has run, so setting the initial ranges cannot
        // reach them.
        TransactionsDateRange.ValueChanged += TransactionDateRange_OnValueChanged;
        TransactionsView2DateRange.ValueChanged += TransactionView2DateRange_OnValueChanged;
        IncomeExpenseDateRange.ValueChanged += IncomeExpenseDateRange_OnValueChanged;
        CategoryReportDateRange.ValueChanged += CategoryReportDateRange_OnValueChanged;
        CounterpartyReportDateRange.ValueChanged += CounterpartyReportDateRange_OnValueChanged;
        // The filter is queued at Background priority rather than called directly. It therefore
        // runs after the dispatcher has finished closing the drop-down and any higher-priority
        // work, when the selection has settled.
        TransactionAccountComboBox.DropDownClosed += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(
            ApplyTransactionFilter,
            Avalonia.Threading.DispatcherPriority.Background);

        // Loading data is deferred to the Opened event, so the constructor stays synchronous and
        // the window can appear before data arrives.
        Opened += MainWindow_OnOpened;
        InitializeUpdateSettings();
    }

    /// <summary>
    /// Relies on the control's internal layout: a StackPanel with at least four children, whose
    /// second child is a Grid of segmented inputs. If the layout differs, the method returns or
    /// skips that input without throwing. If there are four children but the second is not a Grid,
    /// the two removals have still happened.
    /// </summary>
    private static void HideTransactionDateRangeExtras(DateRangeInput dateRange)
    {
        if (dateRange.Content is not StackPanel panel || panel.Children is not { Count: >= 4 })
        {
            return;
        }

        // Removes index 3 before index 2. Removing 2 first would shift the old child 3 down to
        // index 2, and the second call would then remove the wrong element.
        panel.Children.RemoveAt(3);
        panel.Children.RemoveAt(2);
        if (panel.Children[1] is not Grid inputs)
        {
            return;
        }

        foreach (var input in inputs.Children.OfType<SegmentedDateInput>())
        {
            if (input.Content is not StackPanel inputPanel)
            {
                continue;
            }

            if (inputPanel.Children.OfType<Button>().FirstOrDefault()?.Content is not Grid segments)
            {
                continue;
            }

            foreach (var divider in segments.Children.OfType<Border>())
            {
                // Clears the locally set brush, which would otherwise take precedence over styles.
                // The added class can then color the divider through a style.
                divider.ClearValue(Border.BorderBrushProperty);
                divider.Classes.Add("ixban-date-divider");
            }
        }
    }

    /// <summary>
    /// An async void event handler, so a failure can't reach the caller. Any exception is caught
    /// and its message shown in PaymentIdHint. Secrets are encrypted first and categories are
    /// loaded before the renders, so every page sees the filled _categories.
    /// </summary>
    private async void MainWindow_OnOpened(object? sender, EventArgs e)
    {
        try
        {
            await _dataStore.EncryptExistingBankingSecretsAsync();
            await LoadCategoryCatalogAsync();
            TransactionView2BalanceChart.Tooltip = new TransactionBalanceChartTooltip();
            // All renders are started before any is awaited and run interleaved on the UI thread.
            // WhenAll waits for all of them to finish. If several fail, awaiting it rethrows only
            // the first exception.
            await Task.WhenAll(
                LoadStoredBanksAsync(),
                RenderSepaTransferPageAsync(),
                LoadContactsPageAsync(),
                RenderTransactionsPageAsync(),
                RenderTransactionsView2PageAsync(),
                RenderAccountsOverviewAsync(),
                RenderIncomeExpenseReportAsync(),
                RenderCategoryReportAsync(),
                RenderCounterpartyReportAsync(),
                TryRenderPaymentOrdersAsync(),
                TryRenderProtocolArchiveAsync());
        }
        catch (Exception ex)
        {
            PaymentIdHint.Text = ex.Message;
        }
    }

    private async Task LoadCategoryCatalogAsync()
    {
        // The resource name must match the embedded file exactly. A missing resource gives null,
        // which becomes an InvalidDataException, and the Opened handler shows its message. The
        // stream is disposed asynchronously when the method ends.
        await using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("Finance.Manager.DefaultCategories.csv")
            ?? throw new InvalidDataException("Der mitgelieferte Kategorienkatalog wurde nicht gefunden.");
        // The import runs before the load, so the load includes the bundled defaults.
        await _dataStore.ImportDefaultCategoriesAsync(stream);
        _categories = await _dataStore.LoadCategoriesAsync(false);
        // The catalog is handed to the detail picker with a null second argument.
        TransactionView2DetailCategoryPicker.SetCategories(_categories, null);
    }

    /// <summary>
    /// Every navigation handler sets the same full set of page visibilities and button states. A
    /// new page must be added to each of them, or two pages could be visible at once. This handler
    /// does no rendering, unlike the others.
    /// </summary>
    private void AccountCreation_OnClick(object? sender, RoutedEventArgs e)
    {
        CloseUserMenu();
        SettingsShell.IsVisible = false;
        AppShell.IsVisible = true;
        AccountCreationPage.IsVisible = true;
        AccountsOverviewPage.IsVisible = false;
        TransactionsPage.IsVisible = false;
        TransactionsView2Page.IsVisible = false;
        IncomeExpenseReportPage.IsVisible = false;
        SepaTransferPage.IsVisible = false;
        HidePaymentBasket();
        PaymentOrdersPage.IsVisible = false;
        ContactsPage.IsVisible = false;
        ContactsNavigationButton.Classes.Set("selected", false);
        FinTsProtocolPage.IsVisible = false;
        AccountCreationNavigationButton.Classes.Set("selected", true);
        AccountsOverviewNavigationButton.Classes.Set("selected", false);
        TransactionsNavigationButton.Classes.Set("selected", false);
        TransactionsView2NavigationButton.Classes.Set("selected", false);
        IncomeExpenseReportNavigationButton.Classes.Set("selected", false);
        SepaTransferNavigationButton.Classes.Set("selected", false);
        PaymentOrdersNavigationButton.Classes.Set("selected", false);
        ProtocolNavigationButton.Classes.Set("selected", false);
    }

    /// <summary>
    /// Visibility is switched before the await, so the page appears at once and fills in when
    /// rendering finishes.
    /// </summary>
    private async void AccountsOverview_OnClick(object? sender, RoutedEventArgs e)
    {
        CloseUserMenu();
        SettingsShell.IsVisible = false;
        AppShell.IsVisible = true;
        AccountCreationPage.IsVisible = false;
        AccountsOverviewPage.IsVisible = true;
        TransactionsPage.IsVisible = false;
        TransactionsView2Page.IsVisible = false;
        IncomeExpenseReportPage.IsVisible = false;
        SepaTransferPage.IsVisible = false;
        HidePaymentBasket();
        PaymentOrdersPage.IsVisible = false;
        ContactsPage.IsVisible = false;
        ContactsNavigationButton.Classes.Set("selected", false);
        FinTsProtocolPage.IsVisible = false;
        AccountCreationNavigationButton.Classes.Set("selected", false);
        AccountsOverviewNavigationButton.Classes.Set("selected", true);
        TransactionsNavigationButton.Classes.Set("selected", false);
        TransactionsView2NavigationButton.Classes.Set("selected", false);
        IncomeExpenseReportNavigationButton.Classes.Set("selected", false);
        SepaTransferNavigationButton.Classes.Set("selected", false);
        PaymentOrdersNavigationButton.Classes.Set("selected", false);
        ProtocolNavigationButton.Classes.Set("selected", false);
        await RenderAccountsOverviewAsync();
    }

    /// <summary>
    /// Same page switch as above, then a fresh render of the transactions page from the store.
    /// </summary>
    private async void TransactionsNavigation_OnClick(object? sender, RoutedEventArgs e)
    {
        CloseUserMenu();
        SettingsShell.IsVisible = false;
        AppShell.IsVisible = true;
        AccountCreationPage.IsVisible = false;
        AccountsOverviewPage.IsVisible = false;
        TransactionsPage.IsVisible = true;
        TransactionsView2Page.IsVisible = false;
        IncomeExpenseReportPage.IsVisible = false;
        SepaTransferPage.IsVisible = false;
        HidePaymentBasket();
        PaymentOrdersPage.IsVisible = false;
        ContactsPage.IsVisible = false;
        ContactsNavigationButton.Classes.Set("selected", false);
        FinTsProtocolPage.IsVisible = false;
        AccountCreationNavigationButton.Classes.Set("selected", false);
        AccountsOverviewNavigationButton.Classes.Set("selected", false);
        TransactionsNavigationButton.Classes.Set("selected", true);
        TransactionsView2NavigationButton.Classes.Set("selected", false);
        IncomeExpenseReportNavigationButton.Classes.Set("selected", false);
        SepaTransferNavigationButton.Classes.Set("selected", false);
        PaymentOrdersNavigationButton.Classes.Set("selected", false);
        ProtocolNavigationButton.Classes.Set("selected", false);
        await RenderTransactionsPageAsync();
    }

    /// <summary>
    /// Shows the second transactions view and re-renders it, leaving the first view's state as it
    /// was.
    /// </summary>
    private async void TransactionsView2Navigation_OnClick(object? sender, RoutedEventArgs e)
    {
        CloseUserMenu();
        SettingsShell.IsVisible = false;
        AppShell.IsVisible = true;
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
        await RenderTransactionsView2PageAsync();
    }

    /// <summary>
    /// The page holds three reports, and only the one whose content is visible is re-rendered.
    /// Counterparty is checked before category. If neither is visible, the income and expense
    /// report renders.
    /// </summary>
    private async void IncomeExpenseReportNavigation_OnClick(object? sender, RoutedEventArgs e)
    {
        CloseUserMenu();
        SettingsShell.IsVisible = false;
        AppShell.IsVisible = true;
        AccountCreationPage.IsVisible = false;
        AccountsOverviewPage.IsVisible = false;
        TransactionsPage.IsVisible = false;
        TransactionsView2Page.IsVisible = false;
        IncomeExpenseReportPage.IsVisible = true;
        SepaTransferPage.IsVisible = false;
        HidePaymentBasket();
        PaymentOrdersPage.IsVisible = false;
        ContactsPage.IsVisible = false;
        ContactsNavigationButton.Classes.Set("selected", false);
        FinTsProtocolPage.IsVisible = false;
        AccountCreationNavigationButton.Classes.Set("selected", false);
        AccountsOverviewNavigationButton.Classes.Set("selected", false);
        TransactionsNavigationButton.Classes.Set("selected", false);
        TransactionsView2NavigationButton.Classes.Set("selected", false);
        IncomeExpenseReportNavigationButton.Classes.Set("selected", true);
        SepaTransferNavigationButton.Classes.Set("selected", false);
        PaymentOrdersNavigationButton.Classes.Set("selected", false);
        ProtocolNavigationButton.Classes.Set("selected", false);
        if (CounterpartyReportContent.IsVisible)
        {
            await RenderCounterpartyReportAsync();
        }
        else if (CategoryReportContent.IsVisible)
        {
            await RenderCategoryReportAsync();
        }
        else
        {
            await RenderIncomeExpenseReportAsync();
        }
    }

    /// <summary>
    /// Hands off to a Task-returning method, so the same page switch can also be awaited from other
    /// code.
    /// </summary>
    private async void ProtocolNavigation_OnClick(object? sender, RoutedEventArgs e)
    {
        await ShowProtocolPageAsync();
    }

    /// <summary>
    /// Unlike the other pages, it renders through TryRenderProtocolArchiveAsync.
    /// </summary>
    private async Task ShowProtocolPageAsync()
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
        ContactsPage.IsVisible = false;
        ContactsNavigationButton.Classes.Set("selected", false);
        FinTsProtocolPage.IsVisible = true;
        AccountCreationNavigationButton.Classes.Set("selected", false);
        AccountsOverviewNavigationButton.Classes.Set("selected", false);
        TransactionsNavigationButton.Classes.Set("selected", false);
        TransactionsView2NavigationButton.Classes.Set("selected", false);
        IncomeExpenseReportNavigationButton.Classes.Set("selected", false);
        SepaTransferNavigationButton.Classes.Set("selected", false);
        PaymentOrdersNavigationButton.Classes.Set("selected", false);
        // The protocol page is the only one left visible, and its button the only one selected,
        // before the archive renders.
        ProtocolNavigationButton.Classes.Set("selected", true);
        await TryRenderProtocolArchiveAsync();
    }

    private async void SepaTransferNavigation_OnClick(object? sender, RoutedEventArgs e)
    {
        // While a basket action or a SEPA payment is running, the click does nothing at all:
        // neither the page nor any state changes.
        if (_basketBusy || _sepaPaymentRunning) return;
        // A finished transfer's completion panel is reset first, so the page opens on a new
        // transfer rather than the old result.
        if (SepaCompletionPanel.IsVisible) StartNewSepaTransfer();
        ShowSepaTransferPage();
        await RenderSepaTransferPageAsync();
    }

}
