/*
 * Holds the state of one MT940 statement request: the account, an optional date range, the entry
 * limit, the continuation token, the pages completed and the statements gathered so far.
 */
using FinTs.Core;
using FinTs.Protocol;

namespace FinTs.Client;

internal sealed record FinTsMt940StatementRequestContext(
    int AccountIndex,
    int SegmentVersion,
    FinTsBalanceAccountReference Account,
    DateOnly? FromDate,
    DateOnly? ToDate,
    bool SupportsMaximumEntries,
    int? MaximumEntries,
    string? ContinuationToken,
    int PagesCompleted,
    IReadOnlyList<FinTsCamtStatementSummary> Statements);
