using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using FinTs.Core;
using Microsoft.Data.Sqlite;

namespace Finance.Manager;

public sealed partial class FinanceDataStore
{
    public async Task<FinTsBankAccessProfile?> TryLoadBankAccessProfileAsync(
        FinTsBankAccessIdentity identity,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT schema_version, endpoint, bank_code, user_id, customer_id, system_id,
       next_signature_id, registration_state, selected_tan_method,
       last_successful_sca_at, updated_at, parameter_segments_json
FROM bank_access_state WHERE storage_key = $key;
""";
        Add(command, "$key", identity.StorageKey);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        // Only schema version 1 can be mapped to the column order read below; any other version is
        // rejected instead of being read with possibly shifted meanings.
        if (reader.GetInt32(0) != 1)
        {
            throw new NotSupportedException("Der gespeicherte FinTS-Zustand verwendet eine nicht unterstützte Version.");
        }

        var loadedIdentity = new FinTsBankAccessIdentity(
            new Uri(reader.GetString(1), UriKind.Absolute),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetString(4));
        // The row is looked up by storage key alone, so the endpoint, bank code, user and customer
        // id are compared again to refuse a state that was saved for a different login under the
        // same key.
        if (loadedIdentity != identity)
        {
            throw new InvalidDataException("Der gespeicherte FinTS-Zustand gehört zu einem anderen Bankzugang.");
        }

        // The JSON holds an array of Base64 strings, one per parameter segment; a JSON null yields
        // an empty segment list rather than null.
        var serializedSegments = JsonSerializer.Deserialize<string[]>(reader.GetString(11)) ?? [];
        return new FinTsBankAccessProfile(
            loadedIdentity,
            reader.GetString(5),
            reader.GetInt64(6),
            (FinTsBankAccessRegistrationState)reader.GetInt32(7),
            serializedSegments.Select(value => (ReadOnlyMemory<byte>)Convert.FromBase64String(value)),
            reader.IsDBNull(8) ? null : reader.GetString(8),
            reader.IsDBNull(9)
                ? null
                : DateTimeOffset.Parse(reader.GetString(9), CultureInfo.InvariantCulture),
            DateTimeOffset.Parse(reader.GetString(10), CultureInfo.InvariantCulture));
    }

#if LEGACY_CAMT_TRANSACTION_COLUMNS
    // Left out of the build: it writes an older transactions schema from FinTsCamtTransaction
    // fields that no longer exist (Description1, CreditorName, ...). SaveTransactionsAsync is the
    // transaction writer.
    /// <summary>
    /// Returns the sum of the rows reported by each insert or update. Rows removed by the pending
    /// cleanup are not counted.
    /// </summary>
    public async Task<int> UpsertCamtTransactionsAsync(
        long accountId,
        IEnumerable<FinTsCamtTransaction> transactions,
        DateTimeOffset retrievedAt,
        bool replacePending = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transactions);
        // Ids are computed before the connection opens and the sequence is read only once, so the
        // enumerable is not enumerated again inside the database transaction.
        var prepared = transactions
            .Select(transaction => (
                Id: BuildCamtTransactionId(accountId, transaction),
                Transaction: transaction))
            .ToArray();

        await using var connection = await OpenAsync(cancellationToken);
        // All deletes and upserts share this transaction, so a failure or cancellation before the
        // commit leaves the stored bookings exactly as they were, including the pending ones
        // removed in replacePending mode.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        // Pending bookings from earlier downloads are removed first so that one which later posts
        // under a different id, or disappears, does not stay as a duplicate; posted bookings are
        // kept and updated by id below.
        if (replacePending)
        {
            await using var deleteCommand = connection.CreateCommand();
            deleteCommand.Transaction = transaction;
            deleteCommand.CommandText = """
DELETE FROM transactions
WHERE account_id = $account AND source_format = 'camt' AND (posting_status IS NULL OR posting_status <> 'posted');
""";
            Add(deleteCommand, "$account", accountId);
            await deleteCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        var changed = 0;
        foreach (var item in prepared)
        {
            var id = item.Id;
            var statement = item.Transaction;
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // On an id conflict every content column is overwritten, but first_retrieved_at is not
            // in the update list, so it keeps the time of the first download while
            // last_retrieved_at advances.
            command.CommandText = """
INSERT INTO transactions
    (id, account_id, booking_date, value_date, amount, currency, description, purpose,
     counterparty_name, counterparty_account, counterparty_bank_code,
     payment_id, end_to_end_id, reference, gvc,
     typed_or_unstructured, typed_payment_account, typed_bank_code,
     status_code, booking_category, sign, source_format, source_statement_number,
     source_document_type, source_record_format, source_record_version,
     source_baseline_reference, source_account_identifier,
     source_account_description, source_debit_credit_mark,
     source_detail_piece_number, source_else_information,
     posting_status, statement_closing_balance, first_retrieved_at, last_retrieved_at)
VALUES
    ($id, $account, $booking, $value, $amount, $currency, $description, $purpose,
     $name, $iban, $bankCode,
     $paymentId, $e2e, $reference, $gvc,
     $typedFlag, $typedIban, $typedBankCode,
     $statusCode, $bookingCategory, $sign, 'camt', $statementNumber,
     $documentType, $recordFormat, $recordVersion,
     $baselineReference, $sourceAccountIdentifier,
     $sourceAccountDescription, $debitCreditMark,
     $detailPieceNumber, $elseInformation,
     $postingStatus, $closingBalance, $retrievedAt, $retrievedAt)
ON CONFLICT(id) DO UPDATE SET
    booking_date = excluded.booking_date, value_date = excluded.value_date,
    amount = excluded.amount, currency = excluded.currency, description = excluded.description,
    purpose = excluded.purpose, counterparty_name = excluded.counterparty_name,
    counterparty_account = excluded.counterparty_account,
    counterparty_bank_code = excluded.counterparty_bank_code,
    payment_id = excluded.payment_id, end_to_end_id = excluded.end_to_end_id,
    reference = excluded.reference, gvc = excluded.gvc,
    typed_or_unstructured = excluded.typed_or_unstructured,
    typed_payment_account = excluded.typed_payment_account,
    typed_bank_code = excluded.typed_bank_code,
    status_code = excluded.status_code,
    booking_category = excluded.booking_category,
    sign = excluded.sign,
    source_format = 'camt',
    source_statement_number = excluded.source_statement_number,
    source_document_type = excluded.source_document_type,
    source_record_format = excluded.source_record_format,
    source_record_version = excluded.source_record_version,
    source_baseline_reference = excluded.source_baseline_reference,
    source_account_identifier = excluded.source_account_identifier,
    source_account_description = excluded.source_account_description,
    source_debit_credit_mark = excluded.source_debit_credit_mark,
    source_detail_piece_number = excluded.source_detail_piece_number,
    source_else_information = excluded.source_else_information,
    posting_status = excluded.posting_status,
    statement_closing_balance = excluded.statement_closing_balance,
    last_retrieved_at = excluded.last_retrieved_at;
""";
            Add(command, "$id", id);
            Add(command, "$account", accountId);
            Add(command, "$booking", Date(statement.BookingDate));
            Add(command, "$value", Date(statement.ValueDate));
            Add(command, "$amount", statement.Amount);
            // The booking currency is preferred; the original currency is used only when it is
            // absent.
            Add(command, "$currency", statement.Currency ?? statement.OriginalCurrency);
            Add(command, "$description", statement.Description1 ?? statement.PaymentPurpose);
            Add(command, "$purpose", statement.PaymentPurpose);
            // For the summary columns the creditor is tried first, then the debtor, then the typed
            // payment account, each field independently, so name, IBAN and BIC may come from
            // different parties.
            var summaryName = statement.CreditorName ?? statement.DebtorName ?? statement.TypedPaymentAccountName;
            var summaryIban = FormatIbanOrNull(statement.CreditorIban)
                              ?? FormatIbanOrNull(statement.DebtorIban)
                              ?? FormatIbanOrNull(statement.TypedPaymentAccount);
            var summaryBic = FormatBicOrNull(statement.CreditorBic)
                             ?? FormatBicOrNull(statement.DebtorBic)
                             ?? FormatBicOrNull(statement.TypedPaymentBankCode);
            // A dash is stored when no party provides a value, so these summary columns are never
            // NULL.
            Add(command, "$name", summaryName ?? "—");
            Add(command, "$iban", summaryIban ?? "—");
            Add(command, "$bankCode", summaryBic ?? "—");
            // Empty strings are stored as NULL so that absent optional fields look the same
            // whatever way the parser reports them.
            Add(command, "$paymentId", NullIfEmpty(statement.PaymentInformationId));
            Add(command, "$e2e", NullIfEmpty(statement.EndToEndId));
            Add(command, "$reference", NullIfEmpty(statement.AccountServicerReference));
            Add(command, "$gvc", NullIfEmpty(statement.BusinessCaseCode));
            Add(command, "$typedFlag", statement.TypedPaymentDataFlag);
            Add(command, "$typedIban", FormatIbanOrNull(statement.TypedPaymentAccount));
            Add(command, "$typedBankCode", FormatBicOrNull(statement.TypedPaymentBankCode));
            Add(command, "$statusCode", (int)statement.Status);
            Add(command, "$bookingCategory", statement.BookingCategory);
            // A missing sign is stored as NULL rather than as the integer of a default enum value.
            Add(command, "$sign", statement.Sign is FinTsTransactionSign sign ? (int)sign : null);
            Add(command, "$statementNumber", NullIfEmpty(statement.StatementNumber));
            Add(command, "$documentType", NullIfEmpty(statement.SourceDocumentType));
            Add(command, "$recordFormat", NullIfEmpty(statement.SourceRecordFormat));
            Add(command, "$recordVersion", NullIfEmpty(statement.SourceRecordVersion));
            Add(command, "$baselineReference", NullIfEmpty(statement.SourceBaselineReference));
            Add(command, "$sourceAccountIdentifier", NullIfEmpty(statement.SourceAccountIdentifier));
            Add(command, "$sourceAccountDescription", NullIfEmpty(statement.SourceAccountDescription));
            Add(command, "$debitCreditMark", statement.DebitCreditMark is FinTsTransactionSign sourceSign ? (int)sourceSign : null);
            Add(command, "$detailPieceNumber", NullIfEmpty(statement.DetailPieceNumber));
            Add(command, "$elseInformation", NullIfEmpty(statement.ElseInformation));
            Add(command, "$postingStatus", NullIfEmpty(statement.PostingStatus));
            Add(command, "$closingBalance", statement.StatementClosingBalance);
            // The round-trip "O" format keeps the offset and full precision, for example
            // 2024-03-01T08:15:00.0000000+01:00, and is parsed back with the invariant culture.
            Add(command, "$retrievedAt", retrievedAt.ToString("O", CultureInfo.InvariantCulture));
            changed += await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // Nothing is written before the commit, so cancellation at any earlier await discards the
        // whole batch.
        await transaction.CommitAsync(cancellationToken);
        return changed;
    }
#endif

}
