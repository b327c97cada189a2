/*
 * Wraps an account capability with its index and a selection flag, and derives display text and
 * the stored kind from the capability's account data and segment permissions.
 */
using FinTs.Core;
using FinTs.Protocol;

namespace Finance.Manager;

public sealed class SelectableBankAccount(
    int kernelIndex,
    FinTsAccountCapability capability)
{
    public int KernelIndex { get; } = kernelIndex;
    public FinTsAccountCapability Capability { get; } = capability;
    /// <summary>
    /// New instances start selected.
    /// </summary>
    public bool IsSelected { get; set; } = true;
    /// <summary>
    /// Each text property falls back through the listed fields in order, then to a fixed
    /// placeholder.
    /// </summary>
    public string Name =>
        Capability.Account.AccountProductName
        ?? Capability.Account.PrimaryName
        ?? "Konto";
    public string Identifier =>
        Capability.Account.Iban
        ?? Capability.Account.LegacyAccount?.AccountNumber
        ?? "—";
    public string Currency => Capability.Account.Currency ?? "—";
    /// <summary>
    /// An HKWPD permission makes the account a portfolio even if HKSAL is also permitted.
    /// </summary>
    public StoredAccountKind Kind =>
        Capability.FindPermission(new SegmentCode("HKWPD")) is null
            ? StoredAccountKind.Money
            : StoredAccountKind.Portfolio;

    public bool SupportsBalanceRetrieval =>
        Capability.FindPermission(new SegmentCode("HKSAL")) is not null;
    public bool SupportsPortfolioRetrieval =>
        Capability.FindPermission(new SegmentCode("HKWPD")) is not null;
}
