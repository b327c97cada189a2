/*
 * Outcome of checking one bank reply for a frozen payment; response, evaluation and challenge may
 * be null when checking stopped early.
 */
using FinTs.Protocol;

namespace FinTs.Core;

public sealed record FinTsVopBankResponseEvaluation(
    FinTsVopBankResponseEvaluationStatus Status,
    string PaymentFingerprint,
    FinTsVopCheckResponse? VopResponse,
    FinTsVopResponseEvaluation? VopEvaluation,
    FinTsTanResponse? TanChallenge,
    IReadOnlyList<FinTsReturnMessage> ReturnMessages,
    string Reason)
{
    public bool IsEvaluated => Status == FinTsVopBankResponseEvaluationStatus.Evaluated;
}
