/*
 * Sorts parsed response segments into typed parameter records by segment code and version, keeping
 * a raw snapshot of every segment. Parse makes one pass and tests each segment against the
 * code/version pairs in a fixed order; the first match picks the codec that decodes it. Segments
 * with an unmatched code, or a known code at a version outside its accepted range, are kept as
 * unknown rather than rejected. A second HIBPA, HIUPA or HIPINS throws, as does a second segment
 * at the same version of a versioned kind, so no partial result is ever returned.
 */
using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>
/// Classifies parsed response segments and separates parameter data from transaction result data.
/// </summary>
public static class FinTsParameterDataParser
{
    /// <summary>
    /// These codes are compared by value against each segment's header code, so one shared instance
    /// per code is enough.
    /// </summary>
    private static readonly SegmentCode BankParametersCode = new("HIBPA");
    private static readonly SegmentCode UserParametersCode = new("HIUPA");
    private static readonly SegmentCode AccountInformationCode = new("HIUPD");
    private static readonly SegmentCode Mt940StatementParametersCode = new("HIKAZS");
    private static readonly SegmentCode CamtStatementParametersCode = new("HICAZS");
    private static readonly SegmentCode BalanceParametersCode = new("HISALS");
    private static readonly SegmentCode PortfolioParametersCode = new("HIWPDS");
    private static readonly SegmentCode PinTanParametersCode = new("HIPINS");
    private static readonly SegmentCode TanParametersCode = new("HITANS");

    /// <summary>
    /// Converts response segments into typed initial-negotiation parameter data.
    /// </summary>
    public static FinTsParameterData Parse(IEnumerable<FinTsParsedSegment> parameterSegments)
    {
        // Only the sequence is checked here; null elements are caught one at a time inside the
        // loop.
        ArgumentNullException.ThrowIfNull(parameterSegments);

        FinTsBankParameters? bankParameters = null;
        FinTsUserParameters? userParameters = null;
        List<FinTsAccountInformation> accounts = [];
        List<FinTsMt940StatementParameters> mt940 = [];
        List<FinTsCamtStatementParameters> camt = [];
        List<FinTsBalanceParameters> balance = [];
        List<FinTsPortfolioParameters> portfolio = [];
        FinTsPinTanParameters? pinTan = null;
        List<FinTsTanParameters> tan = [];
        // Every segment goes into all in input order, and unmatched ones also go into unknown as
        // the same snapshot object, so unknown is always a subset of all.
        List<FinTsRawSegmentSnapshot> all = [];
        List<FinTsRawSegmentSnapshot> unknown = [];

        foreach (var segment in parameterSegments)
        {
            // A null element throws partway through the enumeration, discarding whatever was
            // decoded before it.
            ArgumentNullException.ThrowIfNull(segment);
            var raw = new FinTsRawSegmentSnapshot(segment);
            all.Add(raw);

            // Only version 3 is decoded; an HIBPA at any other version skips every branch and is
            // stored as unknown.
            if (segment.Header.Code == BankParametersCode && segment.Header.Version == 3)
            {
                if (bankParameters is not null)
                {
                    throw new InvalidOperationException("A parameter set cannot contain multiple HIBPA segments.");
                }

                bankParameters = FinTsBankParametersCodec.Decode(segment);
            }
            else if (segment.Header.Code == UserParametersCode &&
                segment.Header.Version is >= 2 and <= 4)
            {
                if (userParameters is not null)
                {
                    throw new InvalidOperationException("A parameter set cannot contain multiple HIUPA segments.");
                }

                userParameters = FinTsUserParametersCodec.Decode(segment);
            }
            else if (segment.Header.Code == AccountInformationCode &&
                segment.Header.Version is >= 5 and <= 6)
            {
                // There is no duplicate check for HIUPD, so each matching segment adds one entry
                // to accounts.
                accounts.Add(FinTsAccountInformationCodec.Decode(segment));
            }
            else if (segment.Header.Code == Mt940StatementParametersCode &&
                segment.Header.Version is >= 4 and <= 7)
            {
                // Duplicates are judged per version: HIKAZS v4 followed by v7 keeps both entries,
                // but a second v6 throws because an entry with SegmentVersion 6 already exists.
                if (mt940.Any(item => item.SegmentVersion == segment.Header.Version))
                {
                    throw new InvalidOperationException(
                        $"A parameter set cannot contain multiple HIKAZS v{segment.Header.Version} segments.");
                }

                mt940.Add(FinTsMt940StatementParametersCodec.Decode(segment));
            }
            else if (segment.Header.Code == CamtStatementParametersCode &&
                segment.Header.Version == 1)
            {
                // Only version 1 reaches this branch, so any existing entry is already a
                // same-version duplicate and a count check is enough.
                if (camt.Count > 0)
                {
                    throw new InvalidOperationException("A parameter set cannot contain multiple HICAZS v1 segments.");
                }

                camt.Add(FinTsCamtStatementParametersCodec.Decode(segment));
            }
            else if (segment.Header.Code == PinTanParametersCode && segment.Header.Version == 1)
            {
                if (pinTan is not null)
                {
                    throw new InvalidOperationException("A parameter set cannot contain multiple HIPINS v1 segments.");
                }

                pinTan = FinTsPinTanParametersCodec.Decode(segment);
            }
            else if (segment.Header.Code == BalanceParametersCode &&
                segment.Header.Version is >= 5 and <= 8)
            {
                if (balance.Any(item => item.SegmentVersion == segment.Header.Version))
                {
                    throw new InvalidOperationException(
                        $"A parameter set cannot contain multiple HISALS v{segment.Header.Version} segments.");
                }

                balance.Add(FinTsBalanceParametersCodec.Decode(segment));
            }
            else if (segment.Header.Code == PortfolioParametersCode &&
                segment.Header.Version is >= 5 and <= 6)
            {
                if (portfolio.Any(item => item.SegmentVersion == segment.Header.Version))
                {
                    throw new InvalidOperationException(
                        $"A parameter set cannot contain multiple HIWPDS v{segment.Header.Version} segments.");
                }

                portfolio.Add(FinTsPortfolioParametersCodec.Decode(segment));
            }
            else if (segment.Header.Code == TanParametersCode &&
                segment.Header.Version is >= 6 and <= 7)
            {
                if (tan.Any(item => item.SegmentVersion == segment.Header.Version))
                {
                    throw new InvalidOperationException(
                        $"A parameter set cannot contain multiple HITANS v{segment.Header.Version} segments.");
                }

                tan.Add(FinTsTanParametersCodec.Decode(segment));
            }
            else
            {
                // This also catches segments this parser does not decode, such as HIKOM or HISHV.
                unknown.Add(raw);
            }
        }

        // The arguments are positional, so their order must match the FinTsParameterData
        // constructor.
        return new(
            bankParameters,
            userParameters,
            accounts,
            mt940,
            camt,
            balance,
            portfolio,
            pinTan,
            tan,
            all,
            unknown);
    }
}
