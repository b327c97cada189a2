using FinTs.Core;

namespace FinTs.Client;

/// <summary>
/// Single-use handle for the open dialog after an instant payment was approved, while its bank
/// status (HKIPS) or the resulting bookings are still to be checked under the order id.
/// </summary>
public sealed class FinTsInstantPaymentVerificationContinuation
{
    private int _consumed;

    internal FinTsInstantPaymentVerificationContinuation(
        object owner,
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile bankAccessProfile,
        FinTsDialogSession dialogSession,
        FinTsTanMethodCapability tanMethod,
        FinTsInitializationEvaluationStatus initializationStatus,
        FinTsCapabilityProfile capabilityProfile,
        FinTsFrozenPaymentEnvelope payment,
        string orderId,
        long lastSignatureId,
        int transportRequests,
        bool strongCustomerAuthenticationCompleted)
    {
        Owner = owner;
        Options = options;
        BankAccessProfile = bankAccessProfile;
        DialogSession = dialogSession;
        TanMethod = tanMethod;
        InitializationStatus = initializationStatus;
        CapabilityProfile = capabilityProfile;
        Payment = payment;
        OrderId = orderId;
        LastSignatureId = lastSignatureId;
        TransportRequests = transportRequests;
        StrongCustomerAuthenticationCompleted = strongCustomerAuthenticationCompleted;
    }

    public bool IsConsumed => Volatile.Read(ref _consumed) != 0;

    internal object Owner { get; }

    internal FinTsReadOnlyProbeOptions Options { get; }

    internal FinTsBankAccessProfile BankAccessProfile { get; }

    internal FinTsDialogSession DialogSession { get; }

    internal FinTsTanMethodCapability TanMethod { get; }

    internal FinTsInitializationEvaluationStatus InitializationStatus { get; }

    internal FinTsCapabilityProfile CapabilityProfile { get; }

    internal FinTsFrozenPaymentEnvelope Payment { get; }

    /// <summary>
    /// The bank's order id from HIIPZ; every status request is bound to it.
    /// </summary>
    internal string OrderId { get; }

    /// <summary>
    /// Most recent signature id, so the next request continues the sequence.
    /// </summary>
    internal long LastSignatureId { get; }

    internal int TransportRequests { get; }

    internal bool StrongCustomerAuthenticationCompleted { get; }

    /// <summary>
    /// Throws on the second use so one continuation never drives two requests.
    /// </summary>
    internal void Consume()
    {
        if (Interlocked.Exchange(ref _consumed, 1) != 0)
        {
            throw new InvalidOperationException("This instant-payment continuation has already been used.");
        }
    }
}
