namespace FinTs.Protocol;

/// <summary>
/// National account identification (account number, optional subaccount and bank)
/// carried inside an international account reference.
/// </summary>
public sealed record FinTsLegacyAccountIdentifier
{
    public FinTsLegacyAccountIdentifier(string accountNumber, string? subaccountNumber, FinTsBankIdentifier bankIdentifier)
    {
        // The account number is required and may be up to 30 characters. The subaccount may be
        // null and is limited to 30 characters when present.
        FinTsValueValidation.RequireText(accountNumber, 30, nameof(accountNumber));
        FinTsValueValidation.RequireOptionalText(subaccountNumber, 30, nameof(subaccountNumber));
        ArgumentNullException.ThrowIfNull(bankIdentifier);
        AccountNumber = accountNumber;
        SubaccountNumber = subaccountNumber;
        BankIdentifier = bankIdentifier;
    }

    public string AccountNumber { get; }
    public string? SubaccountNumber { get; }
    public FinTsBankIdentifier BankIdentifier { get; }
}
