/*
 * Models the securities portfolio exchange: the HKWPD request for a depot, the HIWPD response
 * carrying raw MT535_DE bytes, and the HIWPDS bank parameters. Only the parameters record
 * validates its input. Its constructor checks every numeric range and ties the security class to
 * the segment version. The request and response records accept any values, so callers must check
 * optional selectors against the matching Supports flags themselves.
 */
namespace FinTs.Protocol;

/// <summary>HKWPD request containing a depot plus optional currency and paging selectors.</summary>
public sealed record FinTsPortfolioRequest(
    int SegmentNumber,
    int SegmentVersion,
    FinTsLegacyAccountIdentifier Depot,
    string? Currency = null,
    int? PriceQuality = null,
    int? MaximumEntries = null,
    string? ContinuationToken = null);

/// <summary>HIWPD response containing the bank's raw MT535_DE document bytes.</summary>
public sealed record FinTsPortfolioResponse(
    int SegmentNumber,
    int SegmentVersion,
    ReadOnlyMemory<byte> Mt535Data);

/// <summary>Portfolio BPD parameters from HIWPDS.</summary>
public sealed record FinTsPortfolioParameters
{
    /// <summary>
    /// Example: version 6 with securityClass 2 is accepted. Version 6 with null, or version 5 with
    /// 2, throws ArgumentException.
    /// </summary>
    public FinTsPortfolioParameters(
        int segmentNumber,
        int segmentVersion,
        int maximumOrdersPerMessage,
        int minimumSignatures,
        int? securityClass,
        bool supportsMaximumEntries,
        bool supportsCurrencySelection,
        bool supportsPriceQualitySelection)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1, nameof(segmentNumber));
        if (segmentVersion is < 5 or > 6)
            throw new ArgumentOutOfRangeException(nameof(segmentVersion));
        if (maximumOrdersPerMessage is < 1 or > 999)
            throw new ArgumentOutOfRangeException(nameof(maximumOrdersPerMessage));
        if (minimumSignatures is < 0 or > 3)
            throw new ArgumentOutOfRangeException(nameof(minimumSignatures));
        // A null securityClass does not match the relational pattern, so this range check lets it
        // through. Whether null is allowed is then decided by the version checks below.
        if (securityClass is < 0 or > 4)
            throw new ArgumentOutOfRangeException(nameof(securityClass));
        if (segmentVersion == 5 && securityClass is not null)
            throw new ArgumentException(
                "HIWPDS v5 does not contain a security class.",
                nameof(securityClass));
        if (segmentVersion == 6 && securityClass is null)
            throw new ArgumentException(
                "HIWPDS v6 requires a security class.",
                nameof(securityClass));

        // Properties are assigned only after every check passes, and they are get-only. An
        // instance therefore always keeps the validated ranges.
        SegmentNumber = segmentNumber;
        SegmentVersion = segmentVersion;
        MaximumOrdersPerMessage = maximumOrdersPerMessage;
        MinimumSignatures = minimumSignatures;
        SecurityClass = securityClass;
        SupportsMaximumEntries = supportsMaximumEntries;
        SupportsCurrencySelection = supportsCurrencySelection;
        SupportsPriceQualitySelection = supportsPriceQualitySelection;
    }

    public int SegmentNumber { get; }

    /// <summary>Segment version 5 or 6.</summary>
    public int SegmentVersion { get; }

    public int MaximumOrdersPerMessage { get; }

    public int MinimumSignatures { get; }

    /// <summary>Required for v6 and absent for v5.</summary>
    public int? SecurityClass { get; }

    public bool SupportsMaximumEntries { get; }

    public bool SupportsCurrencySelection { get; }

    public bool SupportsPriceQualitySelection { get; }
}
