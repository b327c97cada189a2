/*
 * Holds the state for resuming a VoP payment authorized through a decoupled TAN method. This state
 * covers the dialog and authorization sessions, the frozen payment, the last signature id and the
 * transport request count. Public members mirror the authorization session's fingerprint, state,
 * polling schedule and challenge text. Consume makes each instance single use, and IsConsumed
 * reports that flag.
 */
using FinTs.Core;

namespace FinTs.Client;

public sealed class FinTsVopDecoupledContinuation
{
    /// <summary>
    /// Stays 0 until the first Consume call and is then 1, with the same atomic handling as the TAN
    /// continuation.
    /// </summary>
    private int _consumed;

    /// <summary>
    /// Every argument is required here, including the payment, and none of them is checked.
    /// </summary>
    internal FinTsVopDecoupledContinuation(
        object owner,
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile bankAccessProfile,
        FinTsDialogSession dialogSession,
        FinTsVopDecoupledAuthorizationSession authorizationSession,
        FinTsTanMethodCapability tanMethod,
        FinTsInitializationEvaluationStatus initializationStatus,
        FinTsCapabilityProfile capabilityProfile,
        FinTsFrozenPaymentEnvelope payment,
        long lastSignatureId,
        int transportRequests)
    {
        Owner = owner;
        Options = options;
        BankAccessProfile = bankAccessProfile;
        DialogSession = dialogSession;
        AuthorizationSession = authorizationSession;
        TanMethod = tanMethod;
        InitializationStatus = initializationStatus;
        CapabilityProfile = capabilityProfile;
        Payment = payment;
        LastSignatureId = lastSignatureId;
        TransportRequests = transportRequests;
    }

    /// <summary>
    /// Read from the authorization session rather than from Payment, so it reports that session's
    /// fingerprint.
    /// </summary>
    public string PaymentFingerprint => AuthorizationSession.PaymentFingerprint;

    public FinTsVopDecoupledAuthorizationState State => AuthorizationSession.State;

    public DateTimeOffset? NextStatusRequestAt => AuthorizationSession.NextStatusRequestAt;

    public int StatusRequestsSent => AuthorizationSession.StatusRequestsSent;

    public string? ChallengeText => AuthorizationSession.ChallengeText;

    public string SecurityFunction => TanMethod.SecurityFunction;

    public int? MaximumStatusRequests => TanMethod.DecoupledParameters?.MaximumStatusRequests;

    /// <summary>
    /// Volatile.Read returns the latest written flag, but the result is only a snapshot: another
    /// thread may consume the instance right after, so Consume can still throw.
    /// </summary>
    public bool IsConsumed => Volatile.Read(ref _consumed) != 0;

    internal object Owner { get; }

    internal FinTsReadOnlyProbeOptions Options { get; }

    internal FinTsBankAccessProfile BankAccessProfile { get; }

    internal FinTsDialogSession DialogSession { get; }

    internal FinTsVopDecoupledAuthorizationSession AuthorizationSession { get; }

    internal FinTsTanMethodCapability TanMethod { get; }

    internal FinTsInitializationEvaluationStatus InitializationStatus { get; }

    internal FinTsCapabilityProfile CapabilityProfile { get; }

    internal FinTsFrozenPaymentEnvelope Payment { get; }

    internal long LastSignatureId { get; }

    internal int TransportRequests { get; }

    internal void Consume()
    {
        // Only the first caller gets 0 back from the atomic swap; every later call throws.
        if (Interlocked.Exchange(ref _consumed, 1) != 0)
        {
            throw new InvalidOperationException("This VoP continuation has already been used.");
        }
    }
}
