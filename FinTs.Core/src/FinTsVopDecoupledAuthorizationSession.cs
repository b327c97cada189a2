/*
 * Drives one decoupled, app-based approval of a frozen payment after a Verification of Payee
 * result, wrapping an SCA session behind its own state field. A factory checks the bank response,
 * the TAN method and the HITAN challenge, then seeds the SCA session with that challenge. The
 * caller must then confirm the exact payment fingerprint, prepare a status HKTAN, report that
 * exact encoded segment as sent, and apply the bank's reply, repeating prepare, send and apply
 * while the reply stays pending. Any binding mismatch moves the flow to Blocked and throws.
 */
using FinTs.Protocol;

namespace FinTs.Core;

public sealed class FinTsVopDecoupledAuthorizationSession
{
    private readonly FinTsFrozenPaymentEnvelope _payment;
    private readonly FinTsScaSession _scaSession;
    /// <summary>
    /// Set only by PrepareStatusRequest and kept until the matching send is reported, so at most
    /// one status request is outstanding.
    /// </summary>
    private FinTsTanRequest? _preparedRequest;
    /// <summary>
    /// A private copy of the encoded bytes, compared byte for byte when the send is reported.
    /// </summary>
    private byte[]? _preparedRequestBytes;

    private FinTsVopDecoupledAuthorizationSession(
        FinTsFrozenPaymentEnvelope payment,
        FinTsScaSession scaSession)
    {
        _payment = payment;
        _scaSession = scaSession;
    }

    /// <summary>
    /// The constructor does not assign this, so a new session starts at the enum's default value.
    /// </summary>
    public FinTsVopDecoupledAuthorizationState State { get; private set; }
    public string PaymentFingerprint => _payment.Fingerprint;
    public DateTimeOffset? NextStatusRequestAt => _scaSession.NextStatusRequestAt;
    public int StatusRequestsSent => _scaSession.StatusRequestsSent;
    public string? ChallengeText => _scaSession.Challenge?.Challenge;

    public static FinTsVopDecoupledAuthorizationSession Create(
        FinTsFrozenPaymentEnvelope payment,
        FinTsVopBankResponseEvaluation response,
        FinTsTanMethodCapability tanMethod,
        DateTimeOffset receivedAt)
    {
        ArgumentNullException.ThrowIfNull(payment);
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(tanMethod);
        if (!string.Equals(response.PaymentFingerprint, payment.Fingerprint, StringComparison.Ordinal))
            throw new InvalidOperationException("The VoP response belongs to another frozen payment.");
        // A null VopEvaluation fails this property pattern, so the null-forgiving VopEvaluation!
        // below always has a value.
        if (response is not { IsEvaluated: true, VopEvaluation.State: FinTsVopResponseState.Match })
            throw new InvalidOperationException("A final, safely evaluated VoP match is required.");
        // Only decoupled methods with HITANS version 7 are accepted; a version 6 decoupled method
        // throws here.
        if (!tanMethod.IsDecoupled || tanMethod.HitansVersion != 7)
            throw new InvalidOperationException("This flow requires a decoupled HITANS/HKTAN v7 method.");

        // The return codes are evaluated as though the user had already confirmed, because this
        // flow only continues after a match.
        FinTsVopReturnCodeEvaluation codeEvaluation = FinTsVopReturnCodeEvaluator.Evaluate(
            response.ReturnMessages,
            response.VopEvaluation!,
            hasTanChallenge: response.TanChallenge is not null,
            userDecision: FinTsVopUserDecision.Confirm);
        // All three conditions must hold: the next action is submitting the TAN response only, VoP
        // authorization is not required, and a 3955 message is present; otherwise the flow is
        // refused.
        if (codeEvaluation.NextAction != FinTsVopNextAction.SubmitTanResponseOnly ||
            !codeEvaluation.VopAuthorizationNotRequired ||
            !response.ReturnMessages.Any(message => message.Code == "3955"))
        {
            throw new InvalidOperationException(
                "The bank response does not describe the guarded 3091/3955 decoupled match flow.");
        }

        FinTsTanResponse challenge = response.TanChallenge ??
            throw new InvalidOperationException("The decoupled flow requires a HITAN challenge.");
        // Each authorization session owns a fresh SCA session for the chosen method, seeded with
        // the challenge and its receive time.
        FinTsScaSession scaSession = new(tanMethod);
        scaSession.ApplyChallenge(challenge, receivedAt);
        return new FinTsVopDecoupledAuthorizationSession(payment, scaSession);
    }

    /// <summary>
    /// Starts the decoupled approval phase after the caller has explicitly
    /// resubmitted the unchanged frozen payment with a final safe VoP match.
    ///
    /// The final VoP result is the only payment-binding authority here. The
    /// returned HITAN must be a process-4 challenge of the selected v7 method.
    /// </summary>
    public static FinTsVopDecoupledAuthorizationSession CreateAfterResubmission(
        FinTsFrozenPaymentEnvelope payment,
        FinTsVopBankResponseEvaluation finalVopResponse,
        FinTsTanResponse challenge,
        FinTsTanMethodCapability tanMethod,
        DateTimeOffset receivedAt)
    {
        ArgumentNullException.ThrowIfNull(payment);
        ArgumentNullException.ThrowIfNull(finalVopResponse);
        ArgumentNullException.ThrowIfNull(challenge);
        ArgumentNullException.ThrowIfNull(tanMethod);
        if (!string.Equals(
                finalVopResponse.PaymentFingerprint,
                payment.Fingerprint,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The VoP response belongs to another frozen payment.");
        }
        // Unlike Create, a UserDecisionRequired result is also accepted, but a VoP ID is
        // mandatory; a null VopEvaluation makes the state test true, so VopId is never read on
        // null.
        if (!finalVopResponse.IsEvaluated ||
            finalVopResponse.VopEvaluation?.State is not
                (FinTsVopResponseState.Match or FinTsVopResponseState.UserDecisionRequired) ||
            finalVopResponse.VopEvaluation.VopId is null)
        {
            throw new InvalidOperationException(
                "A final, safely evaluated VoP result with VoP ID is required.");
        }
        if (!tanMethod.IsDecoupled || tanMethod.HitansVersion != 7)
            throw new InvalidOperationException(
                "This flow requires a decoupled HITANS/HKTAN v7 method.");
        // The challenge must come from the same segment version as the method (7), be a process-4
        // step, and carry a non-blank order reference to poll against.
        if (challenge.SegmentVersion != tanMethod.HitansVersion ||
            challenge.Process != FinTsTanProcess.Step4 ||
            string.IsNullOrWhiteSpace(challenge.OrderReference))
        {
            throw new InvalidOperationException(
                "The payment resubmission did not return a matching HITAN process-4 challenge.");
        }

        FinTsScaSession scaSession = new(tanMethod);
        scaSession.ApplyChallenge(challenge, receivedAt);
        return new FinTsVopDecoupledAuthorizationSession(payment, scaSession);
    }

    public void ConfirmExactPayment(string paymentFingerprint)
    {
        RequireState(FinTsVopDecoupledAuthorizationState.AwaitingExplicitConfirmation);
        // Ordinal comparison, so a fingerprint differing only in case or whitespace also blocks;
        // from Blocked only Cancel is accepted afterwards.
        if (string.IsNullOrWhiteSpace(paymentFingerprint) ||
            !string.Equals(paymentFingerprint, _payment.Fingerprint, StringComparison.Ordinal))
        {
            State = FinTsVopDecoupledAuthorizationState.Blocked;
            throw new InvalidOperationException(
                "The explicit confirmation does not match the frozen payment.");
        }
        State = FinTsVopDecoupledAuthorizationState.AwaitingEarliestStatusRequest;
    }

    /// <summary>
    /// The default segment number 3 is used unless the caller places the HKTAN elsewhere in the
    /// message.
    /// </summary>
    public FinTsEncodedSegment PrepareStatusRequest(DateTimeOffset now, int segmentNumber = 3)
    {
        RequireOneOf(
            FinTsVopDecoupledAuthorizationState.AwaitingEarliestStatusRequest,
            FinTsVopDecoupledAuthorizationState.Pending);
        // The exact payment was confirmed explicitly before this state, so the status query may
        // continue the process-4 challenge. Timing and count limits are left to the SCA session.
        _preparedRequest = _scaSession.PrepareStatusRequest(
            segmentNumber, now, userConfirmedBankingApp: true);
        FinTsEncodedSegment encoded = FinTsTanRequestCodec.Encode(_preparedRequest);
        // ToArray copies the bytes, so the later comparison checks against a snapshot taken at
        // preparation time.
        _preparedRequestBytes = encoded.Bytes.ToArray();
        // A second prepare without reporting the send now throws, since StatusRequestPrepared is
        // not an allowed starting state.
        State = FinTsVopDecoupledAuthorizationState.StatusRequestPrepared;
        return encoded;
    }

    public void MarkStatusRequestSent(FinTsEncodedSegment encodedRequest)
    {
        ArgumentNullException.ThrowIfNull(encodedRequest);
        RequireState(FinTsVopDecoupledAuthorizationState.StatusRequestPrepared);
        // The reported segment must be an HKTAN with the prepared segment number and identical
        // bytes; any difference, such as a re-encoded request, blocks the flow.
        if (_preparedRequest is null ||
            _preparedRequestBytes is null ||
            encodedRequest.Header.Code != new SegmentCode("HKTAN") ||
            encodedRequest.Header.Number != _preparedRequest.SegmentNumber ||
            !encodedRequest.Bytes.Span.SequenceEqual(_preparedRequestBytes))
        {
            State = FinTsVopDecoupledAuthorizationState.Blocked;
            throw new InvalidOperationException(
                "The sent status segment does not belong to this payment flow.");
        }
        // The SCA session records the send first, then the prepared bytes are zeroed before the
        // reference is dropped.
        _scaSession.MarkStatusRequestSent(_preparedRequest);
        _preparedRequest = null;
        Array.Clear(_preparedRequestBytes);
        _preparedRequestBytes = null;
        State = FinTsVopDecoupledAuthorizationState.AwaitingStatusResponse;
    }

    public void ApplyStatusResponse(
        IEnumerable<FinTsReturnMessage> returnMessages,
        DateTimeOffset receivedAt)
    {
        ArgumentNullException.ThrowIfNull(returnMessages);
        RequireState(FinTsVopDecoupledAuthorizationState.AwaitingStatusResponse);
        // Materialized once so each classifier and the success check read the same messages.
        FinTsReturnMessage[] statusMessages = returnMessages.ToArray();
        // Order matters: rejection is checked before pending, and pending before success, so a
        // reply carrying both a pending code and 0020 stays Pending.
        if (FinTsScaReturnCodeClassifier.IsRejected(statusMessages))
        {
            _scaSession.Reject();
            State = FinTsVopDecoupledAuthorizationState.Rejected;
        }
        else if (FinTsScaReturnCodeClassifier.IsPending(statusMessages))
        {
            _scaSession.ApplyDecoupledPending(receivedAt);
            // A pending reply can still end the flow when the SCA session reports its own state as
            // expired after applying it.
            State = _scaSession.State == FinTsScaState.Expired
                ? FinTsVopDecoupledAuthorizationState.Expired
                : FinTsVopDecoupledAuthorizationState.Pending;
        }
        else if (statusMessages.Any(message =>
                     message.Code is "0010" or "0020"))
        {
            _scaSession.Complete();
            State = FinTsVopDecoupledAuthorizationState.Completed;
        }
        else
        {
            _scaSession.MarkFailed();
            State = FinTsVopDecoupledAuthorizationState.Blocked;
        }
    }

    public void Cancel()
    {
        // Cancellation is refused only in terminal states; Blocked and every waiting state can
        // still be cancelled.
        if (State is FinTsVopDecoupledAuthorizationState.Completed or
            FinTsVopDecoupledAuthorizationState.Rejected or
            FinTsVopDecoupledAuthorizationState.Cancelled or
            FinTsVopDecoupledAuthorizationState.Expired)
        {
            throw new InvalidOperationException(
                $"The flow cannot be cancelled in state {State}.");
        }
        _scaSession.Cancel();
        _preparedRequest = null;
        // The bytes are null unless a request was prepared and not yet reported as sent.
        if (_preparedRequestBytes is not null)
        {
            Array.Clear(_preparedRequestBytes);
            _preparedRequestBytes = null;
        }
        State = FinTsVopDecoupledAuthorizationState.Cancelled;
    }

    private void RequireState(FinTsVopDecoupledAuthorizationState expected)
    {
        if (State != expected)
            throw new InvalidOperationException(
                $"Operation requires state {expected}; current state is {State}.");
    }

    private void RequireOneOf(params FinTsVopDecoupledAuthorizationState[] states)
    {
        // The allowed states arrive as a params array and are searched with LINQ Contains.
        if (!states.Contains(State))
            throw new InvalidOperationException(
                $"Operation is not allowed in state {State}.");
    }
}
