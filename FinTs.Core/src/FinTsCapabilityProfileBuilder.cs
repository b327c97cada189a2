/*
 * Turns bank parameter data into a capability profile. Each parameter segment code that
 * TryMapParameterCode can map adds its version to the request code's version set. Accounts are
 * split on IsAccountBound. Statement, TAN method, balance and portfolio parameters become
 * capability arrays, each sorted into a fixed order.
 */
using FinTs.Protocol;

namespace FinTs.Core;

public static class FinTsCapabilityProfileBuilder
{
    public static FinTsCapabilityProfile Build(FinTsParameterData parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);

        // A SortedSet per request code drops duplicate versions and keeps them ascending, so
        // HIKAZS versions 6, 7, 6 give [6, 7].
        var advertisedVersions = new Dictionary<SegmentCode, SortedSet<int>>();
        foreach (var segment in parameters.AllSegments)
        {
            // Segments whose code does not map, such as HIPINS or any code that is not six
            // characters long, add no operation.
            if (TryMapParameterCode(segment.Header.Code, out var requestCode))
            {
                if (!advertisedVersions.TryGetValue(requestCode, out var versions))
                {
                    versions = [];
                    advertisedVersions.Add(requestCode, versions);
                }

                versions.Add(segment.Header.Version);
            }
        }

        // Each operation is keyed by its request code and holds that code's versions in ascending
        // order.
        var operations = advertisedVersions.ToDictionary(
            item => item.Key,
            item => new FinTsAdvertisedOperation(item.Key, item.Value.ToArray()));
        // When UserParameters is null, each account capability gets a null usage.
        var accounts = parameters.Accounts
            .Where(account => account.IsAccountBound)
            .Select(account => new FinTsAccountCapability(account, parameters.UserParameters?.Usage))
            .ToArray();
        // Accounts that are not account-bound are passed on as they are, without being wrapped in
        // a capability.
        var clientSignedAccounts = parameters.Accounts
            .Where(account => !account.IsAccountBound)
            .ToArray();
        // MT940 entries carry the item's own segment version under HKKAZ, and a null
        // SupportsAllAccounts counts as false. Camt entries always use version 1 under HKCAZ. The
        // merged list is sorted by format enum value, then by version.
        var statements = parameters.Mt940StatementParameters
            .Select(item => new FinTsStatementRetrievalCapability(
                FinTsStatementFormat.Mt940,
                new SegmentCode("HKKAZ"),
                item.SegmentVersion,
                item.MaximumOrdersPerMessage,
                item.MinimumSignatures,
                item.SecurityClass,
                item.StorageDurationDays,
                item.SupportsMaximumEntries,
                item.SupportsAllAccounts == true,
                Array.Empty<string>()))
            .Concat(parameters.CamtStatementParameters
                .Select(item => new FinTsStatementRetrievalCapability(
                    FinTsStatementFormat.Camt052,
                    new SegmentCode("HKCAZ"),
                    1,
                    item.MaximumOrdersPerMessage,
                    item.MinimumSignatures,
                    item.SecurityClass,
                    item.StorageDurationDays,
                    item.SupportsMaximumEntries,
                    item.SupportsAllAccounts,
                    item.SupportedFormats)))
            .OrderBy(item => item.Format)
            .ThenBy(item => item.SegmentVersion)
            .ToArray();
        // TAN methods from all parameter sets are flattened, and each takes its set's segment
        // version. The classifier picks the kind from the decoupled flag, technical id, DK name
        // and display name. The list is sorted ordinally by security function, then by version.
        var tanMethods = parameters.TanParameters
            .SelectMany(parameterSet => parameterSet.Methods.Select(method =>
                new FinTsTanMethodCapability(
                    parameterSet.SegmentVersion,
                    method.SecurityFunction,
                    method.TechnicalId,
                    method.DisplayName,
                    method.IsDecoupled,
                    method.TanMediumRequirement,
                    method.DecoupledParameters,
                    FinTsTanMethodKindClassifier.Classify(
                        method.IsDecoupled,
                        method.TechnicalId,
                        method.DkMethodName,
                        method.DisplayName),
                    method.DkMethodName,
                    method.DkMethodVersion)))
            .OrderBy(method => method.SecurityFunction, StringComparer.Ordinal)
            .ThenBy(method => method.HitansVersion)
            .ToArray();
        var balances = parameters.BalanceParameters
            .Select(item => new FinTsBalanceRetrievalCapability(
                item.SegmentVersion,
                item.MaximumOrdersPerMessage,
                item.MinimumSignatures,
                item.SecurityClass))
            .OrderBy(item => item.SegmentVersion)
            .ToArray();
        // A null PortfolioParameters gives an empty portfolio array.
        var portfolios = (parameters.PortfolioParameters ?? Array.Empty<FinTsPortfolioParameters>())
            .Select(item => new FinTsPortfolioRetrievalCapability(
                item.SegmentVersion,
                item.MaximumOrdersPerMessage,
                item.MinimumSignatures,
                item.SecurityClass,
                item.SupportsMaximumEntries,
                item.SupportsCurrencySelection,
                item.SupportsPriceQualitySelection))
            .OrderBy(item => item.SegmentVersion)
            .ToArray();

        return new FinTsCapabilityProfile(
            parameters,
            operations,
            accounts,
            clientSignedAccounts,
            statements,
            balances,
            portfolios,
            tanMethods);
    }

    /// <summary>
    /// A six-character code other than HIPINS, with 'I' second and 'S' last, maps to its first
    /// character, then 'K', then characters 2 to 4. For example, HIKAZS gives H, K, K, A, Z, which
    /// is HKKAZ.
    /// </summary>
    public static bool TryMapParameterCode(SegmentCode parameterCode, out SegmentCode requestCode)
    {
        var value = parameterCode.Value;
        if (value is not "HIPINS" && value.Length == 6 && value[1] == 'I' && value[^1] == 'S')
        {
            Span<char> mapped = stackalloc char[5];
            mapped[0] = value[0];
            mapped[1] = 'K';
            mapped[2] = value[2];
            mapped[3] = value[3];
            mapped[4] = value[4];
            requestCode = new SegmentCode(new string(mapped));
            return true;
        }

        // On false, requestCode is default and callers must not use it.
        requestCode = default;
        return false;
    }
}
