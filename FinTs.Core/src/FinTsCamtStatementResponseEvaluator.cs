/*
 * Turns a decoded response to a CAMT statement request into a status, per-segment summaries and
 * the bank's return messages. Evaluate first gathers every return message, then settles the status
 * in a fixed order: any error rejects, then an authentication continuation, then decoding of the
 * statement segments, then the 3040 check, and finally success or no entries. Summarize reduces
 * each decoded statement segment to counts, a date range and its transactions by parsing every
 * booked and pending document.
 */
using FinTs.Protocol;

namespace FinTs.Core;

public static class FinTsCamtStatementResponseEvaluator
{
    public static FinTsCamtStatementEvaluation Evaluate(FinTsDecodedMessage response)
    {
        ArgumentNullException.ThrowIfNull(response);

        // Global (HIRMG) and segment (HIRMS) messages need different codecs but are merged into
        // one array, kept in segment order, which every returned evaluation carries.
        var responses = response.Body
            .Where(static segment => segment.Header.Code.Value is "HIRMG" or "HIRMS")
            .SelectMany(static segment => segment.Header.Code.Value == "HIRMG"
                ? FinTsGlobalResponseCodec.Decode(segment).Messages
                : FinTsSegmentResponseCodec.Decode(segment).Messages)
            .ToArray();
        // Errors are checked before any statement segment is decoded, so a rejected response never
        // reaches the CAMT parsing or its format exceptions.
        if (responses.Any(static item => item.IsError))
        {
            return new FinTsCamtStatementEvaluation(
                FinTsCamtStatementEvaluationStatus.Rejected,
                Array.Empty<FinTsCamtStatementSummary>(),
                responses);
        }

        if (FinTsScaReturnCodeClassifier.RequiresContinuation(responses))
        {
            return new FinTsCamtStatementEvaluation(
                FinTsCamtStatementEvaluationStatus.StrongCustomerAuthenticationRequired,
                Array.Empty<FinTsCamtStatementSummary>(),
                responses);
        }

        FinTsCamtStatementSummary[] summaries;
        try
        {
            // Each HICAZ segment yields one summary; a response without such segments gives an
            // empty array rather than failing.
            summaries = response.Body
                .Where(static segment => segment.Header.Code.Value == "HICAZ")
                .Select(FinTsCamtStatementResponseCodec.Decode)
                .Select(Summarize)
                .ToArray();
        }
        catch (InvalidDataException exception)
        {
            // Parsing failures are rethrown as a syntax error that reports the segment number of
            // the message header.
            throw new FinTsSyntaxException(
                "Invalid CAMT.052 response: " + exception.Message,
                response.Header.SegmentNumber);
        }

        // Only the first 3040 message counts, and its first non-blank parameter is the point to
        // resume from; a 3040 without one yields Incomplete, and in both cases the summaries
        // decoded so far are still returned.
        var continuation = responses.FirstOrDefault(static item => item.Code == "3040");
        var resumption = continuation?.Parameters.FirstOrDefault(static parameter => !string.IsNullOrWhiteSpace(parameter));

        if (continuation is not null && resumption is null)
        {
            return new FinTsCamtStatementEvaluation(
                FinTsCamtStatementEvaluationStatus.Incomplete,
                summaries,
                responses);
        }

        if (resumption is not null)
        {
            return new FinTsCamtStatementEvaluation(
                FinTsCamtStatementEvaluationStatus.Partial,
                summaries,
                responses,
                resumption);
        }

        if (summaries.Length > 0)
        {
            return new FinTsCamtStatementEvaluation(
                FinTsCamtStatementEvaluationStatus.Succeeded,
                summaries,
                responses);
        }

        // Nothing was decoded: codes 3010 or 3020 mark an explicit no-data answer, anything else
        // is a bare acknowledgement and still counts as Succeeded.
        return new FinTsCamtStatementEvaluation(
            responses.Any(static item => item.Code is "3010" or "3020")
                ? FinTsCamtStatementEvaluationStatus.NoEntries
                : FinTsCamtStatementEvaluationStatus.Succeeded,
            Array.Empty<FinTsCamtStatementSummary>(),
            responses);
    }

    private static FinTsCamtStatementSummary Summarize(FinTsCamtStatementResponse response)
    {
        static FinTsCamtDocumentSummary Parse(
            ReadOnlyMemory<byte> document,
            FinTsCamtBookingStatus bookingStatus) =>
            FinTsCamt052SummaryParser.Parse(document, bookingStatus);

        // Document counts come from the raw lists and entry counts from the parsed summaries, kept
        // apart by booking status; e.g. two booked documents with 3 and 2 entries and one pending
        // with 1 entry give 2, 1, 5 and 1.
        var booked = response.BookedDocuments.Select(document =>
            Parse(document, FinTsCamtBookingStatus.Booked)).ToArray();
        var pending = response.PendingDocuments.Select(document =>
            Parse(document, FinTsCamtBookingStatus.Pending)).ToArray();
        // Missing earliest or latest dates are dropped before taking the minimum and maximum, so
        // the range is null only when no document reported any date.
        var dates = booked.Concat(pending)
            .SelectMany(static item => new DateOnly?[] { item.EarliestDate, item.LatestDate })
            .Where(static item => item.HasValue)
            .Select(static item => item!.Value)
            .ToArray();
        return new FinTsCamtStatementSummary(
            response.Format,
            response.BookedDocuments.Count,
            response.PendingDocuments.Count,
            booked.Sum(static item => item.Entries),
            pending.Sum(static item => item.Entries),
            dates.Length == 0 ? null : dates.Min(),
            dates.Length == 0 ? null : dates.Max(),
            booked.Concat(pending).SelectMany(static item => item.Transactions).ToArray());
    }
}
