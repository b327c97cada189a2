namespace FinTs.Core;

/// <summary>
/// Represents a single SEPA credit transfer whose fields have been canonicalised.
/// </summary>
/// <param name="DebtorIban">The normalized debtor IBAN.</param>
/// <param name="DebtorBic">An optional canonical debtor BIC.</param>
/// <param name="DebtorName">The trimmed debtor name.</param>
/// <param name="CreditorName">The trimmed beneficiary name.</param>
/// <param name="CreditorIban">The normalized beneficiary IBAN.</param>
/// <param name="Amount">The positive amount rounded to cents.</param>
/// <param name="Currency">The canonical ISO 4217 code.</param>
/// <param name="RemittanceInformation">Optional normalized unstructured remittance information.</param>
/// <param name="RequestedExecutionDate">The resolved execution date.</param>
public sealed record FinTsNormalizedSepaCreditTransfer(
    string DebtorIban,
    string? DebtorBic,
    string DebtorName,
    string CreditorName,
    string CreditorIban,
    decimal Amount,
    string Currency,
    string? RemittanceInformation,
    DateOnly RequestedExecutionDate);
