/*
 * Stores and reads bank accesses, their FinTS state, their accounts and manual accounts in SQLite,
 * as one part of the data store. Each public method opens its own connection with OpenAsync;
 * multi-step writes (setup, simulation accounts, deletion) run in one transaction and commit only
 * at the end. A completed setup writes the access row, then the FinTS state row under the same
 * key, then finds or inserts each chosen account. Loading reads the accounts first and then each
 * access, attaching the bank's account data taken from the stored FinTS state. The remaining
 * methods update single columns such as archive flags, the disconnect time, balances and depot
 * values.
 */
using System.Globalization;
using System.Text.Json;
using FinTs.Core;
using Microsoft.Data.Sqlite;

namespace Finance.Manager;

public sealed partial class FinanceDataStore
{
    /// <summary>
    /// Written as the endpoint of the simulation access; LoadAccessesAsync parses every stored
    /// endpoint as an absolute Uri, so the value has to stay an absolute URI.
    /// </summary>
    private const string SimulationEndpoint = "https://fm-simulation.invalid/";

    /// <summary>
    /// The upsert replaces every column except storage_key when a row with that key exists, and
    /// always writes schema_version 1, so saving a profile twice leaves exactly one row holding the
    /// latest values.
    /// </summary>
    private const string UpsertProfileSql = """
        INSERT INTO bank_access_state
            (storage_key, schema_version, endpoint, bank_code, user_id, customer_id, system_id,
             next_signature_id, registration_state, selected_tan_method, last_successful_sca_at,
             updated_at, parameter_segments_json)
        VALUES
            ($key, 1, $endpoint, $bankCode, $userId, $customerId, $systemId,
             $nextSignatureId, $registrationState, $tanMethod, $lastSca, $updatedAt, $segments)
        ON CONFLICT(storage_key) DO UPDATE SET
            schema_version = 1, endpoint = excluded.endpoint, bank_code = excluded.bank_code,
            user_id = excluded.user_id, customer_id = excluded.customer_id,
            system_id = excluded.system_id, next_signature_id = excluded.next_signature_id,
            registration_state = excluded.registration_state,
            selected_tan_method = excluded.selected_tan_method,
            last_successful_sca_at = excluded.last_successful_sca_at,
            updated_at = excluded.updated_at,
            parameter_segments_json = excluded.parameter_segments_json;
        """;

    /// <summary>
    /// The order of these columns is the ordinal contract for ReadAccount (ordinals 0 to 26) and
    /// for LoadAccessesAsync, which reads bank_access_id at ordinal 27; inserting or moving a
    /// column here shifts all of them.
    /// </summary>
    private const string AccountColumns = """
        id, kernel_index, iban, account_number, name, currency, balance, balance_currency,
        balance_date, last_balance_at, kind, supports_balance, supports_portfolio, available_amount,
        available_currency, pending_balance, pending_balance_currency, pending_balance_date,
        pending_balance_time, portfolio_value, portfolio_currency, portfolio_date, last_portfolio_at,
        portfolio_has_holdings, portfolio_position_count, is_archived, owner_name, bank_access_id
        """;

    /// <summary>
    /// Saves the FinTS state under the identity's storage key, replacing the stored one.
    /// </summary>
    public async Task SaveProfileAsync(FinTsBankAccessProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        await using var connection = await OpenAsync(cancellationToken);
        // No transaction is passed, so the upsert runs as its own implicit statement.
        await SaveProfileAsync(connection, null, profile, cancellationToken);
    }

    /// <summary>
    /// Replaces the stored FinTS state of the access only while it still equals expected (same
    /// system id, signature counter and update time) and returns replacement; returns null when
    /// the stored state differs or is missing.
    /// </summary>
    public async Task<FinTsBankAccessProfile?> TryUpdateFinTsBankAccessProfileAsync(
        string accessId,
        FinTsBankAccessProfile expected,
        FinTsBankAccessProfile replacement,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(replacement);
        // The FinTS state of an access is stored under the access id, which is the identity's
        // storage key (see SaveCompletedSetupAsync).
        if (!string.Equals(replacement.Identity.StorageKey, accessId, StringComparison.Ordinal))
            return null;

        // The UPDATE below works as a compare-and-swap: it only touches the row if the three
        // expected values still match, so two callers that loaded the same state cannot both
        // write.
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE bank_access_state SET
                system_id = $systemId, next_signature_id = $nextSignatureId,
                registration_state = $registrationState, selected_tan_method = $tanMethod,
                last_successful_sca_at = $lastSca, updated_at = $updatedAt,
                parameter_segments_json = $segments
            WHERE storage_key = $key AND system_id = $expectedSystemId
              AND next_signature_id = $expectedSignatureId AND updated_at = $expectedUpdatedAt;
            """;
        // AddProfile also binds identity parameters such as $endpoint that this UPDATE does not
        // use; only the state columns and the key are written.
        AddProfile(command, replacement);
        Add(command, "$expectedSystemId", expected.SystemId);
        Add(command, "$expectedSignatureId", expected.NextSignatureId);
        // The expected time is formatted with the same round-trip "O" format AddProfile uses when
        // writing, because the comparison is done on the stored text; any other format would never
        // match.
        Add(command, "$expectedUpdatedAt", expected.UpdatedAt.ToString("O", CultureInfo.InvariantCulture));
        // storage_key is unique (the upsert relies on ON CONFLICT over it), so the count is 1 or
        // 0. Example: expected holds next signature 7, but another writer already stored 8; the
        // WHERE finds no row, 0 is returned and the caller gets null and has to reload.
        return await command.ExecuteNonQueryAsync(cancellationToken) == 1 ? replacement : null;
    }

    /// <summary>
    /// The transaction is optional so SaveCompletedSetupAsync can put the profile write inside its
    /// setup transaction while the public overload runs it alone.
    /// </summary>
    private static async Task SaveProfileAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        FinTsBankAccessProfile profile,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = UpsertProfileSql;
        AddProfile(command, profile);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Writes the columns in the form TryLoadBankAccessProfileAsync reads them back.
    /// </summary>
    private static void AddProfile(SqliteCommand command, FinTsBankAccessProfile profile)
    {
        // Nullable values pass straight through; a profile without a successful SCA binds a null
        // last_successful_sca_at.
        var identity = profile.Identity;
        Add(command, "$key", identity.StorageKey);
        Add(command, "$endpoint", identity.Endpoint.AbsoluteUri);
        Add(command, "$bankCode", identity.BankCode);
        Add(command, "$userId", identity.UserId);
        Add(command, "$customerId", identity.CustomerId);
        Add(command, "$systemId", profile.SystemId);
        Add(command, "$nextSignatureId", profile.NextSignatureId);
        Add(command, "$registrationState", (int)profile.RegistrationState);
        Add(command, "$tanMethod", profile.SelectedTanSecurityFunction);
        Add(command, "$lastSca", profile.LastSuccessfulScaAt?.ToString("O", CultureInfo.InvariantCulture));
        Add(command, "$updatedAt", profile.UpdatedAt.ToString("O", CultureInfo.InvariantCulture));
        // Each parameter segment is turned into a Base64 string and the array is stored as JSON,
        // e.g. two segments give a JSON array of two Base64 strings; the reader has to decode in
        // the same two steps.
        Add(command, "$segments", JsonSerializer.Serialize(
            profile.ParameterSegments.Select(segment => Convert.ToBase64String(segment.Span)).ToArray()));
    }

    /// <summary>
    /// Stores the bank access with its FinTS state and the chosen accounts. The access id is the
    /// identity's storage key, so setting up the same login again updates the access and its
    /// accounts, and the PIN saved under the storage key at setup is found under the access id.
    /// </summary>
    public async Task SaveCompletedSetupAsync(CompletedBankSetup setup, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(setup);
        var identity = setup.Profile.Identity;
        // One UTC time is taken for the whole setup so the access's created_at is the same for all
        // rows written here.
        var now = DateTimeOffset.UtcNow;
        await using var connection = await OpenAsync(cancellationToken);
        // Access, FinTS state and accounts are written in one transaction; if any step throws, the
        // commit is never reached and disposal rolls everything back, so no access is stored
        // without its state.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        // The access id is the storage key, so a repeated setup hits the ON CONFLICT branch of
        // UpsertAccessAsync, which also clears disconnected_at and so reconnects a disconnected
        // access.
        await UpsertAccessAsync(
            connection, transaction, identity.StorageKey, BankConnectionKind.FinTs, setup.Bank.InstitutionName,
            identity.Endpoint.AbsoluteUri, identity.BankCode, setup.Bank.Bic, identity.UserId, identity.CustomerId,
            setup.TanMethod.SecurityFunction, setup.TanMethod.Title, now, cancellationToken);
        await SaveProfileAsync(connection, transaction, setup.Profile, cancellationToken);

        // Only the accounts in this setup are touched; stored accounts of the access that are not
        // chosen again keep their rows and archive flag.
        foreach (var account in setup.Accounts)
        {
            var information = account.Capability.Account;
            var number = information.LegacyAccount?.AccountNumber;
            // An account already stored for this access is matched by IBAN, else by account
            // number, and updated in place so its transactions stay attached.
            long? existing;
            await using (var find = connection.CreateCommand())
            {
                find.Transaction = transaction;
                // COALESCE reduces both sides to IBAN, else account number, else the empty string.
                // Example: an account without IBAN and number 1234 matches a stored row whose iban
                // is NULL and account_number is 1234; two accounts with neither value both reduce
                // to '' and compare equal. ORDER BY id makes the oldest row win when several
                // match.
                find.CommandText = """
                    SELECT id FROM accounts
                    WHERE bank_access_id = $access AND COALESCE(iban, account_number, '') = COALESCE($iban, $number, '')
                    ORDER BY id LIMIT 1;
                    """;
                Add(find, "$access", identity.StorageKey);
                Add(find, "$iban", information.Iban);
                Add(find, "$number", number);
                // ExecuteScalarAsync returns null when no row matches; a SQLite integer comes back
                // as long, so the pattern yields the id or null.
                existing = await find.ExecuteScalarAsync(cancellationToken) is long id ? id : null;
            }

            // The UPDATE branch also sets is_archived = 0, so an archived account chosen again in
            // a setup becomes active again with its transactions still attached.
            await ExecuteAsync(
                connection,
                transaction,
                existing is null
                    ? """
                      INSERT INTO accounts
                          (bank_access_id, kernel_index, iban, account_number, name, currency, owner_name, kind,
                           supports_balance, supports_portfolio)
                      VALUES ($access, $kernelIndex, $iban, $number, $name, $currency, $owner, $kind,
                              $supportsBalance, $supportsPortfolio);
                      """
                    : """
                      UPDATE accounts SET kernel_index = $kernelIndex, iban = $iban, account_number = $number,
                          name = $name, currency = $currency, owner_name = $owner, kind = $kind,
                          supports_balance = $supportsBalance, supports_portfolio = $supportsPortfolio,
                          is_archived = 0
                      WHERE id = $id;
                      """,
                cancellationToken,
                ("$id", existing),
                ("$access", identity.StorageKey),
                ("$kernelIndex", account.KernelIndex),
                ("$iban", information.Iban),
                ("$number", number),
                ("$name", account.Name),
                ("$currency", information.Currency),
                ("$owner", information.PrimaryName),
                ("$kind", (int)account.Kind),
                ("$supportsBalance", account.SupportsBalanceRetrieval ? 1 : 0),
                ("$supportsPortfolio", account.SupportsPortfolioRetrieval ? 1 : 0));
        }

        // Committing only after the loop means a failure on any account discards the access and
        // profile writes as well.
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// kind and created_at are only written on insert; on conflict they keep their first values, so
    /// an access keeps its place in the created_at ordering of LoadAccessesAsync after being set up
    /// again.
    /// </summary>
    private static Task<int> UpsertAccessAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string id,
        BankConnectionKind kind,
        string institutionName,
        string endpoint,
        string bankCode,
        string bic,
        string userId,
        string customerId,
        string tanMethod,
        string tanMethodName,
        DateTimeOffset now,
        CancellationToken cancellationToken)
        => ExecuteAsync(
            connection,
            transaction,
            """
            INSERT INTO bank_accesses
                (id, kind, institution_name, endpoint, bank_code, bic, user_id, customer_id, tan_method,
                 tan_method_name, created_at)
            VALUES ($id, $kind, $institution, $endpoint, $bankCode, $bic, $userId, $customerId, $tanMethod,
                    $tanMethodName, $now)
            ON CONFLICT(id) DO UPDATE SET
                institution_name = excluded.institution_name, endpoint = excluded.endpoint,
                bank_code = excluded.bank_code, bic = excluded.bic, user_id = excluded.user_id,
                customer_id = excluded.customer_id, tan_method = excluded.tan_method,
                tan_method_name = excluded.tan_method_name, disconnected_at = NULL;
            """,
            cancellationToken,
            ("$id", id),
            ("$kind", (int)kind),
            ("$institution", institutionName),
            ("$endpoint", endpoint),
            ("$bankCode", bankCode),
            ("$bic", bic),
            ("$userId", userId),
            ("$customerId", customerId),
            ("$tanMethod", tanMethod),
            ("$tanMethodName", tanMethodName),
            ("$now", Stamp(now)));

    /// <summary>
    /// Adds a manual account row and returns the new id from the RETURNING clause.
    /// </summary>
    public async Task<long> SaveManualAccountAsync(
        FinDsBankRecord bank,
        string accountName,
        string? iban,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bank);
        // Blank names are rejected before a connection is opened; the name is trimmed before it is
        // stored.
        ArgumentException.ThrowIfNullOrWhiteSpace(accountName);
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO manual_accounts (institution_name, bank_code, bic, iban, account_name, created_at)
            VALUES ($institution, $bankCode, $bic, $iban, $name, $now)
            RETURNING id;
            """;
        Add(command, "$institution", bank.InstitutionName);
        Add(command, "$bankCode", bank.BankCode);
        Add(command, "$bic", bank.Bic);
        // A missing IBAN is stored as an empty string rather than NULL, which
        // LoadManualAccountsAsync relies on when it reads iban with GetString.
        Add(command, "$iban", iban ?? string.Empty);
        Add(command, "$name", accountName.Trim());
        Add(command, "$now", Stamp(DateTimeOffset.UtcNow));
        // RETURNING id makes ExecuteScalarAsync yield the new row id as a SQLite integer, hence
        // the cast to long.
        return (long)(await command.ExecuteScalarAsync(cancellationToken))!;
    }

    public async Task<IReadOnlyList<StoredManualAccount>> LoadManualAccountsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, institution_name, bank_code, bic, iban, account_name, created_at
            FROM manual_accounts ORDER BY id;
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var accounts = new List<StoredManualAccount>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // Every column is read with non-null getters, and created_at through
            // Stamp(...)!.Value, which throws InvalidOperationException if the stored stamp yields
            // null; rows are returned in id order.
            accounts.Add(new StoredManualAccount(
                reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.GetString(4), reader.GetString(5), Stamp(reader, 6)!.Value));
        }

        return accounts;
    }

    /// <summary>
    /// Stores a simulation account under the FM Testbank access, with its initial value as the
    /// balance (or depot value) as of today, and returns its id.
    /// </summary>
    public async Task<long> SaveSimulationAccountAsync(
        SimulationAccountDefinition definition,
        CancellationToken cancellationToken = default)
    {
        // Only the account insert runs here, without demo bookings; the transaction groups it with
        // the upsert of the simulation access.
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        var id = await InsertSimulationAccountAsync(connection, transaction, definition, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return id;
    }

    /// <summary>
    /// Stores the simulation account together with its demo bookings through throughDate and
    /// returns how many bookings were written.
    /// </summary>
    public async Task<int> CreateSimulationGiroAccountWithDemoDataAsync(
        SimulationAccountDefinition definition,
        DateOnly throughDate,
        CancellationToken cancellationToken = default)
    {
        // The demo data set is built before the connection opens, so no transaction is held while
        // the bookings are generated; its profile is picked from the account kind and name.
        var dataSet = FmSimulationDemoData.Create(
            throughDate,
            FmSimulationDemoData.ResolveProfile(definition.Kind, definition.AccountName));
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        // Account and bookings share one transaction, so a failure while writing the bookings
        // leaves no simulation account behind; the returned value is the booking count, not the
        // account id.
        var id = await InsertSimulationAccountAsync(connection, transaction, definition, cancellationToken);
        var count = await ReplaceDemoTransactionsAsync(
            connection, transaction, id, dataSet.Transactions, DateTimeOffset.UtcNow, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return count;
    }

    /// <summary>
    /// Every call upserts the shared simulation access first, so the first simulation account
    /// creates it and later ones refresh it and clear its disconnected_at.
    /// </summary>
    private static async Task<long> InsertSimulationAccountAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SimulationAccountDefinition definition,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var now = DateTimeOffset.UtcNow;
        // now is UTC for the stamps while today is the local date, so the balance date follows the
        // user's calendar day.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The simulation access has no user id, customer id or TAN method, so empty strings are
        // stored for them.
        await UpsertAccessAsync(
            connection, transaction, FmSimulationBank.ConnectionId, BankConnectionKind.Simulation,
            FmSimulationBank.InstitutionName, SimulationEndpoint, FmSimulationBank.BankCode, FmSimulationBank.Bic,
            string.Empty, string.Empty, string.Empty, "Simulation – ohne PIN/TAN", now, cancellationToken);
        // A portfolio account gets its initial value in the portfolio columns and NULL balance
        // columns; any other kind gets the reverse. Example: a giro account with InitialValue 1000
        // stores balance 1000 in EUR dated today and leaves all portfolio columns NULL.
        var portfolio = definition.Kind == StoredAccountKind.Portfolio;
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO accounts
                (bank_access_id, iban, account_number, name, currency, owner_name, kind,
                 supports_balance, supports_portfolio,
                 balance, balance_currency, balance_date, last_balance_at,
                 portfolio_value, portfolio_currency, portfolio_date, last_portfolio_at)
            VALUES ($access, $iban, $number, $name, 'EUR', $owner, $kind,
                    $supportsBalance, $supportsPortfolio,
                    $balance, $balanceCurrency, $balanceDate, $balanceAt,
                    $portfolioValue, $portfolioCurrency, $portfolioDate, $portfolioAt)
            RETURNING id;
            """;
        Add(command, "$access", FmSimulationBank.ConnectionId);
        Add(command, "$iban", definition.Iban);
        Add(command, "$number", definition.AccountNumber);
        Add(command, "$name", definition.AccountName);
        Add(command, "$owner", definition.OwnerName);
        Add(command, "$kind", (int)definition.Kind);
        // The simulation keeps its balance or depot value locally, so the account counts in the
        // overview's totals like one with a bank retrieval.
        Add(command, "$supportsBalance", portfolio ? 0 : 1);
        Add(command, "$supportsPortfolio", portfolio ? 1 : 0);
        // The currency is fixed to EUR both in the SQL and in these parameters, whatever the
        // definition holds.
        Add(command, "$balance", portfolio ? null : Money(definition.InitialValue));
        Add(command, "$balanceCurrency", portfolio ? null : "EUR");
        Add(command, "$balanceDate", portfolio ? null : Day(today));
        Add(command, "$balanceAt", portfolio ? null : Stamp(now));
        Add(command, "$portfolioValue", portfolio ? Money(definition.InitialValue) : null);
        Add(command, "$portfolioCurrency", portfolio ? "EUR" : null);
        Add(command, "$portfolioDate", portfolio ? Day(today) : null);
        Add(command, "$portfolioAt", portfolio ? Stamp(now) : null);
        return (long)(await command.ExecuteScalarAsync(cancellationToken))!;
    }

    /// <summary>
    /// Accesses with their accounts that are not archived; accesses without such accounts are
    /// included with an empty list.
    /// </summary>
    public Task<IReadOnlyList<StoredBankAccess>> LoadBankAccessesAsync(CancellationToken cancellationToken = default)
        => LoadAccessesAsync(archived: false, cancellationToken);

    /// <summary>
    /// Accesses that have archived accounts, each with only those accounts.
    /// </summary>
    public Task<IReadOnlyList<StoredBankAccess>> LoadArchivedBankAccessesAsync(CancellationToken cancellationToken = default)
        => LoadAccessesAsync(archived: true, cancellationToken);

    /// <summary>
    /// Shared by both public loaders: archived selects which account rows are read and whether
    /// accesses without such rows are skipped.
    /// </summary>
    private async Task<IReadOnlyList<StoredBankAccess>> LoadAccessesAsync(bool archived, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // All matching accounts are read into memory first, tagged with their access id, and
        // grouped per access while the access rows are read.
        var accounts = new List<(string AccessId, StoredAccount Account)>();
        await using (var command = connection.CreateCommand())
        {
            // bank_access_id is the last column of AccountColumns, which is why it is read at
            // ordinal 27 next to ReadAccount.
            command.CommandText = $"SELECT {AccountColumns} FROM accounts WHERE is_archived = $archived ORDER BY id;";
            Add(command, "$archived", archived ? 1 : 0);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                accounts.Add((reader.GetString(27), ReadAccount(reader)));
        }

        var accesses = new List<StoredBankAccess>();
        await using (var command = connection.CreateCommand())
        {
            // Accesses come in creation order, with id breaking ties between equal created_at
            // values.
            command.CommandText = """
                SELECT id, institution_name, endpoint, bank_code, bic, user_id, customer_id, tan_method,
                       tan_method_name, disconnected_at, kind, payment_policy_json
                FROM bank_accesses ORDER BY created_at, id;
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var id = reader.GetString(0);
                // Accounts keep the id order of the first query within each access.
                var own = accounts.Where(item => item.AccessId == id).Select(item => item.Account).ToArray();
                // For the archive view an access without archived accounts is left out; for the
                // active view it is kept with an empty account array.
                if (archived && own.Length == 0)
                    continue;
                // An online account carries the bank's account data (HIUPD) from the access's stored
                // parameters, which a later parameter update replaces; it is matched as the setup
                // matches it, by IBAN, else by account number.
                var bankAccounts = (BankConnectionKind)reader.GetInt32(10) == BankConnectionKind.FinTs
                    ? (await TryLoadBankAccessProfileAsync(new FinTsBankAccessIdentity(new Uri(reader.GetString(2), UriKind.Absolute),
                        reader.GetString(3), reader.GetString(5), reader.GetString(6)), cancellationToken))?.Parameters?.Accounts
                    : null;
                // The record is copied with FinTsInformation set. When the access is not FinTS,
                // has no stored profile or no parameters, bankAccounts is null and
                // FinTsInformation becomes null. Entries that are not account-bound are skipped
                // and the first match wins, e.g. an account without IBAN and number 1234 takes the
                // first bound entry whose IBAN is null and whose legacy account number is 1234.
                own = own.Select(account => account with
                {
                    FinTsInformation = bankAccounts?.FirstOrDefault(information => information.IsAccountBound
                        && (information.Iban ?? information.LegacyAccount?.AccountNumber) == (account.Iban ?? account.AccountNumber))
                }).ToArray();
                accesses.Add(new StoredBankAccess(
                    id,
                    reader.GetString(1),
                    new Uri(reader.GetString(2), UriKind.Absolute),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5),
                    reader.GetString(6),
                    reader.GetString(7),
                    reader.GetString(8),
                    Stamp(reader, 9),
                    own,
                    (BankConnectionKind)reader.GetInt32(10),
                    Text(reader, 11)));
            }
        }

        return accesses;
    }

    /// <summary>
    /// Ordinals follow AccountColumns. Nullable columns go through the Text, Money, Day and Stamp
    /// helpers or explicit IsDBNull checks; kind, the two supports flags and is_archived are read
    /// without checks. pending_balance_time is parsed from the HH:mm:ss text
    /// SaveAccountBalanceAsync writes, and portfolio_has_holdings keeps three states: null, true or
    /// false.
    /// </summary>
    private static StoredAccount ReadAccount(SqliteDataReader reader) => new(
        reader.GetInt64(0),
        reader.IsDBNull(1) ? null : reader.GetInt32(1),
        Text(reader, 2),
        Text(reader, 3),
        Text(reader, 4),
        Text(reader, 5),
        Money(reader, 6),
        Text(reader, 7),
        Day(reader, 8),
        Stamp(reader, 9),
        (StoredAccountKind)reader.GetInt32(10),
        reader.GetInt64(11) != 0,
        reader.GetInt64(12) != 0,
        Money(reader, 13),
        Text(reader, 14),
        Money(reader, 15),
        Text(reader, 16),
        Day(reader, 17),
        reader.IsDBNull(18) ? null : TimeOnly.Parse(reader.GetString(18), CultureInfo.InvariantCulture),
        Money(reader, 19),
        Text(reader, 20),
        Day(reader, 21),
        Stamp(reader, 22),
        reader.IsDBNull(23) ? null : reader.GetInt64(23) != 0,
        reader.IsDBNull(24) ? null : reader.GetInt32(24),
        IsArchived: reader.GetInt64(25) != 0,
        OwnerName: Text(reader, 26));

    public Task ArchiveAccountAsync(long accountId, CancellationToken cancellationToken = default)
        => SetArchivedAsync(accountId, true, cancellationToken);

    public Task RestoreAccountAsync(long accountId, CancellationToken cancellationToken = default)
        => SetArchivedAsync(accountId, false, cancellationToken);

    /// <summary>
    /// Shared by archive and restore; only the flag changes, transactions and the access stay
    /// untouched.
    /// </summary>
    private async Task SetArchivedAsync(long accountId, bool archived, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // SQLite counts a row matched by the WHERE as changed even when the flag already had that
        // value, so archiving an archived account succeeds and only an unknown id gives 0 and the
        // exception.
        if (await ExecuteAsync(
                connection, null, "UPDATE accounts SET is_archived = $archived WHERE id = $id;", cancellationToken,
                ("$archived", archived ? 1 : 0), ("$id", accountId)) != 1)
        {
            throw new InvalidOperationException("Das Konto wurde in der Datenbank nicht gefunden.");
        }
    }

    /// <summary>
    /// Counts what a permanent removal of the account affects: its transactions, the payment
    /// orders sent from it, and whether its access has other (also archived) accounts.
    /// </summary>
    public async Task<AccountRemovalImpact> GetAccountRemovalImpactAsync(long accountId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Three figures are computed in one row: the account's transaction count, the payment
        // orders of its access whose debtor IBAN equals its IBAN (none are counted when its IBAN
        // is NULL, because NULL never compares equal), and whether any other account, archived or
        // not, belongs to the same access.
        command.CommandText = """
            SELECT a.bank_access_id,
                   (SELECT COUNT(*) FROM transactions t WHERE t.account_id = a.id),
                   (SELECT COUNT(*) FROM payment_orders o
                    WHERE o.connection_id = a.bank_access_id AND o.debtor_iban = a.iban),
                   EXISTS (SELECT 1 FROM accounts other WHERE other.bank_access_id = a.bank_access_id AND other.id <> a.id)
            FROM accounts a WHERE a.id = $id;
            """;
        Add(command, "$id", accountId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException("Das Konto wurde in der Datenbank nicht gefunden.");
        // EXISTS yields an integer 0 or 1, read as long and turned into a bool.
        return new AccountRemovalImpact(
            accountId, reader.GetString(0), reader.GetInt32(1), reader.GetInt32(2), reader.GetInt64(3) != 0);
    }

    /// <summary>
    /// Removes the account and its transactions; payment orders and protocols stay as records.
    /// </summary>
    public async Task DeleteAccountAsync(long accountId, CancellationToken cancellationToken = default)
    {
        // Both deletes share one transaction; if the account row does not exist, the exception
        // skips the commit and disposal rolls back the transaction delete as well.
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        // Transactions are removed first, so deleting the account never leaves rows pointing at an
        // account id that is gone.
        await ExecuteAsync(connection, transaction, "DELETE FROM transactions WHERE account_id = $id;", cancellationToken, ("$id", accountId));
        if (await ExecuteAsync(connection, transaction, "DELETE FROM accounts WHERE id = $id;", cancellationToken, ("$id", accountId)) != 1)
            throw new InvalidOperationException("Das Konto wurde in der Datenbank nicht gefunden.");
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Marks the access as disconnected; its accounts, transactions and FinTS state stay stored.
    /// </summary>
    public async Task DisconnectBankAccessAsync(string accessId, CancellationToken cancellationToken = default)
    {
        // The access row, its accounts and its FinTS state are kept; only the disconnect time is
        // set.
        await using var connection = await OpenAsync(cancellationToken);
        // The IS NULL condition keeps the first disconnect time when this is called again; an
        // unknown id updates nothing and raises no error.
        await ExecuteAsync(
            connection, null,
            "UPDATE bank_accesses SET disconnected_at = $now WHERE id = $id AND disconnected_at IS NULL;",
            cancellationToken, ("$now", Stamp(DateTimeOffset.UtcNow)), ("$id", accessId));
    }

    /// <summary>
    /// Only the display name of the TAN method changes; the stored tan_method value is left as it
    /// is.
    /// </summary>
    public async Task UpdateTanMethodNameAsync(string accessId, string tanMethodName, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await ExecuteAsync(
            connection, null, "UPDATE bank_accesses SET tan_method_name = $name WHERE id = $id;",
            cancellationToken, ("$name", tanMethodName), ("$id", accessId));
    }

    /// <summary>
    /// Rewrites the kernel index, kind and retrieval flags of one account; an unknown id updates no
    /// row and raises no error.
    /// </summary>
    public async Task UpdateAccountCapabilityAsync(
        long accountId,
        int kernelIndex,
        StoredAccountKind kind,
        bool supportsBalanceRetrieval,
        bool supportsPortfolioRetrieval,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await ExecuteAsync(
            connection, null,
            """
            UPDATE accounts SET kernel_index = $kernelIndex, kind = $kind,
                supports_balance = $supportsBalance, supports_portfolio = $supportsPortfolio
            WHERE id = $id;
            """,
            cancellationToken,
            ("$kernelIndex", kernelIndex),
            ("$kind", (int)kind),
            ("$supportsBalance", supportsBalanceRetrieval ? 1 : 0),
            ("$supportsPortfolio", supportsPortfolioRetrieval ? 1 : 0),
            ("$id", accountId));
    }

    /// <summary>
    /// Stores the booked, available and pending amounts of a HISAL answer for the account; values
    /// the bank did not send are cleared.
    /// </summary>
    public async Task SaveAccountBalanceAsync(
        long accountId,
        FinTs.Protocol.FinTsBalanceResponse balance,
        DateTimeOffset retrievedAt,
        CancellationToken cancellationToken = default)
    {
        // All ten columns are overwritten in one UPDATE, so a value missing from the answer
        // replaces the previous one with NULL instead of keeping it.
        ArgumentNullException.ThrowIfNull(balance);
        await using var connection = await OpenAsync(cancellationToken);
        // The booked currency falls back to the account currency when no booked balance was sent.
        // The pending time is written as HH:mm:ss, the exact form ReadAccount parses back.
        await ExecuteAsync(
            connection, null,
            """
            UPDATE accounts SET balance = $balance, balance_currency = $currency, balance_date = $date,
                last_balance_at = $retrievedAt, available_amount = $available, available_currency = $availableCurrency,
                pending_balance = $pending, pending_balance_currency = $pendingCurrency,
                pending_balance_date = $pendingDate, pending_balance_time = $pendingTime
            WHERE id = $id;
            """,
            cancellationToken,
            ("$balance", Money(balance.BookedBalance?.Amount.Value)),
            ("$currency", balance.BookedBalance?.Amount.Currency ?? balance.AccountCurrency),
            ("$date", Day(balance.BookedBalance?.Date)),
            ("$retrievedAt", Stamp(retrievedAt)),
            ("$available", Money(balance.AvailableAmount?.Value)),
            ("$availableCurrency", balance.AvailableAmount?.Currency),
            ("$pending", Money(balance.PendingBalance?.Amount.Value)),
            ("$pendingCurrency", balance.PendingBalance?.Amount.Currency),
            ("$pendingDate", Day(balance.PendingBalance?.Date)),
            ("$pendingTime", balance.PendingBalance?.Time?.ToString("HH:mm:ss", CultureInfo.InvariantCulture)),
            ("$id", accountId));
    }

    /// <summary>
    /// Stores the total value of a HIWPD depot statement for the account.
    /// </summary>
    public async Task SaveAccountPortfolioAsync(
        long accountId,
        FinTsPortfolioSummary portfolio,
        DateTimeOffset retrievedAt,
        CancellationToken cancellationToken = default)
    {
        // Only the totals are kept: value, currency, date, a holdings flag and the position count;
        // the positions themselves are not stored.
        ArgumentNullException.ThrowIfNull(portfolio);
        await using var connection = await OpenAsync(cancellationToken);
        // Without a statement date the local date of retrievedAt is used; for example, 23:30 UTC
        // stores the next day in a zone one hour ahead. hasHoldings stays NULL when the summary
        // does not say, otherwise 1 or 0.
        await ExecuteAsync(
            connection, null,
            """
            UPDATE accounts SET portfolio_value = $value, portfolio_currency = $currency, portfolio_date = $date,
                last_portfolio_at = $retrievedAt, portfolio_has_holdings = $hasHoldings,
                portfolio_position_count = $positions
            WHERE id = $id;
            """,
            cancellationToken,
            ("$value", Money(portfolio.TotalValue.Value)),
            ("$currency", portfolio.TotalValue.Currency),
            ("$date", Day(portfolio.StatementDate ?? DateOnly.FromDateTime(retrievedAt.LocalDateTime))),
            ("$retrievedAt", Stamp(retrievedAt)),
            ("$hasHoldings", portfolio.HasHoldings is { } holdings ? (holdings ? 1 : 0) : null),
            ("$positions", portfolio.Positions.Count),
            ("$id", accountId));
    }
}
