/*
 * Defines the SQLite tables for bank accesses, accounts, bookings, categories, payments and bank
 * protocols, and the shared helpers that every store method goes through. Each public method opens
 * its own connection with OpenAsync, which also runs the schema script on the first successful
 * open of this instance and then marks it done. Statements are built with CreateCommand or
 * ExecuteAsync, which bind parameters by name and attach the caller's transaction. Money, days and
 * timestamps are written as invariant-culture text by the value helpers and read back by the
 * matching reader overloads, so both sides must keep the same formats.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Finance.Manager;

/// <summary>
/// Reads and writes the workspace database (db/finance-manager.db) that WorkspaceManager creates.
/// The tables below are created when the store first opens the database.
/// </summary>
public sealed partial class FinanceDataStore
{
    /// <summary>
    /// One script of CREATE TABLE and CREATE INDEX statements, each with IF NOT EXISTS, so running
    /// it against a database that already has these tables changes nothing. Amounts are TEXT
    /// columns written by Money, days by Day and timestamps by Stamp. No foreign keys are declared:
    /// links such as transactions.account_id to accounts.id hold only through the queries that join
    /// on them.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS bank_accesses (
            id TEXT NOT NULL PRIMARY KEY,
            kind INTEGER NOT NULL,
            institution_name TEXT NOT NULL,
            endpoint TEXT NOT NULL,
            bank_code TEXT NOT NULL,
            bic TEXT NOT NULL,
            user_id TEXT NOT NULL,
            customer_id TEXT NOT NULL,
            tan_method TEXT NOT NULL,
            tan_method_name TEXT NOT NULL,
            payment_policy_json TEXT,
            created_at TEXT NOT NULL,
            disconnected_at TEXT
        );
        CREATE TABLE IF NOT EXISTS bank_access_state (
            storage_key TEXT NOT NULL PRIMARY KEY,
            schema_version INTEGER NOT NULL,
            endpoint TEXT NOT NULL,
            bank_code TEXT NOT NULL,
            user_id TEXT NOT NULL,
            customer_id TEXT NOT NULL,
            system_id TEXT NOT NULL,
            next_signature_id INTEGER NOT NULL,
            registration_state INTEGER NOT NULL,
            selected_tan_method TEXT,
            last_successful_sca_at TEXT,
            updated_at TEXT NOT NULL,
            parameter_segments_json TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS accounts (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            bank_access_id TEXT NOT NULL,
            kernel_index INTEGER,
            iban TEXT,
            account_number TEXT,
            name TEXT,
            currency TEXT,
            owner_name TEXT,
            kind INTEGER NOT NULL,
            supports_balance INTEGER NOT NULL DEFAULT 0,
            supports_portfolio INTEGER NOT NULL DEFAULT 0,
            balance TEXT,
            balance_currency TEXT,
            balance_date TEXT,
            last_balance_at TEXT,
            available_amount TEXT,
            available_currency TEXT,
            pending_balance TEXT,
            pending_balance_currency TEXT,
            pending_balance_date TEXT,
            pending_balance_time TEXT,
            portfolio_value TEXT,
            portfolio_currency TEXT,
            portfolio_date TEXT,
            last_portfolio_at TEXT,
            portfolio_has_holdings INTEGER,
            portfolio_position_count INTEGER,
            is_archived INTEGER NOT NULL DEFAULT 0,
            last_transactions_at TEXT
        );
        CREATE TABLE IF NOT EXISTS manual_accounts (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            institution_name TEXT NOT NULL,
            bank_code TEXT NOT NULL,
            bic TEXT NOT NULL,
            iban TEXT NOT NULL,
            account_name TEXT NOT NULL,
            created_at TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS categories (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            name TEXT NOT NULL,
            parent_id INTEGER,
            source_number INTEGER
        );
        CREATE TABLE IF NOT EXISTS transactions (
            id TEXT NOT NULL PRIMARY KEY,
            account_id INTEGER NOT NULL,
            booking_status INTEGER NOT NULL,
            booking_date TEXT,
            value_date TEXT,
            amount TEXT,
            currency TEXT,
            credit_debit_indicator INTEGER NOT NULL,
            is_reversal INTEGER NOT NULL,
            partner_name TEXT,
            partner_iban TEXT,
            remittance_information TEXT,
            end_to_end_id TEXT,
            account_servicer_reference TEXT,
            bank_transaction_code TEXT,
            retrieved_at TEXT NOT NULL,
            category TEXT,
            category_id INTEGER
        );
        CREATE INDEX IF NOT EXISTS transactions_account ON transactions (account_id);
        CREATE TABLE IF NOT EXISTS payment_orders (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            connection_id TEXT NOT NULL,
            request_code TEXT NOT NULL,
            fingerprint TEXT NOT NULL,
            deduplication_key TEXT NOT NULL,
            message_id TEXT NOT NULL,
            payment_information_id TEXT NOT NULL,
            end_to_end_id TEXT NOT NULL,
            debtor_iban TEXT NOT NULL,
            creditor_name TEXT NOT NULL,
            creditor_iban TEXT NOT NULL,
            amount TEXT NOT NULL,
            currency TEXT NOT NULL,
            remittance_information TEXT NOT NULL,
            processing_date TEXT NOT NULL,
            requested_execution_date TEXT NOT NULL,
            state TEXT NOT NULL,
            bank_reference TEXT,
            summary TEXT NOT NULL,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            submitted_at TEXT,
            completed_at TEXT,
            entered_creditor_name TEXT,
            sent_creditor_name TEXT,
            vop_result TEXT,
            vop_suggested_name TEXT,
            vop_checked_at TEXT,
            vop_decision TEXT
        );
        CREATE INDEX IF NOT EXISTS payment_orders_deduplication ON payment_orders (deduplication_key);
        CREATE TABLE IF NOT EXISTS payment_basket (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            revision INTEGER NOT NULL,
            connection_id TEXT NOT NULL,
            account_id INTEGER NOT NULL,
            debtor_iban TEXT NOT NULL,
            creditor_name TEXT NOT NULL,
            creditor_iban TEXT NOT NULL,
            amount TEXT NOT NULL,
            purpose TEXT NOT NULL,
            created_at TEXT NOT NULL,
            order_id INTEGER,
            is_instant INTEGER NOT NULL
        );
        CREATE TABLE IF NOT EXISTS payment_contacts (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            name TEXT NOT NULL,
            iban TEXT NOT NULL UNIQUE,
            institution_name TEXT NOT NULL,
            street_address TEXT,
            postal_code TEXT,
            city TEXT,
            country TEXT,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS bank_protocol_runs (
            id TEXT NOT NULL PRIMARY KEY,
            support_id TEXT NOT NULL,
            started_at TEXT NOT NULL,
            completed_at TEXT,
            operation TEXT NOT NULL,
            bank_code TEXT,
            institution_name TEXT,
            state INTEGER NOT NULL,
            summary TEXT NOT NULL,
            payment_order_id INTEGER,
            transaction_id TEXT
        );
        CREATE TABLE IF NOT EXISTS bank_protocol_entries (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            run_id TEXT NOT NULL,
            sequence INTEGER NOT NULL,
            occurred_at TEXT NOT NULL,
            channel INTEGER NOT NULL,
            severity INTEGER NOT NULL,
            customer_text TEXT NOT NULL,
            technical_text TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS bank_protocol_entries_run ON bank_protocol_entries (run_id, sequence);
        CREATE TABLE IF NOT EXISTS bank_feedback (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            run_id TEXT NOT NULL,
            occurred_at TEXT NOT NULL,
            scope INTEGER NOT NULL,
            response_segment_number INTEGER,
            referenced_segment_number INTEGER,
            code TEXT NOT NULL,
            message_class INTEGER NOT NULL,
            reference TEXT,
            text TEXT NOT NULL,
            parameter_count INTEGER NOT NULL,
            normalized_text TEXT NOT NULL,
            fingerprint TEXT NOT NULL
        );
        """;

    /// <summary>
    /// Built once in the constructor; every OpenAsync call creates a new connection from it.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Set only after the schema script has run without error, so a failed first open leaves it
    /// false and the next open tries again. If two opens race before it is set, both run the
    /// script, which the IF NOT EXISTS clauses make harmless.
    /// </summary>
    private volatile bool _schemaReady;

    public FinanceDataStore(string databasePath)
    {
        // Rejects a null, empty or whitespace-only path before any connection string is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // ReadWrite without create: the database must exist, as WorkspaceManager creates it with
        // the workspace.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWrite,
        }.ToString();
    }

    /// <summary>
    /// This schema keeps no banking secret in SQLite (the PIN lives only in the system secret
    /// store), so there is nothing to encrypt. Opening the store here creates the schema once,
    /// before the main window's parallel loaders start.
    /// </summary>
    public async Task EncryptExistingBankingSecretsAsync(CancellationToken cancellationToken = default)
    {
        // The connection is disposed as soon as the method returns; the only effects are the
        // one-time schema creation and an exception if the database file is missing or cannot be
        // opened.
        await using var connection = await OpenAsync(cancellationToken);
    }

    /// <summary>
    /// Returns an open connection that the caller owns and must dispose, usually with await using.
    /// On any failure, cancellation included, the connection is disposed here and the exception is
    /// rethrown.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        try
        {
            // With Mode ReadWrite this throws when the file does not exist, rather than creating
            // an empty database.
            await connection.OpenAsync(cancellationToken);
            if (!_schemaReady)
            {
                await using var command = connection.CreateCommand();
                command.CommandText = Schema;
                // All statements in the script run through this single ExecuteNonQueryAsync call.
                await command.ExecuteNonQueryAsync(cancellationToken);
                _schemaReady = true;
            }

            return connection;
        }
        catch
        {
            // Disposes the connection before rethrowing, so a failed open or a failed schema run
            // does not leave a connection open.
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Maps a null value to DBNull.Value, so a missing value is written as SQL NULL. Used for every
    /// parameter in this class.
    /// </summary>
    private static void Add(SqliteCommand command, string name, object? value)
        => command.Parameters.AddWithValue(name, value ?? DBNull.Value);

    /// <summary>
    /// Returns the number of rows the statement changed. Callers compare this count to check that
    /// the targeted row existed.
    /// </summary>
    private static async Task<int> ExecuteAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string sql,
        CancellationToken cancellationToken,
        params (string Name, object? Value)[] parameters)
    {
        await using var command = CreateCommand(connection, transaction, sql, parameters);
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// The command is returned undisposed; the caller owns it. Parameters are added in array order,
    /// each under its given name, such as "$id".
    /// </summary>
    private static SqliteCommand CreateCommand(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string sql,
        (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command on a connection that has a pending transaction
        // unless that transaction is set here, so statements inside a transaction must pass it.
        // Null is fine when no transaction is open.
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            Add(command, name, value);
        return command;
    }

    /// <summary>
    /// Timestamps are stored in UTC round-trip form, so text comparisons order them in time.
    /// </summary>
    private static string Stamp(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null passes through as null, which Add then writes as SQL NULL.
    /// </summary>
    private static string? Stamp(DateTimeOffset? value) => value is { } stamp ? Stamp(stamp) : null;

    /// <summary>
    /// Writes a zero-padded year-month-day text, so text comparison and ORDER BY sort days in
    /// calendar order. The reader overload of Day parses exactly this format.
    /// </summary>
    private static string? Day(DateOnly? value) => value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses invariant culture, so the decimal separator is always a point. The decimal's scale is
    /// kept, so 12.50m is stored as "12.50", not "12.5".
    /// </summary>
    private static string? Money(decimal? value) => value?.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null for SQL NULL. Any other value is read with GetString.
    /// </summary>
    private static string? Text(SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    /// <summary>
    /// Returns null for SQL NULL. Otherwise the column is read as a 64-bit integer, the type SQLite
    /// uses for its INTEGER values.
    /// </summary>
    private static long? Long(SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal);

    /// <summary>
    /// Parses the text that Money wrote. NumberStyles.Number accepts a leading minus and a decimal
    /// point, so "-12.50" reads back as -12.50m. Malformed text throws FormatException.
    /// </summary>
    private static decimal? Money(SqliteDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : decimal.Parse(reader.GetString(ordinal), NumberStyles.Number, CultureInfo.InvariantCulture);

    /// <summary>
    /// ParseExact throws unless the text matches yyyy-MM-dd exactly, the format Day writes.
    /// </summary>
    private static DateOnly? Day(SqliteDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : DateOnly.ParseExact(reader.GetString(ordinal), "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses the round-trip text that Stamp wrote. Because Stamp stores UTC, the value comes back
    /// with a zero offset, not the offset it was saved with.
    /// </summary>
    private static DateTimeOffset? Stamp(SqliteDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : DateTimeOffset.Parse(reader.GetString(ordinal), CultureInfo.InvariantCulture);
}
