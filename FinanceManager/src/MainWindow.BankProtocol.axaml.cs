/*
 * Records the bank communication protocol for the main window and serves it in two forms: live
 * session views, and an archive of runs that can be filtered and exported as support packages.
 * LogProtocol redacts each entry, classifies it through DiagnosticProtocolRouter, and hands it to
 * PersistProtocolEntry; the text-box update is posted to the UI thread. PersistProtocolEntry and
 * CaptureBankFeedback share the active run and the feedback list under _protocolArchiveGate, and
 * both queue store writes through QueueProtocolWrite so the writes land in call order.
 * TryRenderProtocolArchiveAsync reloads the runs and feedback patterns, then ApplyProtocolFilter
 * narrows the runs by period, bank, operation, state and search text. Selecting a row loads its
 * full case, which the copy and backup buttons then use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using FinTs.Client;
using FinTs.Core;
using FinTs.Protocol;
using FinTs.Transport.Http;
using FinDS.Core;

namespace Finance.Manager;

public partial class MainWindow : Window
{
    #region Diagnostik, Protokolle und Sicherungspakete

    private void ClearCompleteProtocol_OnClick(object? sender, RoutedEventArgs e)
    {
        // Only the in-memory session lists and their text boxes are reset. The stored runs,
        // entries and feedback stay as they are.
        _diagnosticProtocolEntries.Clear();
        _diagnosticStatusEntries.Clear();
        _diagnosticSendEntries.Clear();
        StatusProtocolText.Text = string.Empty;
        SendProtocolText.Text = string.Empty;
        UpdateProtocolSummaries();
        ProtocolStatusText.Text = "Live-Ansicht geleert. Das sichere Protokollarchiv wurde nicht verändert.";
    }

    /// <summary>
    /// Reloads up to 1000 stored runs and the feedback patterns. It rebuilds the pattern grid and
    /// the bank choices, then reapplies the current filters to the fresh run list.
    /// </summary>
    private async Task TryRenderProtocolArchiveAsync()
    {
        try
        {
            var storedRuns = await _dataStore.LoadBankProtocolRunsAsync(1000);
            // Outside simulation mode, runs carrying the simulation bank's code are dropped here,
            // so they never reach the filter or the bank choices.
            _storedProtocolRuns = _simulationEnabled
                ? storedRuns
                : storedRuns.Where(run => !string.Equals(run.BankCode, FmSimulationBank.BankCode, StringComparison.Ordinal)).ToArray();
            var storedPatterns = await _dataStore.LoadBankFeedbackPatternsAsync(2);
            _storedBankFeedbackPatterns = _simulationEnabled
                ? storedPatterns
                : storedPatterns.Where(pattern => !string.Equals(pattern.BankCode, FmSimulationBank.BankCode, StringComparison.Ordinal)).ToArray();
            var feedbackRows = _storedBankFeedbackPatterns
                .Select(pattern =>
                {
                    var bankName = pattern.InstitutionName ?? pattern.BankCode;
                    var operation = DiagnosticProtocolRouter.OperationTitle(pattern.Operation);
                    var code = pattern.Code;
                    var text = pattern.NormalizedText;
                    var occurrences = pattern.OccurrenceCount;
                    // The evaluation uses the current UTC time. Any state other than
                    // PossibleIncident or Recovered is shown with the recurring label.
                    var evaluation = BankFeedbackIncidentDetector.Evaluate(pattern, DateTimeOffset.UtcNow);
                    var state = evaluation == BankFeedbackPatternState.PossibleIncident
                        ? "Mögliche Störung"
                        : evaluation == BankFeedbackPatternState.Recovered
                            ? "Wieder erreichbar"
                            : "Wiederkehrend";
                    return new BankFeedbackPatternRow(
                        bankName,
                        operation,
                        code,
                        text,
                        occurrences,
                        state,
                        pattern.LastSeen.ToLocalTime().ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture),
                        pattern.SuccessfulRunsAfterPattern);
                })
                .ToArray();
            BankFeedbackPatternsGrid.ItemsSource = feedbackRows;
            BankFeedbackPatternSummaryText.Text = feedbackRows.Length == 0
                ? "Noch keine wiederkehrenden Bankrückmeldungen erkannt."
                : $"{feedbackRows.Length} lokale Muster aus wiederkehrenden Bankrückmeldungen erkannt.";

            // The current choice is captured before ItemsSource is replaced so it can be restored
            // below. If that bank no longer appears, the selection falls back to the all-banks
            // entry.
            var selectedBank = ProtocolBankComboBox.SelectedItem as string ?? "Alle Banken";
            // Each bank label uses institution name, then bank code, then the unknown label.
            // ApplyProtocolFilter uses the same chain, so selected labels compare equal. Labels
            // are de-duplicated and sorted case-insensitively in the current culture, and the
            // all-banks entry comes first.
            var banks = _storedProtocolRuns
                .Select(run => run.InstitutionName ?? run.BankCode ?? "Unbekannte Bank")
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
                .Prepend("Alle Banken")
                .ToArray();
            ProtocolBankComboBox.ItemsSource = banks;
            ProtocolBankComboBox.SelectedItem = banks.Contains(selectedBank) ? selectedBank : "Alle Banken";
            ApplyProtocolFilter();
        }
        catch (Exception exception) when (
            exception is IOException || exception is InvalidOperationException || exception is Microsoft.Data.Sqlite.SqliteException)
        {
            // Only I/O, invalid-operation and SQLite failures are handled here. The grids are
            // emptied so no stale rows stay visible next to the error text.
            ProtocolRunsGrid.ItemsSource = null;
            BankFeedbackPatternsGrid.ItemsSource = null;
            ProtocolArchiveSummaryText.Text = "Das Protokollarchiv konnte nicht geladen werden: " + exception.Message;
            BankFeedbackPatternSummaryText.Text = "Die Musteranalyse konnte nicht geladen werden: " + exception.Message;
        }
    }

    /// <summary>
    /// This is an async void event handler, so any exception that TryRenderProtocolArchiveAsync
    /// does not catch is raised on the UI context.
    /// </summary>
    private async void RefreshProtocols_OnClick(object? sender, RoutedEventArgs e) => await TryRenderProtocolArchiveAsync();

    private void ProtocolFilter_OnChanged(object? sender, TextChangedEventArgs e) => ApplyProtocolFilter();
    private void ProtocolFilter_OnSelectionChanged(object? sender, SelectionChangedEventArgs e) => ApplyProtocolFilter();

    private void ApplyProtocolFilter()
    {
        // A call that arrives while the grid field is still null does nothing.
        if (ProtocolRunsGrid is null) return;
        var search = (ProtocolSearchBox.Text ?? string.Empty).Trim();
        var bank = ProtocolBankComboBox.SelectedItem as string ?? "Alle Banken";
        // Period index 1 starts at local midnight today. Index 2 starts six days back, giving
        // seven calendar days including today; index 3 gives thirty. Any other index sets no lower
        // bound. Example: on the 10th, index 2 keeps runs started from the 4th at 00:00 local
        // time.
        var earliest = ProtocolPeriodComboBox.SelectedIndex switch
        {
            1 => new DateTimeOffset(DateTime.Today),
            2 => new DateTimeOffset(DateTime.Today.AddDays(-6)),
            3 => new DateTimeOffset(DateTime.Today.AddDays(-29)),
            _ => DateTimeOffset.MinValue
        };
        // The search is a case-insensitive substring match over the support ID, institution name,
        // bank code, summary and operation joined with spaces; null fields become empty. An empty,
        // trimmed search keeps every run.
        var rows = _storedProtocolRuns
            .Where(run => run.StartedAt.ToLocalTime() >= earliest)
            .Where(run => bank == "Alle Banken" || string.Equals(run.InstitutionName ?? run.BankCode ?? "Unbekannte Bank", bank, StringComparison.OrdinalIgnoreCase))
            .Where(run => ProtocolOperationMatches(run, ProtocolOperationComboBox.SelectedIndex))
            .Where(run => ProtocolStateMatches(run, ProtocolStateComboBox.SelectedIndex))
            .Where(run => search.Length == 0 || $"{run.SupportId} {run.InstitutionName} {run.BankCode} {run.Summary} {run.Operation}".Contains(search, StringComparison.CurrentCultureIgnoreCase))
            .Select(run => new BankProtocolListRow(
                run,
                run.State switch
                {
                    BankProtocolRunState.Succeeded => "Erfolgreich",
                    BankProtocolRunState.Running => "Läuft",
                    BankProtocolRunState.Warning => "Prüfen",
                    BankProtocolRunState.Failed => "Fehler",
                    _ => "Unterbrochen"
                },
                run.StartedAt,
                run.StartedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture),
                run.InstitutionName ?? run.BankCode ?? "Unbekannte Bank",
                DiagnosticProtocolRouter.OperationTitle(run.Operation),
                run.Summary,
                run.SupportId))
            .ToArray();
        // A selected run that still passes the filters stays selected; the search box reports its
        // change after the caller may already have selected a run.
        var selectedRunId = (ProtocolRunsGrid.SelectedItem as BankProtocolListRow)?.Run.Id;
        ProtocolRunsGrid.ItemsSource = rows;
        // When the previous run is filtered out, or nothing was selected, FirstOrDefault returns
        // null and the selection is cleared.
        ProtocolRunsGrid.SelectedItem = rows.FirstOrDefault(row => row.Run.Id == selectedRunId);
        // The summary tells an empty archive apart from filters that match nothing, and formats
        // both counts with digit grouping.
        ProtocolArchiveSummaryText.Text = _storedProtocolRuns.Count == 0
            ? "Noch keine Protokolle vorhanden."
            : rows.Length == 0
                ? "Keine Protokolle für die gewählten Filter."
                : $"{rows.Length:N0} von {_storedProtocolRuns.Count:N0} Bankvorgängen · lokal und redigiert gespeichert";
        // Without a selection the details panel collapses, which also drops the selected case.
        if (ProtocolRunsGrid.SelectedItem is null) SetProtocolDetailsVisibility(false);
    }

    /// <summary>
    /// Indexes 1 to 3 compare the operation exactly, ignoring case. Index 4 keeps any operation
    /// containing "bank" or "tan". Every other index keeps all runs.
    /// </summary>
    private static bool ProtocolOperationMatches(BankProtocolRun run, int filter) => filter switch
    {
        1 => run.Operation.Equals("payment", StringComparison.OrdinalIgnoreCase),
        2 => run.Operation.Equals("statements", StringComparison.OrdinalIgnoreCase),
        3 => run.Operation.Equals("balance", StringComparison.OrdinalIgnoreCase),
        4 => run.Operation.Contains("bank", StringComparison.OrdinalIgnoreCase) || run.Operation.Contains("tan", StringComparison.OrdinalIgnoreCase),
        _ => true
    };

    /// <summary>
    /// Index 2 treats Running and Warning as open runs, and index 3 treats Failed and Abandoned as
    /// failed runs.
    /// </summary>
    private static bool ProtocolStateMatches(BankProtocolRun run, int filter) => filter switch
    {
        1 => run.State == BankProtocolRunState.Succeeded,
        2 => run.State is BankProtocolRunState.Running or BankProtocolRunState.Warning,
        3 => run.State is BankProtocolRunState.Failed or BankProtocolRunState.Abandoned,
        _ => true
    };

    /// <summary>
    /// Column 1 holds the splitter (6 px wide) and column 2 holds the panel at
    /// _protocolDetailsWidth. Width zero collapses both.
    /// </summary>
    private void SetProtocolDetailsVisibility(bool visible)
    {
        ProtocolDetailsPanel.IsVisible = visible;
        ProtocolDetailsSplitter.IsVisible = visible;
        ProtocolArchiveGrid.ColumnDefinitions[1].Width = visible ? new GridLength(6) : new GridLength(0);
        ProtocolArchiveGrid.ColumnDefinitions[2].Width = visible ? new GridLength(_protocolDetailsWidth) : new GridLength(0);
        // When hidden, the cached case is released and backup is disabled, so the buttons cannot
        // act on a run that is no longer shown.
        if (!visible)
        {
            _selectedProtocolCase = null;
            BackupSelectedProtocolButton.IsEnabled = false;
        }
    }

    private void CloseProtocolDetails_OnClick(object? sender, RoutedEventArgs e)
    {
        // Clearing the selection also raises ProtocolRunsGrid_OnSelectionChanged, which takes its
        // hide branch.
        ProtocolRunsGrid.SelectedItem = null;
        SetProtocolDetailsVisibility(false);
    }

    /// <summary>
    /// Loads the selected run with its entries and bank feedback; the copy and backup buttons of
    /// the details panel work on this case.
    /// </summary>
    private async void ProtocolRunsGrid_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (ProtocolRunsGrid.SelectedItem is not BankProtocolListRow row)
        {
            SetProtocolDetailsVisibility(false);
            return;
        }

        try
        {
            // All cases are loaded and the match is picked by run ID. A run missing from the store
            // returns without changing the panel.
            var protocolCase = (await _dataStore.LoadAllBankProtocolCasesAsync()).FirstOrDefault(item => item.Run.Id == row.Run.Id);
            // A newer selection made while loading wins.
            if (protocolCase is null || !ReferenceEquals(ProtocolRunsGrid.SelectedItem, row)) return;
            _selectedProtocolCase = protocolCase;
            ProtocolDetailsText.Text = $"{row.StatusDisplay} · {row.OperationDisplay} · Support-ID {row.SupportId}\n{protocolCase.StatusText}";
            SetProtocolDetailsVisibility(true);
            BackupSelectedProtocolButton.IsEnabled = true;
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Only the summary text reports the failure; the panel keeps whatever it showed
            // before.
            ProtocolArchiveSummaryText.Text = "Das Protokoll konnte nicht geladen werden: " + exception.Message;
        }
    }

    private async void CopySelectedStatusProtocol_OnClick(object? sender, RoutedEventArgs e) => await CopyTextAsync(_selectedProtocolCase?.StatusText);
    private async void CopySelectedSendProtocol_OnClick(object? sender, RoutedEventArgs e) => await CopyTextAsync(_selectedProtocolCase?.SendText);
    private async void CopySelectedBankFeedback_OnClick(object? sender, RoutedEventArgs e) => await CopyTextAsync(_selectedProtocolCase?.BankFeedbackText);

    /// <summary>
    /// Null or blank text copies nothing, which covers having no selected case. Nothing is copied
    /// either when no top-level clipboard is available.
    /// </summary>
    private async Task CopyTextAsync(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null) await clipboard.SetTextAsync(value);
    }

    private async void BackupSelectedProtocol_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_selectedProtocolCase is null) return;
        // The suggested file name carries the run's support ID, so one package can be matched to
        // one run.
        await SaveProtocolPackageAsync([_selectedProtocolCase], $"BELTAFEN-{_selectedProtocolCase.Run.SupportId}.zip");
    }

    private async void BackupAllProtocols_OnClick(object? sender, RoutedEventArgs e)
    {
        // Outside simulation mode, cases flagged as simulation are left out of the package.
        var allCases = await _dataStore.LoadAllBankProtocolCasesAsync();
        var protocolCases = _simulationEnabled
            ? allCases
            : allCases.Where(item => !item.IsSimulation).ToArray();
        // With nothing to export, no file picker is opened.
        if (protocolCases.Count == 0)
        {
            ProtocolArchiveSummaryText.Text = "Es sind noch keine Bankprotokolle vorhanden.";
            return;
        }
        // The suggested name uses the local time to the minute.
        await SaveProtocolPackageAsync(protocolCases, $"BELTAFEN-Protokolle-{DateTime.Now:yyyyMMdd-HHmm}.zip");
    }

    private async Task SaveProtocolPackageAsync(IReadOnlyList<BankProtocolCase> cases, string suggestedName)
    {
        // A cancelled picker yields null and nothing is written.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Redigiertes Supportpaket sichern",
            SuggestedFileName = suggestedName,
            DefaultExtension = "zip",
            FileTypeChoices = [new FilePickerFileType("ZIP-Archiv") { Patterns = ["*.zip"] }]
        });
        if (file is null) return;
        await using var stream = await file.OpenWriteAsync();
        // Truncating first ensures that overwriting a larger existing file leaves no trailing
        // bytes from its old content.
        stream.SetLength(0);
        // The support package is built from the given cases and written in a single call.
        var package = BankProtocolSupportPackage.Create(cases);
        await stream.WriteAsync(package);
        ProtocolArchiveSummaryText.Text = $"Supportpaket mit {cases.Count} Bankvorgang/Bankvorgängen wurde sicher exportiert.";
    }

    private async void OpenProtocolPaymentOrder_OnClick(object? sender, RoutedEventArgs e)
    {
        PaymentOrdersNavigation_OnClick(sender, e);
        await Task.CompletedTask;
    }

    private async void OpenProtocolTransaction_OnClick(object? sender, RoutedEventArgs e)
    {
        TransactionsView2Navigation_OnClick(sender, e);
        await Task.CompletedTask;
    }

    private void ClearLocalTestProgress_OnClick(object? sender, RoutedEventArgs e)
    {
        // This list backs both the rendered text and the copy action, so clearing it empties both.
        _localSepaTestEvents.Clear();
        RenderLocalSepaTestProgress();
        DiagnosticsLocalProgressStatusText.Text = "Lokaler Verlauf wurde vollständig geleert.";
    }

    private async void CopyLocalTestProgress_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_localSepaTestEvents.Count == 0)
        {
            DiagnosticsLocalProgressStatusText.Text = "Der lokale Verlauf enthält keine Einträge.";
            return;
        }
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null) return;
        // Events are stored newest first (LogLocalSepaTest inserts at index 0), so the copied text
        // also starts with the newest event.
        await clipboard.SetTextAsync(string.Join('\n', _localSepaTestEvents));
        DiagnosticsLocalProgressStatusText.Text = $"Vollständiger lokaler Verlauf mit {_localSepaTestEvents.Count} Einträgen wurde kopiert.";
    }

    /// <summary>
    /// Used for entries that carry no payment order context.
    /// </summary>
    private void LogProtocol(string entry)
        => LogProtocol(entry, payment: null);

    private void LogProtocol(string entry, (long? Id, string? Text)? payment)
    {
        // Redaction happens first, so classification, the archive and both live views only ever
        // see the redacted text.
        var redacted = RedactDiagnostic(entry);
        // One timestamp is taken before posting, so the archived entry and the live lines show the
        // same moment even though the UI update runs later.
        var occurredAt = DateTimeOffset.UtcNow;
        var channel = DiagnosticProtocolRouter.Classify(redacted);
        var severity = DiagnosticProtocolRouter.GetSeverity(redacted);
        var customerText = DiagnosticProtocolRouter.ToCustomerStatus(redacted);
        // The entry is persisted on the calling thread, which may be a transport callback. Only
        // the control updates are marshalled to the UI thread.
        PersistProtocolEntry(redacted, occurredAt, channel, severity, customerText, payment);
        Dispatcher.UIThread.Post(() =>
        {
            // Technical lines carry milliseconds; customer lines carry only seconds.
            var technicalLine = $"{occurredAt.ToLocalTime():HH:mm:ss.fff} {redacted}";
            var customerLine = $"{occurredAt.ToLocalTime():HH:mm:ss} · {customerText}";
            _diagnosticProtocolEntries.Add(technicalLine);
            // Every entry goes to the technical list. A Both channel adds the entry to the status
            // view and the send view.
            if (channel is DiagnosticProtocolChannel.Status or DiagnosticProtocolChannel.Both)
            {
                _diagnosticStatusEntries.Add(customerLine);
                AppendProtocolLine(StatusProtocolText, customerLine);
            }
            if (channel is DiagnosticProtocolChannel.Send or DiagnosticProtocolChannel.Both)
            {
                _diagnosticSendEntries.Add(technicalLine);
                AppendProtocolLine(SendProtocolText, technicalLine);
            }
            ProtocolStatusText.Text = "Sichere Protokollierung aktiv · letzter Bankkontakt wird fallbezogen archiviert.";
            UpdateProtocolSummaries();
        });
    }

    /// <summary>
    /// This field holds the open run, or null between a completion and the next session start; it
    /// is read and replaced only under _protocolArchiveGate. _protocolWrites is the tail of the
    /// ordered write chain.
    /// </summary>
    private BankProtocolRun? _activeProtocolRun;
    private Task _protocolWrites = Task.CompletedTask;

    /// <summary>
    /// Archives one redacted entry in the run it belongs to. "APP session-start" opens a run; an
    /// entry that TryGetProtocolCompletion recognises as final closes it. Entries outside a run
    /// stay in the live views only. Writes are queued in call order, and a failed write never
    /// interrupts the bank dialogue.
    /// </summary>
    private void PersistProtocolEntry(
        string redacted,
        DateTimeOffset occurredAt,
        DiagnosticProtocolChannel channel,
        BankProtocolSeverity severity,
        string customerText,
        (long? Id, string? Text)? payment)
    {
        lock (_protocolArchiveGate)
        {
            // A session start always opens a new run. Any run still open is replaced without a
            // completion entry and keeps the state it was last written with.
            if (redacted.StartsWith("APP session-start", StringComparison.Ordinal))
            {
                var bankCode = DiagnosticProtocolRouter.Value(redacted, "bank-code");
                // The feedback list is reset, so a later failure assessment only sees messages
                // from this run.
                _activeBankFeedback.Clear();
                _activeProtocolRunId = Guid.NewGuid().ToString("N");
                _activeProtocolSequence = 0;
                _activeProtocolRun = new BankProtocolRun(
                    _activeProtocolRunId,
                    $"{occurredAt.ToLocalTime():yyyyMMdd-HHmmss}-{_activeProtocolRunId[..6].ToUpperInvariant()}",
                    occurredAt,
                    null,
                    DiagnosticProtocolRouter.Value(redacted, "operation") ?? string.Empty,
                    bankCode!,
                    payment?.Text ?? FmSimulationBank.MergeWith(_finDsDirectory?.Records ?? Array.Empty<FinDsBankRecord>())
                        .FirstOrDefault(record => record.BankCode == bankCode)?.InstitutionName!,
                    BankProtocolRunState.Running,
                    customerText,
                    payment?.Id,
                    null!,
                    0,
                    0);
            }

            if (_activeProtocolRun is not { } run)
            {
                return;
            }

            // Every entry recomputes state and summary. A non-final entry sets State back to
            // Running and Summary to its customer text, so the stored run reflects the latest
            // entry.
            var completed = TryGetProtocolCompletion(redacted, customerText, out var state, out var summary);
            run = run with
            {
                CompletedAt = completed ? occurredAt : null,
                State = state,
                Summary = summary,
                PaymentOrderId = payment?.Id ?? run.PaymentOrderId,
                InstitutionName = run.InstitutionName ?? payment?.Text!
            };
            // After a final entry no run is open, so entries up to the next session start are not
            // archived.
            _activeProtocolRun = completed ? null : run;
            if (completed)
            {
                _activeProtocolRunId = null;
            }

            // The sequence starts at 1 for each run, because session start resets it to 0 and it
            // is incremented before use.
            var entry = new BankProtocolEntry(0, run.Id, ++_activeProtocolSequence, occurredAt, channel, severity, customerText, redacted);
            // The queued lambda captures this record instance. The write therefore stores the run
            // as it was at this entry, even if later entries replace _activeProtocolRun first.
            QueueProtocolWrite(() => _dataStore.SaveBankProtocolEntryAsync(run, entry));
        }
    }

    /// <summary>
    /// Receives every return message the bank sends. The messages are kept for the failure text
    /// of the running operation and archived, redacted, with the active run.
    /// </summary>
    private void CaptureBankFeedback(FinTsReturnMessage message)
    {
        lock (_protocolArchiveGate)
        {
            // Messages are collected even with no open run, so BuildCurrentBankFailureAssessment
            // can still use them. Only archiving needs a run.
            _activeBankFeedback.Add(message);
            if (_activeProtocolRun is not { } run)
            {
                return;
            }

            // The message text is redacted before it is stored or normalized into the fingerprint
            // text.
            var text = RedactDiagnostic(message.Text);
            var feedback = new StoredBankFeedback(
                0,
                run.Id,
                DateTimeOffset.UtcNow,
                message.Scope,
                message.ResponseSegmentNumber,
                message.ReferencedSegmentNumber,
                message.Code,
                message.MessageClass,
                message.Reference,
                text,
                message.Parameters.Count,
                BankFeedbackFingerprint.Normalize(text),
                BankFeedbackFingerprint.Create(run.BankCode ?? string.Empty, run.Operation, message));
            QueueProtocolWrite(() => _dataStore.SaveBankFeedbackAsync(feedback));
        }
    }

    /// <summary>
    /// Both callers hold _protocolArchiveGate while calling this, which keeps reading and replacing
    /// _protocolWrites from interleaving.
    /// </summary>
    private void QueueProtocolWrite(Func<Task> write)
    {
        // Chained so the archive keeps the order of the calls even when they come from transport
        // callbacks on other threads.
        _protocolWrites = _protocolWrites.ContinueWith(
            async _ =>
            {
                // TaskContinuationOptions.None runs the continuation whatever the previous write's
                // outcome, so a faulted write does not stop later ones. Unwrap makes the tail
                // complete only when the async write itself finishes.
                try
                {
                    await write().ConfigureAwait(false);
                }
                catch (Exception exception) when (
                    exception is IOException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
                {
                    // The live views keep the entry; the archive misses it.
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default).Unwrap();
    }

    /// <summary>
    /// Both probes receive LogProtocol and CaptureBankFeedback, so their traffic passes through
    /// redaction and lands in the active run.
    /// </summary>
    private FinTsKnownAccessProbe CreateKnownAccessProbe(IFinTsMessageTransport transport)
        => new(transport, LogProtocol, CaptureBankFeedback);

    private FinTsReadOnlyProbe CreateReadOnlyProbe(IFinTsMessageTransport transport)
        => new(transport, LogProtocol, CaptureBankFeedback);

    /// <summary>
    /// Message classes without their own mapping are recorded as Information.
    /// </summary>
    private static BankProtocolSeverity ToProtocolSeverity(FinTsReturnMessageClass messageClass)
        => messageClass switch
        {
            FinTsReturnMessageClass.Success => BankProtocolSeverity.Success,
            FinTsReturnMessageClass.Warning => BankProtocolSeverity.Warning,
            FinTsReturnMessageClass.Error => BankProtocolSeverity.Error,
            _ => BankProtocolSeverity.Information
        };

    /// <summary>
    /// Without an assessment, the text is the generic failure prefix plus the exception message.
    /// </summary>
    private string BuildCurrentBankFailureText(Exception exception, string? institutionName = null)
    {
        var assessment = BuildCurrentBankFailureAssessment(exception, institutionName);
        return assessment is null
            ? "Vorgang fehlgeschlagen: " + exception.Message
            : FormatBankFeedbackAssessment(assessment);
    }

    /// <summary>
    /// Any error message from the bank takes priority. Otherwise HTTP and I/O failures get a
    /// transport assessment, and anything else returns null. The feedback snapshot is taken under
    /// the lock because transport callbacks may add to the list concurrently.
    /// </summary>
    private BankFeedbackAssessment? BuildCurrentBankFailureAssessment(Exception exception, string? institutionName = null)
    {
        FinTsReturnMessage[] feedback;
        lock (_protocolArchiveGate) feedback = _activeBankFeedback.ToArray();
        if (feedback.Any(message => message.IsError))
        {
            return BankFeedbackEvaluator.Evaluate(feedback, institutionName ?? _confirmedBank?.InstitutionName);
        }
        if (exception is HttpRequestException or IOException)
        {
            return BankFeedbackEvaluator.TransportFailure(institutionName ?? _confirmedBank?.InstitutionName, exception);
        }
        return null;
    }

    /// <summary>
    /// Returns true only for entries that end a run. Otherwise state stays Running, and summary is
    /// always the customer text. Example: "APP session-complete" with success=true gives Succeeded;
    /// without it the result is Failed.
    /// </summary>
    internal static bool TryGetProtocolCompletion(string entry, string customerText, out BankProtocolRunState state, out string summary)
    {
        state = BankProtocolRunState.Running;
        summary = customerText;
        if (entry.StartsWith("APP session-complete", StringComparison.Ordinal))
        {
            state = entry.Contains("success=true", StringComparison.OrdinalIgnoreCase) ? BankProtocolRunState.Succeeded : BankProtocolRunState.Failed;
            return true;
        }
        if (entry.StartsWith("APP payment-not-submitted", StringComparison.Ordinal) || entry.StartsWith("APP payment-failed", StringComparison.Ordinal))
        {
            state = BankProtocolRunState.Failed;
            return true;
        }
        if (entry.StartsWith("APP instant-payment-status-result", StringComparison.Ordinal))
        {
            // Completed maps to Succeeded and Rejected to Failed. Any other value, including a
            // missing one, gives Warning.
            state = DiagnosticProtocolRouter.Value(entry, "state") switch
            {
                "Completed" => BankProtocolRunState.Succeeded,
                "Rejected" => BankProtocolRunState.Failed,
                _ => BankProtocolRunState.Warning
            };
            return true;
        }
        if (entry.StartsWith("APP instant-payment-turnover-result", StringComparison.Ordinal))
        {
            var status = DiagnosticProtocolRouter.Value(entry, "status") ?? string.Empty;
            // Only PendingDebit and BookedDebit count as success; any other or missing status
            // gives Warning.
            state = status is "PendingDebit" or "BookedDebit" ? BankProtocolRunState.Succeeded : BankProtocolRunState.Warning;
            return true;
        }
        if (entry.StartsWith("APP payment-post-submit", StringComparison.Ordinal))
        {
            var journalState = DiagnosticProtocolRouter.Value(entry, "journal-state") ?? string.Empty;
            // An instant payment still awaiting bank status leaves the run open, so a later status
            // or turnover result can close it.
            if (entry.Contains("type=instant", StringComparison.OrdinalIgnoreCase) && journalState == "AwaitingBankStatus") return false;
            // The listed journal states map directly. Any other journal state fails only when the
            // entry contains state=Blocked, and otherwise gives Warning.
            state = journalState switch
            {
                "Completed" or "Debited" or "Accepted" => BankProtocolRunState.Succeeded,
                "AwaitingBankStatus" or "DebitPending" or "OutcomeUnknown" => BankProtocolRunState.Warning,
                _ when entry.Contains("state=Blocked", StringComparison.OrdinalIgnoreCase) => BankProtocolRunState.Failed,
                _ => BankProtocolRunState.Warning
            };
            return true;
        }
        return false;
    }

    private static void AppendProtocolLine(TextBox target, string line)
    {
        target.Text = string.IsNullOrEmpty(target.Text) ? line : target.Text + Environment.NewLine + line;
        // The caret moves to the end so the box shows the newest line.
        target.CaretIndex = target.Text?.Length ?? 0;
    }

    private void UpdateProtocolSummaries()
    {
        StatusProtocolSummaryText.Text = _diagnosticStatusEntries.Count == 0
            ? "Noch keine Statusereignisse in dieser Sitzung."
            : $"{_diagnosticStatusEntries.Count} Statusereignisse · Ablauf, Bankmeldungen und Ergebnis";
        SendProtocolSummaryText.Text = _diagnosticSendEntries.Count == 0
            ? "Noch keine Transportereignisse in dieser Sitzung."
            : $"{_diagnosticSendEntries.Count} Transportereignisse · Richtung, Segmente, Umfang und Bankcodes";
    }

    private void LogLocalSepaTest(string entry)
    {
        // Line breaks are flattened, so each event stays one line in the view and in the copied
        // text.
        var normalized = entry.Replace('\r', ' ').Replace('\n', ' ');
        _localSepaTestEvents.Insert(0, $"{DateTimeOffset.Now:HH:mm:ss} · {normalized}");
        RenderLocalSepaTestProgress();
        // The event is also sent through LogProtocol, so it is redacted and archived with the
        // active run if one is open.
        LogProtocol("APP local-sepa-test; result=" + normalized);
    }

    private void RenderLocalSepaTestProgress()
    {
        DiagnosticsTestProgressText.Text = string.Join('\n', _localSepaTestEvents);
        DiagnosticsLocalProgressStatusText.Text = _localSepaTestEvents.Count == 0
            ? "Noch keine lokalen Ereignisse in dieser Sitzung."
            : $"{_localSepaTestEvents.Count} lokale Ereignisse in dieser Sitzung.";
    }

    private string RedactDiagnostic(string value)
    {
        // Line breaks are flattened first. Each distinct non-blank redaction string is then
        // replaced with a case-sensitive ordinal match, and finally IBAN-shaped tokens are masked.
        var result = value.Replace('\r', ' ').Replace('\n', ' ');
        foreach (var secret in _protocolRedactions.Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.Ordinal))
        {
            result = result.Replace(secret, "<redacted-user>", StringComparison.Ordinal);
        }
        return IbanPattern().Replace(result, "<redacted-iban>");
    }

    /// <summary>
    /// The pattern is two upper-case letters, two digits, then 11 to 30 upper-case letters or
    /// digits, with word boundaries: 15 to 34 characters in all. Only the unspaced, upper-case form
    /// matches.
    /// </summary>
    [GeneratedRegex(@"\b[A-Z]{2}\d{2}[A-Z0-9]{11,30}\b", RegexOptions.CultureInvariant)]
    private static partial Regex IbanPattern();
    #endregion

    /// <summary>
    /// A cancelled folder picker returns null and nothing is created. Otherwise creation runs
    /// through ExecuteWorkspaceAction with its success message.
    /// </summary>
    private async void CreateWorkspace_OnClick(object? sender, RoutedEventArgs e)
    {
        var path = await PickFolderAsync("Leeren Ordner für den neuen Workspace auswählen");
        if (path is null) return;
        ExecuteWorkspaceAction(() => _workspaceManager.CreateNew(path), "Der neue Workspace wurde angelegt.");
    }

    /// <summary>
    /// Same flow as creation, but the chosen folder is opened as an existing workspace.
    /// </summary>
    private async void OpenWorkspace_OnClick(object? sender, RoutedEventArgs e)
    {
        var path = await PickFolderAsync("Bestehenden Workspace auswählen");
        if (path is null) return;
        ExecuteWorkspaceAction(() => _workspaceManager.OpenExisting(path), "Der bestehende Workspace wurde geprüft und ausgewählt.");
    }
}
