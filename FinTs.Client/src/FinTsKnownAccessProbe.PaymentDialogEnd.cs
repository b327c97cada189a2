/*
 * Ends an open FinTS PIN/TAN dialog. It builds a signed dialog-end message, logs the redacted
 * outbound and inbound bytes, sends the message over the transport and evaluates the bank's reply
 * against the session. The session is marked as having sent the end before the network call is
 * awaited. The returned result is a copy carrying the dialog-end status, a profile advanced past
 * the used signature id and one more transport request.
 */
using FinTs.Core;
using FinTs.Diagnostics;
using FinTs.Protocol;
using FinTs.Security.PinTan;
using FinTs.Transport.Http;

namespace FinTs.Client;

public sealed partial class FinTsKnownAccessProbe
{
    private async Task<FinTsKnownAccessProbeResult>
        SendPaymentDialogEndAsync(
            FinTsReadOnlyProbeOptions options,
            FinTsDialogSession session,
            FinTsTanMethodCapability method,
            char[] pin,
            FinTsKnownAccessProbeResult result,
            bool scaCompleted,
            CancellationToken cancellationToken)
    {
        var profile = result.BankAccessProfile;
        // This message uses the profile's next signature id. The updated profile later stores
        // signatureId + 1, so 7 here leaves 8 for the next message, and checked makes an overflow
        // throw instead of wrapping.
        long signatureId = profile.NextSignatureId;
        FinTsDialogEndPlan dialogEndPlan =
            session.PrepareDialogEnd();
        FinTsPinTanSecurityContext securityContext =
            CreateSecurityContext(
                options,
                profile.SystemId,
                signatureId,
                method.SecurityFunction);

        // Dialog id and message number come from the session's plan, and the single business
        // segment is the encoded dialog end. The using disposes the request when the method exits.
        using var request = FinTsPinTanEnvelopeBuilder.Build(
            dialogEndPlan.DialogId,
            dialogEndPlan.MessageNumber,
            securityContext,
            [FinTsDialogEndCodec.Encode(
                new FinTsDialogEnd(
                    3,
                    dialogEndPlan.DialogId))],
            pin);

        protocolLog(
            FinTsRedactedProtocolInspector.Inspect(
                    "OUT",
                    request.Bytes,
                    DateTimeOffset.UtcNow)
                .ToCopyableText());

        // This runs before the send is awaited, so the session records the end even if the
        // transport throws or is cancelled.
        session.MarkDialogEndSent(dialogEndPlan);

        using var responseBytes =
            await transport.SendAsync(
                    options.Endpoint,
                    request.Bytes,
                    cancellationToken)
                .ConfigureAwait(false);

        protocolLog(
            FinTsRedactedProtocolInspector.Inspect(
                    "IN",
                    responseBytes.Bytes,
                    DateTimeOffset.UtcNow)
                .ToCopyableText());

        var decodedEnvelope =
            FinTsPinTanEnvelopeDecoder.Decode(
                responseBytes.Bytes);

        var decoded = new FinTsDecodedMessage(
            decodedEnvelope.Header,
            decodedEnvelope.BusinessSegments,
            decodedEnvelope.Trailer);

        FinTsDialogEndEvaluation evaluation =
            FinTsDialogEndResponseEvaluator
                .Evaluate(
                    session,
                    decoded);

        LogReturnCodes(
            evaluation.ReturnMessages,
            null);

        var profileAfterDialogEnd =
            profile.ApplyInitialization(
                null,
                method.SecurityFunction,
                checked(signatureId + 1),
                completed: true,
                strongCustomerAuthenticationSucceeded: scaCompleted,
                receivedAt: DateTimeOffset.UtcNow);

        // The with expression copies result and changes only these three properties. The checked
        // increment throws on overflow.
        return result with
        {
            DialogEndStatus = evaluation.Status,
            BankAccessProfile = profileAfterDialogEnd,
            TransportRequests = checked(result.TransportRequests + 1)
        };
    }

    /// <summary>
    /// A fixed 30-second limit shared across the partial class.
    /// </summary>
    private static readonly TimeSpan MaximumAutomaticVopPollingDelay =
        TimeSpan.FromSeconds(30);
}
