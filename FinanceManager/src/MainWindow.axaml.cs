/*
 * Holds the main window's state as fields of a partial class. It keeps the applied transaction
 * filter, a pending result slot for a bank account choice, and workspace, data store and login
 * profile handles. It also keeps the selected bank, access and TAN setup, prepared SEPA payments,
 * payment basket drafts, local login data and update check state. Many boolean fields start false
 * and many nullable references start null, because C# gives each field its default value when the
 * window is created.
 */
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
    /// The two null! arguments only silence nullable warnings; the starting choice still holds null
    /// references at runtime, labelled "Alle Konten".
    /// </summary>
    private TransactionAccountChoice? _appliedTransactionChoice = new(null!, null!, "Alle Konten");
    private int _appliedTransactionStatus = 0;
    /// <summary>
    /// Both filter dates start null until assigned, because DateOnly? defaults to no value.
    /// </summary>
    private DateOnly? _appliedTransactionFrom;
    private DateOnly? _appliedTransactionTo;
    /// <summary>
    /// A TaskCompletionSource lets one caller await its Task while other code completes it with a
    /// list of account choices. The field is null whenever no such completion is pending.
    /// </summary>
    private TaskCompletionSource<IReadOnlyList<TransactionAccountChoice>>? _bankFetchSelection;
    private const string ProductId = "YOUR_FINTS_PRODUCT_ID";
    private const string ProductVersion = "0.1";
    /// <summary>
    /// The string holds six comma-separated entries: five star weights followed by a fixed value of
    /// 164.
    /// </summary>
    private const string AccountOverviewColumns = "1.25*,2*,1*,1.15*,1.15*,164";
    /// <summary>
    /// Readonly fields like this one can be set only in an initializer or a constructor.
    /// </summary>
    private readonly WorkspaceManager _workspaceManager;
    private readonly WorkspaceInfo _workspace;
    private readonly FinanceDataStore _dataStore;
    private readonly FinDsBankLoginProfileCatalog _loginProfileCatalog;
    /// <summary>
    /// Unlike the readonly settings path below it, this list can be replaced after construction.
    /// </summary>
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
    /// <summary>
    /// It starts at zero, the default for long, until an id is assigned.
    /// </summary>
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
}
