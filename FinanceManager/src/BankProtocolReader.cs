/*
 * Carries a bank protocol run with its counts and state, plus its ordered log entries.
 */
namespace Finance.Manager;

public sealed record BankProtocolRun(
    string Id,
    string SupportId,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    string Operation,
    string BankCode,
    string InstitutionName,
    BankProtocolRunState State,
    string Summary,
    long? PaymentOrderId,
    string TransactionId,
    int EntryCount,
    int ErrorCount);

/// <summary>
/// Ties to its run through RunId, with Sequence giving its position in the run.
/// </summary>
public sealed record BankProtocolEntry(
    long Id,
    string RunId,
    int Sequence,
    DateTimeOffset OccurredAt,
    DiagnosticProtocolChannel Channel,
    BankProtocolSeverity Severity,
    string CustomerText,
    string TechnicalText);
