/*
 * Result record for a PIN/TAN follow-up after VoP, holding a status, the payment fingerprint,
 * optional requests, encoded business segments and a reason.
 */
using FinTs.Protocol;

namespace FinTs.Core;

public sealed record FinTsVopPinTanFollowUpMessagePreparation(
    FinTsVopPinTanFollowUpStatus Status,
    string PaymentFingerprint,
    FinTsVopAuthorizationRequest? AuthorizationRequest,
    FinTsSepaCreditTransferRequest? PaymentRequest,
    FinTsTanRequest? TanRequest,
    IReadOnlyList<FinTsEncodedSegment> BusinessSegments,
    string Reason)
{
    public bool IsPrepared => Status == FinTsVopPinTanFollowUpStatus.Prepared;
}
