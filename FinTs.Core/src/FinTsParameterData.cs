/*
 * Holds parameter data gathered from bank responses, with typed bank-wide and user-specific
 * parameters beside raw segment snapshots. FinTsParameterDataMerger combines two instances of it,
 * taking each member from either the current or the update instance.
 */
using FinTs.Protocol;

namespace FinTs.Core;

public sealed record FinTsParameterData(
    FinTsBankParameters? BankParameters,
    FinTsUserParameters? UserParameters,
    IReadOnlyList<FinTsAccountInformation> Accounts,
    IReadOnlyList<FinTsMt940StatementParameters> Mt940StatementParameters,
    IReadOnlyList<FinTsCamtStatementParameters> CamtStatementParameters,
    IReadOnlyList<FinTsBalanceParameters> BalanceParameters,
    IReadOnlyList<FinTsPortfolioParameters> PortfolioParameters,
    FinTsPinTanParameters? PinTanParameters,
    IReadOnlyList<FinTsTanParameters> TanParameters,
    IReadOnlyList<FinTsRawSegmentSnapshot> AllSegments,
    IReadOnlyList<FinTsRawSegmentSnapshot> AdditionalSegments);
