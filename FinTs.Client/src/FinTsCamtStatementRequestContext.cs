using FinTs.Core;
using FinTs.Protocol;

namespace FinTs.Client;

/// <summary>
/// Immutable paging state for a camt.052 statement fetch; each page yields a new copy with the next
/// continuation token and accumulated statements. AllowMt940Fallback lets a bank without camt.052
/// be asked with HKKAZ instead.
/// </summary>
internal sealed record FinTsCamtStatementRequestContext(
    int AccountIndex,
    FinTsBalanceAccountReference Account,
    string Format,
    DateOnly? FromDate,
    DateOnly? ToDate,
    bool AllowMt940Fallback,
    bool SupportsMaximumEntries,
    int? MaximumEntries,
    string? ContinuationToken,
    int PagesCompleted,
    IReadOnlyList<FinTsCamtStatementSummary> Statements);
