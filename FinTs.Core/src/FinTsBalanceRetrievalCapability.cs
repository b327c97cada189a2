/*
 * Immutable balance-query parameters: version, order and signature limits, optional security
 * class.
 */
namespace FinTs.Core;

public sealed record FinTsBalanceRetrievalCapability(
    int SegmentVersion,
    int MaximumOrdersPerMessage,
    int MinimumSignatures,
    int? SecurityClass);
