/*
 * Runs the bank-account setup flow of the main window and the balance refresh of stored FinTS
 * accesses. Setup has three paths. One creates a local simulation account. One saves a manual
 * account without an online connection. The online path goes DiscoverMethods_OnClick →
 * ConnectBank_OnClick → CompleteOnlineSetup_OnClick: a read-only probe lists the TAN methods, a
 * known-access probe with ContinueScaAsync registers the access, and then the chosen accounts are
 * saved. These steps share state through _confirmedBank, _setupUserId, _setupCustomerId,
 * _accessProfile, _selectedTanMethod, _tanMethods and _availableAccounts, which
 * RestartSetup_OnClick clears. RefreshBalancesAsync loads a stored access and its PIN, then
 * fetches a balance or depot value per account, saving the access profile after each bank step.
 */
using System;
using System.ComponentModel;
using System.Formats.Asn1;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using FinDS.Core;
using FinTs.Client;
using FinTs.Core;
using FinTs.Protocol;
using Microsoft.Data.Sqlite;

namespace Finance.Manager;

public partial class MainWindow
{
    /// <summary>
    /// Checks account name, owner, account number and start value in that order; the first failure
    /// shows its message and stops. A valid entry is saved as a simulation account, and a giro
    /// account also gets demo bookings.
    /// </summary>
    private async void CompleteSimulationSetup_OnClick(object? sender, RoutedEventArgs e)
    {
        // Ignores the click while another bank operation is in progress, so two setups cannot
        // overlap.
        if (_bankOperationRunning)
            return;

        // A null Text counts as empty, and trimming makes a name of only spaces fail the check
        // below.
        var accountName = (SimulationAccountNameBox.Text ?? string.Empty).Trim();
        var ownerName = (SimulationOwnerNameBox.Text ?? string.Empty).Trim();
        var accountNumber = (SimulationAccountNumberBox.Text ?? string.Empty).Trim();

        if (accountName.Length == 0)
        {
            ShowSetupError("Bitte geben Sie einen Kontonamen ein.");
            return;
        }

        if (ownerName.Length == 0)
        {
            ShowSetupError("Bitte geben Sie den Kontoinhaber ein.");
            return;
        }

        // Requires exactly ten ASCII digits, so "123456789" (nine digits) or "12345 67890" are
        // rejected; char.IsAsciiDigit also rejects non-ASCII Unicode digits.
        if (accountNumber.Length != 10 || !accountNumber.All(char.IsAsciiDigit))
        {
            ShowSetupError("Bitte geben Sie eine Kontonummer mit genau 10 Ziffern ein.");
            return;
        }

        if (!TryParseSimulationInitialValue(out var initialValue))
        {
            ShowSetupError("Bitte geben Sie einen gültigen Startsaldo beziehungsweise Startwert ein.");
            return;
        }

        // Index 1 and 2 map to Savings and Portfolio. Any other index falls back to Money,
        // including -1 when nothing is selected.
        var accountType = SimulationAccountTypeBox.SelectedIndex switch
        {
            1 => StoredAccountKind.Savings,
            2 => StoredAccountKind.Portfolio,
            _ => StoredAccountKind.Money
        };
        // Only used in the completion text below.
        var typeName = accountType switch
        {
            StoredAccountKind.Savings => "Tagesgeldkonto",
            StoredAccountKind.Portfolio => "Depot",
            _ => "Girokonto"
        };

        // The button is re-enabled in finally, so a failed save leaves it usable for another try.
        CreateSimulationAccountButton.IsEnabled = false;
        SetBankOperationBusy(true);
        try
        {
            var definition = new SimulationAccountDefinition(
                accountName,
                ownerName,
                accountNumber,
                accountType,
                initialValue);
            // Stays 0 for savings and depot accounts, which makes demoText empty further down.
            var demoCount = 0;

            if (accountType is StoredAccountKind.Money)
            {
                // Only giro (Money) accounts get demo bookings, created relative to today's local
                // date.
                demoCount = await _dataStore.CreateSimulationGiroAccountWithDemoDataAsync(
                    definition,
                    DateOnly.FromDateTime(DateTime.Today));
            }
            else
            {
                await _dataStore.SaveSimulationAccountAsync(definition);
            }

            // The count uses N0 in the current culture, so 1234 bookings reads "1.234" under a
            // German culture.
            var demoText = demoCount > 0
                ? $" {demoCount:N0} Demobuchungen sind unter „Umsätze“ und „Auswertungen“ verfügbar."
                : string.Empty;
            // Shows the IBAN held by the definition, formatted for display, not the raw account
            // number that was typed.
            SetupCompletedText.Text =
                $"Das {typeName} „{accountName}“ mit der IBAN {GermanIban.FormatInput(definition.Iban)} wurde eingerichtet. " +
                $"Die Einrichtung erfolgt lokal.{demoText}";
            ShowSetupStage(SetupStage.Completed);
            // Both pages are rendered again so the new account shows up in the overview and the
            // transfer form.
            await RenderAccountsOverviewAsync();
            await RenderSepaTransferPageAsync();
        }
        catch (Exception ex)
        {
            // Any exception, not only database errors, is turned into a setup error that shows its
            // message.
            ShowSetupError("Das Simulationskonto konnte nicht eingerichtet werden: " + ex.Message);
        }
        finally
        {
            CreateSimulationAccountButton.IsEnabled = true;
            SetBankOperationBusy(false);
        }
    }

    /// <summary>
    /// Returns false when the box cannot be parsed; value is only meaningful when true is returned.
    /// </summary>
    private bool TryParseSimulationInitialValue(out decimal value)
    {
        // Parsed like the transfer form's amount, so "1234,56" is 1234.56 in any culture and
        // "1.234,56" still works in a German one.
        return TryParseAmountText(SimulationInitialValueBox.Text, out value);
    }

    /// <summary>
    /// Opens the manual stage for the confirmed bank. The name is prefilled and the IBAN field is
    /// filled from the earlier IBAN entry where possible.
    /// </summary>
    private void ManualSetup_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_bankOperationRunning || _confirmedBank is null)
            return;

        ManualAccountNameBox.Text = "Girokonto";
        var iban = GermanIban.Compact(IbanBox.Text);
        // Only a compacted IBAN of exactly GermanIban.CompactLength is carried over; a partial or
        // longer entry leaves the field empty.
        ManualIbanBox.Text = iban.Length == GermanIban.CompactLength ? GermanIban.FormatInput(iban) : string.Empty;
        ShowSetupStage(SetupStage.Manual);
    }

    /// <summary>
    /// Navigation is blocked while an operation runs, so the stage cannot change under an active
    /// request.
    /// </summary>
    private void BackToSetupType_OnClick(object? sender, RoutedEventArgs e)
    {
        if (!_bankOperationRunning)
            ShowSetupStage(SetupStage.Type);
    }

    /// <summary>
    /// Same guard as BackToSetupType_OnClick.
    /// </summary>
    private void BackToCredentials_OnClick(object? sender, RoutedEventArgs e)
    {
        if (!_bankOperationRunning)
            ShowSetupStage(SetupStage.Credentials);
    }

    /// <summary>
    /// First step of the online setup. It checks the credentials, synchronizes with the bank
    /// through a read-only probe, and stores the access profile. It then lists the TAN methods the
    /// bank reports, and only advances when at least one of them is supported.
    /// </summary>
    private async void DiscoverMethods_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_bankOperationRunning || _confirmedBank is null)
            return;
        // Error text comes from TryReadCredentials and is shown as a connection status.
        if (!TryReadCredentials(out var userId, out var customerId, out var pin, out var error))
        {
            SetConnectionStatus(error, true);
            return;
        }

        try
        {
            SetBankOperationBusy(true, "Verbindung wird geprüft. Die Bankparameter werden abgerufen …");
            // Switches off HttpClient's default 100-second timeout. The client is disposed when
            // the try block ends.
            using var httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            // User and customer id are put into _protocolRedactions before the first protocol line
            // of this session is written.
            _protocolRedactions = [userId, customerId];
            LogProtocol(
                $"APP session-start; operation=discover-tan-methods; bank-code={_confirmedBank.BankCode}; " +
                "raw-messages=false; secrets=false");
            var transport = CreateTransport(httpClient);
            // No TAN security function is passed, because none has been chosen yet at this point.
            var options = CreateOptions(_confirmedBank, userId, customerId, null);
            var result = await CreateReadOnlyProbe(transport).RunAsync(options, pin);
            // Both a successful synchronization and a returned profile are required; otherwise the
            // exception goes to the catch block below.
            if (result.SynchronizationStatus != FinTsSynchronizationEvaluationStatus.Succeeded ||
                result.BankAccessProfile is null)
            {
                throw new InvalidOperationException("Die Bank konnte den FinTS-Zugang nicht synchronisieren.");
            }

            // These fields are set only after a successful synchronization; ConnectBank_OnClick
            // and CompleteOnlineSetup_OnClick return early while they are null.
            _setupUserId = userId;
            _setupCustomerId = customerId;
            _accessProfile = result.BankAccessProfile;
            await _dataStore.SaveProfileAsync(_accessProfile);
            RenderTanMethods(result.CapabilityProfile);
            var loginHint = PinTanLoginHintFormatter.Create(result.CapabilityProfile?.Parameters.PinTanParameters);
            // Appended after RenderTanMethods has set the method count, so the login hint follows
            // that text on a new line.
            TanMethodMessageText.Text += Environment.NewLine + loginHint.CustomerText;
            LogProtocol(loginHint.TechnicalText);
            // Checked after the profile was saved and the list was rendered. With zero methods the
            // stage stays on credentials and the failure path below runs.
            if (_tanMethods.Count == 0)
            {
                throw new InvalidOperationException(
                    "Die Bank hat kein im MVP unterstütztes Verfahren gemeldet. Unterstützt werden SMS-TAN, photoTAN, pushTAN und TAN-Generator.");
            }

            ShowSetupStage(SetupStage.TanMethod);
            ConnectionStatusBorder.IsVisible = false;
            LogProtocol("APP session-complete; operation=discover-tan-methods; success=true");
        }
        catch (Exception ex)
        {
            // Only the exception type, a category and, for a FinTsSyntaxException, its offset are
            // logged, not the message text.
            var kind = ex is FormatException ? "bank-response-format" : "unexpected";
            var offset = ex is FinTsSyntaxException syntaxEx
                ? $"; offset={syntaxEx.Offset}"
                : string.Empty;
            LogProtocol(
                $"APP response-evaluation-failure; operation=discover-tan-methods; " +
                $"kind={kind}; exception={ex.GetType().Name}{offset}");
            LogProtocol(
                "APP session-complete; operation=discover-tan-methods; success=false; exception=" +
                ex.GetType().Name);
            // Unlike ConnectBank_OnClick, this handler catches every exception type.
            SetConnectionFailure(ex);
        }
        finally
        {
            // The PIN array is wiped on every path, success or failure.
            ClearSecret(pin);
            SetBankOperationBusy(false);
        }
    }

    /// <summary>
    /// Second online step. It signs in with the selected TAN method, lets the user complete any SCA
    /// challenges, and then checks that the bank finished the registration. After that it stores or
    /// deletes the saved PIN and lists the accounts.
    /// </summary>
    private async void ConnectBank_OnClick(object? sender, RoutedEventArgs e)
    {
        // Requires all state from a successful DiscoverMethods_OnClick plus a chosen TAN method;
        // otherwise the click does nothing.
        if (_bankOperationRunning || _confirmedBank is null || _accessProfile is null ||
            _selectedTanMethod is null || _setupUserId is null || _setupCustomerId is null)
        {
            return;
        }

        // The PIN is read from the box again because discovery wiped its own copy.
        var pin = (PinBox.Text ?? string.Empty).ToCharArray();
        if (pin.Length == 0)
        {
            TanMethodMessageText.Text = "Bitte gehen Sie zurück und geben Sie Ihre Online-Banking-PIN erneut ein.";
            TanMethodMessageText.Foreground = new SolidColorBrush(Color.Parse("#B42318"));
            return;
        }

        try
        {
            SetBankOperationBusy(true);
            ConnectBankButton.Content = "Anmeldung läuft …";
            var options = CreateOptions(
                _confirmedBank,
                _setupUserId,
                _setupCustomerId,
                _selectedTanMethod.SecurityFunction);
            // The request uses the profile as it was before the reservation. The reserved profile
            // is saved and becomes _accessProfile first, so the stored state holds the reservation
            // even if the request then fails.
            var profileForRequest = _accessProfile;
            var reservedProfile = ReserveSignature(profileForRequest, _selectedTanMethod.SecurityFunction);
            await _dataStore.SaveProfileAsync(reservedProfile);
            _accessProfile = reservedProfile;
            using var httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            _protocolRedactions = [_setupUserId, _setupCustomerId];
            LogProtocol(
                $"APP session-start; operation=connect-bank; bank-code={_confirmedBank.BankCode}; " +
                "raw-messages=false; secrets=false");
            var transport = CreateTransport(httpClient);
            var probe = CreateKnownAccessProbe(transport);
            var result = await probe.RunAsync(options, profileForRequest, pin);
            // The probe's profile is persisted before any SCA round, so a cancelled challenge
            // still leaves the latest bank state stored.
            await _dataStore.SaveProfileAsync(result.BankAccessProfile);
            _accessProfile = result.BankAccessProfile;

            // Returns only once the bank no longer asks for a TAN; a closed dialog throws
            // OperationCanceledException.
            result = await ContinueScaAsync(probe, result, pin, _selectedTanMethod);

            await _dataStore.SaveProfileAsync(result.BankAccessProfile);
            // Success needs three things together: no pending continuation, a succeeded
            // initialization, and the Registered state.
            if (result.TanContinuation is not null ||
                result.InitializationStatus != FinTsInitializationEvaluationStatus.Succeeded ||
                result.BankAccessProfile.RegistrationState != FinTsBankAccessRegistrationState.Registered)
            {
                throw new InvalidOperationException("Die Anmeldung wurde von der Bank nicht vollständig abgeschlossen.");
            }

            _accessProfile = result.BankAccessProfile;
            // Without a secret store nothing is saved or deleted. An unchecked box deletes any PIN
            // stored earlier under the same key.
            if (_secretStore.IsAvailable)
            {
                var key = GetSecretKey(_accessProfile.Identity.StorageKey);
                if (SaveSetupPinCheckBox.IsChecked == true)
                {
                    _secretStore.Save(key, pin);
                    LogProtocol("APP credential-stored; destination=system-secret-store; success=true");
                }
                else
                {
                    _secretStore.Delete(key);
                }
            }

            RenderAccounts(result.CapabilityProfile);
            ShowSetupStage(SetupStage.Accounts);
            LogProtocol("APP session-complete; operation=connect-bank; success=true");
        }
        catch (OperationCanceledException)
        {
            LogProtocol("APP session-complete; operation=connect-bank; success=false; reason=cancelled");
            TanMethodMessageText.Text = "Die Bankfreigabe wurde abgebrochen. Es wurden keine Konten übernommen.";
            TanMethodMessageText.Foreground = new SolidColorBrush(Color.Parse("#B42318"));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException
                                        or ArgumentException or FormatException or Win32Exception or SqliteException)
        {
            var failureText = BuildCurrentBankFailureText(ex);
            LogProtocol($"APP session-complete; operation=connect-bank; success=false; exception={ex.GetType().Name}");
            TanMethodMessageText.Text = failureText;
            TanMethodMessageText.Foreground = new SolidColorBrush(Color.Parse("#B42318"));
        }
        finally
        {
            // Wipes the PIN array and empties the box whatever the outcome, so a new attempt needs
            // the PIN entered again.
            ClearSecret(pin);
            PinBox.Text = string.Empty;
            ConnectBankButton.Content = "Mit ausgewähltem Verfahren anmelden";
            SetBankOperationBusy(false);
        }
    }

    /// <summary>
    /// Repeats while the result carries a TAN continuation. Each round shows a challenge, reserves
    /// a signature, saves the profile, and then either sends the entered TAN or polls for a
    /// decoupled approval. The profile from every bank response is saved and kept in
    /// _accessProfile.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> ContinueScaAsync(
        FinTsKnownAccessProbe probe,
        FinTsKnownAccessProbeResult result,
        char[] pin,
        TanMethodOption method)
    {
        // Decoupled rounds stop after five status requests or two minutes after the loop started,
        // whichever comes first. A sixth decoupled continuation therefore throws before its dialog
        // is shown. The two minutes also include time spent in the dialog.
        const int maximumDecoupledStatusRequests = 5;
        var statusRequests = 0;
        var startedAt = DateTimeOffset.UtcNow;
        while (result.TanContinuation is { } continuation)
        {
            if (continuation.IsDecoupled &&
                (statusRequests >= maximumDecoupledStatusRequests ||
                 DateTimeOffset.UtcNow - startedAt > TimeSpan.FromMinutes(2)))
            {
                throw new InvalidOperationException(
                    "Die Freigabe wurde nicht innerhalb des zulässigen Zeitraums bestätigt.");
            }

            var challengeView = new BankScaWindow(
                method,
                continuation.IsDecoupled,
                continuation.NextStatusRequestAt,
                continuation.ChallengeText,
                continuation.ChallengeImage,
                null,
                null,
                false,
                null);
            LogProtocol(
                $"APP SCA challenge-image; provided={(continuation.ChallengeImage is not null).ToString().ToLowerInvariant()}; " +
                $"displayed={challengeView.ChallengeImageDisplayed.ToString().ToLowerInvariant()}; persisted=false");
            // A null answer means the dialog was closed, which ends the whole flow as cancelled.
            var answer = await challengeView.ShowDialog<string?>(this);
            if (answer is null)
                throw new OperationCanceledException();

            // A fresh reservation is made from the latest result's profile and saved before each
            // follow-up message is sent.
            var reservedProfile = ReserveSignature(result.BankAccessProfile, continuation.SecurityFunction);
            await _dataStore.SaveProfileAsync(reservedProfile);
            _accessProfile = reservedProfile;

            if (!continuation.IsDecoupled)
            {
                // The TAN is copied into a char array that is wiped after the call; the answer
                // string itself cannot be wiped.
                var tan = answer.ToCharArray();
                try
                {
                    result = await probe.CompleteTanContinuationAsync(continuation, pin, tan, CancellationToken.None);
                }
                finally
                {
                    ClearSecret(tan);
                }
            }
            else
            {
                var now = DateTimeOffset.UtcNow;
                // Without a requested time the delay is zero, and the status request goes out at
                // once.
                var delay = (continuation.NextStatusRequestAt ?? now) - now;
                // Task.Delay counts whole milliseconds and can end just before the bank's time.
                while (delay > TimeSpan.Zero)
                {
                    // Rounds up, so 1500.3 ms becomes a 1501 ms wait.
                    await Task.Delay(TimeSpan.FromMilliseconds(Math.Ceiling(delay.TotalMilliseconds)));
                    // The null-forgiving access holds because the loop is only entered when
                    // NextStatusRequestAt had a value; a null gave a zero delay.
                    delay = continuation.NextStatusRequestAt!.Value - DateTimeOffset.UtcNow;
                }

                // Counted before the request, so the limit above counts requests that were sent.
                statusRequests++;
                result = await probe.ContinueAfterDecoupledScaAsync(
                    continuation,
                    pin,
                    DateTimeOffset.UtcNow,
                    true);
            }

            // Persisted after each round, so the stored profile follows every bank response.
            await _dataStore.SaveProfileAsync(result.BankAccessProfile);
            _accessProfile = result.BankAccessProfile;
        }

        return result;
    }

    /// <summary>
    /// Last online step. It saves the bank, the ids, the TAN method, the access profile and the
    /// checked accounts as one completed setup.
    /// </summary>
    private async void CompleteOnlineSetup_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_bankOperationRunning || _confirmedBank is null || _accessProfile is null ||
            _selectedTanMethod is null || _setupUserId is null || _setupCustomerId is null)
        {
            return;
        }

        // IsSelected is kept in sync with the account check boxes by AccountSelection_OnChecked.
        var selected = _availableAccounts.Where(account => account.IsSelected).ToArray();
        if (selected.Length == 0)
        {
            AccountSelectionMessageText.Text = "Wählen Sie mindestens ein Konto aus.";
            AccountSelectionMessageText.Foreground = new SolidColorBrush(Color.Parse("#B42318"));
            return;
        }

        try
        {
            SetBankOperationBusy(true);
            await _dataStore.SaveCompletedSetupAsync(
                new CompletedBankSetup(
                    _confirmedBank,
                    _setupUserId,
                    _setupCustomerId,
                    _selectedTanMethod,
                    _accessProfile,
                    selected));
            // Reports the count with N0, for example "2 Konto/Konten von …".
            SetupCompletedText.Text =
                $"{selected.Length:N0} Konto/Konten von {_confirmedBank.InstitutionName} wurden übernommen. " +
                $"Das Verfahren {_selectedTanMethod.Title} ist für den Bankzugang gespeichert.";
            ShowSetupStage(SetupStage.Completed);
        }
        catch (SqliteException ex)
        {
            AccountSelectionMessageText.Text = "Die Konten konnten nicht gespeichert werden: " + ex.Message;
            AccountSelectionMessageText.Foreground = new SolidColorBrush(Color.Parse("#B42318"));
        }
        finally
        {
            SetBankOperationBusy(false);
        }
    }

    /// <summary>
    /// Saves an account without an online connection for the confirmed bank. An empty name returns
    /// without any message.
    /// </summary>
    private async void CompleteManualSetup_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_bankOperationRunning || _confirmedBank is null)
            return;

        var name = (ManualAccountNameBox.Text ?? string.Empty).Trim();
        if (name.Length == 0)
            return;

        try
        {
            var iban = GermanIban.Compact(ManualIbanBox.Text);
            SetBankOperationBusy(true);
            await _dataStore.SaveManualAccountAsync(
                _confirmedBank,
                name,
                iban.Length == GermanIban.CompactLength ? iban : null);
            SetupCompletedText.Text =
                $"Das Konto „{name}“ bei {_confirmedBank.InstitutionName} wurde ohne Online-Bankverbindung gespeichert.";
            ShowSetupStage(SetupStage.Completed);
        }
        catch (SqliteException ex)
        {
            ShowSetupError("Das Konto konnte nicht gespeichert werden: " + ex.Message);
        }
        finally
        {
            SetBankOperationBusy(false);
        }
    }

    /// <summary>
    /// Drops all setup state and credentials, and returns to bank selection scrolled to the top;
    /// the simulation and manual input boxes keep their text.
    /// </summary>
    private void RestartSetup_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_bankOperationRunning)
            return;

        _confirmedBank = null;
        _accessProfile = null;
        _selectedTanMethod = null;
        _setupUserId = null;
        _setupCustomerId = null;
        _tanMethods.Clear();
        _availableAccounts.Clear();
        UserIdBox.Text = string.Empty;
        CustomerIdBox.Text = string.Empty;
        PinBox.Text = string.Empty;
        ConnectionStatusBorder.IsVisible = false;
        BankResultsGrid.SelectedItem = null;
        ShowSelectedBank(null);
        ShowSetupStage(SetupStage.Bank);
        AccountSetupScrollViewer.Offset = default;
    }

    /// <summary>
    /// Rebuilds the TAN method list from the capability profile. A null profile leaves the list
    /// empty and keeps the current message.
    /// </summary>
    private void RenderTanMethods(FinTsCapabilityProfile? profile)
    {
        _tanMethods.Clear();
        TanMethodListPanel.Children.Clear();

        if (profile is null)
            return;

        // FromCapability can yield null, and OfType drops those unsupported methods. Sorting by
        // title, case-insensitive in the current culture, and then by security function in ordinal
        // order gives equal titles a fixed order.
        foreach (var option in profile.TanMethods
                     .Select(TanMethodOption.FromCapability)
                     .OfType<TanMethodOption>()
                     .OrderBy(option => option.Title, StringComparer.CurrentCultureIgnoreCase)
                     .ThenBy(option => option.SecurityFunction, StringComparer.Ordinal))
        {
            _tanMethods.Add(option);
            // The option in Tag is what TanMethod_OnChecked reads; the shared GroupName lets only
            // one method be checked at a time.
            var radioButton = new RadioButton
            {
                Classes = { "valtero" },
                GroupName = "FinTsTanMethod",
                Tag = option,
                Content = new StackPanel
                {
                    Spacing = 3,
                    Children =
                    {
                        new TextBlock { Text = option.Title, FontWeight = FontWeight.SemiBold },
                        new TextBlock
                        {
                            Text = option.Description,
                            Classes = { "help-text" },
                            TextWrapping = TextWrapping.Wrap
                        }
                    }
                }
            };
            radioButton.IsCheckedChanged += TanMethod_OnChecked;
            TanMethodListPanel.Children.Add(new Border
            {
                Classes = { "finance-card" },
                Padding = new Thickness(14),
                Child = radioButton
            });
        }

        // Checked after the handlers are attached, so TanMethod_OnChecked runs and the first
        // listed method becomes _selectedTanMethod.
        if (TanMethodListPanel.Children.FirstOrDefault() is Border border &&
            border.Child is RadioButton first)
        {
            first.IsChecked = true;
        }

        TanMethodMessageText.Text = $"{_tanMethods.Count:N0} unterstützte Verfahren wurden von der Bank gemeldet.";
        // Clearing the local value restores the styled colour after an earlier error.
        TanMethodMessageText.ClearValue(TextBlock.ForegroundProperty);
    }

    /// <summary>
    /// Only reacts when a button becomes checked, so the field keeps the last checked method.
    /// </summary>
    private void TanMethod_OnChecked(object? sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { IsChecked: true, Tag: TanMethodOption method })
            _selectedTanMethod = method;
    }

    /// <summary>
    /// Rebuilds the account check boxes from the profile's accounts, numbering them from 1 in the
    /// order the bank listed them. A null profile yields an empty list and the no-accounts message.
    /// </summary>
    private void RenderAccounts(FinTsCapabilityProfile? profile)
    {
        _availableAccounts.Clear();
        AccountSelectionListPanel.Children.Clear();
        var accounts = profile?.Accounts ?? Array.Empty<FinTsAccountCapability>();
        for (var index = 0; index < accounts.Count; index++)
        {
            var account = new SelectableBankAccount(index + 1, accounts[index]);
            _availableAccounts.Add(account);
            // IsChecked is set before the handler is attached, so AccountSelection_OnChecked does
            // not run for this initial state.
            var checkBox = new CheckBox
            {
                Classes = { "valtero" },
                IsChecked = true,
                Tag = account,
                Content = new StackPanel
                {
                    Spacing = 3,
                    Children =
                    {
                        new TextBlock { Text = account.Name, FontWeight = FontWeight.SemiBold },
                        new TextBlock
                        {
                            Text = account.Identifier + " · " + account.Currency,
                            Classes = { "help-text" },
                            TextWrapping = TextWrapping.Wrap
                        }
                    }
                }
            };
            checkBox.IsCheckedChanged += AccountSelection_OnChecked;
            AccountSelectionListPanel.Children.Add(new Border
            {
                Classes = { "finance-card" },
                Padding = new Thickness(14),
                Child = checkBox
            });
        }

        // For example, three accounts give "Die Bank hat 3 Konten gemeldet."; zero accounts get
        // the error colour below.
        AccountSelectionMessageText.Text = _availableAccounts.Count switch
        {
            0 => "Die Anmeldung war erfolgreich, die Bank hat jedoch keine Konten geliefert.",
            1 => "Die Bank hat ein Konto gemeldet.",
            _ => $"Die Bank hat {_availableAccounts.Count:N0} Konten gemeldet."
        };
        AccountSelectionMessageText.Foreground = new SolidColorBrush(
            Color.Parse(_availableAccounts.Count == 0 ? "#B42318" : "#078774"));
    }

    /// <summary>
    /// A null IsChecked counts as not selected.
    /// </summary>
    private static void AccountSelection_OnChecked(object? sender, RoutedEventArgs e)
    {
        if (sender is CheckBox { Tag: SelectableBankAccount account } checkBox)
            account.IsSelected = checkBox.IsChecked == true;
    }

    /// <summary>
    /// Reads user id, customer id and PIN from the boxes. Labels for error messages come from the
    /// active login profile, or from the catalog entry resolved with empty strings when none is
    /// active.
    /// </summary>
    private bool TryReadCredentials(
        out string userId,
        out string customerId,
        out char[] pin,
        out string error)
    {
        userId = (UserIdBox.Text ?? string.Empty).Trim();
        customerId = (CustomerIdBox.Text ?? string.Empty).Trim();
        pin = (PinBox.Text ?? string.Empty).ToCharArray();
        error = string.Empty;

        var profile = _activeLoginProfile ?? _loginProfileCatalog.Resolve(
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty);
        // Checked in order: user id, then customer id, then PIN. The first missing value sets
        // error and returns false.
        if (userId.Length == 0)
        {
            error = "Bitte geben Sie Ihre " + profile.UserId.Label + " ein.";
            return false;
        }

        if (profile.CustomerId.Mode == FinDsCustomerIdMode.Required && customerId.Length == 0)
        {
            // Expands the extra credentials section so the missing field becomes visible.
            AdditionalCredentialsExpander.IsExpanded = true;
            error = "Bitte geben Sie Ihre " + profile.CustomerId.Label + " ein.";
            return false;
        }

        // With a mode of SameAsUserId or NotUsed, or with an empty customer field, the user id is
        // also used as the customer id. For example, user "12345" with an empty, non-required
        // customer field gives a customer id of "12345".
        if (profile.CustomerId.Mode is FinDsCustomerIdMode.SameAsUserId or FinDsCustomerIdMode.NotUsed ||
            customerId.Length == 0)
        {
            customerId = userId;
        }

        if (pin.Length == 0)
        {
            error = "Bitte geben Sie Ihre " + profile.Pin.Label + " ein.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Loads the stored FinTS state of an access together with its bank parameters and the TAN
    /// method chosen at setup.
    /// </summary>
    private async Task<(FinTsBankAccessProfile Profile, FinTsCapabilityProfile Capabilities, TanMethodOption Method)> LoadFinTsAccessAsync(
        StoredBankAccess access)
    {
        // Built from the four values stored with the access; TryLoadBankAccessProfileAsync looks
        // up the profile by this identity.
        var identity = new FinTsBankAccessIdentity(
            access.Endpoint, access.BankCode, access.UserId, access.CustomerId);
        var profile = await _dataStore.TryLoadBankAccessProfileAsync(identity)
            ?? throw new InvalidOperationException("Der gespeicherte FinTS-Zustand wurde nicht gefunden.");
        var capabilities = FinTsCapabilityProfileBuilder.Build(profile.Parameters
            ?? throw new InvalidOperationException("Der Bankzugang enthält keine Bankparameter."));
        // The stored security function must match a method the bank reports, compared ordinally.
        // Each way this can fail throws its own InvalidOperationException.
        var method = capabilities.TanMethods.FirstOrDefault(item => string.Equals(
                item.SecurityFunction, access.TanMethod, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("Das gespeicherte TAN-Verfahren wird von der Bank nicht mehr angeboten.");
        return (profile, capabilities, TanMethodOption.FromCapability(method)
            ?? throw new InvalidOperationException("Das gespeicherte TAN-Verfahren wird von dieser Version nicht unterstützt."));
    }

    /// <summary>
    /// Takes the PIN from the system secret store or asks for it in the PIN dialog. Null means the
    /// dialog was closed. SaveEnteredPin tells the caller to store an entered PIN once the bank has
    /// accepted it.
    /// </summary>
    private async Task<(char[] Pin, bool SaveEnteredPin)?> RequestFinTsPinAsync(
        StoredBankAccess access,
        TanMethodOption method,
        string operation,
        string purpose)
    {
        // A null from Load and an empty stored PIN are both treated as no PIN, which leads to the
        // dialog.
        var pin = _secretStore.IsAvailable
            ? _secretStore.Load(GetSecretKey(access.Id)) ?? []
            : [];
        if (pin.Length > 0)
        {
            LogProtocol($"APP credential-resolved; operation={operation}; source=system-secret-store; bank-request-sent=false");
            // False because the PIN is already stored.
            return (pin, false);
        }

        LogProtocol($"APP credential-required; operation={operation}; source=user-entry; bank-request-sent=false");
        var result = await new PinEntryWindow(
                access.InstitutionName,
                method.Title,
                method.SecurityFunction,
                _secretStore.IsAvailable,
                purpose)
            .ShowDialog<PinEntryResult?>(this);
        // SaveSecurely is honoured only while the secret store is available.
        return result is null
            ? null
            : (result.Pin, result.SaveSecurely && _secretStore.IsAvailable);
    }

    /// <summary>
    /// Fetches the balance (HKSAL) or, for a depot, the portfolio value (HKWPD) of each given
    /// account of one FinTS access and stores it. Returns false when the refresh failed or was
    /// cancelled, so a refresh of all accesses stops there. Interactive refreshes show the result
    /// in the overview at once.
    /// </summary>
    private async Task<bool> RefreshBalancesAsync(
        StoredBankAccess access,
        IReadOnlyList<StoredAccount> accounts,
        bool interactive = false)
    {
        // Returns false without doing anything while another refresh, basket action or SEPA
        // payment is running.
        if (_balanceRefreshRunning || _transactionRefreshRunning || _basketBusy || _sepaPaymentRunning)
        {
            return false;
        }

        // Archived accounts and accounts without value retrieval are skipped.
        var targets = accounts
            .Where(static account => !account.IsArchived && account.SupportsAccountValueRetrieval)
            .ToArray();
        // Nothing to fetch counts as success, so a refresh of all accesses moves on.
        if (access.IsSimulation || !access.IsConnected || targets.Length == 0)
        {
            return true;
        }

        // Set only after the early returns, and reset in finally.
        _balanceRefreshRunning = true;
        RefreshAllBalancesButton.IsEnabled = false;
        // Starts empty so the wipe in finally is harmless when no PIN was obtained.
        var pin = Array.Empty<char>();
        var success = false;
        try
        {
            // Called inside try, so a missing profile or TAN method is reported as a failed
            // refresh.
            var (profile, capabilities, method) = await LoadFinTsAccessAsync(access);
            _protocolRedactions = [access.UserId, access.CustomerId];
            SetAccountsOverviewStatus($"Kontostände werden bei {access.InstitutionName} abgerufen …");
            var credentials = await RequestFinTsPinAsync(access, method, "balance", "Kontostände bei der Bank abrufen")
                ?? throw new OperationCanceledException();
            pin = credentials.Pin;
            LogProtocol(
                $"APP session-start; operation=balance; bank-code={access.BankCode}; " +
                $"security-function={method.SecurityFunction}; accounts={targets.Length}; raw-messages=false; secrets=false",
                (null, access.InstitutionName));
            var options = CreateOptions(access, access.TanMethod);
            using var httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            var probe = CreateKnownAccessProbe(CreateTransport(httpClient));
            foreach (var account in targets)
            {
                // Resolved against the current capabilities, which can change after each account's
                // response.
                var accountIndex = ResolveKernelAccountIndex(capabilities, account);
                LogProtocol($"APP balance-start; account-index={accountIndex}; portfolio={account.IsPortfolio.ToString().ToLowerInvariant()}");
                // Same pattern as at sign-in: the reserved profile is saved while the request is
                // sent with the profile from before the reservation.
                await _dataStore.SaveProfileAsync(ReserveSignature(profile, access.TanMethod));
                var result = account.IsPortfolio
                    ? await probe.RunPortfolioAsync(options, profile, pin, accountIndex)
                    : await probe.RunBalanceAsync(options, profile, pin, accountIndex);
                await _dataStore.SaveProfileAsync(result.BankAccessProfile);
                result = await ContinueKnownAccessScaAsync(probe, result, pin, method);
                await _dataStore.SaveProfileAsync(result.BankAccessProfile);
                // The next account uses this profile; the capabilities are kept when the result
                // carries none.
                profile = result.BankAccessProfile;
                capabilities = result.CapabilityProfile ?? capabilities;
                if (account.IsPortfolio)
                {
                    // An empty depot counts as done; only the first returned portfolio is stored.
                    if (result.PortfolioStatus is not (FinTsPortfolioEvaluationStatus.Succeeded or FinTsPortfolioEvaluationStatus.Empty))
                    {
                        throw new InvalidOperationException($"Die Bank hat den Depotabruf für „{account.DisplayName}“ nicht abgeschlossen.");
                    }

                    if (result.Portfolios?.FirstOrDefault() is { } portfolio)
                    {
                        await _dataStore.SaveAccountPortfolioAsync(account.Id, portfolio, DateTimeOffset.Now);
                    }

                    LogProtocol($"APP portfolio-complete; account-index={accountIndex}; pages={result.PortfolioPages}; success=true");
                    continue;
                }

                // Needs a succeeded status and at least one balance; only the first balance is
                // stored.
                var balance = result.BalanceStatus == FinTsBalanceEvaluationStatus.Succeeded
                    ? result.Balances?.FirstOrDefault()
                    : null;
                if (balance is null)
                {
                    // The first failing account ends the loop; accounts handled before it keep
                    // their saved values.
                    throw new InvalidOperationException($"Die Bank hat keinen Kontostand für „{account.DisplayName}“ geliefert.");
                }

                await _dataStore.SaveAccountBalanceAsync(account.Id, balance, DateTimeOffset.Now);
                LogProtocol($"APP balance-complete; account-index={accountIndex}; success=true");
            }

            // An entered PIN is stored only after every account succeeded.
            if (credentials.SaveEnteredPin)
            {
                // The entered PIN is stored only after every account succeeded.
                _secretStore.Save(GetSecretKey(access.Id), pin);
            }

            LogProtocol($"APP session-complete; operation=balance; success=true; accounts={targets.Length}");
            SetAccountsOverviewStatus($"Kontostände von {access.InstitutionName} wurden aktualisiert.");
            success = true;
        }
        catch (OperationCanceledException)
        {
            LogProtocol("APP session-complete; operation=balance; success=false; reason=cancelled");
            SetAccountsOverviewStatus($"Der Kontostandabruf bei {access.InstitutionName} wurde abgebrochen.", true);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidOperationException
                                               or ArgumentException or FormatException or Win32Exception or SqliteException)
        {
            var failureText = BuildCurrentBankFailureText(exception, access.InstitutionName);
            LogProtocol("APP session-complete; operation=balance; success=false; exception=" + exception.GetType().Name);
            SetAccountsOverviewStatus(failureText, true);
        }
        finally
        {
            ClearSecret(pin);
            _balanceRefreshRunning = false;
            RefreshAllBalancesButton.IsEnabled = true;
        }

        // Runs after the cleanup and also after a failure, but only for interactive refreshes.
        if (interactive)
        {
            await RenderAccountsOverviewAsync();
        }

        // False after a cancellation or a handled failure.
        return success;
    }
}
