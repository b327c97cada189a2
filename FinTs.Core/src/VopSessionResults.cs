/*
 * Declares the enums for VoP response states, user decisions, authorization binding, continuation,
 * next actions and decoupled authorization states; these types hold no logic.
 */
namespace FinTs.Core;

public enum FinTsVopResponseState
{
    PollingRequired,
    Match,
    UserDecisionRequired,
    NotApplicable,
    Pending,
    NoResult,
    InvalidResponse,
}

/// <summary>
/// None is value 0, so a decision that was never set reads as None.
/// </summary>
public enum FinTsVopUserDecision
{
    None,
    Confirm,
    Cancel,
}

public enum FinTsVopAuthorizationDecisionStatus
{
    Bound,
    Blocked,
}

public enum FinTsVopContinuationStatus
{
    PollingPrepared,
    AuthorizationPrepared,
    Blocked,
}

/// <summary>
/// Blocked is value 0, so an unassigned next action reads as Blocked.
/// </summary>
public enum FinTsVopNextAction
{
    Blocked,
    Rejected,
    AwaitOrPoll,
    DisplayResult,
    Cancelled,
    AwaitBankCompletion,
    SubmitTanResponseOnly,
    SubmitVopAuthorization,
    SubmitVopAuthorizationAndTan,
    ResubmitPaymentWithVopAuthorizationAndNewChallenge,
}

public enum FinTsVopDecoupledAuthorizationState
{
    AwaitingExplicitConfirmation,
    AwaitingEarliestStatusRequest,
    StatusRequestPrepared,
    AwaitingStatusResponse,
    Pending,
    Completed,
    Rejected,
    Cancelled,
    Expired,
    Blocked,
}
