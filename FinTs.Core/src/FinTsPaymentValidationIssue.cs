namespace FinTs.Core;

/// <summary>
/// Represents a structured validation or normalization issue for a payment instruction.
/// </summary>
public sealed record FinTsPaymentValidationIssue(
    string Code,
    FinTsPaymentValidationSeverity Severity,
    string Field,
    string Message);
