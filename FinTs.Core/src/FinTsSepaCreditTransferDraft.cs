namespace FinTs.Core;

/// <summary>
/// Describes an outgoing SEPA credit transfer before its fields have been validated.
/// </summary>
/// <param name="DebtorIban">The debtor IBAN.</param>
/// <param name="DebtorBic">An optional debtor BIC.</param>
/// <param name="DebtorName">The debtor name.</param>
/// <param name="CreditorName">The beneficiary name.</param>
/// <param name="CreditorIban">The beneficiary IBAN.</param>
/// <param name="Amount">The transfer amount.</param>
/// <param name="Currency">The ISO 4217 currency code.</param>
/// <param name="RemittanceInformation">Optional unstructured remittance information.</param>
/// <param name="RequestedExecutionDate">The requested execution date, or <see langword="null"/> for immediate execution.</param>
public sealed record FinTsSepaCreditTransferDraft(
    string DebtorIban,
    string? DebtorBic,
    string DebtorName,
    string CreditorName,
    string CreditorIban,
    decimal Amount,
    string Currency,
    string? RemittanceInformation,
    DateOnly? RequestedExecutionDate = null);
