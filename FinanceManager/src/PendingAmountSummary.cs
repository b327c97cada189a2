/*
 * Formats a pending amount with two decimals, its currency and a label.
 */
namespace Finance.Manager;

public sealed record PendingAmountSummary(decimal Amount, string Currency, bool IsBankReported)
{
    public string Display => $"{Amount:N2} {Currency} vorgemerkt".Trim();
}
