using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>
/// Balances are empty unless Status is Succeeded; return messages are always kept.
/// </summary>
public sealed record FinTsBalanceEvaluation(
    FinTsBalanceEvaluationStatus Status,
    IReadOnlyList<FinTsBalanceResponse> Balances,
    IReadOnlyList<FinTsReturnMessage> ReturnMessages);
