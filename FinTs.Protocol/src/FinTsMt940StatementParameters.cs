/*
 * Holds one HIKAZS parameter set and refuses any shape that the segment's version cannot carry on
 * the wire. The constructor checks the header numbers, hands the numeric ranges to ValidateCommon,
 * and then ties the two nullable values to the version. The security class must be present exactly
 * for v6 and v7, and the all-accounts flag exactly for v5 through v7. The codec relies on these
 * guarantees when it unwraps the nullable values while encoding.
 */
namespace FinTs.Protocol;

/// <summary>
/// Institution-specific HIKAZS statement parameters. The first two fields are shared by protocol
/// versions 4 through 7; the tail is version-specific.
/// </summary>
public sealed record FinTsMt940StatementParameters
{
    /// <summary>
    /// Validation runs before any property is set, so a failing argument leaves no partially built
    /// instance.
    /// </summary>
    public FinTsMt940StatementParameters(
        int segmentNumber,
        int segmentVersion,
        int maximumOrdersPerMessage,
        int minimumSignatures,
        int? securityClass,
        int storageDurationDays,
        bool supportsMaximumEntries,
        bool? supportsAllAccounts)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);
        if (segmentVersion is < 4 or > 7)
            throw new ArgumentOutOfRangeException(nameof(segmentVersion));
        ValidateCommon(maximumOrdersPerMessage, minimumSignatures, securityClass, storageDurationDays);

        // These four checks make nullness match the version. For example, version 5 with (null,
        // true) passes, while (2, true) or (null, null) throws.
        if (segmentVersion is 4 or 5 && securityClass is not null)
            throw new ArgumentException("HIKAZS v4 and v5 do not contain a security class.", nameof(securityClass));
        if (segmentVersion is 6 or 7 && securityClass is null)
            throw new ArgumentException("HIKAZS v6 and v7 require a security class.", nameof(securityClass));
        if (segmentVersion == 4 && supportsAllAccounts is not null)
            throw new ArgumentException("HIKAZS v4 does not contain all-accounts support.", nameof(supportsAllAccounts));
        if (segmentVersion >= 5 && supportsAllAccounts is null)
            throw new ArgumentException("HIKAZS v5 through v7 require all-accounts support.", nameof(supportsAllAccounts));

        SegmentNumber = segmentNumber;
        SegmentVersion = segmentVersion;
        MaximumOrdersPerMessage = maximumOrdersPerMessage;
        MinimumSignatures = minimumSignatures;
        SecurityClass = securityClass;
        StorageDurationDays = storageDurationDays;
        SupportsMaximumEntries = supportsMaximumEntries;
        SupportsAllAccounts = supportsAllAccounts;
    }

    public int SegmentNumber { get; }
    public int SegmentVersion { get; }
    public int MaximumOrdersPerMessage { get; }
    public int MinimumSignatures { get; }
    public int? SecurityClass { get; }
    public int StorageDurationDays { get; }
    public bool SupportsMaximumEntries { get; }
    public bool? SupportsAllAccounts { get; }

    /// <summary>
    /// Range checks for the values shared by all versions. A null security class passes here,
    /// because the constructor decides per version whether it may be null.
    /// </summary>
    internal static void ValidateCommon(
        int maximumOrdersPerMessage,
        int minimumSignatures,
        int? securityClass,
        int storageDurationDays)
    {
        if (maximumOrdersPerMessage is < 0 or > 999)
            throw new ArgumentOutOfRangeException(nameof(maximumOrdersPerMessage));
        if (minimumSignatures is < 0 or > 9)
            throw new ArgumentOutOfRangeException(nameof(minimumSignatures));
        // Null skips the range test, while a value such as 5 or -1 throws.
        if (securityClass is not null and not (>= 0 and <= 4))
            throw new ArgumentOutOfRangeException(nameof(securityClass));
        if (storageDurationDays is < 0 or > 9999)
            throw new ArgumentOutOfRangeException(nameof(storageDurationDays));
    }
}
