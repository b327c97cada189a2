/*
 * Continues a decoupled verification-of-payee authorization by sending exactly one status request
 * over the existing dialog and classifying the bank's reply. The shared continuation carries the
 * dialog session, the authorization session, the bank access profile and the last signature id.
 * The continuation must be consumed before anything is sent. A pending reply yields a fresh
 * continuation for a later call. A completed instant payment (HKIPZ) is handed to an
 * instant-payment verification continuation when an order id can be read. Every other outcome
 * closes the payment dialog. The private helpers reduce decoded segments and return codes to a
 * single authorization state or extract an order id.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using FinTs.Core;
using FinTs.Diagnostics;
using FinTs.Protocol;
using FinTs.Security.PinTan;
using FinTs.Transport.Http;

namespace FinTs.Client;

public sealed partial class FinTsKnownAccessProbe
{
    /// <summary>
    /// Collects return messages from HIRMG and HIRMS segments, and any error among them yields
    /// Rejected. More than one HIRMS answering either the authorization or the payment segment
    /// yields Blocked. A success-class message on the payment response yields Completed.
    /// </summary>
    private static FinTsVopDecoupledAuthorizationState EvaluateScaExemptExecutionResponse(FinTsDecodedMessage message, int authorizationSegmentNumber, int paymentSegmentNumber, SegmentCode paymentRequestCode)
    {
        var segmentMessages = message.Body.Where(segment => segment.Header.Code.Value == "HIRMG").SelectMany(segment => FinTsGlobalResponseCodec.Decode(segment).Messages).ToArray();
        var responses = message.Body.Where(segment => segment.Header.Code.Value == "HIRMS").Select(FinTsSegmentResponseCodec.Decode).ToArray();
        var allMessages = segmentMessages.Concat(responses.SelectMany(response => response.Messages)).ToArray();
        if (allMessages.Any(item => item.IsError)) return FinTsVopDecoupledAuthorizationState.Rejected;
        var authorizationResponses = responses.Where(response => response.ReferencedSegmentNumber == authorizationSegmentNumber).ToArray();
        var paymentResponses = responses.Where(response => response.ReferencedSegmentNumber == paymentSegmentNumber).ToArray();
        if (authorizationResponses.Length > 1 || paymentResponses.Length > 1) return FinTsVopDecoupledAuthorizationState.Blocked;
        if (paymentResponses.Length == 1 && paymentResponses[0].Messages.Any(item => item.MessageClass == FinTsReturnMessageClass.Success)) return FinTsVopDecoupledAuthorizationState.Completed;
        // The HKIPZ test sits inside the predicate, so for any other request code the array stays
        // empty and the method ends in Blocked.
        var paymentSegment = message.Body.Where(segment => paymentRequestCode.Value == "HKIPZ" && segment.Header.Code.Value == "HIIPZ" && segment.Header.Reference == paymentSegmentNumber).ToArray();
        var statusEnforcementReason = allMessages.Any(item => item.Code == "3045");
        // Pending needs both a single HIIPZ answering the payment segment and a 3045 code anywhere
        // in the reply. For example, 3045 with no matching HIIPZ still gives Blocked.
        if (paymentSegment.Length == 1 && statusEnforcementReason) return FinTsVopDecoupledAuthorizationState.Pending;
        return FinTsVopDecoupledAuthorizationState.Blocked;
    }
    /// <summary>
    /// Yields null unless exactly one HIIPZ references the payment segment and its first field
    /// holds exactly one non-empty element. Decoded text outside 1 to 99 characters is also
    /// discarded.
    /// </summary>
    private static string? TryDecodeInstantPaymentOrderId(FinTsDecodedMessage message, int paymentSegmentNumber)
    {
        var responses = message.Body.Where(segment => segment.Header.Code.Value == "HIIPZ" && segment.Header.Reference == paymentSegmentNumber).ToArray();
        if (responses.Length != 1 || responses[0].Fields.Count < 1 || responses[0].Fields[0].Elements.Count != 1 || responses[0].Fields[0].Elements[0].IsEmpty) return null;
        var value = responses[0].Fields[0].Elements[0].DecodeText();
        return value.Length is >= 1 and <= 99 ? value : null;
    }
    /// <summary>
    /// Unlike the execution check, an error here gives Blocked rather than Rejected.
    /// </summary>
    private static FinTsVopDecoupledAuthorizationState EvaluateInstantPaymentStatusResponse(FinTsDecodedMessage message, int statusRequestSegmentNumber, bool requireScopedSuccess = false)
    {
        var returnMessages = DecodeReturnMessages(message);
        if (returnMessages.Any(item => item.IsError)) return FinTsVopDecoupledAuthorizationState.Blocked;
        var response = message.Body.Where(segment => segment.Header.Code.Value == "HIIPS" && segment.Header.Reference == statusRequestSegmentNumber).ToArray();
        if (response.Length > 1) return FinTsVopDecoupledAuthorizationState.Blocked;
        // With requireScopedSuccess, the 0020 must reference the status segment itself and no 3045
        // may appear. For example, a scoped 0020 together with a 3045 falls through to Pending on
        // the next line.
        if (response.Length == 1 && returnMessages.Any(item => item.Code == "0020" && (!requireScopedSuccess || item.ReferencedSegmentNumber == statusRequestSegmentNumber))
            && (!requireScopedSuccess || !returnMessages.Any(item => item.Code == "3045"))) return FinTsVopDecoupledAuthorizationState.Completed;
        if (returnMessages.Any(item => item.Code is "3010" or "3045" or "3046" or "3070")) return FinTsVopDecoupledAuthorizationState.Pending;
        return FinTsVopDecoupledAuthorizationState.Blocked;
    }

    /// <summary>
    /// Strips all whitespace and compares case-insensitively, so "DE12 34" matches "de1234". A null
    /// or blank first value always gives false.
    /// </summary>
    private static bool SameIban(string? first, string second)
    {
        static string Normalize(string value) => new(value.Where(character => !char.IsWhiteSpace(character)).ToArray());
        return !string.IsNullOrWhiteSpace(first) && string.Equals(Normalize(first), Normalize(second), StringComparison.OrdinalIgnoreCase);
    }

    public async Task<FinTsKnownAccessProbeResult> ContinueDecoupledVopAuthorizationAsync(FinTsVopDecoupledContinuation continuation, char[] pin, bool userConfirmedStatusRequest, DateTimeOffset? now = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(continuation);
        ArgumentNullException.ThrowIfNull(pin);
        if (pin.Length == 0) throw new ArgumentException("PIN cannot be empty.", nameof(pin));
        // Only a continuation created by this same probe instance may be resumed.
        if (continuation.Owner != this) throw new InvalidOperationException("The VoP continuation belongs to another probe instance.");
        if (!userConfirmedStatusRequest) throw new InvalidOperationException("An explicit confirmation of this single status request is required.");
        var timestamp = now ?? DateTimeOffset.UtcNow;
        // Enforces the bank's polling interval: a call earlier than NextStatusRequestAt throws
        // before the continuation is consumed.
        if (continuation.NextStatusRequestAt is { } next && timestamp < next) throw new InvalidOperationException($"The next status request is not allowed before {next:O}.");
        // Consumption happens before the request is built or sent, so a later failure still leaves
        // this continuation used.
        continuation.Consume();
        var encodedStatus = continuation.AuthorizationSession.PrepareStatusRequest(timestamp, 3);
        // The signature id advances by one per request, and checked arithmetic makes an overflow
        // throw instead of wrapping.
        var signatureId = checked(continuation.LastSignatureId + 1);
        var securityContext = CreateSecurityContext(continuation.Options, continuation.BankAccessProfile.SystemId, signatureId, continuation.TanMethod.SecurityFunction);
        using var request = FinTsPinTanEnvelopeBuilder.Build(continuation.DialogSession.DialogId, continuation.DialogSession.NextMessageNumber, securityContext, [encodedStatus], pin);
        // The attempt number shown is one more than the requests already sent.
        protocolLog("APP live-vop process-S; payment-bound=true; status-request=" + (continuation.StatusRequestsSent + 1) + "; HKVPA=false; payment-segment=false");
        protocolLog(FinTsRedactedProtocolInspector.Inspect("OUT", request.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        // The request is recorded as sent before the transport call, so it stays recorded even if
        // sending throws.
        continuation.AuthorizationSession.MarkStatusRequestSent(encodedStatus);
        using var response = await transport.SendAsync(continuation.Options.Endpoint, request.Bytes, cancellationToken).ConfigureAwait(false);
        protocolLog(FinTsRedactedProtocolInspector.Inspect("IN", response.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        var decodedEnvelope = FinTsPinTanEnvelopeDecoder.Decode(response.Bytes);
        var decodedMessage = new FinTsDecodedMessage(decodedEnvelope.Header, decodedEnvelope.BusinessSegments, decodedEnvelope.Trailer);
        // Dialog id and message number are taken from the response header so the next message in
        // this dialog is numbered from the bank's reply.
        continuation.DialogSession.ApplyAuthenticatedMessageResult(decodedMessage.Header.DialogId, decodedMessage.Header.MessageNumber);
        var returnMessages = DecodeReturnMessages(decodedMessage);
        LogReturnCodes(returnMessages);
        // The authorization session interprets the return codes, and its resulting State drives
        // all branches below.
        continuation.AuthorizationSession.ApplyStatusResponse(returnMessages, DateTimeOffset.UtcNow);
        var state = continuation.AuthorizationSession.State;
        // The next security control reference follows the signature id just used, for example
        // LastSignatureId 4 gives signatureId 5 and reference 6.
        var statusContinuationSecurityControlReference = checked(signatureId + 1);
        var statusContinuationBankAccessProfile = continuation.BankAccessProfile.ApplyInitialization(null, continuation.TanMethod.SecurityFunction, statusContinuationSecurityControlReference, false, state == FinTsVopDecoupledAuthorizationState.Completed, DateTimeOffset.UtcNow);
        if (state == FinTsVopDecoupledAuthorizationState.Pending)
        {
            // The new continuation stores signatureId as its last id, so the following call signs
            // with signatureId + 1. Its transport count includes this request.
            var waitingContinuation = new FinTsVopDecoupledContinuation(this, continuation.Options, statusContinuationBankAccessProfile, continuation.DialogSession, continuation.AuthorizationSession, continuation.TanMethod, continuation.InitializationStatus, continuation.CapabilityProfile, continuation.Payment, signatureId, continuation.TransportRequests + 1);
            protocolLog($"APP live-vop process-S-response=pending; next-status-at={waitingContinuation.NextStatusRequestAt:O}; continuation=ready");
            return new FinTsKnownAccessProbeResult(continuation.InitializationStatus, null, continuation.CapabilityProfile, statusContinuationBankAccessProfile, continuation.TransportRequests + 1, true, StrongCustomerAuthenticationCompleted: false, VopAuthorizationState: state, VopDecoupledContinuation: waitingContinuation, VopAuthorizationReturnMessages: returnMessages);
        }

        // This path applies to an instant payment (HKIPZ), in a payment dialog or in the dialog
        // opened for an order confirmed after a payee mismatch. A confirmed approval there is not
        // final until the bank's verification step finishes.
        var isScaExemptExecution = continuation.Payment.RequestCode.Value == "HKIPZ";
        // For HKIPZ, a completed authorization is downgraded to Pending. If no order id can be
        // read, the flow falls through and finishes the dialog with that Pending state.
        if (isScaExemptExecution && state == FinTsVopDecoupledAuthorizationState.Completed)
        {
            state = FinTsVopDecoupledAuthorizationState.Pending;
            // The order id is looked up against the status request's own segment number, not the
            // original payment segment.
            var orderIdentifier = TryDecodeInstantPaymentOrderId(decodedMessage, encodedStatus.Header.Number);
            if (orderIdentifier is not null)
            {
                var verification = new FinTsInstantPaymentVerificationContinuation(this, continuation.Options, statusContinuationBankAccessProfile, continuation.DialogSession, continuation.TanMethod, continuation.InitializationStatus, continuation.CapabilityProfile, continuation.Payment, orderIdentifier, signatureId, continuation.TransportRequests + 1, true);
                return new FinTsKnownAccessProbeResult(continuation.InitializationStatus, null, continuation.CapabilityProfile, statusContinuationBankAccessProfile, verification.TransportRequests, false, StrongCustomerAuthenticationCompleted: true, VopAuthorizationState: state, VopAuthorizationReturnMessages: returnMessages, InstantPaymentVerificationContinuation: verification, InstantPaymentOrderId: orderIdentifier);
            }
        }

        // The final profile is derived from the status-continuation profile, again with reference
        // signatureId + 1, and marks completion only when the state is Completed.
        var finalBankAccessProfile = statusContinuationBankAccessProfile.ApplyInitialization(null, continuation.TanMethod.SecurityFunction, checked(signatureId + 1), true, state == FinTsVopDecoupledAuthorizationState.Completed, DateTimeOffset.UtcNow);
        var result = new FinTsKnownAccessProbeResult(continuation.InitializationStatus, null, continuation.CapabilityProfile, finalBankAccessProfile, continuation.TransportRequests + 1, false, StrongCustomerAuthenticationCompleted: state == FinTsVopDecoupledAuthorizationState.Completed, VopAuthorizationState: state, VopAuthorizationReturnMessages: returnMessages);
        // Closing the dialog receives the completion flag and a flag that is false for instant
        // payments. It returns the result built above, possibly adjusted by the closing exchange.
        return await FinishPaymentDialogOperationAsync(continuation.Options, continuation.DialogSession, continuation.TanMethod, pin, result, state == FinTsVopDecoupledAuthorizationState.Completed, !isScaExemptExecution, cancellationToken).ConfigureAwait(false);
    }
}
