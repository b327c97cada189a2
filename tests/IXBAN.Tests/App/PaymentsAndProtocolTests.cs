/*
 * Headless UI tests that run payments and protocol views through the main window's own controls,
 * against a fresh workspace seeded with two simulation accounts. Every test starts with OpenAsync,
 * which creates the workspace, assigns the shared _store and opens the transfer page. The helpers
 * fill the form, release the payment and confirm dialogs, and each test then checks the result
 * both on screen and in the store. The protocol tests also wait for the background archive and
 * then inspect the live views, the filtered run list or the exported support package.
 */
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Finance.Manager;
using static IXBAN.Tests.AppHarness;

namespace IXBAN.Tests.App;

/// <summary>
/// Payments with the simulation bank "FM Testbank" and the protocol pages, driven
/// through the main window's own buttons on a workspace with two simulation giro accounts.
/// </summary>
public sealed class PaymentsAndProtocolTests : IDisposable
{
    /// <summary>
    /// Compact form of the second account's IBAN; the template test expects the same IBAN shown in
    /// groups of four.
    /// </summary>
    private const string SecondIban = "DE66999999990000000002";
    private readonly AppHarness _harness = new();
    /// <summary>
    /// Assigned only in OpenAsync, so BalancesAsync, WaitForArchivedRunAsync and any direct seeding
    /// of the store work only after OpenAsync has run.
    /// </summary>
    private FinanceDataStore _store = null!;

    /// <summary>
    /// Disposes the harness after each test, together with whatever it created for that test.
    /// </summary>
    public void Dispose() => _harness.Dispose();

    /// <summary>Two simulation accounts stored as the setup page stores them, then the main window.</summary>
    private async Task<Finance.Manager.MainWindow> OpenAsync()
    {
        var workspace = _harness.CreateWorkspace();
        _store = new FinanceDataStore(workspace.DatabasePath);
        // Starting balances of 1000 and 500 are the base for the balance assertions; a transfer of
        // 25 gives 975 and 525.
        await _store.SaveSimulationAccountAsync(new SimulationAccountDefinition("FM Girokonto", "Erika Muster", "0000000001", StoredAccountKind.Money, 1000m));
        await _store.SaveSimulationAccountAsync(new SimulationAccountDefinition("FM Zweitkonto", "Max Muster", "0000000002", StoredAccountKind.Money, 500m));
        var window = new Finance.Manager.MainWindow("Erika Muster", _harness.Manager, workspace);
        window.Show();
        Click(Find<Button>(window, "SepaTransferNavigationButton"));
        // Waiting for both accounts to appear in the source list ensures FillTransfer's index 1
        // exists before the form is filled.
        await WaitUntil(() => Find<ComboBox>(window, "SepaSourceAccountBox").ItemCount == 2);
        return window;
    }

    /// <summary>Types into a box; the form's TextChanged handlers run on the dispatcher.</summary>
    private static void Type(TextBox box, string text)
    {
        box.Text = text;
        // Running the pending dispatcher jobs lets the handlers finish first, so the assertion
        // that follows sees the form state after the change and not before it.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Matches only buttons whose Content equals the string; First throws when no such button
    /// exists, which fails the test at that point.
    /// </summary>
    private static Button ButtonWith(ILogical root, string content)
        => root.GetLogicalDescendants().OfType<Button>().First(button => Equals(button.Content, content));

    /// <summary>
    /// Keeps logical-tree order, which the basket test relies on when it picks entries by index.
    /// </summary>
    private static Button[] Buttons(ILogical root, string content)
        => root.GetLogicalDescendants().OfType<Button>().Where(button => Equals(button.Content, content)).ToArray();

    /// <summary>Confirms the program's question dialog with the named action.</summary>
    private static async Task ConfirmAsync(Window owner, string action)
    {
        // The last owned window is the dialog that just opened; waiting for the count to drop back
        // to zero means the caller resumes only after the dialog has closed.
        await WaitUntil(() => owner.OwnedWindows.Count > 0);
        Click(ButtonWith(owner.OwnedWindows[^1], action));
        await WaitUntil(() => owner.OwnedWindows.Count == 0);
    }

    private static async Task<string?> ClipboardTextAsync(Window window)
    {
        // Lets dispatcher work started by the preceding click finish before the clipboard is read.
        Dispatcher.UIThread.RunJobs();
        return await window.Clipboard!.GetTextAsync();
    }

    /// <summary>Fills the form for a transfer from the first to the second account (the own-account target).</summary>
    private static void FillTransfer(Window window, string amount, string purpose)
    {
        // Selecting the second destination entry fills the payee fields; the first test shows that
        // the name becomes "Max Muster".
        Find<ComboBox>(window, "SepaDestinationAccountBox").SelectedIndex = 1;
        Type(Find<TextBox>(window, "SepaAmountBox"), amount);
        Type(Find<TextBox>(window, "SepaPurposeBox"), purpose);
    }

    /// <summary>
    /// Ordering by Id gives a fixed order, with the first saved account first, e.g. [975m, 525m]
    /// after a transfer of 25.
    /// </summary>
    private async Task<decimal?[]> BalancesAsync()
        => (await _store.LoadBankAccessesAsync()).SelectMany(access => access.Accounts).OrderBy(account => account.Id).Select(account => account.Balance).ToArray();

    private static async Task ReleaseAsync(Window window)
    {
        // Steps through continue, review, ticking the confirmation box and release, and returns
        // once the completion panel shows, so callers can assert the booked result.
        Click(Find<Button>(window, "SepaContinueButton"));
        await WaitUntil(() => Find<Control>(window, "SepaReviewPanel").IsVisible);
        Find<CheckBox>(window, "SepaPaymentConfirmationBox").IsChecked = true;
        Assert.True(Find<Button>(window, "SepaLiveReleaseButton").IsEnabled);
        Click(Find<Button>(window, "SepaLiveReleaseButton"));
        await WaitUntil(() => Find<Control>(window, "SepaCompletionPanel").IsVisible);
    }

    [AvaloniaFact]
    public async Task Transfer_to_own_simulation_account_books_on_both_accounts()
    {
        var window = await OpenAsync();
        FillTransfer(window, "25", "Miete");
        var name = Find<TextBox>(window, "SepaCreditorNameBox");
        var iban = Find<TextBox>(window, "SepaCreditorIbanBox");
        var next = Find<Button>(window, "SepaContinueButton");
        Assert.Equal("Max Muster", name.Text);
        Assert.True(next.IsEnabled);

        // An empty payee name disables Continue; clicking it anyway must still show the
        // missing-recipient message.
        Type(name, "");
        Assert.False(next.IsEnabled);
        Click(next);
        Assert.Equal("Bitte den Empfänger eingeben.", Find<TextBlock>(window, "SepaFormStatusText").Text);
        Type(name, "Max Muster");
        // This IBAN differs from SecondIban only in its check digits; it must keep Continue
        // disabled and the review panel hidden.
        Type(iban, "DE00999999990000000002");
        Assert.False(next.IsEnabled);
        Click(next);
        Assert.False(Find<Control>(window, "SepaReviewPanel").IsVisible);
        Assert.NotEmpty(Find<TextBlock>(window, "SepaFormStatusText").Text!);
        Type(iban, SecondIban);

        await ReleaseAsync(window);
        Assert.Equal("Simulation abgeschlossen", Find<TextBlock>(window, "SepaCompletionBankStatusText").Text);
        // 1000 − 25 = 975 on the source and 500 + 25 = 525 on the target, so the one transfer is
        // booked on both accounts.
        Assert.Equal([975m, 525m], await BalancesAsync());
        // The form's balance line must show the refreshed source balance as well.
        Assert.StartsWith("975", Find<TextBlock>(window, "SepaBalanceText").Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Payee_saved_as_contact_is_picked_as_template()
    {
        var window = await OpenAsync();
        FillTransfer(window, "10", "Abo");
        // Ticking this box before Continue stores the payee, which the template list later offers.
        Find<CheckBox>(window, "SepaSaveTemplateBox").IsChecked = true;
        Click(Find<Button>(window, "SepaContinueButton"));
        await WaitUntil(() => Find<Control>(window, "SepaReviewPanel").IsVisible);
        // Starting a new transfer clears the form, so the later filled name can only come from the
        // template.
        Click(ButtonWith(window, "Neue Überweisung"));
        Assert.Equal("", Find<TextBox>(window, "SepaCreditorNameBox").Text);

        Click(ButtonWith(window, "Vorlage auswählen"));
        var templates = Find<Control>(window, "SepaTemplatesPanel");
        await WaitUntil(() => templates.IsVisible);
        // Only one template exists, so the first "Übernehmen" button is the one for the saved
        // payee.
        Click(ButtonWith(templates, "Übernehmen"));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Max Muster", Find<TextBox>(window, "SepaCreditorNameBox").Text);
        Assert.Equal("DE66 9999 9999 0000 0000 02", Find<TextBox>(window, "SepaCreditorIbanBox").Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Basket_drafts_open_remove_send_and_clear()
    {
        var window = await OpenAsync();
        // Three drafts of 10, 20 and 5; waiting for the amount box to empty makes sure each save
        // has reset the form before the next fill.
        foreach (var (amount, purpose) in new[] { ("10", "A"), ("20", "B"), ("5", "C") })
        {
            FillTransfer(window, amount, purpose);
            Click(Find<Button>(window, "SaveBasketDraftButton"));
            await WaitUntil(() => Find<TextBox>(window, "SepaAmountBox").Text == "");
        }

        Click(Find<Button>(window, "PaymentBasketNavigationButton"));
        var groups = Find<StackPanel>(window, "BasketBankGroups");
        await WaitUntil(() => Buttons(groups, "Entfernen").Length == 3);
        // Index 1 opens the second draft, which the purpose "B" confirms.
        Click(Buttons(groups, "Überweisung öffnen")[1]);
        await WaitUntil(() => Find<TextBox>(window, "SepaPurposeBox").Text == "B");
        Assert.True(Find<Control>(window, "SepaTransferPage").IsVisible);

        Click(Find<Button>(window, "PaymentBasketNavigationButton"));
        await WaitUntil(() => Buttons(groups, "Entfernen").Length == 3);
        // Removes the third draft; removal waits for the confirmation dialog.
        Click(Buttons(groups, "Entfernen")[2]);
        await ConfirmAsync(window, "Entfernen");
        await WaitUntil(() => Buttons(groups, "Entfernen").Length == 2);

        // After sending, balances of 990 and 510 (1000 − 10, 500 + 10) show that exactly one draft
        // of 10 was booked.
        groups.GetLogicalDescendants().OfType<CheckBox>().ElementAt(2).IsChecked = true;
        var send = Find<Button>(window, "BasketSendButton");
        Click(send);
        // The first click only arms sending and relabels the button; the second click sends.
        Assert.Equal("Testversand starten", send.Content);
        Click(send);
        await WaitUntil(() => Find<TextBlock>(window, "BasketStatusText").Text!.Contains("Simulation gebucht"));
        await WaitUntil(() => Buttons(groups, "Entfernen").Length == 1);
        Assert.Equal([990m, 510m], await BalancesAsync());

        // Clearing asks for confirmation, and the store must then hold no basket entries.
        Click(Find<Button>(window, "ClearBasketButton"));
        await ConfirmAsync(window, "Aus Korb entfernen");
        await WaitUntil(() => Buttons(groups, "Entfernen").Length == 0);
        Assert.Empty(await _store.LoadPaymentBasketAsync());
        window.Close();
    }

    [AvaloniaFact]
    public async Task Journal_lists_filters_details_copies_and_opens_the_protocol()
    {
        var window = await OpenAsync();
        FillTransfer(window, "25", "Miete");
        await ReleaseAsync(window);
        // Waits for the archived run so the journal and the protocol link have data to show.
        await WaitForArchivedRunAsync();
        Click(Find<Button>(window, "PaymentOrdersNavigationButton"));
        var grid = Find<DataGrid>(window, "PaymentOrdersGrid");
        // Counts zero while ItemsSource is still null, before the journal has loaded.
        int Rows() => grid.ItemsSource?.Cast<object>().Count() ?? 0;
        await WaitUntil(() => Rows() == 1);

        var type = Find<ComboBox>(window, "PaymentOrdersTypeComboBox");
        var status = Find<ComboBox>(window, "PaymentOrdersStatusComboBox");
        var search = Find<TextBox>(window, "PaymentOrdersSearchBox");
        // Type index 1 hides the transfer and index 3 shows it; status index 3 hides it and index
        // 2 keeps it; the search "miete" still finds the purpose "Miete".
        type.SelectedIndex = 1;
        Assert.Equal(0, Rows());
        type.SelectedIndex = 3;
        Assert.Equal(1, Rows());
        status.SelectedIndex = 3;
        Assert.Equal(0, Rows());
        status.SelectedIndex = 2;
        Type(search, "miete");
        Assert.Equal(1, Rows());
        Type(search, "Pacht");
        Assert.Equal(0, Rows());
        // Clearing the search brings the row back so it can be selected.
        Type(search, "");

        grid.SelectedIndex = 0;
        Assert.True(Find<Control>(window, "PaymentOrderDetailsPanel").IsVisible);
        Assert.Equal("Simulation abgeschlossen", Find<TextBlock>(window, "PaymentOrderDetailStatusText").Text);
        Click(ButtonWith(window, "Details kopieren"));
        Assert.Contains("FM-00000001", await ClipboardTextAsync(window));
        // The journal entry links to the bank protocol, which opens on the protocol page with its
        // details panel already showing.
        Click(ButtonWith(window, "Bankprotokoll"));
        await WaitUntil(() => Find<Control>(window, "ProtocolDetailsPanel").IsVisible);
        Assert.True(Find<Control>(window, "FinTsProtocolPage").IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Contacts_are_added_edited_and_listed()
    {
        var window = await OpenAsync();
        Click(Find<Button>(window, "ContactsNavigationButton"));
        var grid = Find<DataGrid>(window, "ContactsGrid");
        var status = Find<TextBlock>(window, "ContactsStatusText");
        Type(Find<TextBox>(window, "ContactNameBox"), "Anna Beispiel");
        // Entered with spaces; the stored contact must hold the compact IBAN.
        Type(Find<TextBox>(window, "ContactIbanBox"), "DE89 3704 0044 0532 0130 00");
        Type(Find<TextBox>(window, "ContactCityBox"), "Köln");
        Click(Find<Button>(window, "SaveContactButton"));
        await WaitUntil(() => status.Text == "Kontakt gespeichert.");
        var contact = Assert.IsType<StoredPaymentContact>(Assert.Single(grid.ItemsSource!.Cast<object>()));
        Assert.Equal(("Anna Beispiel", "DE89370400440532013000", "Köln"), (contact.Name, contact.Iban, contact.DisplayAddress));

        // The Bearbeiten button lives in the grid's row visuals, so layout must run and the visual
        // tree, not the logical tree, is searched.
        window.UpdateLayout();
        Click(grid.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, "Bearbeiten")));
        Assert.Equal("Kontakt bearbeiten", Find<TextBlock>(window, "ContactEditorTitle").Text);
        Type(Find<TextBox>(window, "ContactNameBox"), "Anna B. Beispiel");
        Click(Find<Button>(window, "SaveContactButton"));
        await WaitUntil(() => status.Text == "Kontakt aktualisiert.");
        Assert.Equal("Anna B. Beispiel", Assert.IsType<StoredPaymentContact>(Assert.Single(grid.ItemsSource!.Cast<object>())).Name);

        // Another save using the same IBAN, typed compact, must be refused as a duplicate and
        // leave the list at one contact.
        Type(Find<TextBox>(window, "ContactNameBox"), "Zweite Anna");
        Type(Find<TextBox>(window, "ContactIbanBox"), "DE89370400440532013000");
        Click(Find<Button>(window, "SaveContactButton"));
        await WaitUntil(() => status.Text!.StartsWith("Diese IBAN ist bereits", StringComparison.Ordinal));
        Assert.Single(grid.ItemsSource!.Cast<object>());
        window.Close();
    }

    /// <summary>The archive is written in the background, in the order of the entries.</summary>
    private async Task WaitForArchivedRunAsync()
    {
        // Polls until any loaded run has Succeeded; up to 500 tries at 20 ms each allows about ten
        // seconds before the assertion fails.
        for (var tries = 0; (await _store.LoadBankProtocolRunsAsync(10)).All(run => run.State != BankProtocolRunState.Succeeded); tries++)
        {
            Assert.True(tries < 500);
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Shared setup for the protocol tests: one released transfer, its archived run, and the
    /// protocol page listing that single run.
    /// </summary>
    private async Task<Finance.Manager.MainWindow> OpenProtocolAfterTransferAsync()
    {
        var window = await OpenAsync();
        FillTransfer(window, "25", "Miete");
        await ReleaseAsync(window);
        await WaitForArchivedRunAsync();

        Click(Find<Button>(window, "ProtocolNavigationButton"));
        await WaitUntil(() => Find<DataGrid>(window, "ProtocolRunsGrid").ItemsSource?.Cast<object>().Count() == 1);
        return window;
    }

    [AvaloniaFact]
    public async Task Live_protocol_is_redacted_copied_and_cleared()
    {
        var window = await OpenProtocolAfterTransferAsync();
        var status = Find<TextBox>(window, "StatusProtocolText");
        var send = Find<TextBox>(window, "SendProtocolText");
        // The live views are filled on the UI thread after the run.
        await WaitUntil(() => status.Text?.Contains("Die lokale Zahlungssimulation wurde erfolgreich abgeschlossen.") == true);
        await WaitUntil(() => send.Text?.Contains("simulation=true") == true);
        // Neither live view may contain IBAN-like text, i.e. "DE", two digits, an optional space
        // and four digits.
        Assert.DoesNotMatch(@"DE\d\d ?\d{4}", status.Text + send.Text);

        // Searching under the send box's parent picks the copy button that belongs to the send
        // view.
        Click(ButtonWith(send.Parent!, "Kopieren"));
        Assert.Equal(send.Text, await ClipboardTextAsync(window));
        Click(ButtonWith(window, "Live-Ansicht leeren"));
        // Clearing empties both views and resets the summary to its no-events text.
        Assert.Equal("", status.Text + send.Text);
        Assert.Equal("Noch keine Statusereignisse in dieser Sitzung.", Find<TextBlock>(window, "StatusProtocolSummaryText").Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Archive_filters_runs_opens_details_and_shows_feedback_patterns()
    {
        var window = await OpenProtocolAfterTransferAsync();
        var now = DateTimeOffset.UtcNow;
        foreach (var id in new[] { "R1", "R2" })
        {
            // Seeds two failed statement runs, each with one error entry and one feedback of code
            // 9010 with the same fingerprint.
            var run = new BankProtocolRun(id, "S-" + id, now.AddMinutes(-5), now, "statements", "12030000", "Testbank Berlin",
                BankProtocolRunState.Failed, "Umsatzabruf fehlgeschlagen", null, null!, 0, 0);
            await _store.SaveBankProtocolEntryAsync(run, new BankProtocolEntry(0, id, 1, now, DiagnosticProtocolChannel.Both,
                BankProtocolSeverity.Error, "Fehler", "APP session-complete; operation=statements; success=false"));
            await _store.SaveBankFeedbackAsync(new StoredBankFeedback(0, id, now, FinTs.Protocol.FinTsReturnMessageScope.Segment, 3, 4,
                "9010", FinTs.Protocol.FinTsReturnMessageClass.Error, null, "Auftrag abgelehnt", 0, "auftrag abgelehnt", "FP-9010"));
        }

        Click(Find<Button>(window, "RefreshProtocolsButton"));
        var grid = Find<DataGrid>(window, "ProtocolRunsGrid");
        int Rows() => grid.ItemsSource?.Cast<object>().Count() ?? 0;
        // Three rows: the successful transfer run plus R1 and R2.
        await WaitUntil(() => Rows() == 3);
        // The two matching feedbacks count as one recurring pattern.
        Assert.Equal("1 lokale Muster aus wiederkehrenden Bankrückmeldungen erkannt.", Find<TextBlock>(window, "BankFeedbackPatternSummaryText").Text);
        // State index 3 keeps the two failed runs; operation index 1 then removes them; state
        // index 1 with that operation leaves only the successful payment run.
        Find<ComboBox>(window, "ProtocolStateComboBox").SelectedIndex = 3;
        Assert.Equal(2, Rows());
        Find<ComboBox>(window, "ProtocolOperationComboBox").SelectedIndex = 1;
        Assert.Equal(0, Rows());
        Find<ComboBox>(window, "ProtocolStateComboBox").SelectedIndex = 1;
        Assert.Equal(1, Rows());

        grid.SelectedIndex = 0;
        await WaitUntil(() => Find<Control>(window, "ProtocolDetailsPanel").IsVisible);
        Assert.True(Find<Button>(window, "BackupSelectedProtocolButton").IsEnabled);
        // The details for the remaining row begin with its state and operation, "Erfolgreich ·
        // Zahlungsauftrag".
        Assert.StartsWith("Erfolgreich · Zahlungsauftrag", Find<SelectableTextBlock>(window, "ProtocolDetailsText").Text);
        Click(ButtonWith(window, "Statusprotokoll kopieren"));
        Assert.Contains("Die lokale Zahlungssimulation wurde gestartet.", await ClipboardTextAsync(window));
        // The ✕ button inside the details panel hides the panel again.
        Click(ButtonWith(Find<Control>(window, "ProtocolDetailsPanel"), "✕"));
        Assert.False(Find<Control>(window, "ProtocolDetailsPanel").IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Support_package_holds_the_redacted_files_of_each_run()
    {
        var window = await OpenProtocolAfterTransferAsync();
        var cases = await _store.LoadAllBankProtocolCasesAsync();
        // Builds the package in memory from every archived case and opens it as a zip for
        // inspection.
        using var zip = new ZipArchive(new MemoryStream(BankProtocolSupportPackage.Create(cases)));
        var id = Assert.Single(cases).Run.SupportId;
        // Entry order is README.txt, then one folder per run, named by its support id, holding the
        // case, status, send and feedback files.
        Assert.Equal(["README.txt", $"{id}/Fall.txt", $"{id}/Statusprotokoll.txt", $"{id}/Sendeprotokoll.txt", $"{id}/Bankrueckmeldungen.txt"],
            zip.Entries.Select(entry => entry.FullName));
        string Read(string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();
        Assert.Contains("Status: Succeeded", Read($"{id}/Fall.txt"));
        Assert.Contains("type=simulation", Read($"{id}/Sendeprotokoll.txt"));
        // Across all entries together, no IBAN-like text may survive in the package.
        Assert.DoesNotMatch(@"DE\d\d ?\d{4}", string.Concat(zip.Entries.Select(entry => Read(entry.FullName))));
        window.Close();
    }
}
