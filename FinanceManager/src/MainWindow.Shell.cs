/*
 * Supports the main window's shell with FinTS connection setup helpers, the account-setup wizard
 * display, status and error messages, sidebar and settings navigation, responsive filter layouts,
 * the simulation setting and clipboard export of diagnostic logs. The two CreateOptions overloads
 * build probe options either from a bank directory record plus typed credentials or from a stored
 * bank access. CreateTransport attaches a logging callback that writes one line per exchange.
 * ReserveSignature and ReserveSignatures advance a profile's signature counter before messages are
 * signed. Shared fields such as _confirmedBank, _simulationEnabled and _sidebarCollapsed carry
 * state between the setup, settings and sidebar handlers.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using FinDS.Core;
using LiveChartsCore.SkiaSharpView.Avalonia;
using FinTs.Client;
using FinTs.Transport.Http;
using FinTs.Protocol;
using FinTs.Core;
using Microsoft.Data.Sqlite;

namespace Finance.Manager;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds options from a directory record and typed-in credentials; the Uri constructor throws
    /// UriFormatException for a PinTanUrl that is not an absolute URI, whereas TryGetEndpoint only
    /// reports failure. A blank or whitespace BIC is passed as null rather than as an empty string.
    /// </summary>
    private static FinTsReadOnlyProbeOptions CreateOptions(
        FinDsBankRecord bank,
        string userId,
        string customerId,
        string initializationMethod)
    {
        return new FinTsReadOnlyProbeOptions(
            new Uri(bank.PinTanUrl, UriKind.Absolute),
            bank.BankCode,
            userId,
            customerId,
            ProductId,
            ProductVersion,
            "999",
            initializationMethod,
            string.IsNullOrWhiteSpace(bank.Bic) ? null : bank.Bic);
    }

    /// <summary>
    /// Same option set as the record-based overload, but the endpoint is already a Uri stored with
    /// the access, so no parsing can fail here; a blank BIC again becomes null.
    /// </summary>
    private static FinTsReadOnlyProbeOptions CreateOptions(
        StoredBankAccess access,
        string initializationMethod)
    {
        return new FinTsReadOnlyProbeOptions(
            access.Endpoint,
            access.BankCode,
            access.UserId,
            access.CustomerId,
            ProductId,
            ProductVersion,
            "999",
            initializationMethod,
            string.IsNullOrWhiteSpace(access.Bic) ? null : access.Bic);
    }

    /// <summary>
    /// Requests time out after 30 seconds. Each protocol log line holds only metadata: a round-trip
    /// "O" timestamp, direction, host, byte count, HTTP status and outcome, with no message
    /// content.
    /// </summary>
    private FinTsHttpTransport CreateTransport(HttpClient httpClient)
    {
        return new FinTsHttpTransport(httpClient, new FinTsHttpTransportOptions
        {
            Timeout = TimeSpan.FromSeconds(30)
        },
            value => LogProtocol(
                $"{value.Timestamp:O} {value.Direction} host={value.Host}; bytes={value.ByteCount}; " +
                $"status={value.HttpStatus}; outcome={value.Outcome}"));
    }

    /// <summary>
    /// Each reservation advances NextSignatureId and keeps the registration state and the last
    /// SCA time. checked turns an int overflow into an OverflowException
    /// rather than a wrapped, reused id.
    /// </summary>
    private static FinTsBankAccessProfile ReserveSignature(
        FinTsBankAccessProfile profile,
        string method)
    {
        return profile.ApplyInitialization(
            parameterUpdate: null,
            selectedTanSecurityFunction: method,
            nextSignatureId: checked(profile.NextSignatureId + 1),
            completed: false,
            strongCustomerAuthenticationSucceeded: false,
            receivedAt: DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Advances the counter by count in one step, e.g. NextSignatureId 7 with count 3 becomes 10;
    /// count below 1 throws ArgumentOutOfRangeException and checked turns an int overflow into an
    /// OverflowException.
    /// </summary>
    private static FinTsBankAccessProfile ReserveSignatures(
        FinTsBankAccessProfile profile,
        string method,
        int count)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        return profile.ApplyInitialization(
            parameterUpdate: null,
            selectedTanSecurityFunction: method,
            nextSignatureId: checked(profile.NextSignatureId + count),
            completed: false,
            strongCustomerAuthenticationSucceeded: false,
            receivedAt: DateTimeOffset.UtcNow);
    }

    private void ShowSetupStage(SetupStage stage)
    {
        // Both flags read panel visibility before the panels are switched below, so they see the
        // previous stage; for the Completed stage this tells whether the wizard came from the
        // simulation path or the manual path.
        var isSimulationMode = stage == SetupStage.Simulation ||
                               (stage == SetupStage.Type &&
                                FmSimulationBank.IsDirectoryRecord(_confirmedBank)) ||
                               (stage == SetupStage.Completed &&
                                SimulationSetupPanel.IsVisible);
        var isReadOnlyCompletion = stage == SetupStage.Completed &&
                                   ManualSetupPanel.IsVisible;
        BankSelectionPanel.IsVisible = stage == SetupStage.Bank;
        SetupTypePanel.IsVisible = stage == SetupStage.Type;
        SimulationSetupPanel.IsVisible = stage == SetupStage.Simulation;
        CredentialsPanel.IsVisible = stage == SetupStage.Credentials;
        TanMethodsPanel.IsVisible = stage == SetupStage.TanMethod;
        AccountsPanel.IsVisible = stage == SetupStage.Accounts;
        ManualSetupPanel.IsVisible = stage == SetupStage.Manual;
        SetupCompletedPanel.IsVisible = stage == SetupStage.Completed;
        RestartAccountSetupButton.IsVisible =
            stage is not (SetupStage.Bank or SetupStage.Completed);

        // Simulation setup has no release or accounts step, so those two badges and their
        // separators are hidden.
        ConnectionStepSeparator.IsVisible =
            ConnectionStepBadge.IsVisible =
            AccountsStepSeparator.IsVisible =
            AccountsStepBadge.IsVisible =
                !isSimulationMode;

        // Maps each stage to the badge number it activates; Completed and any other stage give 6,
        // past every badge, so all visible badges count as done.
        var currentStep = stage switch
        {
            SetupStage.Bank => 1,
            SetupStage.Type or SetupStage.Manual => 2,
            SetupStage.Simulation or SetupStage.Credentials => 3,
            SetupStage.TanMethod => 4,
            SetupStage.Accounts => 5,
            _ => 6
        };

        var stepBadges = new[]
        {
            (BankStepBadge, "Bank"),
            (SetupTypeStepBadge, "Zugangsart"),
            (CredentialsStepBadge, isSimulationMode ? "Testkonto" : "Zugangsdaten"),
            (ConnectionStepBadge, "Freigabe"),
            (AccountsStepBadge, "Konten")
        };

        for (var index = 0; index < stepBadges.Length; index++)
        {
            var (badge, label) = stepBadges[index];
            var stepNumber = index + 1;
            // A badge shows as completed only if visible and before the current step; after a
            // manual (read-only) completion, steps 3 and 4 were never run and keep their number.
            // Example: stage Accounts gives currentStep 5, so badges 1 to 4 read "✓  …" and badge
            // 5 is active as "5  Konten".
            var isCompleted = badge.IsVisible &&
                              stepNumber < currentStep &&
                              !(isReadOnlyCompletion &&
                                stepNumber is 3 or 4);
            badge.Classes.Set("active", stepNumber == currentStep);
            badge.Classes.Set("complete", isCompleted);
            if (badge.Child is TextBlock text)
            {
                text.Text = isCompleted ? $"✓  {label}" : $"{stepNumber}  {label}";
            }
        }
    }

    /// <summary>
    /// Disables the buttons that would start a second bank operation; with a null message the
    /// current status text is left as it is.
    /// </summary>
    private void SetBankOperationBusy(bool busy, string? message = null)
    {
        _bankOperationRunning = busy;
        DiscoverMethodsButton.IsEnabled = !busy;
        ConnectBankButton.IsEnabled = !busy;
        RestartAccountSetupButton.IsEnabled = !busy;

        if (message is not null)
        {
            SetConnectionStatus(message, false);
        }
    }

    /// <summary>
    /// Plain messages clear the title and hide the bank-feedback expander, so details from an
    /// earlier failure do not remain next to the new text; isError chooses the error colour set for
    /// both texts and the border.
    /// </summary>
    private void SetConnectionStatus(string message, bool isError)
    {
        ConnectionStatusTitleText.Text = string.Empty;
        ConnectionStatusText.Text = message;
        ConnectionBankFeedbackExpander.IsVisible = false;
        ConnectionBankFeedbackExpander.IsExpanded = false;
        ConnectionBankFeedbackText.Text = string.Empty;
        ConnectionStatusTitleText.Foreground = new SolidColorBrush(
            Color.Parse(isError ? "#B42318" : "#22324A"));
        ConnectionStatusText.Foreground = new SolidColorBrush(
            Color.Parse(isError ? "#B42318" : "#22324A"));
        ConnectionStatusBorder.Background = new SolidColorBrush(
            Color.Parse(isError ? "#FFF1F0" : "#F4F7FB"));
        ConnectionStatusBorder.IsVisible = true;
    }

    /// <summary>
    /// Uses the bank-specific assessment when one can be built, otherwise falls back to the raw
    /// exception message; the expandable bank feedback is shown only when the assessment reports a
    /// bank response.
    /// </summary>
    private void SetConnectionFailure(Exception exception)
    {
        var bankName = _confirmedBank?.InstitutionName;
        var assessment = BuildCurrentBankFailureAssessment(exception, bankName);
        if (assessment is null)
        {
            SetConnectionStatus($"Vorgang fehlgeschlagen: {exception.Message}", true);
            return;
        }

        ConnectionStatusTitleText.Text = assessment.CustomerTitle;
        ConnectionStatusText.Text = assessment.CustomerExplanation;
        ConnectionStatusTitleText.Foreground = new SolidColorBrush(Color.Parse("#B42318"));
        ConnectionStatusText.Foreground = new SolidColorBrush(Color.Parse("#B42318"));
        ConnectionStatusBorder.Background = new SolidColorBrush(Color.Parse("#FFF1F0"));
        ConnectionBankFeedbackExpander.IsExpanded = false;
        ConnectionBankFeedbackExpander.IsVisible = assessment.HasBankResponse;
        ConnectionBankFeedbackText.Text = assessment.HasBankResponse
            ? FormatBankFeedbackDetails(assessment, bankName)
            : string.Empty;
        ConnectionStatusBorder.IsVisible = true;
    }

    private void ShowSetupError(string message)
    {
        var window = new InformationWindow(
            "Konto anlegen",
            "Einrichtung nicht möglich",
            message);
        window.ShowDialog(this);
    }


    /// <summary>
    /// Accepts only absolute URIs with the https scheme; if parsing fails, the &amp;&amp; stops
    /// before Scheme is read on the null endpoint.
    /// </summary>
    private static bool TryGetEndpoint(FinDsBankRecord bank, out Uri endpoint)
    {
        return Uri.TryCreate(
                   bank.PinTanUrl,
                   UriKind.Absolute,
                   out endpoint!) &&
               endpoint.Scheme == Uri.UriSchemeHttps;
    }

    /// <summary>
    /// Whitespace-only or null values display as an em dash.
    /// </summary>
    private static string Display(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "—"
            : value;
    }

    /// <summary>
    /// Derives the key as the uppercase hex SHA-256 (64 characters) of the full workspace root
    /// path, a newline and the access id, so the same access id in another workspace folder yields
    /// a different key.
    /// </summary>
    private string GetSecretKey(string bankAccessId)
    {
        var input = $"{System.IO.Path.GetFullPath(_workspace.RootPath)}\n{bankAccessId}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
    }

    /// <summary>
    /// Overwrites the characters in place through a byte view of the array; an empty array is
    /// skipped.
    /// </summary>
    private static void ClearSecret(char[] value)
    {
        if (value.Length > 0)
        {
            CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(value.AsSpan()));
        }
    }

    /// <summary>
    /// Prefers the trimmed account number and falls back to the formatted IBAN; the owner comes
    /// from the FinTS primary name, then the stored owner name. Example: account number " 1234567 "
    /// with no names gives "1234567 / Inhaber nicht angegeben".
    /// </summary>
    private static string FormatPaymentAccountOption(StoredAccount account)
    {
        var number = !string.IsNullOrWhiteSpace(account.AccountNumber)
            ? account.AccountNumber.Trim()
            : FormatFullIban(account.Iban);
        var ownerName = account.FinTsInformation?.PrimaryName ?? account.OwnerName;
        var owner = string.IsNullOrWhiteSpace(ownerName)
            ? "Inhaber nicht angegeben"
            : ownerName.Trim();

        return $"{number} / {owner}";
    }

    /// <summary>
    /// Guard for IBAN-based actions: returns false and shows an error message until the bank
    /// directory has been loaded.
    /// </summary>
    private bool EnsureFinDsReady()
    {
        if (_finDsDirectory is not null)
        {
            return true;
        }

        SetIbanMessage("Der FinDS-Bestand ist noch nicht verfügbar.", true);
        return false;
    }

    private void SetIbanMessage(string message, bool isError)
    {
        IbanMessageText.Text = message;
        IbanMessageText.Foreground = new SolidColorBrush(
            Color.Parse(isError ? "#B42318" : "#078774"));
        IbanMessageText.IsVisible = true;
    }

    private void ShowFinDsError(string message)
    {
        FinDsStatusText.Text = "Bankverzeichnis konnte nicht geladen werden";
        FinDsStatusText.Foreground = Brushes.Firebrick;
        FinDsMetadataText.Text = message;
        FinDsDetails.IsExpanded = true;
        SearchMessageText.Text = "Bitte prüfen Sie den Ordner workspace/finds und die JSON-Datei.";
        NoSearchResultsTitleText.Text = "FinDS-Bestand nicht verfügbar";
        NoSearchResultsHelpText.Text = "Die Banksuche kann erst nach erfolgreichem Laden verwendet werden.";
    }

    /// <summary>
    /// While the sidebar is collapsed, this button expands it instead of opening the user menu.
    /// </summary>
    private void UserButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_sidebarCollapsed)
        {
            SetSidebarCollapsed(false);
            return;
        }

        UserMenuPanel.IsVisible = !UserMenuPanel.IsVisible;
        UserMenuChevron.Text = UserMenuPanel.IsVisible ? "⌄" : "⌃";
    }

    private void CollapseSidebar_OnClick(object? sender, RoutedEventArgs e)
    {
        SetSidebarCollapsed(true);
    }

    private void ToggleSidebar_OnClick(object? sender, RoutedEventArgs e)
    {
        SetSidebarCollapsed(!_sidebarCollapsed);
    }

    /// <summary>
    /// Returns early when the state is unchanged, so the remembered width is not overwritten by the
    /// 72-pixel collapsed width.
    /// </summary>
    private void SetSidebarCollapsed(bool collapsed)
    {
        if (collapsed == _sidebarCollapsed)
        {
            return;
        }

        var sidebarColumn = AppShell.ColumnDefinitions[0];
        var splitterColumn = AppShell.ColumnDefinitions[1];

        if (collapsed)
        {
            // Stores the current width clamped to 210–440 for later restore, e.g. a sidebar 500
            // wide is restored at 440.
            _expandedSidebarWidth = Math.Clamp(AppSidebar.Bounds.Width, 210, 440);
            sidebarColumn.MinWidth = 72;
            sidebarColumn.Width = new GridLength(72);
            splitterColumn.Width = new GridLength(0);
            AppSidebar.Classes.Add("collapsed");
            CloseUserMenu();
        }
        else
        {
            sidebarColumn.MinWidth = 210;
            sidebarColumn.Width = new GridLength(_expandedSidebarWidth);
            // Restoring gives the splitter its 5-pixel column back, which is zero while collapsed.
            splitterColumn.Width = new GridLength(5);
            AppSidebar.Classes.Remove("collapsed");
        }

        var userButtonName = collapsed ? "Navigation ausklappen" : "Benutzermenü";
        AutomationProperties.SetName(UserButton, userButtonName);
        AutomationProperties.SetName(
            TitleBarSidebarButton,
            collapsed ? "Navigation ausklappen" : "Navigation einklappen");
        AppShell.Classes.Set("sidebar-collapsed", collapsed);
        AppSidebarSplitter.IsVisible = !collapsed;
        // The flag is updated last, after the layout and the accessibility names match the new
        // state.
        _sidebarCollapsed = collapsed;
    }

    private void ProtocolHeaderActions_OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Skips layout until both controls have been measured; a zero width would place the button
        // over the tab.
        if (ProtocolArchiveTab.Bounds.Width <= 0 ||
            BackupAllProtocolsButton.Bounds.Width <= 0)
        {
            return;
        }

        // Gleiche Papierkante und identischer Abstand zur rechten Kartenkante auf allen Desktopbreiten.
        ProtocolArchiveTab.Margin = new Thickness(
            0,
            0,
            BackupAllProtocolsButton.Bounds.Width + 12,
            0);
        Canvas.SetLeft(
            BackupAllProtocolsButton,
            ProtocolArchiveTab.Bounds.Width + 4);
    }

    /// <summary>
    /// Switches between a one-row layout and a three-row compact layout below 760 pixels width, and
    /// assumes six filter columns.
    /// </summary>
    private void ProtocolArchiveFilters_OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (sender is not Grid filters || e.NewSize.Width <= 0)
        {
            return;
        }

        var compact = e.NewSize.Width < 760;
        // The search box's column span of 6 marks the compact layout as already applied, so
        // repeated resize events of the same kind do nothing.
        if (compact == (Grid.GetColumnSpan(ProtocolSearchBox) == 6))
        {
            return;
        }

        for (var index = 0; index < filters.ColumnDefinitions.Count; index++)
        {
            // Compact: all columns 1*. Wide: column 0 is 2*, column 5 sizes to the refresh button,
            // the others are 1.1*.
            filters.ColumnDefinitions[index].Width = !compact && index == 5
                ? GridLength.Auto
                : new GridLength(
                    compact ? 1 : (index == 0 ? 2 : 1.1),
                    GridUnitType.Star);
        }

        filters.RowSpacing = compact ? 8 : 0;
        Grid.SetColumnSpan(ProtocolSearchBox, compact ? 6 : 1);

        // Compact places search across row 0, bank, period and operation in pairs of columns on
        // row 1, and state (four columns) and refresh on row 2; wide places all six controls side
        // by side in row 0.
        SetProtocolFilterPosition(
            ProtocolBankComboBox,
            compact ? 1 : 0,
            compact ? 0 : 1,
            compact ? 2 : 1);
        SetProtocolFilterPosition(
            ProtocolPeriodComboBox,
            compact ? 1 : 0,
            2,
            compact ? 2 : 1);
        SetProtocolFilterPosition(
            ProtocolOperationComboBox,
            compact ? 1 : 0,
            compact ? 4 : 3,
            compact ? 2 : 1);
        SetProtocolFilterPosition(
            ProtocolStateComboBox,
            compact ? 2 : 0,
            compact ? 0 : 4,
            compact ? 4 : 1);
        SetProtocolFilterPosition(
            RefreshProtocolsButton,
            compact ? 2 : 0,
            compact ? 4 : 5,
            compact ? 2 : 1);
    }

    private static void SetProtocolFilterPosition(
        Control control,
        int row,
        int column,
        int columnSpan)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        Grid.SetColumnSpan(control, columnSpan);
    }

    /// <summary>
    /// Below 820 pixels the date range moves to a second row and stretches; the last applied mode
    /// is kept in _compactTransactionsFilters so repeated resizes of the same kind return early.
    /// </summary>
    private void TransactionsFilters_OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (sender is not Grid filters || e.NewSize.Width <= 0)
        {
            return;
        }

        var compact = e.NewSize.Width < 820;
        if (compact == _compactTransactionsFilters)
        {
            return;
        }

        _compactTransactionsFilters = compact;
        Grid.SetColumnSpan(TransactionAccountFilter, compact ? 3 : 1);
        Grid.SetRow(TransactionsView2DateRange, compact ? 1 : 0);
        Grid.SetColumn(TransactionsView2DateRange, compact ? 0 : 1);
        Grid.SetColumnSpan(TransactionsView2DateRange, compact ? 2 : 1);
        // NaN clears the fixed 510 width so the Stretch alignment can fill the two columns.
        TransactionsView2DateRange.Width = compact ? double.NaN : 510;
        TransactionsView2DateRange.HorizontalAlignment = compact
            ? HorizontalAlignment.Stretch
            : HorizontalAlignment.Left;
        Grid.SetRow(RefreshTransactionsView2Button, compact ? 1 : 0);
        filters.RowSpacing = compact ? 8 : 0;
    }

    private void Profile_OnClick(object? sender, RoutedEventArgs e)
    {
        CloseUserMenu();
        OpenSettings(1);
    }

    private void Settings_OnClick(object? sender, RoutedEventArgs e)
    {
        CloseUserMenu();
        OpenSettings(0);
    }

    public void OpenGeneralSettings()
    {
        CloseUserMenu();
        OpenSettings(0);
    }

    private void BackToApp_OnClick(object? sender, RoutedEventArgs e)
    {
        ClosePasswordChange();
        SettingsShell.IsVisible = false;
        AppShell.IsVisible = true;
    }

    /// <summary>
    /// The button Tag carries the category index; a missing or non-numeric Tag is ignored.
    /// </summary>
    private void SettingsCategory_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: { } tag } || !int.TryParse(tag.ToString(), out var index))
        {
            return;
        }

        SelectSettingsCategory(index);
    }

    private void OpenSettings(int categoryIndex)
    {
        SelectSettingsCategory(categoryIndex);
        AppShell.IsVisible = false;
        SettingsShell.IsVisible = true;
    }

    /// <summary>
    /// Indexes 0 to 4 select general, profile, appearance, workspace and user management; any other
    /// index hides every page and deselects every button.
    /// </summary>
    private void SelectSettingsCategory(int index)
    {
        GeneralSettingsPage.IsVisible = index == 0;
        ProfileSettingsPage.IsVisible = index == 1;
        // Opening the profile page refreshes the keychain status, and leaving it closes any open
        // password change.
        if (index == 1)
        {
            RefreshLocalKeychainStatus();
        }
        else
        {
            ClosePasswordChange();
        }

        AppearanceSettingsPage.IsVisible = index == 2;
        WorkspaceSettingsPage.IsVisible = index == 3;
        UserManagementSettingsPage.IsVisible = index == 4;

        GeneralSettingsButton.Classes.Set("selected", index == 0);
        ProfileSettingsButton.Classes.Set("selected", index == 1);
        AppearanceSettingsButton.Classes.Set("selected", index == 2);
        WorkspaceSettingsButton.Classes.Set("selected", index == 3);
        UserManagementSettingsButton.Classes.Set("selected", index == 4);
    }

    /// <summary>
    /// _updatingSimulationSetting is set while the toggle is reset programmatically after a
    /// failure, so that change returns here without saving again.
    /// </summary>
    private async void SimulationEnabledToggle_OnIsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        if (_updatingSimulationSetting)
        {
            return;
        }

        var previous = _simulationEnabled;
        _simulationEnabled =
            SimulationEnabledToggle.IsChecked == true;
        try
        {
            _workspaceManager.SaveSimulationEnabled(_simulationEnabled);
            ApplySimulationFeatureVisibility();
            // Turning simulation off removes simulated selections: the selected simulated bank, a
            // confirmed simulated bank (which sends the wizard back to bank selection) and any
            // prepared simulated SEPA payment.
            if (!_simulationEnabled)
            {
                if (_selectedBank is not null && FmSimulationBank.IsDirectoryRecord(_selectedBank))
                {
                    ShowSelectedBank(null);
                }

                if (_confirmedBank is not null && FmSimulationBank.IsDirectoryRecord(_confirmedBank))
                {
                    _confirmedBank = null;
                    ShowSetupStage(SetupStage.Bank);
                }

                if (_preparedSimulatedSepaPayment is not null)
                {
                    SepaNewTransfer_OnClick(
                        null,
                        new RoutedEventArgs());
                }
            }

            // Only pages that are currently visible are re-rendered so they show or hide simulated
            // data at once; hidden pages pick the setting up when next rendered.
            if (SepaTransferPage.IsVisible)
            {
                await RenderSepaTransferPageAsync();
            }

            if (AccountsOverviewPage.IsVisible)
            {
                await RenderAccountsOverviewAsync();
            }

            if (TransactionsPage.IsVisible)
            {
                await RenderTransactionsPageAsync();
            }

            if (TransactionsView2Page.IsVisible)
            {
                await RenderTransactionsView2PageAsync();
            }

            if (IncomeExpenseReportPage.IsVisible)
            {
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

            if (PaymentOrdersPage.IsVisible)
            {
                await RenderPaymentOrdersAsync();
            }

            if (FinTsProtocolPage.IsVisible)
            {
                await TryRenderProtocolArchiveAsync();
            }
        }
        catch (Exception exception) when (
            exception is IOException or
                UnauthorizedAccessException or
                InvalidOperationException or
                SqliteException)
        {
            _simulationEnabled = previous;
            _updatingSimulationSetting = true;
            SimulationEnabledToggle.IsChecked = previous;
            _updatingSimulationSetting = false;
            ApplySimulationFeatureVisibility();
            await new InformationWindow(
                    "Einstellungen",
                    "Simulationseinstellung konnte nicht gespeichert werden",
                    exception.Message)
                .ShowDialog(this);
        }
    }

    private void ApplySimulationFeatureVisibility()
    {
        SimulationBankOptionPanel.IsVisible = _simulationEnabled;
        if (!_simulationEnabled)
        {
            // ToArray takes a snapshot first, because removing items from the collection while it
            // is being enumerated would throw.
            foreach (var record in _bankSearchResults
                         .Where(FmSimulationBank.IsDirectoryRecord)
                         .ToArray())
            {
                _bankSearchResults.Remove(record);
            }
        }

        UpdatePaymentOrderTypeOptions();
    }

    private IReadOnlyList<StoredBankAccess> VisibleBankAccesses(
        IReadOnlyList<StoredBankAccess> accesses)
    {
        return _simulationEnabled
            ? accesses
            : accesses.Where(access => !access.IsSimulation).ToArray();
    }

    /// <summary>
    /// With simulation enabled, every transaction is returned unchanged; otherwise only
    /// transactions whose AccountId belongs to an account of the given active or archived accesses
    /// are kept.
    /// </summary>
    private IReadOnlyList<StoredTransaction> FilterVisibleTransactions(
        IReadOnlyList<StoredTransaction> transactions,
        IReadOnlyList<StoredBankAccess> accesses,
        IReadOnlyList<StoredBankAccess> archivedAccesses)
    {
        if (_simulationEnabled)
        {
            return transactions;
        }

        var visibleAccountIds = accesses.Concat(archivedAccesses)
            .SelectMany(access => access.Accounts)
            .Select(account => account.Id)
            .ToHashSet();
        return transactions
            .Where(transaction => visibleAccountIds.Contains(transaction.AccountId))
            .ToArray();
    }

    private void UserManagement_OnClick(object? sender, RoutedEventArgs e)
    {
        CloseUserMenu();
        OpenSettings(4);
    }

    /// <summary>
    /// Locking happens only when the running application is this program's App type.
    /// </summary>
    private void LockApplication_OnClick(object? sender, RoutedEventArgs e)
    {
        CloseUserMenu();
        if (Application.Current is App app)
        {
            app.LockApplication();
        }
    }

    private void Help_OnClick(object? sender, RoutedEventArgs e)
    {
        CloseUserMenu();
        var window = new InformationWindow(
            "IXBAN · Hilfe",
            "Hilfe",
            "IXBAN arbeitet mit dem lokalen Benutzer und dem ausgewählten Arbeitsbereich.");
        window.ShowDialog(this);
    }

    /// <summary>
    /// Without a clipboard the handler returns silently. The copy handlers join their entries with
    /// the platform newline and report the entry count.
    /// </summary>
    private async void CopyCompleteProtocol_OnClick(object? sender, RoutedEventArgs e)
    {
        var clipboard = GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        await clipboard.SetTextAsync(
            string.Join(Environment.NewLine, _diagnosticProtocolEntries));
        ProtocolStatusText.Text =
            $"Gesamter redigierter Verlauf mit {_diagnosticProtocolEntries.Count} Einträgen wurde kopiert.";
    }

    private async void CopyStatusProtocol_OnClick(object? sender, RoutedEventArgs e)
    {
        var clipboard = GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        await clipboard.SetTextAsync(
            string.Join(Environment.NewLine, _diagnosticStatusEntries));
        ProtocolStatusText.Text =
            $"Statusprotokoll mit {_diagnosticStatusEntries.Count} Einträgen wurde kopiert.";
    }

    private async void CopySendProtocol_OnClick(object? sender, RoutedEventArgs e)
    {
        var clipboard = GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        await clipboard.SetTextAsync(
            string.Join(Environment.NewLine, _diagnosticSendEntries));
        ProtocolStatusText.Text =
            $"Sendeprotokoll mit {_diagnosticSendEntries.Count} Einträgen wurde kopiert.";
    }
}
