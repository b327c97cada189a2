using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FinDS.Core;
using FinTs.Client;
using FinTs.Core;
using FinTs.Protocol;
using FinTs.Transport.Http;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Events;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Avalonia;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Finance.Manager;

public partial class MainWindow : Window
{
    /// <summary>
    /// Choice in the transaction account filter; a null Position stands for all accounts rather
    /// than one account.
    /// </summary>
    private sealed class TransactionAccountChoice
    {
        public int? Position { get; init; }
        public required string DisplayName { get; init; }
    }

    /// <summary>
    /// The applied filter starts as the all-accounts choice, so transactions are unfiltered until
    /// the user picks an account.
    /// </summary>
    private TransactionAccountChoice _appliedTransactionChoice = new() { DisplayName = WorkspaceText("AllAccounts") };
    private int _appliedTransactionStatus = 0;
    private DateOnly? _appliedTransactionFrom;
    private DateOnly? _appliedTransactionTo;
    /// <summary>
    /// Set while a bank fetch waits for the user to pick accounts; completing it hands the chosen
    /// accounts back to the waiting fetch.
    /// </summary>
    private TaskCompletionSource<IReadOnlyList<TransactionAccountChoice>>? _bankFetchSelection;
    private const string ProductId = "YOUR_FINTS_PRODUCT_ID";
    private const string ProductVersion = "0.1";
    private const string AccountOverviewColumns = "1.25*,2*,1*,1.15*,1.15*,164";
    private readonly WorkspaceManager _workspaceManager;
    private readonly WorkspaceInfo _workspace;
    private readonly FinanceDataStore _dataStore;
    private readonly FinDsBankLoginProfileCatalog _loginProfileCatalog = new();
    private IReadOnlyList<TransactionView2ColumnPreference> _transactionView2ColumnPreferences;
    private readonly string _transactionView2ColumnSettingsPath;
    private AccountInformationRequest? _accountInformationRequest;

    private BankProtocolCase? _selectedProtocolCase;
    private string? _activeProtocolRunId;
    private int _activeProtocolSequence;
    private FinDsDirectoryInfo? _finDsDirectory;
    private FinDsBankRecord? _selectedBank;
    private FinDsBankRecord? _confirmedBank;
    private FinDsBankLoginProfile? _activeLoginProfile;
    private FinTsBankAccessProfile? _accessProfile;
    private TanMethodOption? _selectedTanMethod;
    private string? _setupUserId;
    private string? _setupCustomerId;
    private bool _formattingIban;
    private string? _lastEvaluatedIban;
    private bool _bankOperationRunning;
    private bool _balanceRefreshRunning;
    private bool _transactionRefreshRunning;
    private bool _renderingTransactions;
    private bool _renderingIncomeExpenseReport;
    private bool _renderingCategoryReport;
    private bool _renderingCounterpartyReport;
    private bool _updatingSepaExecutionMode;
    private bool _formattingSepaIban;
    private bool _sepaOwnDestinationSelected;
    private bool _sepaPaymentRunning;
    private SepaPreparedPayment? _preparedSepaPayment;
    private SimulatedSepaPreparedPayment? _preparedSimulatedSepaPayment;
    private long _activeSepaPaymentOrderId;
    private bool _sidebarCollapsed;
    private bool _compactTransactionsFilters;
    private bool _simulationEnabled;
    private bool _updatingSimulationSetting;
    private bool _transactionChartVisible;
    private long? _editingContactId;
    private bool _savingContact;
    private LocalAuthenticationService _localAuthentication;
    private LocalUser _localUser;
    private LocalLoginCredentials? _localLoginCredentials;
    private PaymentBasketDraft? _editingBasketDraft;
    private bool _basketBusy;
    private IReadOnlyList<PaymentBasketDraft>? _basketReview;
    private bool _updateSettingsReady;
    private CancellationTokenSource? _updateCheck;
    private Version? _availableUpdate;
    private bool _updateInstalling;

    public MainWindow()
    {
        _workspaceManager = new WorkspaceManager();
        _workspace = _workspaceManager.Current;
        _dataStore = _workspace.DataStore;
        _localAuthentication = LocalAuthenticationService.Load();
        _transactionView2ColumnSettingsPath = Path.Combine(
            AppDataDirectories.GetDataRootDirectory(),
            "transaction-view2-columns.json");
        _transactionView2ColumnPreferences = TransactionView2ColumnPreference
            .LoadFrom(_transactionView2ColumnSettingsPath);
        InitializeComponent();
        // Clears any placeholder children from the designer before either startup path runs.
        PendingBalancesPanel.Children.Clear();
        ApplyWindowSizeForInitialBankState();
        // Without a usable data store the window only offers account creation and skips all event
        // wiring below, so none of the handlers that read the store can fire.
        if (!_dataStore.IsAvailable)
        {
            ShowPage(AccountCreationPage);
            // Posted so the message box opens after the constructor returns and the window exists;
            // it is skipped if an update install has already started.
            Dispatcher.UIThread.Post(() =>
            {
                if (!_updateInstalling)
                {
                    WindowState = WindowState.Normal;
                    Show();
                    WindowMessageBox.ShowInformation(
                        WorkspaceText("DataStoreFallbackTitle"),
                        _dataStore.StatusMessage,
                        this);
                    // Passes false here, while the normal path passes true at idle priority.
                    BeginUpdateCheck(false);
                }
            });
            return;
        }

        PendingBalancesPanel.Children.Clear();
        // Tunnel routing lets the IBAN check run on key-up before child handlers can mark the
        // event handled; TextChanged also covers pasted or programmatic edits.
        IbanBox.AddHandler(
            InputElement.KeyUpEvent,
            (_, _) => EvaluateIban(),
            RoutingStrategies.Tunnel);
        IbanBox.TextChanged += (_, _) => EvaluateIban();
        TransactionsDateRange.SelectedDatesChanged += (_, _) => RefreshTransactions();
        CategoryReportDateRange.SelectedDatesChanged += (_, _) => RenderCategoryReport();
        ForceLabeledPickerPopupsOpen(TransactionsDateRange, CategoryReportDateRange);
        // Category choices depend on the selected account, so they are refreshed before the report
        // is rendered.
        CategoryReportAccountComboBox.SelectionChanged += (_, _) => { RefreshCategoryReportCategoryChoices(); RenderCategoryReport(); };
        // Account lists are rebuilt on drop-down open so accounts added since startup appear.
        CategoryReportAccountComboBox.DropDownOpened += (_, _) => RefreshCategoryReportAccountChoices();
        CategoryReportDirectionComboBox.SelectionChanged += (_, _) => RenderCategoryReport();
        CounterpartyReportAccountComboBox.SelectionChanged += (_, _) => RenderCounterpartyReport();
        CounterpartyReportAccountComboBox.DropDownOpened += (_, _) => RefreshCounterpartyReportAccountChoices();
        CounterpartyReportDirectionComboBox.SelectionChanged += (_, _) => RenderCounterpartyReport();
        CounterpartyReportDateRange.SelectedDatesChanged += (_, _) => RenderCounterpartyReport();
        IncomeExpenseAccountComboBox.SelectionChanged += (_, _) => RenderIncomeExpenseReport();
        IncomeExpenseAccountComboBox.DropDownOpened += (_, _) => RefreshIncomeExpenseAccountChoices();
        IncomeExpensePeriodComboBox.SelectionChanged += (_, _) =>
        {
            UpdateIncomeExpenseCustomRangeVisibility();
            RenderIncomeExpenseReport();
        };
        IncomeExpenseDateRange.SelectedDatesChanged += (_, _) => RenderIncomeExpenseReport();
        // One handler on the panel catches text changes from every account label box, including
        // boxes added later.
        AccountSelectionListPanel.AddHandler(TextBox.TextChangedEvent, AccountLabelTextBoxChanged);
        TransactionSearchBox.TextChanged += (_, _) => RenderTransactions();
        TransactionAccountComboBox.SelectionChanged += (_, _) => ApplyTransactionFilters();
        // Re-applies the filter after the drop-down closes, posted at background priority so it
        // runs after the selection has settled; this covers reselecting the current item, which
        // raises no SelectionChanged.
        TransactionAccountComboBox.DropDownClosed += (_, _) => Dispatcher.UIThread.Post(
            ApplyTransactionFilters,
            DispatcherPriority.Background);
        TransactionStatusComboBox.SelectionChanged += (_, _) => ApplyTransactionFilters();
        // Simulation state is applied before balances are loaded.
        UpdateSimulationUi();
        RefreshAllBalances();
        ApplyLocalization();
        RefreshSettingsPage();
        RefreshWorkspaceUi();
        // Posted so the FinDS check starts only after the constructor and the first layout have
        // finished.
        Dispatcher.UIThread.Post(() => StartWorkspaceFinDsEnsure());
        // Runs at application-idle priority so the startup update check does not delay the first
        // render.
        Dispatcher.UIThread.Post(
            () => BeginUpdateCheck(true),
            DispatcherPriority.ApplicationIdle);
    }
}
