namespace Finance.Manager;

/// <summary>
/// Kind of a stored account. Giro, Bank, BankAccount and Default name the money account, Depot the
/// securities account; the values are stored as integers.
/// </summary>
public enum StoredAccountKind
{
    Money = 0,
    Giro = Money,
    Bank = Money,
    BankAccount = Money,
    Default = Money,
    Savings = 1,
    Portfolio = 2,
    Depot = Portfolio,
    CreditCard = 3,
}

/// <summary>
/// Journal state of a payment order. Every state up to and including Submitting means the order
/// may still reach the bank; the states after it carry a bank answer, an open bank status or an
/// end without payment.
/// </summary>
public enum PaymentOrderState
{
    Prepared,
    Queued,
    Preparing,
    VopChecking,
    AwaitingRecipientDecision,
    AwaitingAuthorization,
    AuthenticationRequired,
    DecoupledAuthenticationPending,
    SubmissionStarted,
    Submitting,
    NeedsStatusCheck,
    AwaitingBankStatus,
    OutcomeUnknown,
    Accepted,
    DebitPending,
    Debited,
    Completed,
    Deferred,
    RecipientVerificationFailed,
    PreparationFailed,
    NotSubmitted,
    Redirected,
    Failed,
    Expired,
    Cancelled,
    Rejected,
    RejectedByBank,
    AuthenticationRejected,
    OrderCorrectionRequired,
    ChangeApprovalNeeded,
    BankDecisionRequired,
}

public enum InstantPaymentTurnoverMatchStatus
{
    Unavailable,
    NotFound,
    Ambiguous,
    PendingDebit,
    BookedDebit,
}

public enum BankProtocolRunState
{
    Running,
    Succeeded,
    Warning,
    Failed,
    Abandoned,
}

public enum BankProtocolSeverity
{
    Information,
    Success,
    Warning,
    Error,
}

public enum DiagnosticProtocolChannel
{
    Status,
    Send,
    Both,
}

public enum BankFeedbackMeaning
{
    Unknown,
    Success,
    Information,
    Warning,
    PartialFailure,
    Rejected,
    AuthenticationRejected,
    ServiceUnavailable,
    DialogAborted,
}

public enum BankFeedbackRole
{
    PrimaryCause,
    Consequence,
    Summary,
    Additional,
}

public enum BankFeedbackAction
{
    None,
    RetryLater,
    CheckCredentials,
    ContactBank,
    DoNotResubmit,
}

public enum BankFeedbackPatternState
{
    Recurring,
    PossibleIncident,
    Recovered,
}

public enum BankCommunicationOutcome
{
    Succeeded,
    SucceededWithWarning,
    Rejected,
    TemporarilyUnavailable,
    TransportFailed,
    OutcomeUnknown,
}

public enum CategoryReportDirection
{
    Expenses,
    Income,
}

public enum CounterpartyReportDirection
{
    Expenses,
    Income,
}

public enum AccountManagementAction
{
    Archive,
    DisconnectBankAccess,
    DeletePermanently,
}

public enum VopMismatchAction
{
    Correct,
    UseBankSuggestion,
    ProceedDespiteMismatch,
    Defer,
}

public enum FmSimulationDemoProfile
{
    Combined,
    Household,
    Business,
    Savings,
    Portfolio,
}
