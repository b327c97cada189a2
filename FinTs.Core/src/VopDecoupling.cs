/*
 * Declares status enums for the VoP PIN/TAN follow-up, bank response evaluation and check
 * preparation; they hold no logic.
 */
namespace FinTs.Core;

public enum FinTsVopPinTanFollowUpStatus
{
    Prepared,
    NoBusinessSegmentsRequired,
    AwaitingDecoupledStatus,
    Blocked,
}

public enum FinTsVopBankResponseEvaluationStatus
{
    Evaluated,
    MissingVopResponse,
    AmbiguousVopResponse,
    AmbiguousTanChallenge,
    BindingMismatch,
    InvalidResponse,
}

public enum FinTsVopCheckPreparationStatus
{
    NotRequired,
    PreparedOffline,
    Unsupported,
}
