using FinTs.Protocol;
using Microsoft.Data.Sqlite;

namespace Finance.Manager;

public sealed partial class FinanceDataStore
{
    /// <summary>
    /// Shared run query that counts each run's entries and its error entries. Callers add ORDER BY
    /// and LIMIT, and must bind $error, which LoadRunsAsync does.
    /// </summary>
    private const string RunSelect = """
        SELECT r.id, r.support_id, r.started_at, r.completed_at, r.operation, r.bank_code,
               r.institution_name, r.state, r.summary, r.payment_order_id, r.transaction_id,
               (SELECT COUNT(*) FROM bank_protocol_entries e WHERE e.run_id = r.id),
               (SELECT COUNT(*) FROM bank_protocol_entries e WHERE e.run_id = r.id AND e.severity = $error)
        FROM bank_protocol_runs r
        """;

    /// <summary>
    /// Stores the run as given (a later call for the same run id updates its end, state and
    /// summary and fills in links and bank data still missing) and appends the entry as the run's
    /// next one.
    /// </summary>
    public async Task SaveBankProtocolEntryAsync(BankProtocolRun run, BankProtocolEntry entry, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(entry);
        await using var connection = await OpenAsync(cancellationToken);
        // The run upsert and the entry insert commit together. Disposing the transaction without
        // reaching CommitAsync rolls both back, so no entry is stored without its run.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        // On a repeated id, completed_at, state and summary always take the new values, even null.
        // Bank code and institution keep the first non-null value stored. Payment order and
        // transaction ids take a new non-null value and otherwise keep the old one. Support id,
        // start time and operation stay as first inserted.
        await ExecuteAsync(
            connection, transaction,
            """
            INSERT INTO bank_protocol_runs
                (id, support_id, started_at, completed_at, operation, bank_code, institution_name, state,
                 summary, payment_order_id, transaction_id)
            VALUES ($id, $supportId, $startedAt, $completedAt, $operation, $bankCode, $institution, $state,
                    $summary, $paymentOrderId, $transactionId)
            ON CONFLICT(id) DO UPDATE SET
                completed_at = excluded.completed_at, state = excluded.state, summary = excluded.summary,
                bank_code = COALESCE(bank_code, excluded.bank_code),
                institution_name = COALESCE(institution_name, excluded.institution_name),
                payment_order_id = COALESCE(excluded.payment_order_id, payment_order_id),
                transaction_id = COALESCE(excluded.transaction_id, transaction_id);
            """,
            cancellationToken,
            ("$id", run.Id),
            ("$supportId", run.SupportId),
            ("$startedAt", Stamp(run.StartedAt)),
            ("$completedAt", Stamp(run.CompletedAt)),
            ("$operation", run.Operation),
            ("$bankCode", run.BankCode),
            ("$institution", run.InstitutionName),
            ("$state", (int)run.State),
            ("$summary", run.Summary),
            ("$paymentOrderId", run.PaymentOrderId),
            ("$transactionId", run.TransactionId));
        // Sequence numbers count from 1 per run. If a run already has entries 1 to 3, this entry
        // gets 4. The number is computed inside the same transaction as the run upsert.
        await ExecuteAsync(
            connection, transaction,
            """
            INSERT INTO bank_protocol_entries (run_id, sequence, occurred_at, channel, severity, customer_text, technical_text)
            VALUES ($run, (SELECT COALESCE(MAX(sequence), 0) + 1 FROM bank_protocol_entries WHERE run_id = $run),
                    $occurredAt, $channel, $severity, $customerText, $technicalText);
            """,
            cancellationToken,
            ("$run", run.Id),
            ("$occurredAt", Stamp(entry.OccurredAt)),
            ("$channel", (int)entry.Channel),
            ("$severity", (int)entry.Severity),
            ("$customerText", entry.CustomerText),
            ("$technicalText", entry.TechnicalText));
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Stores one return message of the bank for its run.
    /// </summary>
    public async Task SaveBankFeedbackAsync(StoredBankFeedback feedback, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(feedback);
        await using var connection = await OpenAsync(cancellationToken);
        // A single insert, so no transaction is opened.
        await ExecuteAsync(
            connection, null,
            """
            INSERT INTO bank_feedback
                (run_id, occurred_at, scope, response_segment_number, referenced_segment_number, code,
                 message_class, reference, text, parameter_count, normalized_text, fingerprint)
            VALUES ($run, $occurredAt, $scope, $responseSegment, $referencedSegment, $code,
                    $messageClass, $reference, $text, $parameterCount, $normalizedText, $fingerprint);
            """,
            cancellationToken,
            ("$run", feedback.RunId),
            ("$occurredAt", Stamp(feedback.OccurredAt)),
            ("$scope", (int)feedback.Scope),
            ("$responseSegment", feedback.ResponseSegmentNumber),
            ("$referencedSegment", feedback.ReferencedSegmentNumber),
            ("$code", feedback.Code),
            ("$messageClass", (int)feedback.MessageClass),
            ("$reference", feedback.Reference),
            ("$text", feedback.Text),
            ("$parameterCount", feedback.ParameterCount),
            ("$normalizedText", feedback.NormalizedText),
            ("$fingerprint", feedback.Fingerprint));
    }

    /// <summary>
    /// The newest runs first, at most limit of them.
    /// </summary>
    public async Task<IReadOnlyList<BankProtocolRun>> LoadBankProtocolRunsAsync(int limit, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // Runs with the same start time are ordered by id ascending, so the order is repeatable.
        return await LoadRunsAsync(connection, $"{RunSelect} ORDER BY r.started_at DESC, r.id LIMIT $limit;", limit, cancellationToken);
    }

    /// <summary>
    /// Every run, newest first, with its entries in order and its bank feedback.
    /// </summary>
    public async Task<IReadOnlyList<BankProtocolCase>> LoadAllBankProtocolCasesAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // No limit is passed, so $limit is left unbound; this SQL has no LIMIT clause.
        var runs = await LoadRunsAsync(connection, $"{RunSelect} ORDER BY r.started_at DESC, r.id;", null, cancellationToken);
        var entries = new List<BankProtocolEntry>();
        await using (var command = connection.CreateCommand())
        {
            // The ordering matters. ToLookup keeps source order within each group, so every case
            // receives its entries in sequence order.
            command.CommandText = """
                SELECT id, run_id, sequence, occurred_at, channel, severity, customer_text, technical_text
                FROM bank_protocol_entries ORDER BY run_id, sequence;
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                entries.Add(new BankProtocolEntry(
                    reader.GetInt64(0), reader.GetString(1), reader.GetInt32(2), Stamp(reader, 3)!.Value,
                    (DiagnosticProtocolChannel)reader.GetInt32(4), (BankProtocolSeverity)reader.GetInt32(5),
                    reader.GetString(6), reader.GetString(7)));
            }
        }

        var feedback = new List<StoredBankFeedback>();
        await using (var command = connection.CreateCommand())
        {
            // Feedback is ordered by time with id as a tie-break, and ToLookup below keeps that
            // order per run.
            command.CommandText = """
                SELECT id, run_id, occurred_at, scope, response_segment_number, referenced_segment_number, code,
                       message_class, reference, text, parameter_count, normalized_text, fingerprint
                FROM bank_feedback ORDER BY occurred_at, id;
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Segment numbers are optional and come back as null when the column is NULL.
                feedback.Add(new StoredBankFeedback(
                    reader.GetInt64(0), reader.GetString(1), Stamp(reader, 2)!.Value,
                    (FinTsReturnMessageScope)reader.GetInt32(3),
                    reader.IsDBNull(4) ? null : reader.GetInt32(4),
                    reader.IsDBNull(5) ? null : reader.GetInt32(5),
                    reader.GetString(6), (FinTsReturnMessageClass)reader.GetInt32(7), Text(reader, 8),
                    reader.GetString(9), reader.GetInt32(10), reader.GetString(11), reader.GetString(12)));
            }
        }

        // Looking up a run with no entries or feedback yields an empty sequence rather than
        // failing. Entries and feedback whose run is not in the list are dropped.
        var entriesByRun = entries.ToLookup(entry => entry.RunId);
        var feedbackByRun = feedback.ToLookup(item => item.RunId);
        return runs
            .Select(run => new BankProtocolCase(run, entriesByRun[run.Id].ToArray(), feedbackByRun[run.Id].ToArray()))
            .ToArray();
    }

    /// <summary>
    /// Warnings and errors of the bank that recurred at least minimumOccurrences times, grouped by
    /// their fingerprint (bank, operation, code and normalized text), newest first. Successful runs
    /// of the same bank and operation that started after the last occurrence are counted.
    /// </summary>
    public async Task<IReadOnlyList<BankFeedbackPatternSummary>> LoadBankFeedbackPatternsAsync(
        int minimumOccurrences,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Rows are grouped only by fingerprint. The grouping relies on bank, operation, code and
        // normalized text being equal within a fingerprint. MAX picks one non-null institution
        // name per group. The success count includes only runs that started strictly after the
        // last occurrence. A NULL bank code never equals anything, so such patterns always count 0
        // successes.
        command.CommandText = """
            WITH patterns AS (
                SELECT r.bank_code AS bank_code, MAX(r.institution_name) AS institution_name,
                       r.operation AS operation, f.code AS code, f.normalized_text AS normalized_text,
                       COUNT(*) AS occurrences, MIN(f.occurred_at) AS first_seen, MAX(f.occurred_at) AS last_seen
                FROM bank_feedback f JOIN bank_protocol_runs r ON r.id = f.run_id
                WHERE f.message_class IN ($warning, $error)
                GROUP BY f.fingerprint
                HAVING COUNT(*) >= $minimum)
            SELECT p.bank_code, p.institution_name, p.operation, p.code, p.normalized_text, p.occurrences,
                   p.first_seen, p.last_seen,
                   (SELECT COUNT(*) FROM bank_protocol_runs s
                    WHERE s.bank_code = p.bank_code AND s.operation = p.operation
                      AND s.state = $succeeded AND s.started_at > p.last_seen)
            FROM patterns p ORDER BY p.last_seen DESC;
            """;
        // Only warning and error return messages form patterns; other classes are excluded.
        Add(command, "$warning", (int)FinTsReturnMessageClass.Warning);
        Add(command, "$error", (int)FinTsReturnMessageClass.Error);
        Add(command, "$minimum", minimumOccurrences);
        Add(command, "$succeeded", (int)BankProtocolRunState.Succeeded);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var patterns = new List<BankFeedbackPatternSummary>();
        while (await reader.ReadAsync(cancellationToken))
        {
            patterns.Add(new BankFeedbackPatternSummary(
                Text(reader, 0)!, Text(reader, 1)!, reader.GetString(2), reader.GetString(3), reader.GetString(4),
                reader.GetInt32(5), Stamp(reader, 6)!.Value, Stamp(reader, 7)!.Value, reader.GetInt32(8)));
        }

        return patterns;
    }

    private static async Task<IReadOnlyList<BankProtocolRun>> LoadRunsAsync(
        SqliteConnection connection,
        string sql,
        int? limit,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // This $error is the protocol entry severity used by RunSelect. It is a different enum
        // from the return message class bound in the pattern query.
        Add(command, "$error", (int)BankProtocolSeverity.Error);
        // $limit is bound only when the SQL contains LIMIT. In SQLite a negative LIMIT means no
        // upper bound.
        if (limit is not null)
            Add(command, "$limit", limit);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var runs = new List<BankProtocolRun>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // Bank code and institution may be unknown for a run; the views fall back on them.
            runs.Add(new BankProtocolRun(
                reader.GetString(0), reader.GetString(1), Stamp(reader, 2)!.Value, Stamp(reader, 3),
                reader.GetString(4), Text(reader, 5)!, Text(reader, 6)!, (BankProtocolRunState)reader.GetInt32(7),
                reader.GetString(8), Long(reader, 9), Text(reader, 10)!, reader.GetInt32(11), reader.GetInt32(12)));
        }

        return runs;
    }
}
