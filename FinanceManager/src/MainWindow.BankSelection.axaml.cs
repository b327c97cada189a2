/*
 * Drives bank selection in the main window's setup flow and reconciles stored FinTS accounts with
 * saved bank parameters. A bank is found from the FinDS directory in one of two ways: by a German
 * IBAN, which is formatted while typed and looked up once complete, or by a free-text search. Both
 * paths refill the shared _bankSearchResults and reset the selection through ShowResults. A
 * selected record can be shown, edited and validated. Accepting it sets _confirmedBank and
 * prepares either the simulation-account stage or the credentials stage, whose fields are shaped
 * by a login profile. The _formattingIban flag guards against re-entrant text edits, and
 * _lastEvaluatedIban prevents looking up the same complete IBAN twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FinDS.Core;
using FinTs.Core;
using FinTs.Protocol;

namespace Finance.Manager;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a 1-based position in capabilities.Accounts and tries four matches in order. First
    /// comes a case-insensitive IBAN match, where the first hit wins. Next comes a unique legacy
    /// account-number match, then the stored KernelIndex if it is consistent, and last a unique
    /// name match among several accounts sharing the number. Otherwise it throws
    /// InvalidOperationException. Example: the stored account has no IBAN, number "123" and
    /// KernelIndex 3, and entries 1 and 2 (0-based) both carry "123". Two matches are not unique,
    /// but index 3 maps to entry 2, which is in the set, so 3 is returned.
    /// </summary>
    private static int ResolveKernelAccountIndex(FinTsCapabilityProfile capabilities, StoredAccount account)
    {
        // A missing IBAN becomes empty, and the length check below then skips the IBAN pass
        // entirely.
        var normalizedIban = account.Iban?.Trim() ?? string.Empty;
        var normalizedAccountNumber = account.AccountNumber?.Trim() ?? string.Empty;

        for (var index = 0; index < capabilities.Accounts.Count; index++)
        {
            var kernelAccount = capabilities.Accounts[index].Account;
            if (normalizedIban.Length > 0 &&
                string.Equals(kernelAccount.Iban?.Trim(), normalizedIban, StringComparison.OrdinalIgnoreCase))
            {
                // Converts to 1-based. Callers subtract one again when indexing
                // capabilities.Accounts.
                return index + 1;
            }
        }

        // Collects every matching 0-based position, because the number of matches picks the branch
        // below. An empty stored number produces no matches at all.
        var accountNumberMatches = Enumerable.Range(0, capabilities.Accounts.Count)
            .Where(index => normalizedAccountNumber.Length > 0 &&
                            string.Equals(
                                capabilities.Accounts[index].Account.LegacyAccount?.AccountNumber.Trim(),
                                normalizedAccountNumber,
                                StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (accountNumberMatches.Length == 1)
        {
            return accountNumberMatches[0] + 1;
        }

        // The stored index is accepted only within 1..Count and, when account numbers matched,
        // only if it points at one of them. Example: with matches {0, 4}, a stored 5 is accepted,
        // while a stored 2 is rejected and falls through to the name comparison.
        if (account.KernelIndex is > 0 and var storedIndex &&
            storedIndex <= capabilities.Accounts.Count &&
            (accountNumberMatches.Length == 0 || accountNumberMatches.Contains(storedIndex - 1)))
        {
            return storedIndex;
        }

        if (accountNumberMatches.Length > 1)
        {
            // The trimmed stored name is compared case-insensitively against product, primary and
            // secondary name. Exactly one matching account is required, and zero or several hits
            // lead to the exception below.
            var nameMatches = accountNumberMatches
                .Where(index =>
                {
                    var kernelAccount = capabilities.Accounts[index].Account;
                    return new[]
                        {
                            kernelAccount.AccountProductName,
                            kernelAccount.PrimaryName,
                            kernelAccount.SecondaryName
                        }
                        .Any(name => string.Equals(
                            name?.Trim(),
                            account.Name.Trim(),
                            StringComparison.OrdinalIgnoreCase));
                })
                .ToArray();
            if (nameMatches.Length == 1)
            {
                return nameMatches[0] + 1;
            }

            throw new InvalidOperationException(
                $"Das Konto „{account.Name}“ ist ohne gespeicherten Kernelindex nicht eindeutig zuzuordnen. Bitte richten Sie den Bankzugang erneut ein.");
        }

        // Reached when nothing matched by IBAN, no account number matched, and no usable stored
        // index exists.
        throw new InvalidOperationException($"Das Konto „{account.Name}“ wurde in den aktuellen Bankparametern nicht gefunden.");
    }

    /// <summary>
    /// For each FinTS access with saved parameters, rebuilds the capability profile and writes each
    /// account's kernel index, inferred kind and flags back to the data store. Accesses without
    /// saved parameters are skipped.
    /// </summary>
    private async Task ReconcileStoredAccountCapabilitiesAsync()
    {
        var accesses = await _dataStore.LoadBankAccessesAsync();
        // The try block is the loop body, so a failure in one access is logged and the loop
        // continues with the next access. Accounts of that access that were already updated keep
        // their new values.
        foreach (var connection in accesses.Where(access => access.Kind == BankConnectionKind.FinTs))
        try
        {
            var identity = new FinTsBankAccessIdentity(
                connection.Endpoint,
                connection.BankCode,
                connection.UserId,
                connection.CustomerId);
            var saved = await _dataStore.TryLoadBankAccessProfileAsync(identity);
            if (saved?.Parameters is null)
            {
                continue;
            }

            var capabilities = FinTsCapabilityProfileBuilder.Build(saved.Parameters);
            foreach (var account in connection.Accounts)
            {
                // Throws InvalidOperationException when the account cannot be placed; the catch
                // below handles it for the whole access.
                var kernelIndex = ResolveKernelAccountIndex(capabilities, account);
                var capability = capabilities.Accounts[kernelIndex - 1];
                // Each flag is true when the account's capability lists a permission for that
                // segment code.
                var supportsBalance = capability.FindPermission(new SegmentCode("HKSAL")) is not null;
                var supportsDepot = capability.FindPermission(new SegmentCode("HKWPD")) is not null;
                // Depot support alone decides the kind, so an account permitting both segments is
                // stored as a Depot.
                var inferredKind = supportsDepot
                    ? StoredAccountKind.Depot
                    : StoredAccountKind.BankAccount;
                await _dataStore.UpdateAccountCapabilityAsync(
                    account.Id,
                    kernelIndex,
                    inferredKind,
                    supportsBalance,
                    supportsDepot);
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
        {
            // Only the bank code and the exception type name are logged, not the message.
            LogProtocol($"APP account-capability-reconcile; bank-code={connection.BankCode}; success=false; reason={ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Picks one of two colour pairs for text and background from isError, and always makes the
    /// status border visible.
    /// </summary>
    private void SetAccountsOverviewStatus(string message, bool isError = false)
    {
        AccountsOverviewStatusText.Text = message;
        AccountsOverviewStatusText.Foreground = new SolidColorBrush(Color.Parse(isError ? "#B42318" : "#22324A"));
        AccountsOverviewStatusBorder.Background = new SolidColorBrush(Color.Parse(isError ? "#FFF1F0" : "#ECFDF8"));
        AccountsOverviewStatusBorder.IsVisible = true;
    }

    private void IbanBox_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Assigning IbanBox.Text below raises this handler again; the flag makes that nested call
        // return at once.
        if (_formattingIban)
        {
            return;
        }

        var formatted = GermanIban.FormatInput(IbanBox.Text);
        var compact = GermanIban.Compact(formatted);

        if (!string.Equals(IbanBox.Text, formatted, StringComparison.Ordinal))
        {
            _formattingIban = true;
            IbanBox.Text = formatted;
            // Puts the caret at the end, since reformatting replaces the whole text.
            IbanBox.CaretIndex = formatted.Length;
            _formattingIban = false;
        }

        IbanCharacterCountText.Text = $"{compact.Length} / {GermanIban.CompactLength} Zeichen";

        if (compact.Length == GermanIban.CompactLength)
        {
            EvaluateCompleteIban();
        }
        else
        {
            // Clearing the remembered IBAN makes a later re-entry of the same complete IBAN
            // trigger a new lookup.
            _lastEvaluatedIban = null;
            IbanMessageText.IsVisible = false;
        }
    }

    /// <summary>
    /// Looks up an IBAN only once per distinct complete value and only after the directory is
    /// loaded. The Enter key calls FindBankByIban directly and bypasses this check.
    /// </summary>
    private void EvaluateCompleteIban()
    {
        var compactIban = GermanIban.Compact(IbanBox.Text);
        if (_finDsDirectory is null || compactIban.Length != GermanIban.CompactLength ||
            string.Equals(compactIban, _lastEvaluatedIban, StringComparison.Ordinal))
        {
            return;
        }

        _lastEvaluatedIban = compactIban;
        FindBankByIban();
    }

    private void IbanBox_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        FindBankByIban();
        e.Handled = true;
    }

    /// <summary>
    /// Validates the IBAN, extracts the bank code and lists the directory records with exactly that
    /// code. Records with a PIN/TAN URL come first, because sorting descending on a bool puts true
    /// before false. Ties are ordered by institution name, then city.
    /// </summary>
    private void FindBankByIban()
    {
        if (!EnsureFinDsReady())
        {
            return;
        }

        if (!GermanIban.TryGetBankCode(IbanBox.Text, out var bankCode, out var validationError))
        {
            // The empty result clears the grid before the validation error is shown.
            ShowResults([], "Die IBAN konnte nicht ausgewertet werden.");
            SetIbanMessage(validationError, isError: true);
            return;
        }

        var matches = AvailableBankDirectoryRecords()
            .Where(record => record.BankCode.Equals(bankCode, StringComparison.Ordinal))
            .OrderByDescending(record => !string.IsNullOrWhiteSpace(record.PinTanUrl))
            .ThenBy(record => record.InstitutionName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(record => record.City, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        ShowResults(matches, $"IBAN ist gültig. Erkannte BLZ: {bankCode}.");
        SetIbanMessage(
            matches.Length == 0
                ? $"Die IBAN ist gültig, aber zur BLZ {bankCode} wurde kein Eintrag im FinDS-Bestand gefunden."
                : $"IBAN gültig · BLZ {bankCode} · {matches.Length:N0} passende Einträge",
            isError: matches.Length == 0);

        // A single hit is selected automatically, which through SelectionChanged shows its
        // details.
        if (matches.Length == 1)
        {
            BankResultsGrid.SelectedItem = matches[0];
        }
    }

    private void SearchBank_OnClick(object? sender, RoutedEventArgs e)
    {
        SearchBanks();
    }

    private void BankSearchBox_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Gives the search button the primary style only while the query is non-blank.
        BankSearchButton?.Classes.Set("primary", !string.IsNullOrWhiteSpace(BankSearchBox.Text));
    }

    private void BankSearchBox_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        SearchBanks();
        e.Handled = true;
    }

    private void SearchBanks()
    {
        if (!EnsureFinDsReady())
        {
            return;
        }

        var query = (BankSearchBox.Text ?? string.Empty).Trim();
        // Results are sorted by name, then bank code ordinally, then city, so banks of the same
        // name stay grouped.
        var matches = AvailableBankDirectoryRecords()
            .Where(record => record.Matches(query))
            .OrderBy(record => record.InstitutionName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(record => record.BankCode, StringComparer.Ordinal)
            .ThenBy(record => record.City, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        ShowResults(matches, string.IsNullOrEmpty(query)
            ? "Alle Einträge des FinDS-Bestands werden angezeigt."
            : $"Suche nach „{query}“.");
    }

    /// <summary>
    /// Refills the shared result collection in place and switches between the grid and the
    /// empty-results panel. It always ends with no bank selected.
    /// </summary>
    private void ShowResults(FinDsBankRecord[] matches, string message)
    {
        _bankSearchResults.Clear();
        foreach (var match in matches)
        {
            _bankSearchResults.Add(match);
        }

        ResultsCountText.Text = $"{matches.Length:N0} Treffer";
        SearchMessageText.Text = message;
        SearchMessageText.ClearValue(TextBlock.ForegroundProperty);
        // Clearing the grid selection can raise SelectionChanged; the explicit
        // ShowSelectedBank(null) below resets the details even when nothing was selected before.
        BankResultsGrid.SelectedItem = null;
        BankResultsGrid.IsVisible = matches.Length > 0;
        NoSearchResultsPanel.IsVisible = matches.Length == 0;
        NoSearchResultsTitleText.Text = matches.Length == 0 ? "Keine Bank gefunden" : string.Empty;
        NoSearchResultsHelpText.Text = matches.Length == 0
            ? "Prüfen Sie die IBAN oder verwenden Sie einen anderen Suchbegriff."
            : string.Empty;
        ShowSelectedBank(null);
    }

    private void BankResultsGrid_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        ShowSelectedBank(BankResultsGrid.SelectedItem as FinDsBankRecord);
    }

    private void SelectSimulationBank_OnClick(object? sender, RoutedEventArgs e)
    {
        if (!_simulationEnabled)
        {
            return;
        }

        // Must run before showing the simulation record. The selection change calls
        // ShowSelectedBank(null) and would otherwise hide the record again.
        BankResultsGrid.SelectedItem = null;
        ShowSelectedBank(FmSimulationBank.DirectoryRecord);
    }

    /// <summary>
    /// Dereferences _finDsDirectory without a check; its callers call EnsureFinDsReady first.
    /// </summary>
    private IEnumerable<FinDsBankRecord> AvailableBankDirectoryRecords()
    {
        return _simulationEnabled
            ? FmSimulationBank.MergeWith(_finDsDirectory!.Records)
            : _finDsDirectory!.Records;
    }

    /// <summary>
    /// Stores the bank as the current selection and always leaves edit mode, so a half-finished
    /// edit is discarded when the selection changes.
    /// </summary>
    private void ShowSelectedBank(FinDsBankRecord? bank)
    {
        _selectedBank = bank;
        NoBankSelectedPanel.IsVisible = bank is null;
        SelectedBankPanel.IsVisible = bank is not null;
        SelectedBankDisplayPanel.IsVisible = bank is not null;
        SelectedBankEditPanel.IsVisible = false;
        SelectedBankEditMessageText.IsVisible = false;
        if (bank is null)
        {
            return;
        }

        RenderSelectedBank(bank);
    }

    /// <summary>
    /// Fills the read-only detail view. The simulation record cannot be edited, and the FinTS line
    /// distinguishes simulation, a missing endpoint, or the endpoint URL.
    /// </summary>
    private void RenderSelectedBank(FinDsBankRecord bank)
    {
        SelectedBankNameText.Text = bank.InstitutionName;
        SelectedBankLocationText.Text = string.IsNullOrWhiteSpace(bank.LocationDisplay)
            ? "Ort nicht angegeben"
            : bank.LocationDisplay;
        SelectedBankCodeText.Text = bank.BankCode;
        SelectedBankBicText.Text = string.IsNullOrWhiteSpace(bank.Bic) ? "—" : bank.Bic;
        EditSelectedBankButton.IsVisible = !FmSimulationBank.IsDirectoryRecord(bank);
        SelectedBankFinTsText.Text = FmSimulationBank.IsDirectoryRecord(bank)
            ? "Simulation – keine Anmeldung und keine Bankübertragung"
            : string.IsNullOrWhiteSpace(bank.PinTanUrl)
                ? "Kein PIN/TAN-Endpunkt im FinDS-Bestand"
                : bank.PinTanUrl;
    }

    /// <summary>
    /// Copies the selected record into the edit boxes, swaps the display panel for the edit panel,
    /// and focuses the name with the caret at the end.
    /// </summary>
    private void EditSelectedBank_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_selectedBank is null)
        {
            return;
        }

        SelectedBankNameBox.Text = _selectedBank.InstitutionName;
        SelectedBankPostalCodeBox.Text = _selectedBank.PostalCode;
        SelectedBankCityBox.Text = _selectedBank.City;
        SelectedBankCodeBox.Text = _selectedBank.BankCode;
        SelectedBankBicBox.Text = _selectedBank.Bic;
        SelectedBankFinTsBox.Text = _selectedBank.PinTanUrl;
        SelectedBankEditMessageText.Text = string.Empty;
        SelectedBankEditMessageText.IsVisible = false;
        SelectedBankDisplayPanel.IsVisible = false;
        SelectedBankEditPanel.IsVisible = true;
        SelectedBankNameBox.Focus();
        SelectedBankNameBox.CaretIndex = SelectedBankNameBox.Text?.Length ?? 0;
    }

    /// <summary>
    /// Discards whatever was typed; the display panel returns only if a bank is still selected.
    /// </summary>
    private void CancelSelectedBankEdit_OnClick(object? sender, RoutedEventArgs e)
    {
        SelectedBankEditMessageText.IsVisible = false;
        SelectedBankEditPanel.IsVisible = false;
        SelectedBankDisplayPanel.IsVisible = _selectedBank is not null;
    }

    /// <summary>
    /// Validates the fields in a fixed order: name, bank code, BIC, then FinTS URL. Only the first
    /// failure is shown. On success a modified copy replaces _selectedBank, while the record in the
    /// result grid keeps its old values.
    /// </summary>
    private void SaveSelectedBankEdit_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_selectedBank is null)
        {
            return;
        }

        var name = (SelectedBankNameBox.Text ?? string.Empty).Trim();
        var postalCode = (SelectedBankPostalCodeBox.Text ?? string.Empty).Trim();
        var city = (SelectedBankCityBox.Text ?? string.Empty).Trim();
        var bankCode = (SelectedBankCodeBox.Text ?? string.Empty).Trim();
        // The BIC is upper-cased before validation, so lowercase input is accepted.
        var bic = (SelectedBankBicBox.Text ?? string.Empty).Trim().ToUpperInvariant();
        var finTsUrl = (SelectedBankFinTsBox.Text ?? string.Empty).Trim();

        if (name.Length == 0)
        {
            ShowSelectedBankEditError("Bitte geben Sie den Namen der Bank ein.");
            return;
        }

        if (bankCode.Length != 8 || bankCode.Any(character => !char.IsAsciiDigit(character)))
        {
            ShowSelectedBankEditError("Die Bankleitzahl muss aus genau acht Ziffern bestehen.");
            return;
        }

        if (!IsValidOptionalBic(bic))
        {
            ShowSelectedBankEditError("Die BIC muss aus 8 oder 11 Buchstaben beziehungsweise Ziffern bestehen.");
            return;
        }

        // An empty endpoint is allowed; a non-empty one must parse as an absolute URI with the
        // https scheme.
        if (finTsUrl.Length > 0 &&
            (!Uri.TryCreate(finTsUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps))
        {
            ShowSelectedBankEditError("Der FinTS-Endpunkt muss eine vollständige HTTPS-Adresse sein.");
            return;
        }

        _selectedBank = _selectedBank with
        {
            InstitutionName = name,
            PostalCode = postalCode,
            City = city,
            BankCode = bankCode,
            Bic = bic,
            PinTanUrl = finTsUrl
        };

        RenderSelectedBank(_selectedBank);
        SelectedBankEditMessageText.IsVisible = false;
        SelectedBankEditPanel.IsVisible = false;
        SelectedBankDisplayPanel.IsVisible = true;
    }

    private void ShowSelectedBankEditError(string message)
    {
        SelectedBankEditMessageText.Text = message;
        SelectedBankEditMessageText.IsVisible = true;
    }

    /// <summary>
    /// Accepts an empty BIC, or one of length 8 or 11 whose first six characters are ASCII letters
    /// and whose remainder is letters or digits. The length check runs first, so bic[..6] never
    /// goes out of range. Example: "ABCDEF12" passes, while "ABC1EF12" fails on its fourth
    /// character.
    /// </summary>
    private static bool IsValidOptionalBic(string bic)
    {
        if (bic.Length != 0 && bic.Length != 8 && bic.Length != 11)
        {
            return false;
        }

        return bic.Length == 0 ||
               (bic[..6].All(char.IsAsciiLetter) && bic[6..].All(char.IsAsciiLetterOrDigit));
    }

    /// <summary>
    /// Stores the confirmed bank and adapts the next stage's texts to simulation or a real FinTS
    /// login. The setup button is enabled for simulation or when TryGetEndpoint succeeds.
    /// </summary>
    private void AcceptBank_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_selectedBank is null)
        {
            return;
        }

        _confirmedBank = _selectedBank;
        ConfirmedBankNameText.Text = _confirmedBank.InstitutionName;
        ConfirmedBankDetailsText.Text =
            $"{_confirmedBank.PostalCode} {_confirmedBank.City} · BLZ {_confirmedBank.BankCode} · BIC {Display(_confirmedBank.Bic)}";

        var simulation = FmSimulationBank.IsDirectoryRecord(_confirmedBank);
        OnlineSetupTitleText.Text = simulation ? "FM-Simulation einrichten" : "Online mit der Bank verbinden";
        OnlineSetupDescriptionText.Text = simulation
            ? "Ein lokales Testkonto mit 10.000,00 EUR Startsaldo anlegen. Es wird keine Verbindung zu einer Bank hergestellt."
            : "Konten und später Umsätze automatisch über FinTS PIN/TAN abrufen.";
        OnlineSetupFeaturesText.Text = simulation
            ? "Ohne Anmeldung · ohne PIN/TAN · ohne Bankübertragung"
            : "SMS-TAN · photoTAN · pushTAN · TAN-Generator";
        OnlineSetupButton.Content = simulation ? "Simulationskonto anlegen" : "Bankzugang einrichten";
        OnlineSetupButton.IsEnabled = simulation || TryGetEndpoint(_confirmedBank, out _);
        ShowSetupStage(SetupStage.Type);
    }

    private void ChangeBank_OnClick(object? sender, RoutedEventArgs e)
    {
        // Switching back to bank selection is ignored while a bank operation is running.
        if (!_bankOperationRunning)
        {
            ShowSetupStage(SetupStage.Bank);
        }
    }

    /// <summary>
    /// This async void event handler takes one of two paths. The simulation path is refused when
    /// simulation is turned off, and otherwise prepares the form under the busy flag. The real-bank
    /// path re-checks the endpoint, applies the login profile and moves to credentials.
    /// </summary>
    private async void OnlineSetup_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_bankOperationRunning)
        {
            return;
        }

        if (FmSimulationBank.IsDirectoryRecord(_confirmedBank))
        {
            if (!_simulationEnabled)
            {
                ShowSetupError("Die Simulation ist in den allgemeinen Einstellungen ausgeschaltet.");
                return;
            }

            try
            {
                SetBankOperationBusy(true);
                await PrepareSimulationSetupAsync();
                ShowSetupStage(SetupStage.Simulation);
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex)
            {
                ShowSetupError($"Das Simulationskonto konnte nicht vorbereitet werden: {ex.Message}");
            }
            finally
            {
                // Runs in finally, so the busy state is cleared after both success and a database
                // error.
                SetBankOperationBusy(false);
            }
            return;
        }

        if (_confirmedBank is null || !TryGetEndpoint(_confirmedBank, out _))
        {
            ShowSetupError("Für diese Bank ist im FinDS-Bestand kein gültiger FinTS PIN/TAN-Endpunkt vorhanden.");
            return;
        }

        ApplyBankLoginProfile(_confirmedBank);
        ShowSetupStage(SetupStage.Credentials);
    }

    /// <summary>
    /// Resolves a login profile from bank code, BIC, URL and name, then labels the credential
    /// fields with it. The customer-ID section appears for Required or Optional mode and starts
    /// expanded only when it is Required. The customer ID is cleared each time.
    /// </summary>
    private void ApplyBankLoginProfile(FinDsBankRecord bank)
    {
        _activeLoginProfile = _loginProfileCatalog.Resolve(
            bank.BankCode,
            bank.Bic,
            bank.PinTanUrl,
            bank.InstitutionName);
        var profile = _activeLoginProfile;

        CredentialsTitleText.Text = $"Zugangsdaten für {bank.InstitutionName}";
        CredentialsBankText.Text = $"FinTS PIN/TAN · BLZ {bank.BankCode} · Profil {profile.DisplayName}";

        UserIdLabelText.Text = profile.UserId.Label;
        UserIdHelpText.Text = profile.UserId.HelpText;
        UserIdHelpText.IsVisible = !string.IsNullOrWhiteSpace(profile.UserId.HelpText);

        PinLabelText.Text = profile.Pin.Label;
        PinHelpText.Text = profile.Pin.HelpText;
        PinHelpText.IsVisible = !string.IsNullOrWhiteSpace(profile.Pin.HelpText);

        var customerIdVisible = profile.CustomerId.Mode is FinDsCustomerIdMode.Required or FinDsCustomerIdMode.Optional;
        AdditionalCredentialsExpander.IsVisible = customerIdVisible;
        AdditionalCredentialsExpander.IsExpanded = profile.CustomerId.Mode == FinDsCustomerIdMode.Required;
        CustomerIdFieldPanel.IsVisible = customerIdVisible;
        CustomerIdLabelText.Text = profile.CustomerId.Label;
        CustomerIdHelpText.Text = profile.CustomerId.HelpText;
        CustomerIdHelpText.IsVisible = !string.IsNullOrWhiteSpace(profile.CustomerId.HelpText);
        CustomerIdBox.Watermark = profile.CustomerId.Mode == FinDsCustomerIdMode.Required
            ? "Pflichtangabe"
            : "Leer lassen, wenn identisch";
        CustomerIdBox.Text = string.Empty;
    }

    /// <summary>
    /// Prefills the simulation form and proposes the first ten-digit number from 0000000001 up to
    /// 0000999999 that no stored simulation account uses. Example: if "0000000001" and "0000000002"
    /// are taken, "0000000003" is proposed.
    /// </summary>
    private async Task PrepareSimulationSetupAsync()
    {
        SimulationAccountNameBox.Text = "FM Girokonto";
        SimulationOwnerNameBox.Text = UserNameText.Text;
        SimulationAccountTypeBox.SelectedIndex = 0;
        SimulationInitialValueBox.Text = FmSimulationBank.InitialBalance.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);

        var accesses = await _dataStore.LoadBankAccessesAsync();
        var usedNumbers = accesses
            .Where(access => access.IsSimulation)
            .SelectMany(access => access.Accounts)
            .Select(account => account.AccountNumber)
            .Where(number => !string.IsNullOrWhiteSpace(number))
            .ToHashSet(StringComparer.Ordinal);
        var number = Enumerable.Range(1, 999_999)
            .Select(number => number.ToString("0000000000", System.Globalization.CultureInfo.InvariantCulture))
            .First(number => !usedNumbers.Contains(number));
        SimulationAccountNumberBox.Text = number;
        UpdateSimulationIban();
    }

    /// <summary>
    /// Keeps only ASCII digits, at most ten, so "12a34" becomes "1234". Writing the cleaned text
    /// raises this handler again, but that second pass finds nothing to change and stops.
    /// </summary>
    private void SimulationAccountNumber_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        var digits = new string((SimulationAccountNumberBox.Text ?? string.Empty)
            .Where(char.IsAsciiDigit)
            .Take(10)
            .ToArray());
        if (!string.Equals(digits, SimulationAccountNumberBox.Text, StringComparison.Ordinal))
        {
            SimulationAccountNumberBox.Text = digits;
            SimulationAccountNumberBox.CaretIndex = digits.Length;
        }
        UpdateSimulationIban();
    }

    /// <summary>
    /// Replaces the account name with the default for the chosen type only when the name is empty
    /// or still one of the three defaults, so a custom name survives type changes. Returns early
    /// while the name box is not yet available.
    /// </summary>
    private void SimulationAccountType_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (SimulationAccountNameBox is null)
        {
            return;
        }
        var currentName = (SimulationAccountNameBox.Text ?? string.Empty).Trim();
        if (currentName.Length > 0 &&
            currentName is not ("FM Girokonto" or "FM Tagesgeldkonto" or "FM Depot"))
        {
            return;
        }

        SimulationAccountNameBox.Text = SimulationAccountTypeBox.SelectedIndex switch
        {
            1 => "FM Tagesgeldkonto",
            2 => "FM Depot",
            _ => "FM Girokonto"
        };
    }

    /// <summary>
    /// Shows an IBAN built from the simulation bank code only when the account number has exactly
    /// ten characters, and an empty field otherwise.
    /// </summary>
    private void UpdateSimulationIban()
    {
        if (SimulationIbanBox is null)
        {
            return;
        }

        var number = SimulationAccountNumberBox?.Text ?? string.Empty;
        SimulationIbanBox.Text = number.Length == 10
            ? GermanIban.FormatInput(GermanIban.Create(FmSimulationBank.BankCode, number))
            : string.Empty;
    }

}
