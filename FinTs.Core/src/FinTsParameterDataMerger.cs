/*
 * Merges stored parameter data with an update by choosing, for each side, one whole source
 * instance. The bank side supplies bank parameters, statement, balance, portfolio and TAN lists
 * and the non-user raw segments. The user side supplies user parameters, accounts, and HIUPA and
 * HIUPD raw segments.
 */
using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>
/// Synchronize-style merge: bank-wide data comes from one response, user-specific data from another.
/// </summary>
public static class FinTsParameterDataMerger
{
    public static FinTsParameterData Merge(
        FinTsParameterData? current,
        FinTsParameterData update)
    {
        ArgumentNullException.ThrowIfNull(update);
        // With no current data, the update is returned unchanged, whether or not it carries bank
        // or user parameters.
        if (current is null)
        {
            return update;
        }

        // bank params: prefer the update when it carries BankParameters;
        // user params: prefer the update when it carries UserParameters.
        var useUpdateBank = update.BankParameters is not null;
        var useUpdateUser = update.UserParameters is not null;

        // Whole lists are taken from the chosen instance, so an update with BankParameters but an
        // empty TanParameters list drops the current TAN parameters instead of keeping them.
        var bank = useUpdateBank ? update : current;
        var user = useUpdateUser ? update : current;

        // When both sides resolve to the same instance, its segments are kept but reordered, with
        // HIUPA and HIUPD placed after all others.
        var mergedSegments = bank.AllSegments
            .Where(segment => !IsUserSegment(segment))
            .Concat(user.AllSegments.Where(IsUserSegment))
            .ToArray();

        var mergedAdditional = bank.AdditionalSegments
            .Where(segment => !IsUserSegment(segment))
            .Concat(user.AdditionalSegments.Where(IsUserSegment))
            .ToArray();

        return new FinTsParameterData(
            bank.BankParameters,
            user.UserParameters,
            user.Accounts,
            bank.Mt940StatementParameters,
            bank.CamtStatementParameters,
            bank.BalanceParameters,
            bank.PortfolioParameters ?? [],
            bank.PinTanParameters,
            bank.TanParameters,
            mergedSegments,
            mergedAdditional);
    }

    /// <summary>
    /// These two codes are the only ones IsUserSegment treats as user-specific, and every other
    /// code counts as bank-wide.
    /// </summary>
    private static readonly SegmentCode UserParametersCode = new("HIUPA");
    private static readonly SegmentCode AccountInformationCode = new("HIUPD");

    private static bool IsUserSegment(FinTsRawSegmentSnapshot segment) =>
        segment.Header.Code == UserParametersCode
        || segment.Header.Code == AccountInformationCode;
}
