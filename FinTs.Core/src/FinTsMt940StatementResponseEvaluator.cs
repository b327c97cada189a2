/*
 * Turns a decoded bank response to an MT940 statement request into an evaluation holding a status,
 * parsed statement summaries, the return messages and an optional value taken from a 3040 message.
 * Messages from HIRMG and HIRMS segments are collected first, and any error or required
 * continuation ends evaluation before statement data is parsed. Otherwise each HIKAZ segment
 * yields a booked summary, plus a pending one when pending data has content. Code 3040 then
 * selects Incomplete or Partial, and only after that do parsed statements or codes 3010/3020
 * decide between Succeeded and NoEntries.
 */
using FinTs.Protocol;

namespace FinTs.Core;

public static class FinTsMt940StatementResponseEvaluator
{
    public static FinTsCamtStatementEvaluation Evaluate(FinTsDecodedMessage response)
    {
        ArgumentNullException.ThrowIfNull(response);

        // Global and segment return messages go into one array, so every later check sees each
        // code whichever segment type carried it.
        var returnMessages = response.Body
            .Where(static segment => segment.Header.Code.Value is "HIRMG" or "HIRMS")
            .SelectMany(static segment => segment.Header.Code.Value == "HIRMG"
                ? FinTsGlobalResponseCodec.Decode(segment).Messages
                : FinTsSegmentResponseCodec.Decode(segment).Messages)
            .ToArray();

        // The error check comes first, so HIKAZ data is never parsed once any message is an error
        // and the statement list stays empty.
        if (returnMessages.Any(static item => item.IsError))
        {
            return new FinTsCamtStatementEvaluation(
                FinTsCamtStatementEvaluationStatus.Rejected,
                [],
                returnMessages,
                null);
        }

        // Because this check follows the error check, a response with both an error and a
        // continuation signal is Rejected.
        if (FinTsScaReturnCodeClassifier.RequiresContinuation(returnMessages))
        {
            return new FinTsCamtStatementEvaluation(
                FinTsCamtStatementEvaluationStatus.StrongCustomerAuthenticationRequired,
                [],
                returnMessages,
                null);
        }

        FinTsCamtStatementSummary[] statements;
        try
        {
            // Summaries follow HIKAZ segment order in the body, with the booked summary before the
            // pending one for each segment.
            statements = response.Body
                .Where(static segment => segment.Header.Code.Value == "HIKAZ")
                .Select(FinTsMt940StatementResponseCodec.Decode)
                .SelectMany(static item =>
                {
                    var values = new List<FinTsCamtStatementSummary>
                    {
                        FinTsMt940Parser.Parse(item.BookedData, FinTsCamtBookingStatus.Booked)
                    };

                    // The pattern rejects both null and empty pending data, so a segment without
                    // pending content yields exactly one summary.
                    if (item.PendingData is { IsEmpty: false } pendingData)
                    {
                        values.Add(FinTsMt940Parser.Parse(pendingData, FinTsCamtBookingStatus.Pending));
                    }

                    return values;
                })
                .ToArray();
        }
        catch (InvalidDataException exception)
        {
            // The exception carries the segment number from the response header, not the number of
            // the HIKAZ segment that failed to parse.
            throw new FinTsSyntaxException($"Invalid MT940 response: {exception.Message}", response.Header.SegmentNumber);
        }

        var partialError = returnMessages.FirstOrDefault(static item => item.Code == "3040");
        // Only the first 3040 message counts, and its first non-blank parameter becomes the value;
        // for example, parameters "" and "x1" yield "x1", while all-blank parameters yield null
        // and lead to Incomplete.
        var tanChallenge = partialError?.Parameters.FirstOrDefault(static parameter =>
            !string.IsNullOrWhiteSpace(parameter));
        if (partialError is not null && tanChallenge is null)
        {
            return new FinTsCamtStatementEvaluation(
                FinTsCamtStatementEvaluationStatus.Incomplete,
                statements,
                returnMessages,
                null);
        }

        if (tanChallenge is not null)
        {
            return new FinTsCamtStatementEvaluation(
                FinTsCamtStatementEvaluationStatus.Partial,
                statements,
                returnMessages,
                tanChallenge);
        }

        // Statements alone are enough for Succeeded, even when a 3010 or 3020 message is also
        // present.
        if (statements.Length > 0)
        {
            return new FinTsCamtStatementEvaluation(
                FinTsCamtStatementEvaluationStatus.Succeeded,
                statements,
                returnMessages,
                null);
        }

        // With no statements, a 3010 or 3020 message gives NoEntries, and any other message set
        // gives an empty Succeeded.
        var hasNoStatements = returnMessages.Any(static item => item.Code is "3010" or "3020");
        var status = hasNoStatements
            ? FinTsCamtStatementEvaluationStatus.NoEntries
            : FinTsCamtStatementEvaluationStatus.Succeeded;
        return new FinTsCamtStatementEvaluation(status, [], returnMessages, null);
    }
}
