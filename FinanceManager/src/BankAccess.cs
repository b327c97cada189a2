/*
 * Holds the stored shape of bank connections and manually entered accounts. A connection owns its
 * account list and counts as connected until a disconnect time is set. A separate record counts
 * the transactions and payment orders tied to one account. A manual account shows a shortened
 * IBAN.
 */
namespace Finance.Manager;

public enum BankConnectionKind
{
    FinTs,
    Simulation,
}

public sealed record StoredBankAccess(
    string Id,
    string InstitutionName,
    Uri Endpoint,
    string BankCode,
    string Bic,
    string UserId,
    string CustomerId,
    string TanMethod,
    string TanMethodName,
    DateTimeOffset? DisconnectedAt,
    IReadOnlyList<StoredAccount> Accounts,
    BankConnectionKind Kind = BankConnectionKind.FinTs,
    string? PaymentPolicyJson = null)
{
    public bool IsConnected => DisconnectedAt is null;

    public bool IsSimulation => Kind == BankConnectionKind.Simulation;
}

public sealed record AccountRemovalImpact(
    long AccountId,
    string ConnectionId,
    int TransactionCount,
    int PaymentOrderCount,
    bool HasOtherAccounts);

public sealed record StoredManualAccount(
    long Id,
    string InstitutionName,
    string BankCode,
    string Bic,
    string Iban,
    string AccountName,
    DateTimeOffset CreatedAt)
{
    public string Identifier
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Iban))
            {
                return "Keine IBAN hinterlegt";
            }
            string compact = new(Iban.Where(char.IsLetterOrDigit).ToArray());
            // Only letters and digits count, so "DE12 3456 7890" compacts to 12 characters and
            // shows as "DE12 … 7890"; eight or fewer are shown whole.
            return compact.Length > 8
                ? $"{compact[..4]} … {compact[^4..]}"
                : compact;
        }
    }
}
