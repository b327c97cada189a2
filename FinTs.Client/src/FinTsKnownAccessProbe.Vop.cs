using FinTs.Core;
using FinTs.Diagnostics;
using FinTs.Protocol;
using FinTs.Security.PinTan;

namespace FinTs.Client;

public sealed partial class FinTsKnownAccessProbe
{
    /// <summary>
    /// Binds the bank's HITAN challenge of <paramref name="response"/> to a new SCA session and
    /// keeps the open dialog in a single-use continuation.
    /// </summary>
    private FinTsTanContinuation CreateTanContinuation(
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile profile,
        FinTsDialogSession session,
        FinTsTanMethodCapability method,
        FinTsInitializationEvaluationStatus initializationStatus,
        FinTsCapabilityProfile capabilities,
        long signatureId,
        FinTsDecodedMessage response,
        FinTsTanContinuationPurpose purpose,
        int transportRequestsBeforeContinuation = 1,
        FinTsCamtStatementRequestContext? statementContext = null,
        FinTsMt940StatementRequestContext? mt940StatementContext = null,
        FinTsPortfolioRequestContext? portfolioRequestContext = null,
        FinTsFrozenPaymentEnvelope? vopPayment = null,
        IReadOnlyList<FinTsEncodedSegment>? vopPaymentTanSegments = null)
    {
        // SingleOrDefault throws when the body holds more than one HITAN segment. A missing HITAN
        // yields null and hits the explicit throw. Either way, no continuation is built unless
        // there is exactly one challenge.
        var challenge = FinTsTanResponseCodec.Decode(
            response.Body.SingleOrDefault(segment => segment.Header.Code.Value == "HITAN")
            ?? throw new InvalidOperationException("The bank asked for SCA without exactly one HITAN challenge."));
        // Each continuation gets its own SCA session. The decoded challenge is applied to it with
        // the current UTC time.
        var scaSession = new FinTsScaSession(method);
        scaSession.ApplyChallenge(challenge, DateTimeOffset.UtcNow);
        // The continuation keeps the open dialog session itself, so the dialog is not ended here.
        // Callers pass the signature id already used for the message that drew the challenge, not
        // the next free one.
        return new FinTsTanContinuation(
            this, options, profile, session, scaSession, method, initializationStatus, capabilities, signatureId,
            purpose, transportRequestsBeforeContinuation, statementContext, mt940StatementContext, portfolioRequestContext,
            vopPayment, vopPaymentTanSegments);
    }

    /// <summary>
    /// Sends the VoP check (HKVPP) together with the frozen payment and HKTAN process 4 in the open
    /// dialog. Without a confirmed authorization the flow stops after showing the result; with one,
    /// the follow-up prepared by FinTs.Core is sent or handed back as a TAN or decoupled continuation.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> ExecuteInitialVopAsync(
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile profile,
        FinTsDialogSession session,
        FinTsTanMethodCapability method,
        FinTsInitializationEvaluationStatus initializationStatus,
        FinTsCapabilityProfile capabilities,
        char[] pin,
        long signatureId,
        FinTsFrozenPaymentEnvelope payment,
        bool performSingleVopPolling,
        FinTsConfirmedPaymentAuthorization? authorization,
        FinTsConfirmedVopMismatchAuthorization? mismatchAuthorization,
        CancellationToken cancellationToken)
    {
        // This repeats the check of the public entry points, so no path reaches the bank with an
        // authorization for a different payment.
        if (authorization is not null && !authorization.Matches(payment))
            throw new InvalidOperationException("The authorization does not match the frozen payment.");
        // initial.VopRequest is reused for every later evaluation, polling and authorization step.
        // That keeps all of them bound to this first check.
        var initial = FinTsVopPinTanInitialMessagePreparer.Prepare(payment, method.HitansVersion);
        protocolLog($"APP live-vop request; segments=HKVPP,{payment.RequestCode},HKTAN; payment-bound=true; authorization-confirmed={authorization is not null}");
        var response = await SendVopMessageAsync(options, profile, session, method, signatureId, initial.BusinessSegments, pin, cancellationToken)
            .ConfigureAwait(false);
        // Two requests so far: the initialization and this VoP message.
        var requests = 2;
        var bankResponse = FinTsVopBankResponseEvaluator.Evaluate(payment, initial.VopRequest, response);
        LogReturnCodes(bankResponse.ReturnMessages);
        protocolLog(bankResponse.IsEvaluated
            ? $"APP live-vop response=Evaluated; result={bankResponse.VopEvaluation!.OverallResultCode?.ToString() ?? bankResponse.VopEvaluation.State.ToString()}"
            : $"APP live-vop response={bankResponse.Status}");
        // The VoP message was signed with signatureId, so the profile records signatureId + 1 as
        // the next id. checked makes an overflow throw instead of wrapping to a negative id.
        // completed stays false because the dialog is still open.
        var result = new FinTsKnownAccessProbeResult(
            initializationStatus, null, capabilities,
            profile.ApplyInitialization(null, method.SecurityFunction, checked(signatureId + 1), false, false, DateTimeOffset.UtcNow),
            requests, false, VopInitialRequestSent: true, VopBankResponse: bankResponse);
        var current = bankResponse;
        var currentMessage = response;
        // nextSignatureId is always the next unused id. It advances after every signed message
        // this method sends.
        var nextSignatureId = checked(signatureId + 1);
        // Polling needs both the caller's flag and a bank evaluation that asks for it. A response
        // without an evaluation never polls.
        if (performSingleVopPolling && bankResponse.VopEvaluation is { RequiresPolling: true } pollingEvaluation)
        {
            var polling = FinTsVopContinuationPreparer.PreparePolling(payment, initial.VopRequest, pollingEvaluation, bankResponse.ReturnMessages, 3);
            result = result with { VopPollingPrepared = polling.IsPrepared };
            // One poll at most, and only when the bank's waiting time stays within the automatic limit.
            if (polling.PollingRequest is { } pollingRequest && (polling.RetryDelay ?? TimeSpan.Zero) <= MaximumAutomaticVopPollingDelay)
            {
                // A missing delay counts as zero, so the poll goes out at once. Cancellation
                // during the wait throws before the poll is sent.
                await Task.Delay(polling.RetryDelay ?? TimeSpan.Zero, cancellationToken).ConfigureAwait(false);
                currentMessage = await SendVopMessageAsync(options, result.BankAccessProfile, session, method, nextSignatureId,
                    [FinTsVopCheckRequestCodec.Encode(pollingRequest)], pin, cancellationToken).ConfigureAwait(false);
                // The polled answer is evaluated against the initial request, so it is matched to
                // the same check and the same payment.
                current = FinTsVopBankResponseEvaluator.Evaluate(payment, initial.VopRequest, currentMessage);
                LogReturnCodes(current.ReturnMessages);
                nextSignatureId = checked(nextSignatureId + 1);
                result = result with
                {
                    BankAccessProfile = result.BankAccessProfile.ApplyInitialization(null, method.SecurityFunction, nextSignatureId, false, false, DateTimeOffset.UtcNow),
                    TransportRequests = ++requests,
                    VopPollingRequestSent = true,
                    VopPollingResponse = current
                };
            }
        }

        var evaluation = current.VopEvaluation;
        // A challenge from the poll wins; otherwise the first answer's challenge is kept.
        // challengeMessage is always the message that carried the chosen challenge, so the
        // continuation decodes HITAN from the right message.
        var challenge = current.TanChallenge ?? bankResponse.TanChallenge;
        var challengeMessage = current.TanChallenge is not null ? currentMessage : response;
        // Without a VoP evaluation nothing is authorized, and the dialog is ended.
        if (evaluation is null)
            return await StopBeforeVopAuthorizationAsync(options, session, method, pin, result, cancellationToken).ConfigureAwait(false);
        // A name mismatch continues only with the user's confirmation of exactly this result.
        var decision = mismatchAuthorization is not null && mismatchAuthorization.Matches(payment, evaluation)
            ? FinTsVopAuthorizationDecision.Bind(payment, initial.VopRequest, evaluation, FinTsVopUserDecision.Confirm, DateTimeOffset.UtcNow).Decision
            : null;
        // Confirmation needs the payment authorization plus either a match or a bound mismatch
        // decision. A mismatch confirmation without a payment authorization never confirms.
        var confirmed = authorization is not null && (evaluation.State == FinTsVopResponseState.Match || decision is not null);
        var control = FinTsVopReturnCodeEvaluator.Evaluate(current.ReturnMessages, evaluation, challenge is not null,
            confirmed ? FinTsVopUserDecision.Confirm : FinTsVopUserDecision.None);
        // decision is null unless a matching mismatch authorization was given, so no user decision
        // is sent for an unconfirmed mismatch.
        var authorizationRequest = FinTsVopContinuationPreparer.PrepareAuthorization(payment, initial.VopRequest, evaluation, 3, decision);
        var followUp = FinTsVopPinTanFollowUpMessagePreparer.Prepare(payment, control, authorizationRequest, challenge, method);
        protocolLog($"APP live-vop next-action={control.NextAction}; follow-up={followUp.Status}; payment-bound=true");
        result = result with { VopContinuationPreview = control, VopPinTanFollowUpPreview = followUp };
        // Rejected is only recorded here. Whether anything more is sent is decided by the checks
        // below.
        if (control.NextAction == FinTsVopNextAction.Rejected)
            result = result with { VopAuthorizationState = FinTsVopDecoupledAuthorizationState.Rejected };
        // This is the usual path without an authorization: HKEND is sent and nothing is
        // authorized.
        if (!confirmed || followUp.Status == FinTsVopPinTanFollowUpStatus.Blocked)
            return await StopBeforeVopAuthorizationAsync(options, session, method, pin, result, cancellationToken).ConfigureAwait(false);

        if (followUp.Status == FinTsVopPinTanFollowUpStatus.NoBusinessSegmentsRequired)
        {
            // 3091 with 3076: the bank completes the order without HKVPA and without a TAN; the
            // order itself was answered in the reply to the first message.
            var completion = EvaluateScaExemptExecutionResponse(response, initial.VopRequest.SegmentNumber, initial.PaymentRequest.SegmentNumber, payment.RequestCode);
            // The order's answer is read from the first response, not from a polled one.
            return await FinishVopPaymentAsync(options, session, method, pin, payment, result, completion, response,
                initial.PaymentRequest.SegmentNumber, nextSignatureId, cancellationToken).ConfigureAwait(false);
        }

        if (followUp.Status == FinTsVopPinTanFollowUpStatus.AwaitingDecoupledStatus)
        {
            // The decoupled session gets the evaluated response with the challenge chosen above. A
            // challenge that came only in the first answer therefore survives polling.
            var decoupled = FinTsVopDecoupledAuthorizationSession.Create(payment, current with { TanChallenge = challenge }, method, DateTimeOffset.UtcNow);
            // authorization is non-null here, because confirmed cannot be true without it.
            return CreateDecoupledVopResult(options, session, method, initializationStatus, capabilities, payment, authorization!, result, decoupled, nextSignatureId);
        }

        // The TAN continuation receives the id of the last sent message and the requests counted
        // so far. HKVPA and HKTAN go out only with the user's TAN.
        if (followUp.TanRequest is { Process: FinTsTanProcess.Step2 })
        {
            // HKVPA (where required) and HKTAN process 2 go out together with the TAN the user enters.
            return result with
            {
                StrongCustomerAuthenticationRequired = true,
                TanContinuation = CreateTanContinuation(options, result.BankAccessProfile, session, method, initializationStatus,
                    capabilities, checked(nextSignatureId - 1), challengeMessage, FinTsTanContinuationPurpose.VopPayment, requests,
                    vopPayment: payment, vopPaymentTanSegments: followUp.BusinessSegments)
            };
        }

        // HKVPA, the unchanged payment and a new HKTAN process 4 are sent now: either without SCA
        // (3076) or to obtain the new challenge after a confirmed name mismatch.
        protocolLog($"APP live-vop authorization; segments=HKVPA,{payment.RequestCode},HKTAN; payment-bound=true");
        var authorizationResponse = await SendVopMessageAsync(options, result.BankAccessProfile, session, method, nextSignatureId,
            followUp.BusinessSegments, pin, cancellationToken).ConfigureAwait(false);
        // The id advances right after the send, whatever the bank answers.
        nextSignatureId = checked(nextSignatureId + 1);
        var authorizationMessages = DecodeReturnMessages(authorizationResponse);
        LogReturnCodes(authorizationMessages);
        result = result with
        {
            BankAccessProfile = result.BankAccessProfile.ApplyInitialization(null, method.SecurityFunction, nextSignatureId, false, false, DateTimeOffset.UtcNow),
            TransportRequests = ++requests,
            VopAuthorizationRequestSent = true,
            VopAuthorizationReturnMessages = authorizationMessages,
            VopAuthorizationResponseSegments = DescribeResponseSegments(authorizationResponse)
        };
        // Here the bank answers the order in this reply. It is evaluated against the HKVPA and
        // payment segment numbers of the follow-up message. The null-forgiving operators rely on
        // the follow-up carrying both requests for this action.
        if (control.NextAction == FinTsVopNextAction.SubmitVopAuthorization)
        {
            var execution = EvaluateScaExemptExecutionResponse(authorizationResponse, followUp.AuthorizationRequest!.SegmentNumber, followUp.PaymentRequest!.SegmentNumber, payment.RequestCode);
            return await FinishVopPaymentAsync(options, session, method, pin, payment, result, execution, authorizationResponse,
                followUp.PaymentRequest.SegmentNumber, nextSignatureId, cancellationToken).ConfigureAwait(false);
        }

        var newChallengeSegment = authorizationResponse.Body.Where(segment => segment.Header.Code.Value == "HITAN").ToArray();
        // Outside the exempt case, exactly one new HITAN is required. A rejection, no HITAN, or
        // several HITANs all end the dialog as rejected.
        if (FinTsScaReturnCodeClassifier.IsRejected(authorizationMessages) || newChallengeSegment.Length != 1)
        {
            result = result with { VopAuthorizationState = FinTsVopDecoupledAuthorizationState.Rejected };
            return await FinishPaymentDialogOperationAsync(options, session, method, pin, result, false, false, cancellationToken).ConfigureAwait(false);
        }
        var newChallenge = FinTsTanResponseCodec.Decode(newChallengeSegment[0]);
        if (method.IsDecoupled)
        {
            // After resubmission, the decoupled session is built from the evaluated response plus
            // the new challenge, not the earlier one.
            var decoupled = FinTsVopDecoupledAuthorizationSession.CreateAfterResubmission(payment, current, newChallenge, method, DateTimeOffset.UtcNow);
            return CreateDecoupledVopResult(options, session, method, initializationStatus, capabilities, payment, authorization!, result, decoupled, nextSignatureId);
        }
        // This is the only business segment of the later TAN message, so it takes number 3. With a
        // single segment, CompleteVopPaymentTanAsync treats HKVPA as not sent and reads the order
        // result against this number.
        var tanAnswer = FinTsTanRequestCodec.Encode(new FinTsTanRequest(
            segmentNumber: 3,
            segmentVersion: method.HitansVersion,
            process: FinTsTanProcess.Step2,
            orderReference: newChallenge.OrderReference,
            notLastTan: false));
        // The continuation is bound to authorizationResponse, the message that carried the new
        // HITAN.
        return result with
        {
            StrongCustomerAuthenticationRequired = true,
            TanContinuation = CreateTanContinuation(options, result.BankAccessProfile, session, method, initializationStatus,
                capabilities, checked(nextSignatureId - 1), authorizationResponse, FinTsTanContinuationPurpose.VopPayment, requests,
                vopPayment: payment, vopPaymentTanSegments: [tanAnswer])
        };
    }

    /// <summary>
    /// Evaluates the bank's answer to the TAN message of a VoP payment and ends or keeps the dialog.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> CompleteVopPaymentTanAsync(
        FinTsTanContinuation continuation,
        FinTsDecodedMessage message,
        char[] pin,
        long signatureId,
        CancellationToken cancellationToken)
    {
        // Only VoP payment continuations carry a frozen payment. Every other continuation fails
        // here before anything is evaluated.
        var payment = continuation.VopPayment
            ?? throw new InvalidOperationException("The VoP payment TAN continuation has no frozen payment.");
        // Both VoP payment continuation calls above pass the payment and these segments together.
        var segments = continuation.VopPaymentTanSegments!;
        var returnMessages = DecodeReturnMessages(message);
        LogReturnCodes(returnMessages);
        // The bank answers the order against HKTAN process 2, the last segment of the TAN message;
        // HKVPA, where sent, comes first.
        var tanSegmentNumber = segments[^1].Header.Number;
        // With only HKTAN sent, 0 is passed as the HKVPA segment number.
        var state = EvaluateScaExemptExecutionResponse(message, segments.Count > 1 ? segments[0].Header.Number : 0, tanSegmentNumber, payment.RequestCode);
        // One more request than before the continuation: the TAN message. SCA counts as succeeded
        // unless the bank rejected it.
        var result = new FinTsKnownAccessProbeResult(
            continuation.InitializationStatus, null, continuation.CapabilityProfile,
            continuation.BankAccessProfile.ApplyInitialization(null, continuation.TanMethod.SecurityFunction, checked(signatureId + 1), false,
                state != FinTsVopDecoupledAuthorizationState.Rejected, DateTimeOffset.UtcNow),
            continuation.TransportRequestsBeforeContinuation + 1, false,
            VopAuthorizationRequestSent: segments.Count > 1,
            VopAuthorizationReturnMessages: returnMessages,
            VopAuthorizationResponseSegments: DescribeResponseSegments(message));
        if (state == FinTsVopDecoupledAuthorizationState.Rejected)
        {
            // On rejection the SCA session is rejected and the dialog is marked failed. No HKEND
            // is sent on this path.
            continuation.ScaSession.Reject();
            continuation.DialogSession.MarkFailed();
            protocolLog("APP VoP payment SCA rejected; TAN and challenge data were not retained.");
            return result with { VopAuthorizationState = state };
        }
        // The bank's dialog id and message number are applied only after a non-rejected answer,
        // before any HKIPS or HKEND uses them.
        continuation.DialogSession.ApplyAuthenticatedMessageResult(message.Header.DialogId, message.Header.MessageNumber);
        continuation.ScaSession.Complete();
        protocolLog("APP VoP payment SCA completed; TAN and challenge data were not retained.");
        // The TAN message used signatureId, so the next message is signed with signatureId + 1.
        return await FinishVopPaymentAsync(continuation.Options, continuation.DialogSession, continuation.TanMethod, pin, payment,
            result with { StrongCustomerAuthenticationCompleted = true }, state, message, tanSegmentNumber, checked(signatureId + 1),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Signs and sends one message of the open dialog and returns the bank's decoded answer.
    /// </summary>
    private async Task<FinTsDecodedMessage> SendVopMessageAsync(
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile profile,
        FinTsDialogSession session,
        FinTsTanMethodCapability method,
        long signatureId,
        IReadOnlyList<FinTsEncodedSegment> segments,
        char[] pin,
        CancellationToken cancellationToken)
    {
        // using disposes the built request, which holds the PIN, when the method returns.
        using var request = FinTsPinTanEnvelopeBuilder.Build(session.DialogId, session.NextMessageNumber,
            CreateSecurityContext(options, profile.SystemId, signatureId, method.SecurityFunction), segments, pin);
        // Only the redacted view of the outbound bytes is logged.
        protocolLog(FinTsRedactedProtocolInspector.Inspect("OUT", request.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        using var response = await transport.SendAsync(options.Endpoint, request.Bytes, cancellationToken).ConfigureAwait(false);
        protocolLog(FinTsRedactedProtocolInspector.Inspect("IN", response.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        var envelope = FinTsPinTanEnvelopeDecoder.Decode(response.Bytes);
        var message = new FinTsDecodedMessage(envelope.Header, envelope.BusinessSegments, envelope.Trailer);
        LogContinuationSegmentShapes(message);
        // Every answer updates the session, so the next call takes session.NextMessageNumber from
        // the latest reply.
        session.ApplyAuthenticatedMessageResult(message.Header.DialogId, message.Header.MessageNumber);
        return message;
    }

    /// <summary>
    /// Ends the dialog with HKEND and marks the result as stopped before authorization. The payment
    /// is not authorized.
    /// </summary>
    private Task<FinTsKnownAccessProbeResult> StopBeforeVopAuthorizationAsync(
        FinTsReadOnlyProbeOptions options, FinTsDialogSession session, FinTsTanMethodCapability method, char[] pin,
        FinTsKnownAccessProbeResult result, CancellationToken cancellationToken)
    {
        protocolLog("APP live-vop stopped-before-authorization; payment-authorized=false");
        return SendPaymentDialogEndAsync(options, session, method, pin, result with { VopStoppedBeforeAuthorization = true }, false, cancellationToken);
    }

    /// <summary>
    /// An instant payment whose status the bank still owes keeps the dialog open for HKIPS; every
    /// other outcome ends the dialog or keeps it for the next order.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> FinishVopPaymentAsync(
        FinTsReadOnlyProbeOptions options, FinTsDialogSession session, FinTsTanMethodCapability method, char[] pin,
        FinTsFrozenPaymentEnvelope payment, FinTsKnownAccessProbeResult result, FinTsVopDecoupledAuthorizationState state,
        FinTsDecodedMessage message, int paymentSegmentNumber, long nextSignatureId, CancellationToken cancellationToken)
    {
        // An order id is only looked for on HKIPZ, in the answer to the given payment segment.
        var orderId = payment.RequestCode.Value == "HKIPZ" ? TryDecodeInstantPaymentOrderId(message, paymentSegmentNumber) : null;
        result = result with { VopAuthorizationState = state, InstantPaymentOrderId = orderId };
        protocolLog($"APP live-vop payment-response={state}; order-id-present={orderId is not null}");
        // A pending instant payment without an order id cannot be checked later, so the dialog is
        // finished instead.
        if (state == FinTsVopDecoupledAuthorizationState.Pending && orderId is not null)
        {
            // Like the other continuations, this one receives the last used signature id, not the
            // next free one.
            var verification = new FinTsInstantPaymentVerificationContinuation(this, options, result.BankAccessProfile, session, method,
                result.InitializationStatus, result.CapabilityProfile, payment, orderId, checked(nextSignatureId - 1), result.TransportRequests,
                result.StrongCustomerAuthenticationCompleted);
            return result with { InstantPaymentVerificationContinuation = verification };
        }
        // The completed flag is true only for the Completed state.
        return await FinishPaymentDialogOperationAsync(options, session, method, pin, result,
            state == FinTsVopDecoupledAuthorizationState.Completed, true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Hands back a decoupled continuation bound to the confirmed payment. The dialog stays open.
    /// </summary>
    private FinTsKnownAccessProbeResult CreateDecoupledVopResult(
        FinTsReadOnlyProbeOptions options, FinTsDialogSession session, FinTsTanMethodCapability method,
        FinTsInitializationEvaluationStatus initializationStatus, FinTsCapabilityProfile capabilities,
        FinTsFrozenPaymentEnvelope payment, FinTsConfirmedPaymentAuthorization authorization, FinTsKnownAccessProbeResult result,
        FinTsVopDecoupledAuthorizationSession decoupled, long nextSignatureId)
    {
        // The exact payment is confirmed on the decoupled session before the continuation exists.
        decoupled.ConfirmExactPayment(authorization.PaymentFingerprint);
        var continuation = new FinTsVopDecoupledContinuation(this, options, result.BankAccessProfile, session, decoupled, method,
            initializationStatus, capabilities, payment, checked(nextSignatureId - 1), result.TransportRequests);
        protocolLog($"APP live-vop decoupled-approval=pending; next-status-at={continuation.NextStatusRequestAt:O}; continuation=ready");
        return result with
        {
            StrongCustomerAuthenticationRequired = true,
            VopDecoupledContinuation = continuation,
            VopAuthorizationState = decoupled.State
        };
    }
}
