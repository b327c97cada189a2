using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>
/// Coordinates negotiated TAN and decoupled SCA transitions without storing credentials or TAN bytes.
/// </summary>
public sealed class FinTsScaSession
{
    private readonly FinTsTanMethodCapability _method;
    private FinTsTanRequest? _preparedStatusRequest;

    /// <summary>
    /// Initializes an SCA coordinator for a selected TAN method.
    /// </summary>
    public FinTsScaSession(FinTsTanMethodCapability method)
    {
        ArgumentNullException.ThrowIfNull(method);
        // Decoupled approval is allowed only with HITANS version 7; other versions are refused at
        // construction rather than at the first status request.
        if (method.IsDecoupled && method.HitansVersion != 7)
            throw new ArgumentException("Decoupled SCA requires HITANS/HKTAN v7.", nameof(method));
        _method = method;
    }

    /// <summary>
    /// Gets the current SCA state.
    /// </summary>
    public FinTsScaState State { get; private set; }

    /// <summary>
    /// Gets the accepted bank challenge response.
    /// </summary>
    public FinTsTanResponse? Challenge { get; private set; }

    /// <summary>
    /// Gets the bank's order reference for the protected operation.
    /// </summary>
    public string? OrderReference => Challenge?.OrderReference;

    /// <summary>
    /// Gets the earliest time at which a decoupled status request may be sent.
    /// </summary>
    public DateTimeOffset? NextStatusRequestAt { get; private set; }

    /// <summary>
    /// Gets the number of status requests sent during this session.
    /// </summary>
    public int StatusRequestsSent { get; private set; }

    /// <summary>
    /// Applies a HITAN challenge and captures the decoupled polling timing.
    /// </summary>
    public void ApplyChallenge(FinTsTanResponse response, DateTimeOffset receivedAt)
    {
        ArgumentNullException.ThrowIfNull(response);
        RequireState(FinTsScaState.AwaitingChallenge);
        // The challenge must use the same segment version as the selected method, otherwise its
        // fields would be read against the wrong layout.
        if (response.SegmentVersion != _method.HitansVersion)
            throw new InvalidOperationException("HITAN version does not match the selected TAN method.");
        // A blank order reference is refused because status requests must quote it to the bank.
        if (string.IsNullOrWhiteSpace(response.OrderReference))
            throw new InvalidOperationException("The bank challenge does not contain an order reference.");

        Challenge = response;
        if (_method.IsDecoupled)
        {
            var rules = RequireDecoupledRules();
            // A missing delay counts as zero, so the first status request is allowed at once; with
            // a 5-second delay and receipt at 12:00:00 it is allowed from 12:00:05.
            NextStatusRequestAt = receivedAt.AddSeconds(rules.SecondsBeforeFirstStatusRequest ?? 0);
            State = FinTsScaState.AwaitingDecoupledApproval;
        }
        else
        {
            State = FinTsScaState.AwaitingTanInput;
        }
    }

    /// <summary>
    /// Moves to result-read state after TAN input has been submitted.
    /// </summary>
    public void MarkTanSubmitted()
    {
        RequireState(FinTsScaState.AwaitingTanInput);
        State = FinTsScaState.AwaitingBankResult;
    }

    /// <summary>
    /// Prepares a status request after verifying the bank's polling interval and status-request limit.
    /// </summary>
    public FinTsTanRequest PrepareStatusRequest(
        int segmentNumber,
        DateTimeOffset now,
        bool userConfirmedBankingApp)
    {
        RequireState(FinTsScaState.AwaitingDecoupledApproval);
        var rules = RequireDecoupledRules();
        // Checked first so an early poll fails even when other limits would also refuse it.
        if (NextStatusRequestAt is { } nextAt && now < nextAt)
            throw new InvalidOperationException($"The next status request is allowed at {nextAt:O}.");
        // Without automatic polling, a request is allowed only if the bank permits manual
        // confirmation and the user has confirmed in the app; a null flag counts as not allowed.
        if (rules.AutomaticStatusRequestsAllowed != true
            && !(rules.ManualConfirmationAllowed == true && userConfirmedBankingApp))
            throw new InvalidOperationException(
                "The TAN method does not permit an automatic status request; explicit user confirmation is required.");
        // A null or non-positive maximum means no limit; with a maximum of 3, a fourth request is
        // refused.
        if (rules.MaximumStatusRequests is > 0
            && StatusRequestsSent >= rules.MaximumStatusRequests.Value)
            throw new InvalidOperationException(
                "The bank's maximum number of status requests has been reached.");

        // Status requests always use segment version 7 and carry only the order reference from the
        // challenge.
        _preparedStatusRequest = new FinTsTanRequest(
            segmentNumber,
            7,
            FinTsTanProcess.Status,
            null,
            null,
            OrderReference,
            false);
        // The prepared request is kept so that only this exact object can be marked as sent.
        State = FinTsScaState.StatusRequestPrepared;
        return _preparedStatusRequest;
    }

    /// <summary>
    /// Records that the exact prepared status request has been transmitted.
    /// </summary>
    public void MarkStatusRequestSent(FinTsTanRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        RequireState(FinTsScaState.StatusRequestPrepared);
        // Reference comparison of the request records; passing a different request, even an
        // equal-looking one, is refused.
        if (request != _preparedStatusRequest)
            throw new InvalidOperationException("The status request does not belong to this SCA session.");

        // The count rises only after the request is actually sent, so a prepared but unsent
        // request does not use up the bank's limit.
        StatusRequestsSent++;
        _preparedStatusRequest = null;
        State = FinTsScaState.AwaitingStatusResponse;
    }

    /// <summary>
    /// Applies SCA-pending status and reserves the next permitted polling interval.
    /// </summary>
    public void ApplyDecoupledPending(DateTimeOffset receivedAt)
    {
        RequireState(FinTsScaState.AwaitingStatusResponse);
        var rules = RequireDecoupledRules();
        // Once the limit is used up, a further pending reply ends the session as expired instead
        // of scheduling another poll.
        if (rules.MaximumStatusRequests is > 0
            && StatusRequestsSent >= rules.MaximumStatusRequests.Value)
        {
            ClearPending();
            State = FinTsScaState.Expired;
            return;
        }

        // The next poll time is measured from the receipt of this reply; a missing interval counts
        // as zero.
        NextStatusRequestAt = receivedAt.AddSeconds(rules.SecondsBeforeNextStatusRequest ?? 0);
        State = FinTsScaState.AwaitingDecoupledApproval;
    }

    /// <summary>
    /// Records that the bank accepted protected order data.
    /// </summary>
    public void Complete()
    {
        RequireOneOf(FinTsScaState.AwaitingBankResult, FinTsScaState.AwaitingStatusResponse);
        ClearPending();
        State = FinTsScaState.Completed;
    }

    /// <summary>
    /// Records that bank validation rejected the authentication or operation.
    /// </summary>
    public void Reject()
    {
        // A rejection may also arrive before any poll is sent, so waiting for decoupled approval
        // is accepted too.
        RequireOneOf(
            FinTsScaState.AwaitingBankResult,
            FinTsScaState.AwaitingStatusResponse,
            FinTsScaState.AwaitingDecoupledApproval);
        ClearPending();
        State = FinTsScaState.Rejected;
    }

    /// <summary>
    /// Cancels a non-terminal SCA session and clears transient pending data.
    /// </summary>
    public void Cancel()
    {
        // Any non-terminal state may be cancelled, including states before a challenge is
        // received.
        if (IsTerminal(State))
            throw new InvalidOperationException("A completed SCA session cannot be cancelled.");
        ClearPending();
        State = FinTsScaState.Cancelled;
    }

    /// <summary>
    /// Marks a non-terminal SCA session expired after its bank-specific lifetime.
    /// </summary>
    public void MarkExpired()
    {
        if (IsTerminal(State))
            throw new InvalidOperationException("A completed SCA session cannot expire.");
        ClearPending();
        State = FinTsScaState.Expired;
    }

    /// <summary>
    /// Marks the continuation failed after a protocol, persistence, or other non-recoverable error.
    /// </summary>
    public void MarkFailed()
    {
        if (IsTerminal(State))
            throw new InvalidOperationException("A completed SCA session cannot fail.");
        ClearPending();
        State = FinTsScaState.Failed;
    }

    private FinTsDecoupledParameters RequireDecoupledRules() =>
        _method.DecoupledParameters
        ?? throw new InvalidOperationException("The selected TAN method has no decoupled polling rules.");

    /// <summary>
    /// Clears only timing and the prepared request; the challenge stays readable after the session
    /// ends.
    /// </summary>
    private void ClearPending()
    {
        _preparedStatusRequest = null;
        NextStatusRequestAt = null;
    }

    private void RequireState(FinTsScaState expected)
    {
        if (State != expected)
            throw new InvalidOperationException(
                $"Operation requires SCA state {expected}, current state is {State}.");
    }

    private void RequireOneOf(params FinTsScaState[] states)
    {
        if (!states.Contains(State))
            throw new InvalidOperationException($"Operation is not allowed in SCA state {State}.");
    }

    /// <summary>
    /// These five states are final: Cancel, MarkExpired and MarkFailed refuse to leave them.
    /// </summary>
    private static bool IsTerminal(FinTsScaState state) =>
        state is FinTsScaState.Completed or FinTsScaState.Rejected
            or FinTsScaState.Cancelled or FinTsScaState.Expired or FinTsScaState.Failed;
}
