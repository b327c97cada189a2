/*
 * Immutable outcome of a read-only probe: evaluation statuses for synchronization, initialization
 * and dialog end, the capability profile and the transport request count.
 */
using FinTs.Core;

namespace FinTs.Client;

/// <summary>
/// Optional members are null or false unless the caller supplies them.
/// </summary>
public sealed record FinTsReadOnlyProbeResult(
    FinTsSynchronizationEvaluationStatus SynchronizationStatus,
    FinTsInitializationEvaluationStatus InitializationStatus,
    FinTsDialogEndEvaluationStatus? DialogEndStatus,
    FinTsCapabilityProfile CapabilityProfile,
    int TransportRequests,
    FinTsInitializationEvaluationStatus? UserInitializationStatus = null,
    FinTsDialogEndEvaluationStatus? UserDialogEndStatus = null,
    bool StrongCustomerAuthenticationRequired = false,
    FinTsBankAccessProfile? BankAccessProfile = null);
