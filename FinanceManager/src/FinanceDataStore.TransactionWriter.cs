/*
 * Stores one batch of bank statement transactions for an account in SQLite as a single database
 * transaction. Input entries are first reduced to one per computed identity. If requested, the
 * account's pending rows are deleted. Each remaining entry is then upserted by identity, and the
 * account's last-retrieval timestamp is set. If any step throws, the transaction is disposed
 * without commit, so none of the batch's writes persist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using FinTs.Core;
using Microsoft.Data.Sqlite;

namespace Finance.Manager;

public sealed partial class FinanceDataStore
{
    /// <summary>
    /// Returns the number of distinct identities written, not the input count. For example, five
    /// inputs where two share an identity return 4.
    /// </summary>
    public async Task<int> SaveTransactionsAsync(
        long accountId,
        IEnumerable<FinTsCamtTransaction> transactions,
        DateTimeOffset retrievedAt,
        bool replacePending,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transactions);

        // Grouping is ordinal and keeps the last entry of each group, so a later duplicate in the
        // input replaces earlier ones rather than producing two upserts of the same id.
        var aggregated = transactions
            .GroupBy(transaction => TransactionIdentity.Of(transaction), StringComparer.Ordinal)
            .Select(group => (Id: group.Key, Transaction: group.Last()))
            .ToArray();

        await using var connection = await OpenAsync(cancellationToken);
        // The delete, the upserts and the account update share this transaction so they take
        // effect together or not at all.
        await using SqliteTransaction transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);

        // Pending rows the bank no longer reports disappear here, while those still reported are
        // written back by the upsert loop below. Only this account's rows are affected.
        if (replacePending)
        {
            await using SqliteCommand deletePending = connection.CreateCommand();
            deletePending.Transaction = transaction;
            deletePending.CommandText = """
                DELETE FROM transactions WHERE account_id = $accountId AND booking_status = $status;
                """;
            Add(deletePending, "$accountId", accountId);
            Add(deletePending, "$status", (int)FinTsCamtBookingStatus.Pending);
            await deletePending.ExecuteNonQueryAsync(cancellationToken);
        }

        foreach ((string id, FinTsCamtTransaction value) in aggregated)
        {
            await using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // On an existing id, every column except id and account_id is overwritten, so a row
            // keeps the account it was first stored under.
            command.CommandText = """
                INSERT INTO transactions
                    (id, account_id, booking_status, booking_date, value_date, amount, currency,
                     credit_debit_indicator, is_reversal, partner_name, partner_iban,
                     remittance_information, end_to_end_id, account_servicer_reference,
                     bank_transaction_code, retrieved_at)
                VALUES
                    ($id, $accountId, $status, $bookingDate, $valueDate, $amount, $currency,
                     $indicator, $isReversal, $partnerName, $partnerIban,
                     $remittance, $endToEndId, $reference, $transactionCode, $retrievedAt)
                ON CONFLICT(id) DO UPDATE SET
                    booking_status = excluded.booking_status,
                    booking_date = excluded.booking_date,
                    value_date = excluded.value_date,
                    amount = excluded.amount,
                    currency = excluded.currency,
                    credit_debit_indicator = excluded.credit_debit_indicator,
                    is_reversal = excluded.is_reversal,
                    partner_name = excluded.partner_name,
                    partner_iban = excluded.partner_iban,
                    remittance_information = excluded.remittance_information,
                    end_to_end_id = excluded.end_to_end_id,
                    account_servicer_reference = excluded.account_servicer_reference,
                    bank_transaction_code = excluded.bank_transaction_code,
                    retrieved_at = excluded.retrieved_at;
                """;
            Add(command, "$id", id);
            Add(command, "$accountId", accountId);
            Add(command, "$status", (int)value.Status);
            // Dates are stored as invariant yyyy-MM-dd text, and a missing date stays null.
            Add(command, "$bookingDate", value.BookingDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            Add(command, "$valueDate", value.ValueDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // The invariant culture keeps a period as the decimal separator regardless of the
            // user's locale.
            Add(command, "$amount", value.Amount?.ToString(CultureInfo.InvariantCulture));
            Add(command, "$currency", value.Currency);
            Add(command, "$indicator", (int)value.CreditDebitIndicator);
            Add(command, "$isReversal", value.IsReversal ? 1 : 0);
            Add(command, "$partnerName", value.PartnerName);
            Add(command, "$partnerIban", value.PartnerIban);
            Add(command, "$remittance", value.RemittanceInformation);
            Add(command, "$endToEndId", value.EndToEndId);
            Add(command, "$reference", value.AccountServicerReference);
            Add(command, "$transactionCode", value.BankTransactionCode);
            // The round-trip "O" format keeps the full precision and the UTC offset of the
            // retrieval time.
            Add(command, "$retrievedAt", retrievedAt.ToString("O", CultureInfo.InvariantCulture));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "UPDATE accounts SET last_transactions_at = $retrievedAt WHERE id = $accountId;";
            Add(command, "$retrievedAt", retrievedAt.ToString("O", CultureInfo.InvariantCulture));
            Add(command, "$accountId", accountId);
            // If no account row matches, the exception is thrown before commit, so the deletes and
            // upserts above are discarded with the transaction.
            if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
                throw new InvalidOperationException("Das Konto wurde in der Datenbank nicht gefunden.");
        }

        await transaction.CommitAsync(cancellationToken);
        return aggregated.Length;
    }
}
