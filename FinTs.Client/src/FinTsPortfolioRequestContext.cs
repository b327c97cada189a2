/*
 * Holds the state of one depot portfolio request: the segment version, the entry limit, the
 * continuation token, the pages completed and the portfolios gathered so far.
 */
using FinTs.Core;
using FinTs.Protocol;

namespace FinTs.Client;

internal sealed record FinTsPortfolioRequestContext(
    int AccountIndex,
    int SegmentVersion,
    FinTsLegacyAccountIdentifier Depot,
    bool SupportsMaximumEntries,
    int? MaximumEntries,
    string? ContinuationToken,
    int PagesCompleted,
    IReadOnlyList<FinTsPortfolioSummary> Portfolios);
