/*
 * Classifies a decoded bank response to a balance query. It first gathers every return message
 * from HIRMG and HIRMS segments, then picks a status in a fixed order: any error rejects,
 * otherwise a continuation-requiring SCA code stops, otherwise HISAL segments are decoded as
 * balances.
 */
using FinTs.Protocol;

namespace FinTs.Core;

public static class FinTsBalanceResponseEvaluator
{
    public static FinTsBalanceEvaluation Evaluate(
        FinTsDecodedMessage response)
    {
        ArgumentNullException.ThrowIfNull(response);

        // Messages keep body order; global ones go through the global codec and segment ones
        // through the segment codec.
        var returnMessages = response.Body
            .Where(segment =>
                segment.Header.Code.Value is "HIRMG" or "HIRMS")
            .SelectMany(segment =>
                segment.Header.Code.Value == "HIRMG"
                    ? FinTsGlobalResponseCodec.Decode(segment).Messages
                    : FinTsSegmentResponseCodec.Decode(segment).Messages)
            .ToArray();

        // Checked before SCA, so an error wins even alongside an SCA code or HISAL segments.
        if (returnMessages.Any(item => item.IsError))
        {
            return new(
                FinTsBalanceEvaluationStatus.Rejected,
                Array.Empty<FinTsBalanceResponse>(),
                returnMessages);
        }

        if (FinTsScaReturnCodeClassifier.RequiresContinuation(returnMessages))
        {
            return new(
                FinTsBalanceEvaluationStatus.StrongCustomerAuthenticationRequired,
                Array.Empty<FinTsBalanceResponse>(),
                returnMessages);
        }

        var balances = response.Body
            .Where(segment => segment.Header.Code.Value == "HISAL")
            .Select(FinTsBalanceResponseCodec.Decode)
            .ToArray();

        // No error and no HISAL segment means the bank gave no definite answer, so Incomplete.
        return new(
            balances.Length == 0
                ? FinTsBalanceEvaluationStatus.Incomplete
                : FinTsBalanceEvaluationStatus.Succeeded,
            balances,
            returnMessages);
    }
}
