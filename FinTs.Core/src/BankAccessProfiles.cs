/*
 * Declares the store contract that loads a bank access profile by identity and saves it back, plus
 * the enums the core uses for registration, dialog phases, parameter updates, SCA, statements,
 * balances, portfolios, payments and TAN methods. None of these types hold logic. Each enum's
 * numeric values follow declaration order from zero, so inserting or reordering members changes
 * any value kept as an integer.
 */
namespace FinTs.Core;

/// <summary>
/// LoadAsync is keyed by an identity while SaveAsync takes only the profile, so an implementation
/// has to find the storage key inside the profile itself. What LoadAsync returns for an unknown
/// identity is left to the implementation.
/// </summary>
public interface IFinTsBankAccessProfileStore
{
    Task<FinTsBankAccessProfile> LoadAsync(FinTsBankAccessIdentity identity, CancellationToken cancellationToken = default);
    Task SaveAsync(FinTsBankAccessProfile profile, CancellationToken cancellationToken = default);
}

public enum FinTsBankAccessRegistrationState
{
    Unregistered,
    SystemIdAssigned,
    Registered,
}

public enum FinTsDialogPhase
{
    New,
    SynchronizationPrepared,
    AwaitingSynchronizationResponse,
    SynchronizationSucceeded,
    InitializationPrepared,
    AwaitingInitializationResponse,
    InitializationAccepted,
    DialogEndPrepared,
    AwaitingDialogEndResponse,
    Failed,
    Closed,
}

public enum FinTsParameterUpdateStatus
{
    Applied,
    Unchanged,
    ResponseIncomplete,
    ResponseRejected,
    Stale,
    ConflictingVersion,
}

public enum FinTsScaState
{
    AwaitingChallenge,
    AwaitingTanInput,
    AwaitingDecoupledApproval,
    StatusRequestPrepared,
    AwaitingStatusResponse,
    AwaitingBankResult,
    Completed,
    Rejected,
    Cancelled,
    Expired,
    Failed,
}

public enum FinTsStatementFormat
{
    Mt940,
    Camt052,
}

/// <summary>
/// Unknown is declared first, so a field of this type that was never assigned reads as Unknown
/// rather than Credit or Debit.
/// </summary>
public enum FinTsCreditDebitIndicator
{
    Unknown,
    Credit,
    Debit,
}

public enum FinTsCamtBookingStatus
{
    Booked,
    Pending,
}

public enum FinTsCamtStatementEvaluationStatus
{
    Incomplete,
    Succeeded,
    NoEntries,
    Partial,
    StrongCustomerAuthenticationRequired,
    Rejected,
}

public enum FinTsBalanceEvaluationStatus
{
    Incomplete,
    Succeeded,
    StrongCustomerAuthenticationRequired,
    Rejected,
}

public enum FinTsPortfolioEvaluationStatus
{
    Incomplete,
    Succeeded,
    Empty,
    Partial,
    StrongCustomerAuthenticationRequired,
    Rejected,
}

public enum FinTsAuthorizationStatus
{
    Allowed,
    NotAllowed,
    Unknown,
}

public enum FinTsBankPaymentAvailability
{
    Available,
    NotAdvertised,
    NotAuthorized,
    Unknown,
}

public enum FinTsCapabilityDiagnosticSeverity
{
    Information,
    Warning,
}

public enum FinTsInitializationEvaluationStatus
{
    Succeeded,
    Incomplete,
    Rejected,
}

public enum FinTsSynchronizationEvaluationStatus
{
    Succeeded,
    Rejected,
    Incomplete,
}

public enum FinTsDialogEndEvaluationStatus
{
    Succeeded,
    Rejected,
    Incomplete,
}

public enum FinTsKernelPaymentSupport
{
    CapabilityEvaluationOnly,
    PreparationSupported,
    LiveExecutionSupported,
}

public enum FinTsPaymentOperationType
{
    CreditTransfer,
    InstantPayment,
    ScheduledCreditTransfer,
    StandingOrder,
    AccountTransfer,
}

/// <summary>
/// Unknown is value 0 here and in FinTsPinTanRequirement, so a default value means the method kind
/// or PIN/TAN requirement was never set.
/// </summary>
public enum FinTsTanMethodKind
{
    Unknown,
    AppTan,
    PushTan,
    PhotoTan,
    QrTan,
    SmsTan,
    ChipTan,
    Decoupled,
}

public enum FinTsPinTanRequirement
{
    Unknown,
    PinOnly,
    PinAndTan,
}

public enum FinTsPaymentValidationSeverity
{
    Warning,
    Error,
}

/// <summary>
/// Prepared is the only named member, so the default value of this type is Prepared.
/// </summary>
public enum FinTsLocalPaymentWorkflowState
{
    Prepared,
}

public enum FinTsLocalPaymentStepType
{
    VerificationOfPayee,
    TanAuthorization,
    Submission,
}

public enum FinTsLocalPaymentStepStatus
{
    Pending,
    Blocked,
}
