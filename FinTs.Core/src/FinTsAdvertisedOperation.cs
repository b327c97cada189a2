/*
 * Immutable pair of an operation's request segment code and its versions.
 */
using FinTs.Protocol;

namespace FinTs.Core;

public sealed record FinTsAdvertisedOperation(
    SegmentCode RequestCode,
    IReadOnlyList<int> Versions);
