/*
 * Carries the values of a balance request, its account selection and an amount with currency as
 * immutable records. Each record declares its constructor, init-only properties and Deconstruct
 * explicitly, so all three still support positional deconstruction and with-expressions. None of
 * the constructors validate their arguments.
 */
namespace FinTs.Protocol;

/// <summary>Account selection of a balance request: a legacy account, an IBAN, and a BIC.</summary>
public sealed record FinTsBalanceAccountReference
{
    public FinTsBalanceAccountReference(FinTsLegacyAccountIdentifier? LegacyAccount, string? Iban, string? Bic)
    {
        this.LegacyAccount = LegacyAccount;
        this.Iban = Iban;
        this.Bic = Bic;
    }

    public FinTsLegacyAccountIdentifier? LegacyAccount { get; init; }
    public string? Iban { get; init; }
    public string? Bic { get; init; }

    /// <summary>
    /// True whenever a legacy account is set, whether or not an IBAN is also present.
    /// </summary>
    public bool HasLegacyAccount => LegacyAccount is not null;
    /// <summary>
    /// Looks only at the IBAN; a BIC alone does not count as an international account.
    /// </summary>
    public bool HasInternationalAccount => Iban is not null;

    public void Deconstruct(out FinTsLegacyAccountIdentifier? LegacyAccount, out string? Iban, out string? Bic)
    {
        LegacyAccount = this.LegacyAccount;
        Iban = this.Iban;
        Bic = this.Bic;
    }
}

/// <summary>Immutable values of a balance request.</summary>
public sealed record FinTsBalanceRequest
{
    /// <summary>
    /// AllAccounts, MaximumEntries and ContinuationToken default to false and null, so callers can
    /// pass only the number, version and account.
    /// </summary>
    public FinTsBalanceRequest(int SegmentNumber, int SegmentVersion, FinTsBalanceAccountReference? Account, bool AllAccounts = false, int? MaximumEntries = null, string? ContinuationToken = null)
    {
        this.SegmentNumber = SegmentNumber;
        this.SegmentVersion = SegmentVersion;
        this.Account = Account;
        this.AllAccounts = AllAccounts;
        this.MaximumEntries = MaximumEntries;
        this.ContinuationToken = ContinuationToken;
    }

    public int SegmentNumber { get; init; }
    public int SegmentVersion { get; init; }
    public FinTsBalanceAccountReference? Account { get; init; }
    public bool AllAccounts { get; init; }
    public int? MaximumEntries { get; init; }
    public string? ContinuationToken { get; init; }

    /// <summary>
    /// Out parameters follow the constructor order, enabling positional patterns such as var
    /// (number, version, account, _, _, _) = request.
    /// </summary>
    public void Deconstruct(out int SegmentNumber, out int SegmentVersion, out FinTsBalanceAccountReference? Account, out bool AllAccounts, out int? MaximumEntries, out string? ContinuationToken)
    {
        SegmentNumber = this.SegmentNumber;
        SegmentVersion = this.SegmentVersion;
        Account = this.Account;
        AllAccounts = this.AllAccounts;
        MaximumEntries = this.MaximumEntries;
        ContinuationToken = this.ContinuationToken;
    }
}

/// <summary>An amount and currency pair used in balance segments.</summary>
public sealed record FinTsMoney
{
    /// <summary>
    /// Value is decimal, so amounts keep exact decimal digits; the currency is stored without
    /// checks.
    /// </summary>
    public FinTsMoney(decimal Value, string Currency)
    {
        this.Value = Value;
        this.Currency = Currency;
    }

    public decimal Value { get; init; }
    public string Currency { get; init; }

    public void Deconstruct(out decimal Value, out string Currency)
    {
        Value = this.Value;
        Currency = this.Currency;
    }
}
