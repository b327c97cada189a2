using System.Buffers;
using System.Buffers.Text;
using System.Runtime.CompilerServices;

namespace FinTs.Protocol;

/// <summary>
/// Represents a HIKAZ statement request.
/// </summary>
public sealed record FinTsMt940StatementRequest(
    int SegmentNumber,
    int SegmentVersion,
    FinTsBalanceAccountReference Account,
    bool AllAccounts,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    int? MaximumEntries = null,
    string? ContinuationToken = null);
