/*
 * Gathers what the bank advertised in its parameter data into one read-only profile and answers
 * lookups against it. Operations are kept twice: a dictionary keyed by request code for version
 * lookups and a list sorted by request code for listing. The other members filter the stored lists
 * to pick a TAN method, the statement retrievals of one format, or the PIN/TAN requirement of a
 * transaction.
 */
using FinTs.Protocol;

namespace FinTs.Core;

public sealed class FinTsCapabilityProfile
{
    private readonly IReadOnlyDictionary<SegmentCode, FinTsAdvertisedOperation> _operations;

    internal FinTsCapabilityProfile(
        FinTsParameterData parameters,
        IReadOnlyDictionary<SegmentCode, FinTsAdvertisedOperation> operations,
        IReadOnlyList<FinTsAccountCapability> accounts,
        IReadOnlyList<FinTsAccountInformation> nonAccountPermissions,
        IReadOnlyList<FinTsStatementRetrievalCapability> statementRetrievals,
        IReadOnlyList<FinTsBalanceRetrievalCapability> balanceRetrievals,
        IReadOnlyList<FinTsPortfolioRetrievalCapability> portfolioRetrievals,
        IReadOnlyList<FinTsTanMethodCapability> tanMethods)
    {
        Parameters = parameters;
        _operations = operations;
        // Sorting by the code's string value gives a fixed listing order independent of how the
        // dictionary enumerates its entries.
        Operations = operations.Values.OrderBy(static operation => operation.RequestCode.Value).ToArray();
        Accounts = accounts;
        NonAccountPermissions = nonAccountPermissions;
        StatementRetrievals = statementRetrievals;
        BalanceRetrievals = balanceRetrievals;
        PortfolioRetrievals = portfolioRetrievals;
        TanMethods = tanMethods;
    }

    public FinTsParameterData Parameters { get; }

    public IReadOnlyList<FinTsAdvertisedOperation> Operations { get; }

    public IReadOnlyList<FinTsAccountCapability> Accounts { get; }

    public IReadOnlyList<FinTsAccountInformation> NonAccountPermissions { get; }

    public IReadOnlyList<FinTsStatementRetrievalCapability> StatementRetrievals { get; }

    public IReadOnlyList<FinTsBalanceRetrievalCapability> BalanceRetrievals { get; }

    public IReadOnlyList<FinTsPortfolioRetrievalCapability> PortfolioRetrievals { get; }

    public IReadOnlyList<FinTsTanMethodCapability> TanMethods { get; }

    public FinTsPinTanRequirement GetPinTanRequirement(SegmentCode requestCode)
    {
        // A missing PIN/TAN parameter block and a code without a transaction rule both end in
        // Unknown; if several rules share a code, the first one decides.
        var rule = Parameters.PinTanParameters?.TransactionRules
            .FirstOrDefault(item => item.RequestCode == requestCode);
        if (rule is null)
        {
            return FinTsPinTanRequirement.Unknown;
        }

        return rule.RequiresTan
            ? FinTsPinTanRequirement.PinAndTan
            : FinTsPinTanRequirement.PinOnly;
    }

    public FinTsTanMethodCapability? SelectTanMethod(
        IEnumerable<string> securityFunctionPreference)
    {
        ArgumentNullException.ThrowIfNull(securityFunctionPreference);
        // Preferences are tried in the caller's order and the first one with any match wins; names
        // compare ordinally, so case matters, and among several methods with the same security
        // function the highest HITANS version is chosen. An empty preference list returns null.
        foreach (var securityFunction in securityFunctionPreference)
        {
            var method = TanMethods
                .Where(method => string.Equals(
                    method.SecurityFunction,
                    securityFunction,
                    StringComparison.Ordinal))
                .OrderByDescending(static method => method.HitansVersion)
                .FirstOrDefault();
            if (method is not null)
            {
                return method;
            }
        }

        return null;
    }

    public IReadOnlyList<FinTsStatementRetrievalCapability> GetStatementRetrievals(
        FinTsStatementFormat format) =>
        StatementRetrievals.Where(capability => capability.Format == format).ToArray();

    /// <summary>
    /// An operation the bank did not advertise yields an empty list instead of null.
    /// </summary>
    public IReadOnlyList<int> GetAdvertisedVersions(SegmentCode requestCode) =>
        _operations.TryGetValue(requestCode, out var operation)
            ? operation.Versions
            : Array.Empty<int>();

    public int? SelectHighestMutualVersion(
        SegmentCode requestCode,
        IEnumerable<int> kernelVersions)
    {
        ArgumentNullException.ThrowIfNull(kernelVersions);
        if (!_operations.TryGetValue(requestCode, out var operation))
        {
            return null;
        }

        // The result is the highest version both sides know, e.g. advertised 4, 5 and 6 with
        // kernel versions 5, 6 and 7 gives 6; with no overlap the nullable Max over an empty
        // sequence returns null, as does an unadvertised request code.
        var supported = operation.Versions.ToHashSet();
        return kernelVersions.Where(supported.Contains).Select(static version => (int?)version).Max();
    }
}
