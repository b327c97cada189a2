/*
 * Reads and writes stored bookings and their categories. LoadTransactionsAsync joins each booking
 * with its account, bank access and assigned category, and SetTransactionCategoryAsync changes the
 * category link and its copied name together. LoadCategoriesAsync lists categories in seed order,
 * and InsertCategoryAsync adds one category inside a transaction the caller supplies.
 * ReplaceSimulationDemoTransactionsAsync opens a transaction, deletes an account's demo bookings
 * by id prefix, writes the new set through InsertBookingAsync, and commits.
 */
using System.Globalization;
using FinTs.Core;
using Microsoft.Data.Sqlite;

namespace Finance.Manager;

public sealed partial class FinanceDataStore
{
    /// <summary>
    /// All stored transactions with their account and access, newest first. The category is the
    /// assigned category's name, else the category text the booking came with.
    /// </summary>
    public async Task<IReadOnlyList<StoredTransaction>> LoadTransactionsAsync(CancellationToken cancellationToken = default)
    {
        // A new connection from OpenAsync, disposed when the method ends.
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // The inner joins drop any booking whose account row or bank access row is missing. The
        // account label falls back from IBAN to account number to an empty string. Rows are sorted
        // by booking date, else value date, newest first; rows with neither date come last,
        // because SQLite sorts NULL lowest. Equal days are ordered by retrieval time, newest
        // first, and then by id, so the order is stable.
        command.CommandText = """
            SELECT t.id, t.account_id, a.bank_access_id, b.institution_name, COALESCE(a.name, ''),
                   COALESCE(a.iban, a.account_number, ''), t.booking_status, t.booking_date, t.value_date,
                   t.amount, t.currency, t.credit_debit_indicator, t.is_reversal, t.partner_name,
                   t.partner_iban, t.remittance_information, t.end_to_end_id,
                   t.account_servicer_reference, t.bank_transaction_code, COALESCE(c.name, t.category),
                   t.retrieved_at, t.category_id
            FROM transactions t
            JOIN accounts a ON a.id = t.account_id
            JOIN bank_accesses b ON b.id = a.bank_access_id
            LEFT JOIN categories c ON c.id = t.category_id
            ORDER BY COALESCE(t.booking_date, t.value_date) DESC, t.retrieved_at DESC, t.id;
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var transactions = new List<StoredTransaction>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // Ordinals 0 to 21 follow the SELECT column order, so a change to one must be matched
            // in the other. The integer enum values are cast without a range check. The ! on
            // retrieved_at holds because that column is NOT NULL.
            transactions.Add(new StoredTransaction(
                reader.GetString(0),
                reader.GetInt64(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                (FinTsCamtBookingStatus)reader.GetInt32(6),
                Day(reader, 7),
                Day(reader, 8),
                Money(reader, 9),
                Text(reader, 10),
                (FinTsCreditDebitIndicator)reader.GetInt32(11),
                reader.GetInt64(12) != 0,
                Text(reader, 13),
                Text(reader, 14),
                Text(reader, 15),
                Text(reader, 16),
                Text(reader, 17),
                Text(reader, 18),
                Text(reader, 19),
                Stamp(reader, 20)!.Value,
                Long(reader, 21)));
        }

        return transactions;
    }

    /// <summary>
    /// Assigns a category to the transaction, or clears it when categoryId is null.
    /// </summary>
    public async Task SetTransactionCategoryAsync(string transactionId, long? categoryId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // The subquery copies the category's name into the text column. When categoryId is null,
        // both columns become NULL. When no category has that id, category_id is still set but the
        // copied name is NULL.
        if (await ExecuteAsync(
                connection, null,
                """
                UPDATE transactions SET category_id = $category,
                    category = (SELECT name FROM categories WHERE id = $category)
                WHERE id = $id;
                """,
                cancellationToken, ("$category", categoryId), ("$id", transactionId)) != 1)
        {
            // id is the primary key, so a count other than 1 means no booking has this id. The
            // message is German, like other user-facing text in the app.
            throw new InvalidOperationException("Der Umsatz wurde in der Datenbank nicht gefunden.");
        }
    }

    /// <summary>
    /// Categories in the order of the seed list; with mainCategoriesOnly only the main categories.
    /// </summary>
    public async Task<IReadOnlyList<StoredCategory>> LoadCategoriesAsync(bool mainCategoriesOnly = false, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // The self-join fills in the parent's name, which is NULL for main categories. Sorting by
        // source_number, with id as the fallback and the tie-breaker, keeps the seed list's order;
        // categories without a source number sort by id.
        command.CommandText = """
            SELECT c.id, c.name, c.parent_id, p.name
            FROM categories c LEFT JOIN categories p ON p.id = c.parent_id
            WHERE $mainOnly = 0 OR c.parent_id IS NULL
            ORDER BY COALESCE(c.source_number, c.id), c.id;
            """;
        // Passed as 1 or 0 because the WHERE clause compares the parameter to 0.
        Add(command, "$mainOnly", mainCategoriesOnly ? 1 : 0);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var categories = new List<StoredCategory>();
        while (await reader.ReadAsync(cancellationToken))
            categories.Add(new StoredCategory(reader.GetInt64(0), reader.GetString(1), Long(reader, 2), Text(reader, 3)));
        return categories;
    }

    /// <summary>
    /// Requires the caller's open transaction, so seeding several categories commits or fails as
    /// one unit. RETURNING id gives back the new row's AUTOINCREMENT id, which SQLite returns as a
    /// long; callers can pass it as parentId for that category's subcategories.
    /// </summary>
    private static async Task<long> InsertCategoryAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CategorySeedRow row,
        long? parentId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO categories (name, parent_id, source_number) VALUES ($name, $parent, $number) RETURNING id;
            """;
        Add(command, "$name", row.Name);
        Add(command, "$parent", parentId);
        Add(command, "$number", row.SourceNumber);
        return (long)(await command.ExecuteScalarAsync(cancellationToken))!;
    }

    /// <summary>
    /// Replaces the account's demo bookings with the given ones and returns how many were written;
    /// bookings that are not demo data, such as simulated transfers, stay.
    /// </summary>
    public async Task<int> ReplaceSimulationDemoTransactionsAsync(
        long accountId,
        IReadOnlyList<FmSimulationDemoTransaction> transactions,
        DateTimeOffset retrievedAt,
        CancellationToken cancellationToken = default)
    {
        // Checked before any connection is opened.
        ArgumentNullException.ThrowIfNull(transactions);
        await using var connection = await OpenAsync(cancellationToken);
        // The delete and all inserts share this transaction. If any statement throws, the
        // transaction is disposed uncommitted, so the account keeps its previous demo bookings.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        var count = await ReplaceDemoTransactionsAsync(connection, transaction, accountId, transactions, retrievedAt, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return count;
    }

    private static async Task<int> ReplaceDemoTransactionsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long accountId,
        IReadOnlyList<FmSimulationDemoTransaction> transactions,
        DateTimeOffset retrievedAt,
        CancellationToken cancellationToken)
    {
        // Only rows of this account whose id starts with the demo prefix are removed. Comparing
        // with substr matches the prefix literally, whereas LIKE would treat % and _ as wildcards.
        await ExecuteAsync(
            connection, transaction,
            "DELETE FROM transactions WHERE account_id = $account AND substr(id, 1, length($prefix)) = $prefix;",
            cancellationToken, ("$account", accountId), ("$prefix", FmSimulationDemoData.TransactionIdPrefix));
        // Each item becomes a booked entry in EUR with the same booking and value date, no
        // reversal, and no end-to-end id or servicer reference. Its category text is linked by
        // name inside InsertBookingAsync.
        foreach (var item in transactions)
        {
            // Demo ids repeat for every account with the same profile, so the account id is
            // appended; the demo prefix stays in front.
            await InsertBookingAsync(
                connection,
                transaction,
                $"{item.Id}@{accountId.ToString(CultureInfo.InvariantCulture)}",
                accountId,
                new FinTsCamtTransaction(
                    FinTsCamtBookingStatus.Booked, item.Date, item.Date, item.Amount, "EUR",
                    item.CreditDebitIndicator, false, item.PartnerName, item.PartnerIban,
                    item.RemittanceInformation, null, null, item.BankTransactionCode),
                retrievedAt,
                item.Category,
                cancellationToken);
        }

        // The number of items given, which equals the number of rows written once every insert has
        // succeeded.
        return transactions.Count;
    }

    /// <summary>
    /// Inserts or replaces one booking; a category text is linked to the category of that name.
    /// </summary>
    private static Task<int> InsertBookingAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string id,
        long accountId,
        FinTsCamtTransaction value,
        DateTimeOffset retrievedAt,
        string? category,
        CancellationToken cancellationToken)
        => ExecuteAsync(
            connection,
            transaction,
            """
            INSERT OR REPLACE INTO transactions
                (id, account_id, booking_status, booking_date, value_date, amount, currency,
                 credit_debit_indicator, is_reversal, partner_name, partner_iban, remittance_information,
                 end_to_end_id, account_servicer_reference, bank_transaction_code, retrieved_at,
                 category, category_id)
            VALUES
                ($id, $account, $status, $bookingDate, $valueDate, $amount, $currency,
                 $indicator, $isReversal, $partnerName, $partnerIban, $remittance,
                 $endToEndId, $reference, $transactionCode, $retrievedAt,
                 $category, (SELECT id FROM categories WHERE name = $category ORDER BY parent_id IS NULL, id LIMIT 1));
            """,
            cancellationToken,
            ("$id", id),
            ("$account", accountId),
            ("$status", (int)value.Status),
            ("$bookingDate", Day(value.BookingDate)),
            ("$valueDate", Day(value.ValueDate)),
            ("$amount", Money(value.Amount)),
            ("$currency", value.Currency),
            ("$indicator", (int)value.CreditDebitIndicator),
            ("$isReversal", value.IsReversal ? 1 : 0),
            ("$partnerName", value.PartnerName),
            ("$partnerIban", value.PartnerIban),
            ("$remittance", value.RemittanceInformation),
            ("$endToEndId", value.EndToEndId),
            ("$reference", value.AccountServicerReference),
            ("$transactionCode", value.BankTransactionCode),
            ("$retrievedAt", retrievedAt.ToString("O", CultureInfo.InvariantCulture)),
            ("$category", category));
}
