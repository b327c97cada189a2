using System.Text;
using Finance.Manager;
using FinTs.Core;
using FinTs.Protocol;
using Microsoft.Data.Sqlite;

namespace IXBAN.Tests.App;

/// <summary>
/// A workspace created by WorkspaceManager in a temporary folder, with a store on its database.
/// </summary>
internal sealed class TempWorkspace : IDisposable
{
    /// <summary>
    /// Each instance gets its own temporary folder holding both the settings file and the
    /// workspace, so Dispose removes everything with one recursive delete.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("ixban-app-").FullName;

    public TempWorkspace()
    {
        var workspaceRoot = Directory.CreateDirectory(Path.Combine(_root, "ws")).FullName;
        Workspace = new WorkspaceManager(Path.Combine(_root, "settings.json")).CreateNew(workspaceRoot);
        Store = new FinanceDataStore(Workspace.DatabasePath);
    }

    public WorkspaceInfo Workspace { get; }
    public FinanceDataStore Store { get; }

    /// <summary>
    /// The account is named "Konto " plus the number, e.g. "Konto 0000000001", and the balance is
    /// its initial value.
    /// </summary>
    public Task<long> AddSimulationAccountAsync(string number, decimal balance, StoredAccountKind kind = StoredAccountKind.Money)
        => Store.SaveSimulationAccountAsync(new SimulationAccountDefinition("Konto " + number, "Erika Muster", number, kind, balance));

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open; clearing the pools first lets
        // the folder be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }
}

public class DataStoreTests
{
    private static readonly DateOnly Day = new(2026, 3, 2);
    private static readonly DateTimeOffset Now = new(2026, 3, 2, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Amounts are positive and the indicator gives the direction. Booked entries get Day as
    /// booking date and pending ones none. The end-to-end id is "E2E-" plus the reference, e.g.
    /// REF-1 gives E2E-REF-1.
    /// </summary>
    private static FinTsCamtTransaction Booking(
        decimal amount,
        FinTsCamtBookingStatus status = FinTsCamtBookingStatus.Booked,
        string reference = "REF-1",
        FinTsCreditDebitIndicator indicator = FinTsCreditDebitIndicator.Debit)
        => new(status, status == FinTsCamtBookingStatus.Booked ? Day : null, Day, amount, "EUR", indicator, false,
            "Stadtwerke", "DE02120300000000202051", "Abschlag Strom", "E2E-" + reference, reference, "PMNT-ICDT-DDCT");

    /// <summary>
    /// Only the deduplication key, fingerprint and debtor IBAN vary. Every order is Prepared on the
    /// simulation connection with 100 EUR and the same timestamps.
    /// </summary>
    private static PaymentOrderRecord Order(string deduplicationKey, string fingerprint, string debtorIban = "DE93999999990000000001")
        => new(0, FmSimulationBank.ConnectionId, new SegmentCode("SIMUL"), fingerprint, deduplicationKey, "MSG", "PMT",
            "E2E", debtorIban, "Max Muster", "DE02120300000000202051", 100m, "EUR", "Miete März", Day, Day,
            PaymentOrderState.Prepared, null, "Vorbereitet", Now, Now, null, null);

    [Fact]
    public async Task SimulationAndManualAccounts_AreLoadedBack()
    {
        using var temp = new TempWorkspace();
        var giroId = await temp.AddSimulationAccountAsync("0000000001", 1000m);
        await temp.AddSimulationAccountAsync("0000000002", 500m, StoredAccountKind.Portfolio);
        await temp.Store.SaveManualAccountAsync(
            new FinDsBankRecord("12030000", "BYLADEM1001", "DKB", "10919", "Berlin", ""), "Haushalt", "DE02120300000000202051");

        var access = Assert.Single(await temp.Store.LoadBankAccessesAsync());
        // Both simulation accounts sit under one access with the fixed simulation connection id.
        // Single also shows that the manual account is not among the bank accesses.
        Assert.True(access.IsSimulation && access.IsConnected);
        Assert.Equal(FmSimulationBank.ConnectionId, access.Id);
        var giro = access.Accounts.Single(account => account.Id == giroId);
        Assert.Equal((1000m, "EUR", StoredAccountKind.Money, "DE93999999990000000001"), (giro.Balance, giro.BalanceCurrency, giro.Kind, giro.Iban));
        var depot = access.Accounts.Single(account => account.Id != giroId);
        // A portfolio account keeps its initial value as AccountValue and has no Balance.
        Assert.Equal((null, 500m, StoredAccountKind.Portfolio), (depot.Balance, depot.AccountValue, depot.Kind));
        var manual = Assert.Single(await temp.Store.LoadManualAccountsAsync());
        Assert.Equal(("Haushalt", "DE02120300000000202051", "12030000"), (manual.AccountName, manual.Iban, manual.BankCode));
    }

    [Fact]
    public async Task BankAccessProfile_RoundTripsAndIsOnlyReplacedWhileUnchanged()
    {
        using var temp = new TempWorkspace();
        var identity = new FinTsBankAccessIdentity(new Uri("https://fints.example.de/"), "12030000", "erika", "erika");
        var profile = FinTsBankAccessProfile.CreateUnregistered(identity, Now);
        await temp.Store.SaveProfileAsync(profile);

        var loaded = await temp.Store.TryLoadBankAccessProfileAsync(identity);
        Assert.NotNull(loaded);
        Assert.Equal((profile.SystemId, profile.NextSignatureId, profile.UpdatedAt), (loaded.SystemId, loaded.NextSignatureId, loaded.UpdatedAt));

        // reserved moves NextSignatureId to 2 with a later UpdatedAt. The update is accepted only
        // while the stored profile still equals the expected one, profile.
        var reserved = new FinTsBankAccessProfile(identity, "0", 2, FinTsBankAccessRegistrationState.Unregistered, null, null, null, Now.AddSeconds(1));
        // Assert.Same expects the store to return the very instance it was given.
        Assert.Same(reserved, await temp.Store.TryUpdateFinTsBankAccessProfileAsync(identity.StorageKey, profile, reserved));
        // The stored state has moved on, so a second replacement against the old one is refused.
        Assert.Null(await temp.Store.TryUpdateFinTsBankAccessProfileAsync(identity.StorageKey, profile, reserved));
        // Signature id 2 comes from the first, accepted replacement.
        Assert.Equal(2, (await temp.Store.TryLoadBankAccessProfileAsync(identity))!.NextSignatureId);
    }

    [Fact]
    public async Task OnlineSetup_AccountsLoadWithTheBanksAccountData_UntilAParameterUpdateReplacesIt()
    {
        using var temp = new TempWorkspace();
        await using var bank = await IXBAN.Tests.Bank.StandInBank.StartAsync();
        var profile = await bank.RegisterAsync();
        var capabilities = FinTsCapabilityProfileBuilder.Build(profile.Parameters!);
        await temp.Store.SaveCompletedSetupAsync(new CompletedBankSetup(
            new FinDsBankRecord(bank.State.BankCode, bank.State.Bic, "Stand-in Bank", "", "", bank.Host.Endpoint.AbsoluteUri),
            "erika", "erika", new TanMethodOption(capabilities.TanMethods[0], "SMS-TAN", ""), profile,
            capabilities.Accounts.Select((account, index) => new SelectableBankAccount(index + 1, account)).ToArray()));

        var accounts = Assert.Single(await temp.Store.LoadBankAccessesAsync()).Accounts;
        // Each stored account carries the bank's data: customer id, type, name and count of
        // allowed transactions must match, in order.
        Assert.Equal(
            capabilities.Accounts.Select(item => (item.Account.CustomerId, item.Account.AccountType, item.Account.PrimaryName, item.Account.AllowedTransactions.Count)),
            accounts.Select(account => account.FinTsInformation!).Select(item => (item.CustomerId, item.AccountType, item.PrimaryName, item.AllowedTransactions.Count)));

        // The bank's next parameters no longer list the Tagesgeld account.
        var update = new FinTsBankAccessProfile(profile.Identity, profile.SystemId, profile.NextSignatureId + 1, profile.RegistrationState,
            profile.ParameterSegments.Where(segment => !Encoding.ASCII.GetString(segment.Span).Contains("DE60123456781234567891")),
            profile.SelectedTanSecurityFunction, profile.LastSuccessfulScaAt, profile.UpdatedAt.AddSeconds(1));
        Assert.NotNull(await temp.Store.TryUpdateFinTsBankAccessProfileAsync(profile.Identity.StorageKey, profile, update));
        accounts = Assert.Single(await temp.Store.LoadBankAccessesAsync()).Accounts;
        // The account no longer listed stays stored but loses its FinTS information; the one still
        // listed keeps it.
        Assert.Null(accounts.Single(account => account.Iban == "DE60123456781234567891").FinTsInformation);
        Assert.NotNull(accounts.Single(account => account.Iban == "DE87123456781234567890").FinTsInformation);
    }

    [Fact]
    public async Task Accounts_AreArchivedRestoredAndDeletedWithTheirImpact()
    {
        using var temp = new TempWorkspace();
        var first = await temp.AddSimulationAccountAsync("0000000001", 10m);
        var second = await temp.AddSimulationAccountAsync("0000000002", 20m);
        // One booking on the first account gives the removal impact a transaction to count.
        await temp.Store.SaveTransactionsAsync(first, [Booking(5m)], Now, replacePending: false);

        await temp.Store.ArchiveAccountAsync(first);
        // An archived account leaves the active list and appears in the archived one.
        Assert.Equal([second], (await temp.Store.LoadBankAccessesAsync()).Single().Accounts.Select(account => account.Id));
        Assert.True((await temp.Store.LoadArchivedBankAccessesAsync()).Single().Accounts.Single().IsArchived);

        await temp.Store.RestoreAccountAsync(first);
        Assert.Empty(await temp.Store.LoadArchivedBankAccessesAsync());

        var impact = await temp.Store.GetAccountRemovalImpactAsync(first);
        // Impact of removing first: one transaction, and another account (second) on the same
        // connection.
        Assert.Equal((FmSimulationBank.ConnectionId, 1, true), (impact.ConnectionId, impact.TransactionCount, impact.HasOtherAccounts));
        await temp.Store.DeleteAccountAsync(first);
        Assert.Equal([second], (await temp.Store.LoadBankAccessesAsync()).Single().Accounts.Select(account => account.Id));
        // Deleting the account also removes its transactions.
        Assert.Empty(await temp.Store.LoadTransactionsAsync());
        // With first gone, second is the only account left on the connection.
        Assert.False((await temp.Store.GetAccountRemovalImpactAsync(second)).HasOtherAccounts);
        // A deleted account cannot be restored; the store throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => temp.Store.RestoreAccountAsync(first));
    }

    [Fact]
    public async Task Transactions_SavedTwiceStayUniqueAndPendingOnesAreReplaced()
    {
        using var temp = new TempWorkspace();
        var account = await temp.AddSimulationAccountAsync("0000000001", 10m);
        // A booked REF-1 of 12.5 and a pending REF-2 of 20.
        FinTsCamtTransaction[] batch = [Booking(12.5m), Booking(20m, FinTsCamtBookingStatus.Pending, "REF-2")];

        Assert.Equal(2, await temp.Store.SaveTransactionsAsync(account, batch, Now, replacePending: false));
        // Saving the same batch again adds nothing, so two transactions remain.
        await temp.Store.SaveTransactionsAsync(account, batch, Now, replacePending: false);
        var stored = await temp.Store.LoadTransactionsAsync();
        Assert.Equal(2, stored.Count);
        // The debit indicator turns the positive 12.5 into a signed -12.5.
        Assert.Equal(-12.5m, stored.Single(item => item.Status == FinTsCamtBookingStatus.Booked).SignedAmount);

        // With replacePending and a batch holding only the booked REF-1, one booked transaction is
        // left and the pending REF-2 is gone.
        await temp.Store.SaveTransactionsAsync(account, [Booking(12.5m)], Now, replacePending: true);
        Assert.Equal(FinTsCamtBookingStatus.Booked, Assert.Single(await temp.Store.LoadTransactionsAsync()).Status);

        // An unknown account rolls the whole batch back.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => temp.Store.SaveTransactionsAsync(999, [Booking(1m, reference: "REF-3")], Now, replacePending: true));
        // The booking stored before the failed call is still the only one.
        Assert.Single(await temp.Store.LoadTransactionsAsync());
    }

    [Fact]
    public async Task Categories_AreSeededOnceAndAssigned()
    {
        using var temp = new TempWorkspace();
        // Miete is listed under Wohnen before Wohnen's own row, and both rows are expected to
        // import.
        using var csv = new MemoryStream(Encoding.UTF8.GetBytes("Nr;Kategorie;Hauptkategorie\n2;Miete;Wohnen\n1;Wohnen;\n"));
        Assert.Equal(2, await temp.Store.ImportDefaultCategoriesAsync(csv));
        csv.Position = 0;
        // Importing the rewound stream again adds 0, so seeding happens only once.
        Assert.Equal(0, await temp.Store.ImportDefaultCategoriesAsync(csv));

        var categories = await temp.Store.LoadCategoriesAsync(false);
        var rent = categories.Single(category => category.Name == "Miete");
        // PathDisplay joins parent and child with " › ".
        Assert.Equal("Wohnen › Miete", rent.PathDisplay);
        // With the true flag only one of the two stored categories is returned.
        Assert.Single(await temp.Store.LoadCategoriesAsync(true));

        var account = await temp.AddSimulationAccountAsync("0000000001", 10m);
        await temp.Store.SaveTransactionsAsync(account, [Booking(5m)], Now, replacePending: false);
        var transaction = Assert.Single(await temp.Store.LoadTransactionsAsync());
        await temp.Store.SetTransactionCategoryAsync(transaction.Id, rent.Id);
        var categorized = Assert.Single(await temp.Store.LoadTransactionsAsync());
        Assert.Equal<(long?, string?)>((rent.Id, "Miete"), (categorized.CategoryId, categorized.Category));
    }

    [Fact]
    public async Task BundledCategories_CoverEveryDemoCategory()
    {
        using var temp = new TempWorkspace();
        // Reads the DefaultCategories.csv resource embedded in the app's assembly.
        await using var csv = typeof(FinanceDataStore).Assembly.GetManifestResourceStream("Finance.Manager.DefaultCategories.csv")!;
        await temp.Store.ImportDefaultCategoriesAsync(csv);
        var names = (await temp.Store.LoadCategoriesAsync(false)).Select(category => category.Name).ToHashSet();

        // Collects the categories of the generated demo transactions for every demo profile; each
        // one must exist in the bundled list.
        var demoCategories = Enum.GetValues<FmSimulationDemoProfile>()
            .SelectMany(profile => FmSimulationDemoData.Create(Day, profile).Transactions)
            .Select(item => item.Category)
            .Distinct();
        Assert.Empty(demoCategories.Where(category => !names.Contains(category)));
    }

    /// <summary>
    /// A blank line is skipped and " Wohnen " is trimmed, giving 2 rows. A non-numeric number, an
    /// empty name and a missing column each throw; -1 marks those cases.
    /// </summary>
    [Theory]
    [InlineData("Nr;Kategorie;Hauptkategorie\n1;Wohnen;\n\n2;Miete; Wohnen \n", 2)]
    [InlineData("Nr;Kategorie;Hauptkategorie\nx;Wohnen;\n", -1)]
    [InlineData("Nr;Kategorie;Hauptkategorie\n1;;Wohnen\n", -1)]
    [InlineData("Nr;Kategorie;Hauptkategorie\n1;Wohnen\n", -1)]
    public void CategoryCsvReader_ReadsRowsAndRefusesBrokenLines(string csv, int expectedRows)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(csv));
        if (expectedRows < 0)
        {
            Assert.Throws<InvalidDataException>(() => CategoryCsvReader.Read(stream));
            return;
        }

        var rows = CategoryCsvReader.Read(stream);
        Assert.Equal(expectedRows, rows.Count);
        // The second row's parent, " Wohnen " in the input, is expected back trimmed.
        Assert.Equal("Wohnen", rows[1].ParentName);
    }

    [Fact]
    public async Task CategorySeed_WithUnknownParent_WritesNothing()
    {
        using var temp = new TempWorkspace();
        // Haus is not a category in the file, so the import throws and the valid Wohnen row is not
        // kept either.
        using var csv = new MemoryStream(Encoding.UTF8.GetBytes("Nr;Kategorie;Hauptkategorie\n1;Wohnen;\n2;Miete;Haus\n"));
        await Assert.ThrowsAsync<InvalidDataException>(() => temp.Store.ImportDefaultCategoriesAsync(csv));
        Assert.Empty(await temp.Store.LoadCategoriesAsync(false));
    }

    [Fact]
    public async Task PaymentOrder_DuplicateIsRefusedUntilTheFirstEndedWithoutPayment()
    {
        using var temp = new TempWorkspace();
        var first = await temp.Store.TryRegisterPaymentOrderAsync(Order("KEY", "F1"));
        Assert.True(first.Created);

        // The same deduplication key with another fingerprint returns the existing order instead
        // of creating one.
        var duplicate = await temp.Store.TryRegisterPaymentOrderAsync(Order("KEY", "F2"));
        Assert.False(duplicate.Created);
        Assert.Equal(first.Order.Id, duplicate.Order.Id);

        // Once the first order ended NotSubmitted, its key may be used again.
        await temp.Store.UpdatePaymentOrderAsync(first.Order.Id, PaymentOrderState.NotSubmitted, "Dialog fehlgeschlagen", null);
        Assert.True((await temp.Store.TryRegisterPaymentOrderAsync(Order("KEY", "F3"))).Created);
        var orders = await temp.Store.LoadRecentPaymentOrdersAsync(10);
        // The later order comes first, so the new Prepared order precedes the NotSubmitted one.
        Assert.Equal([PaymentOrderState.Prepared, PaymentOrderState.NotSubmitted], orders.Select(order => order.State));
    }

    [Fact]
    public async Task SimulationTransfer_BooksBothSidesAndCompletesTheOrder()
    {
        using var temp = new TempWorkspace();
        var source = await temp.AddSimulationAccountAsync("0000000001", 1000m);
        var destination = await temp.AddSimulationAccountAsync("0000000002", 0m, StoredAccountKind.Savings);
        var order = (await temp.Store.TryRegisterPaymentOrderAsync(Order("KEY", "F1"))).Order;

        // The debit and credit legs share the reference FM-SIM-1, and the order id ties the
        // transfer to the registered order.
        await temp.Store.ApplySimulationTransferAsync(
            source, destination, Booking(100m, reference: "FM-SIM-1"),
            Booking(100m, reference: "FM-SIM-1", indicator: FinTsCreditDebitIndicator.Credit), Now, order.Id);

        var balances = (await temp.Store.LoadBankAccessesAsync()).Single().Accounts.ToDictionary(account => account.Id, account => account.Balance);
        // 1000 - 100 = 900 on the source and 0 + 100 = 100 on the destination.
        Assert.Equal((900m, 100m), (balances[source], balances[destination]));
        Assert.Equal(2, (await temp.Store.LoadTransactionsAsync()).Count);
        var completed = Assert.Single(await temp.Store.LoadRecentPaymentOrdersAsync(10));
        // The order ends Completed, with the bookings' reference as its bank reference.
        Assert.Equal((PaymentOrderState.Completed, "FM-SIM-1"), (completed.State, completed.BankReference));
    }

    [Fact]
    public async Task BasketDraft_RoundTripsAndAStaleRevisionIsRefused()
    {
        using var temp = new TempWorkspace();
        var account = await temp.AddSimulationAccountAsync("0000000001", 1000m);
        var draft = new PaymentBasketDraft(0, 0, FmSimulationBank.ConnectionId, account, "DE93999999990000000001",
            "Max Muster", "DE02120300000000202051", 100m, "MIETE MÄRZ", Now, IsInstant: true);

        var saved = await temp.Store.SavePaymentBasketDraftAsync(draft);
        Assert.Equal(saved, Assert.Single(await temp.Store.LoadPaymentBasketAsync()));
        var edited = await temp.Store.SavePaymentBasketDraftAsync(saved with { Amount = 120m });
        // Each save raises the revision by one.
        Assert.Equal(saved.Revision + 1, edited.Revision);
        // Saving the old revision again is refused with an exception.
        await Assert.ThrowsAsync<InvalidOperationException>(() => temp.Store.SavePaymentBasketDraftAsync(saved));

        // Registering the payment links the order to the edited draft, which then stops being
        // editable.
        var registration = await temp.Store.TryRegisterBasketPaymentAsync(Order("KEY", "F1"), edited);
        // A draft with amount 100 matches the registered order, whose amount is 100, even though
        // the basket draft itself now holds 120.
        Assert.Single(await temp.Store.FindMatchingBasketOrdersAsync(edited with { Amount = 100m }));
        var linked = Assert.Single(await temp.Store.LoadPaymentBasketAsync());
        Assert.Equal((registration.Order.Id, PaymentOrderState.Prepared), (linked.OrderId, linked.OrderState));
        Assert.False(linked.IsEditable);

        // Removing the linked draft leaves its payment order stored.
        Assert.Equal(1, await temp.Store.RemovePaymentBasketDraftsAsync([linked.Id]));
        Assert.Empty(await temp.Store.LoadPaymentBasketAsync());
        Assert.Single(await temp.Store.LoadRecentPaymentOrdersAsync(10));
    }

    [Fact]
    public async Task Contacts_RefuseASecondContactWithTheSameIban()
    {
        using var temp = new TempWorkspace();
        // The IBAN is given with spaces. The next add with the same IBAN unspaced is refused, so
        // IBANs are compared without spaces.
        Assert.True(await temp.Store.TryAddPaymentContactAsync("Max Muster", "DE02 1203 0000 0000 2020 51", new ContactAddress("Weg 1", "10115", "Berlin", "")));
        Assert.False(await temp.Store.TryAddPaymentContactAsync("Jemand", "DE02120300000000202051", null));
        Assert.True(await temp.Store.TryAddPaymentContactAsync("Erika", "DE89370400440532013000", null));
        var erika = (await temp.Store.LoadPaymentContactsAsync()).Single(contact => contact.Name == "Erika");

        // Moving a contact to an IBAN that another contact holds is refused, and an unknown id
        // also gives false.
        Assert.False(await temp.Store.TryUpdatePaymentContactAsync(erika.Id, "Erika", "DE02120300000000202051", null));
        Assert.True(await temp.Store.TryUpdatePaymentContactAsync(erika.Id, "Erika M.", "DE89370400440532013000", null));
        Assert.False(await temp.Store.TryUpdatePaymentContactAsync(999, "Niemand", "DE75512108001245126199", null));
        // A payee saved from the transfer form updates the contact with its IBAN.
        await temp.Store.SavePaymentContactAsync("Max M.", "DE02120300000000202051", "DKB");

        var contacts = await temp.Store.LoadPaymentContactsAsync();
        // Contacts come back sorted by name. The saved payee kept the address from its first add
        // and gained the institution name.
        Assert.Equal(["Erika M.", "Max M."], contacts.Select(contact => contact.Name));
        Assert.Equal(("DKB", "Weg 1, 10115 Berlin"), (contacts[1].InstitutionName, contacts[1].DisplayAddress));
    }

    [Fact]
    public async Task ProtocolRuns_KeepTheirEntriesAndRecurringFeedbackFormsAPattern()
    {
        using var temp = new TempWorkspace();
        var message = new FinTsReturnMessage("9311", null, "Dienst vorübergehend nicht verfügbar 123456");
        // Each run saves a start entry, optionally a feedback record, then the run again with its
        // end state plus an end entry; runs start 10 minutes apart.
        async Task RunAsync(string id, int minutes, BankProtocolRunState state, bool feedback)
        {
            var started = Now.AddMinutes(minutes);
            var run = new BankProtocolRun(id, "S-" + id, started, null, "statements", "12030000", "DKB",
                BankProtocolRunState.Running, "Läuft", null, null!, 0, 0);
            await temp.Store.SaveBankProtocolEntryAsync(run, new BankProtocolEntry(0, id, 0, started,
                DiagnosticProtocolChannel.Send, BankProtocolSeverity.Information, "Start", "APP session-start"));
            if (feedback)
            {
                await temp.Store.SaveBankFeedbackAsync(new StoredBankFeedback(0, id, started, FinTsReturnMessageScope.Unknown,
                    null, null, message.Code, FinTsReturnMessageClass.Error, null, message.Text, 0,
                    BankFeedbackFingerprint.Normalize(message.Text), BankFeedbackFingerprint.Create("12030000", "statements", message)));
            }

            await temp.Store.SaveBankProtocolEntryAsync(run with { State = state, CompletedAt = started, Summary = "Ende" },
                new BankProtocolEntry(0, id, 0, started, DiagnosticProtocolChannel.Both,
                    state == BankProtocolRunState.Failed ? BankProtocolSeverity.Error : BankProtocolSeverity.Success, "Ende", "APP session-complete"));
        }

        await RunAsync("r1", 0, BankProtocolRunState.Failed, feedback: true);
        await RunAsync("r2", 10, BankProtocolRunState.Failed, feedback: true);
        await RunAsync("r3", 20, BankProtocolRunState.Succeeded, feedback: false);

        // The two most recent runs, newest first.
        var runs = await temp.Store.LoadBankProtocolRunsAsync(2);
        Assert.Equal(["r3", "r2"], runs.Select(run => run.Id));
        // r2 counts its two entries, one of which is an error.
        Assert.Equal((BankProtocolRunState.Failed, 2, 1), (runs[1].State, runs[1].EntryCount, runs[1].ErrorCount));

        var failedCase = (await temp.Store.LoadAllBankProtocolCasesAsync()).Single(item => item.Run.Id == "r1");
        // The entries were saved with sequence 0; the store numbers them 1 and 2.
        Assert.Equal([1, 2], failedCase.Entries.Select(entry => entry.Sequence));
        Assert.Equal("9311", Assert.Single(failedCase.Feedback!).Code);

        var pattern = Assert.Single(await temp.Store.LoadBankFeedbackPatternsAsync(2));
        // Two occurrences (r1 and r2) and one successful run after them (r3).
        Assert.Equal((2, 1), (pattern.OccurrenceCount, pattern.SuccessfulRunsAfterPattern));
        // Thirty minutes after the first run, a pattern followed by a success is expected to count
        // as recovered.
        Assert.Equal(BankFeedbackPatternState.Recovered, BankFeedbackIncidentDetector.Evaluate(pattern, Now.AddMinutes(30)));
        // With 3 as the argument, the two occurrences no longer form a pattern.
        Assert.Empty(await temp.Store.LoadBankFeedbackPatternsAsync(3));
    }
}
