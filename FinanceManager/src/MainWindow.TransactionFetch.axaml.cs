/*
 * Fetches bank bookings over FinTS for the main window. With no single account given, an overlay
 * lets the user tick accounts, and the code awaits a TaskCompletionSource that the confirm and
 * cancel handlers complete. Each chosen account then gets its own bank session: a request for the
 * chosen period, followed by a request for pending bookings from the last seven days. Any TAN or
 * decoupled approval challenge is answered in a loop before the results are stored. The bank
 * access profile is saved before and after each request and SCA step, and PIN and TAN arrays are
 * cleared in finally blocks.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using FinDS.Core;
using FinTs.Core;
using FinTs.Client;
using System.Security.Cryptography;
using System.Text.Json;

namespace Finance.Manager;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fills the overlay with one checkbox per eligible account, then waits until a confirm or
    /// cancel click completes _bankFetchSelection. Returns null when nothing is eligible or the
    /// user cancels; otherwise it returns the ticked choices. The finally block hides and empties
    /// the overlay on every exit from the wait.
    /// </summary>
    private async Task<IReadOnlyList<TransactionAccountChoice>?> SelectBankFetchAccountsAsync(
        IReadOnlyList<StoredBankAccess> accesses,
        DateOnly from,
        DateOnly to)
    {
        // Starts from an empty list, so UpdateBankFetchSelection and the confirm handler see only
        // this call's checkboxes.
        _bankFetchChecks.Clear();
        BankFetchAccountsPanel.Children.Clear();
        BankFetchPeriodText.Text = $"Zeitraum: {from:dd.MM.yyyy}–{to:dd.MM.yyyy}";

        // Only connected FinTS accesses are listed, and institutions with no unarchived accounts
        // are skipped without a heading. A depot has no statements of bookings, so it is not offered.
        foreach (var access in accesses.Where(static access => access.Kind == BankConnectionKind.FinTs && access.IsConnected))
        {
            var accounts = access.Accounts.Where(static account => !account.IsArchived && !account.IsPortfolio).ToArray();
            if (accounts.Length == 0)
            {
                continue;
            }

            BankFetchAccountsPanel.Children.Add(new TextBlock
            {
                Text = access.InstitutionName, FontWeight = FontWeight.SemiBold,
                Margin = new Avalonia.Thickness(0, 10, 0, 0)
            });
            foreach (var account in accounts)
            {
                var choice = new TransactionAccountChoice(access, account, account.Name);
                // Every account starts ticked, so confirming at once fetches all listed accounts.
                var check = new CheckBox
                {
                    Content = account.Name + " · " + (account.Iban ?? account.AccountNumber),
                    IsChecked = true
                };
                // Each toggle re-evaluates whether the confirm button may be used.
                check.IsCheckedChanged += (_, _) => UpdateBankFetchSelection();
                _bankFetchChecks.Add((check, choice));
                BankFetchAccountsPanel.Children.Add(check);
            }
        }

        // Returns without showing the overlay; the caller treats null as nothing to fetch.
        if (_bankFetchChecks.Count == 0)
        {
            return null;
        }

        // With RunContinuationsAsynchronously, TrySetResult in a click handler does not run the
        // awaiting code and its finally inline within that handler. While this is non-null,
        // RefreshTransactionDataAsync refuses to start another fetch.
        _bankFetchSelection = new TaskCompletionSource<IReadOnlyList<TransactionAccountChoice>?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Sets the confirm button's initial state, which is enabled because every box starts
        // ticked.
        UpdateBankFetchSelection();
        BankFetchOverlay.IsVisible = true;
        try
        {
            return await _bankFetchSelection.Task;
        }
        finally
        {
            // Resetting _bankFetchSelection to null lets RefreshTransactionDataAsync's guard
            // accept the next fetch.
            BankFetchOverlay.IsVisible = false;
            _bankFetchSelection = null;
            _bankFetchChecks.Clear();
            BankFetchAccountsPanel.Children.Clear();
        }
    }

    /// <summary>
    /// Confirm is enabled only while at least one box is ticked; a null IsChecked counts as
    /// unticked.
    /// </summary>
    private void UpdateBankFetchSelection()
        => BankFetchConfirmButton.IsEnabled = _bankFetchChecks.Any(static item => item.Check.IsChecked == true);

    /// <summary>
    /// Each box whose value changes raises IsCheckedChanged, which keeps the confirm button in
    /// step.
    /// </summary>
    private void BankFetchSelectAll_OnClick(object? sender, RoutedEventArgs e)
    {
        foreach (var item in _bankFetchChecks)
        {
            item.Check.IsChecked = true;
        }
    }

    private void BankFetchSelectNone_OnClick(object? sender, RoutedEventArgs e)
    {
        foreach (var item in _bankFetchChecks)
        {
            item.Check.IsChecked = false;
        }
    }

    /// <summary>
    /// A null result means cancel; the null-conditional makes a click with no open picker a no-op,
    /// and TrySetResult ignores a second completion.
    /// </summary>
    private void BankFetchCancel_OnClick(object? sender, RoutedEventArgs e)
        => _bankFetchSelection?.TrySetResult(null);

    /// <summary>
    /// With nothing ticked the click does nothing and the overlay stays open.
    /// </summary>
    private void BankFetchConfirm_OnClick(object? sender, RoutedEventArgs e)
    {
        var choices = _bankFetchChecks.Where(static item => item.Check.IsChecked == true)
            .Select(static item => item.Choice).ToArray();
        if (choices.Length > 0)
        {
            _bankFetchSelection?.TrySetResult(choices);
        }
    }

    /// <summary>
    /// Returns a status text for the UI, or null when it silently does nothing: another operation
    /// is running, the picker is already open, or the picker was cancelled. A given account is
    /// fetched alone; otherwise the picker decides which accounts to fetch.
    /// </summary>
    private async Task<string?> RefreshTransactionDataAsync(
        TransactionAccountChoice? selectedChoice,
        DateOnly fromDate,
        DateOnly toDate,
        Action<string> setProgress)
    {
        if (_basketBusy
            || _transactionRefreshRunning
            || _bankFetchSelection is not null)
        {
            return null;
        }

        // The archived check comes first, so an archived account on a disconnected access gets the
        // archive message.
        if (selectedChoice?.Account is { IsArchived: true })
        {
            return "Das Konto ist archiviert. Die gespeicherten Umsätze können angesehen, aber nicht aktualisiert werden.";
        }

        if (selectedChoice?.Access is { IsConnected: false })
        {
            return "Die Bankverbindung ist getrennt. Die gespeicherten Umsätze können angesehen, aber nicht aktualisiert werden.";
        }

        if (selectedChoice?.Access is { IsSimulation: true })
        {
            return "Das Simulationskonto wird lokal geführt. Die gespeicherten Simulationsumsätze sind bereits aktuell.";
        }

        var accesses = await _dataStore.LoadBankAccessesAsync();
        IReadOnlyList<TransactionAccountChoice>? selectedAccounts = null;
        if (selectedChoice?.Account is null)
        {
            selectedAccounts = await SelectBankFetchAccountsAsync(accesses, fromDate, toDate);
            if (selectedAccounts is null || selectedAccounts.Count == 0)
            {
                return null;
            }
        }
        // Groups picked accounts by access; for example, two accounts at bank A and one at bank B
        // give two groups.
        var targets = selectedChoice?.Account is null || selectedChoice.Access is null
            ? selectedAccounts!.GroupBy(static choice => choice.Access).Select(static group => (Access: group.Key, (IReadOnlyList<StoredAccount>)group.Select(static choice => choice.Account).ToArray())).ToArray()
            : [(selectedChoice.Access, (IReadOnlyList<StoredAccount>)[selectedChoice.Account])];
        var accountCount = 0;
        var transactionCount = 0;
        var errors = new List<string>();
        // Checked again because the awaits above yield to the UI, where _basketBusy may have been
        // set meanwhile.
        if (_basketBusy)
        {
            return null;
        }
        // The flag and the disabled buttons block a second refresh until the finally block
        // restores them.
        _transactionRefreshRunning = true;
        RefreshTransactionsButton.IsEnabled = false;
        RefreshTransactionsView2Button.IsEnabled = false;

        try
        {
            // Flattens the targets back to one account each, so the example above makes three
            // separate calls, each with its own PIN lookup and session. A failed account does not
            // stop the others.
            foreach (var target in targets.SelectMany(static target => target.Item2.Select(account => (target.Access, (IReadOnlyList<StoredAccount>)[account]))))
            {
                setProgress($"Bankabruf: {target.Access.InstitutionName} · {target.Item2[0].Name} …");
                try
                {
                    var result = await RefreshTransactionsForBankAsync(
                        target.Access, target.Item2, fromDate, toDate);
                    accountCount += result.AccountCount;
                    transactionCount += result.TransactionCount;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation, whether from the PIN dialog or an SCA dialog, ends the whole
                    // loop, and the remaining accounts are not fetched.
                    LogProtocol("APP session-complete; operation=statements; success=false; reason=cancelled");
                    errors.Add(target.Access.InstitutionName + ": abgebrochen");
                    break;
                }
                catch (Exception error) when (error is HttpRequestException or IOException or InvalidOperationException or ArgumentException or FormatException or System.ComponentModel.Win32Exception or Microsoft.Data.Sqlite.SqliteException)
                {
                    var failureText = BuildCurrentBankFailureText(error, target.Access.InstitutionName);
                    LogProtocol("APP session-complete; operation=statements; success=false; exception=" + error.GetType().Name);
                    errors.Add(target.Item2[0].Name + ": " + failureText);
                }
            }

            // For example, two successful accounts with 40 stored bookings give "2 Konto/Konten,
            // 40 Buchung(en)". The count reflects accounts whose session completed, and each
            // failure is listed after the dot separators.
            return errors.Count == 0
                ? $"Bankabruf abgeschlossen: {accountCount:N0} Konto/Konten, {transactionCount:N0} Buchung(en) verarbeitet."
                : $"Bankabruf: {accountCount:N0} Konto/Konten abgeschlossen. Nicht abgeschlossen: {string.Join(" · ", errors)}";
        }
        finally
        {
            _transactionRefreshRunning = false;
            RefreshTransactionsButton.IsEnabled = true;
            RefreshTransactionsView2Button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Runs one FinTS session for the given accounts and returns how many completed and how many
    /// bookings SaveTransactionsAsync reported. It throws on a missing profile, a missing or
    /// unsupported TAN method, a rejected statement status, or a cancelled dialog.
    /// </summary>
    private async Task<(int AccountCount, int TransactionCount)> RefreshTransactionsForBankAsync(
        StoredBankAccess access,
        IReadOnlyList<StoredAccount> accounts,
        DateOnly fromDate,
        DateOnly toDate)
    {
        // Starts empty, so the finally block can clear it even when an exception comes before the
        // PIN is loaded.
        var pin = Array.Empty<char>();
        var saveEnteredPin = false;
        try
        {
            var identity = new FinTsBankAccessIdentity(
                access.Endpoint, access.BankCode, access.UserId, access.CustomerId);
            // Each missing prerequisite throws InvalidOperationException, which the caller records
            // as a failure for this account.
            var profile = await _dataStore.TryLoadBankAccessProfileAsync(identity)
                ?? throw new InvalidOperationException("Der gespeicherte FinTS-Zustand wurde nicht gefunden.");
            var parameters = profile.Parameters
                ?? throw new InvalidOperationException("Der Bankzugang enthält keine Bankparameter.");
            var capabilities = FinTsCapabilityProfileBuilder.Build(parameters);
            var method = capabilities.TanMethods.FirstOrDefault(item => string.Equals(
                    item.SecurityFunction, access.TanMethod, StringComparison.Ordinal))
                ?? throw new InvalidOperationException("Das gespeicherte TAN-Verfahren wird von der Bank nicht mehr angeboten.");
            var methodOption = TanMethodOption.FromCapability(method)
                ?? throw new InvalidOperationException("Das gespeicherte TAN-Verfahren wird von dieser Version nicht unterstützt.");

            _protocolRedactions = [access.UserId, access.CustomerId];
            // A stored PIN is used when the secret store is available; a missing entry yields an
            // empty array and leads to the prompt below.
            pin = _secretStore.IsAvailable
                ? _secretStore.Load(GetSecretKey(access.Id)) ?? []
                : [];
            if (pin.Length == 0)
            {
                LogProtocol("APP credential-required; operation=statements; source=user-entry; bank-request-sent=false");
                var dialog = new PinEntryWindow(
                    access.InstitutionName,
                    methodOption.Title,
                    methodOption.SecurityFunction,
                    _secretStore.IsAvailable,
                    "Umsätze bei der Bank abrufen");
                var result = await dialog.ShowDialog<PinEntryResult?>(this);
                if (result is null)
                {
                    // Closing the PIN dialog is treated like cancellation, so the caller stops
                    // fetching all remaining accounts.
                    throw new OperationCanceledException();
                }

                pin = result.Pin;
                // The entered PIN is only saved further down, after every account has completed;
                // any exception before that leaves it unsaved.
                saveEnteredPin = result.SaveSecurely && _secretStore.IsAvailable;
            }
            else
            {
                LogProtocol("APP credential-resolved; operation=statements; source=system-secret-store; bank-request-sent=false");
            }

            LogProtocol(
                $"APP session-start; operation=statements; bank-code={access.BankCode}; " +
                $"security-function={methodOption.SecurityFunction}; accounts={accounts.Count}; raw-messages=false; secrets=false");
            var options = CreateOptions(access, access.TanMethod);
            // No client-side timeout applies to bank requests; the client is disposed when the
            // method returns.
            using var httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            var probe = CreateKnownAccessProbe(CreateTransport(httpClient));
            var transactionCount = 0;
            var completedAccounts = 0;
            foreach (var account in accounts)
            {
                var accountIndex = ResolveKernelAccountIndex(capabilities, account);
                LogProtocol($"APP statements-start; account-index={accountIndex}");
                // A profile with a reserved signature is persisted before each request is sent,
                // and the returned profile is persisted again before and after SCA handling.
                await _dataStore.SaveProfileAsync(
                    ReserveSignature(profile, access.TanMethod));
                LogProtocol("APP persistence-checkpoint; state=signature-reserved; committed=true");
                // The historical request runs first for the full period.
                var result = await probe.RunStatementsAsync(
                    options, profile, pin, accountIndex, fromDate, toDate);
                await _dataStore.SaveProfileAsync(result.BankAccessProfile);
                result = await ContinueKnownAccessScaAsync(probe, result, pin, methodOption);
                await _dataStore.SaveProfileAsync(result.BankAccessProfile);
                // The newest profile and capabilities carry forward to the next request;
                // capabilities are kept as they are when the result has none.
                profile = result.BankAccessProfile;
                capabilities = result.CapabilityProfile ?? capabilities;
                // Any status other than Succeeded or NoEntries throws before saving, so bookings
                // from this request are not stored.
                if (result.StatementStatus is not (FinTsCamtStatementEvaluationStatus.Succeeded
                    or FinTsCamtStatementEvaluationStatus.NoEntries))
                {
                    throw new InvalidOperationException(
                        $"Die Bank hat den Umsatzabruf für „{account.Name}“ nicht abgeschlossen.");
                }

                // Null statements or transaction lists count as empty.
                var transactions = (result.Statements ?? [])
                    .SelectMany(static statement => statement.Transactions ?? [])
                    .ToArray();
                // This pass saves with replacePending true, while the pending-bookings pass below
                // uses false.
                transactionCount += await _dataStore.SaveTransactionsAsync(
                    account.Id, transactions, DateTimeOffset.Now, replacePending: true);
                LogProtocol(
                    $"APP historical-statements-complete; account-index={accountIndex}; pages={result.StatementPages}; " +
                    $"transactions={transactions.Length}; success=true");

                await _dataStore.SaveProfileAsync(ReserveSignature(profile, access.TanMethod));
                LogProtocol("APP persistence-checkpoint; state=signature-reserved; committed=true");
                // Always seven days before today, whatever period was asked for; for example, on
                // the 20th of a month it starts on the 13th.
                var currentFromDate = DateOnly.FromDateTime(DateTime.Today).AddDays(-7);
                var currentResult = await probe.RunStatementsFromAsync(
                    options, profile, pin, accountIndex, currentFromDate);
                await _dataStore.SaveProfileAsync(currentResult.BankAccessProfile);
                currentResult = await ContinueKnownAccessScaAsync(probe, currentResult, pin, methodOption);
                await _dataStore.SaveProfileAsync(currentResult.BankAccessProfile);
                profile = currentResult.BankAccessProfile;
                capabilities = currentResult.CapabilityProfile ?? capabilities;
                if (currentResult.StatementStatus is not (FinTsCamtStatementEvaluationStatus.Succeeded
                    or FinTsCamtStatementEvaluationStatus.NoEntries))
                {
                    throw new InvalidOperationException(
                        $"Die Bank hat den Abruf aktueller Vormerkungen für „{account.Name}“ nicht abgeschlossen.");
                }

                // Only pending bookings are kept from this pass; booked entries come from the
                // historical request above.
                var currentTransactions = (currentResult.Statements ?? [])
                    .SelectMany(static statement => statement.Transactions ?? [])
                    .Where(static transaction => transaction.Status == FinTsCamtBookingStatus.Pending)
                    .ToArray();
                // Because of the filter above, this equals currentTransactions.Length.
                var pendingTransactions = currentTransactions.Count(static transaction =>
                    transaction.Status == FinTsCamtBookingStatus.Pending);
                transactionCount += await _dataStore.SaveTransactionsAsync(
                    account.Id, currentTransactions, DateTimeOffset.Now, replacePending: false);
                completedAccounts++;
                LogProtocol(
                    $"APP statements-complete; account-index={accountIndex}; historical-pages={result.StatementPages}; " +
                    $"current-pages={currentResult.StatementPages}; transactions={transactions.Length + currentTransactions.Length}; " +
                    $"pending-transactions={pendingTransactions}; success=true");
            }

            if (saveEnteredPin)
            {
                _secretStore.Save(GetSecretKey(access.Id), pin);
            }

            LogProtocol($"APP session-complete; operation=statements; success=true; accounts={completedAccounts}; transactions={transactionCount}");
            return (completedAccounts, transactionCount);
        }
        finally
        {
            // Clears the PIN whether it came from the secret store or the dialog, on success and
            // on failure.
            ClearSecret(pin);
        }
    }

    /// <summary>
    /// Repeats while the bank's result asks for a TAN or a decoupled approval, showing a dialog
    /// each round, and returns the first result with no continuation. Without reservedProfile,
    /// which the statement path never passes, each step is saved through SaveProfileAsync; with it,
    /// PersistReservedPaymentProfileAsync is used instead.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> ContinueKnownAccessScaAsync(
        FinTsKnownAccessProbe probe,
        FinTsKnownAccessProbeResult result,
        char[] pin,
        TanMethodOption method,
        FinTsBankAccessProfile? reservedProfile = null)
    {
        var statusRequests = 0;
        var startedAt = DateTimeOffset.UtcNow;
        while (result.TanContinuation is FinTsTanContinuation continuation)
        {
            // Decoupled approval gets at most five status requests or two minutes, measured from
            // this call's start. For example, if approval is still pending after the fifth poll,
            // the next round throws before showing a dialog.
            if (continuation.IsDecoupled &&
                (statusRequests >= 5 || DateTimeOffset.UtcNow - startedAt > TimeSpan.FromMinutes(2)))
            {
                throw new InvalidOperationException(
                    "Die Freigabe wurde nicht innerhalb des zulässigen Zeitraums bestätigt.");
            }

            var dialog = new BankScaWindow(
                method,
                continuation.IsDecoupled,
                continuation.NextStatusRequestAt,
                continuation.ChallengeText,
                continuation.ChallengeImage);
            LogProtocol(
                $"APP SCA challenge-image; provided={(continuation.ChallengeImage is not null).ToString().ToLowerInvariant()}; " +
                $"displayed={dialog.ChallengeImageDisplayed.ToString().ToLowerInvariant()}; persisted=false");
            var answer = await dialog.ShowDialog<string?>(this);
            // A null answer means the dialog was cancelled; with a reserved profile, the
            // continuation is first cancelled at the bank and the resulting profile persisted.
            if (answer is null)
            {
                if (reservedProfile is not null)
                {
                    var cancelled = await probe.CancelTanContinuationAsync(continuation, pin);
                    await PersistReservedPaymentProfileAsync(
                        cancelled.BankAccessProfile, reservedProfile, continuation.SecurityFunction);
                }

                throw new OperationCanceledException();
            }

            // A signature is reserved and saved before answering the challenge.
            if (reservedProfile is null)
            {
                await _dataStore.SaveProfileAsync(
                    ReserveSignature(result.BankAccessProfile, continuation.SecurityFunction));
            }

            if (continuation.IsDecoupled)
            {
                var now = DateTimeOffset.UtcNow;
                // Without a requested time the delay is zero and the status is polled at once, so
                // the loop below never reads the null value.
                var delay = continuation.NextStatusRequestAt.GetValueOrDefault(now) - now;
                // Task.Delay counts whole milliseconds and can end just before the bank's time.
                while (delay > TimeSpan.Zero)
                {
                    // Rounding up means, for example, that 1500.3 ms left becomes a 1501 ms wait;
                    // the loop re-measures and waits again if the bank's time is still ahead.
                    await Task.Delay(TimeSpan.FromMilliseconds(Math.Ceiling(delay.TotalMilliseconds)));
                    delay = continuation.NextStatusRequestAt!.Value - DateTimeOffset.UtcNow;
                }

                // Counts toward the five-request limit checked at the top of the loop.
                statusRequests++;
                result = await probe.ContinueAfterDecoupledScaAsync(
                    continuation, pin, DateTimeOffset.UtcNow, true);
            }
            else
            {
                // The TAN is copied into a char array so it can be wiped after the request, even
                // if the request throws.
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

            // Persists the profile after every SCA step, so the stored state follows each request
            // and answer.
            if (reservedProfile is null)
            {
                await _dataStore.SaveProfileAsync(result.BankAccessProfile);
            }
            else
            {
                await PersistReservedPaymentProfileAsync(
                    result.BankAccessProfile, reservedProfile, continuation.SecurityFunction);
            }
        }

        return result;
    }
}
