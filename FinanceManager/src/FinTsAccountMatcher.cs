/*
 * Picks the balance response that belongs to a requested account, trying IBAN first and then the
 * legacy account and subaccount numbers. Comparisons go through Normalize and ignore case, so
 * "DE12 3456" and "de123456" count as equal.
 */
using FinTs.Protocol;

namespace Finance.Manager;

public static class FinTsAccountMatcher
{
    public static FinTsBalanceResponse? FindBalance(
        IReadOnlyList<FinTsBalanceResponse> balances,
        FinTsAccountInformation requestedAccount)
    {
        ArgumentNullException.ThrowIfNull(balances);
        ArgumentNullException.ThrowIfNull(requestedAccount);

        var requestedIban = Normalize(requestedAccount.Iban);
        // If the requested IBAN is null or has no letters or digits, IBAN matching is skipped
        // entirely.
        if (requestedIban.Length > 0)
        {
            var ibanMatch = balances.FirstOrDefault(
                balance => string.Equals(
                    Normalize(balance.Account.Iban),
                    requestedIban,
                    StringComparison.OrdinalIgnoreCase));
            if (ibanMatch is not null)
                return ibanMatch;
        }

        // Reached with no usable IBAN or no IBAN hit. Both numbers must match, and two null
        // subaccounts both normalize to empty and so match.
        var requestedLegacy = requestedAccount.LegacyAccount;
        return requestedLegacy is null
            ? null
            : balances.FirstOrDefault(
                balance => balance.Account.LegacyAccount is { } legacy
                    && string.Equals(
                        Normalize(legacy.AccountNumber),
                        Normalize(requestedLegacy.AccountNumber),
                        StringComparison.OrdinalIgnoreCase)
                    && string.Equals(
                        Normalize(legacy.SubaccountNumber),
                        Normalize(requestedLegacy.SubaccountNumber),
                        StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Keeps only letters and digits; null becomes the empty string.
    /// </summary>
    internal static string Normalize(string? value) =>
        new(value?.Where(char.IsLetterOrDigit).ToArray() ?? []);
}
