/*
 * Holds the bank's advertised parameters for CAMT statement retrieval and enforces their rules in
 * the constructor, so any existing instance has passed validation. The common limits are checked
 * by the MT940 parameters' ValidateCommon. The format list is deduplicated before its count and
 * each entry are checked, and the stored list is the deduplicated array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FinTs.Protocol;

public sealed record FinTsCamtStatementParameters : IEquatable<FinTsCamtStatementParameters>
{
    public const int SegmentVersion = 1;

    public FinTsCamtStatementParameters(
        int segmentNumber,
        int maximumOrdersPerMessage,
        int minimumSignatures,
        int securityClass,
        int storageDurationDays,
        bool supportsMaximumEntries,
        bool supportsAllAccounts,
        IEnumerable<string> supportedFormats)
    {
        // Segment numbers start at 1; zero or a negative number throws
        // ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);
        FinTsMt940StatementParameters.ValidateCommon(
            maximumOrdersPerMessage,
            minimumSignatures,
            securityClass,
            storageDurationDays);
        ArgumentNullException.ThrowIfNull(supportedFormats);
        // Duplicates are removed with ordinal comparison before the count check, so 100 entries
        // containing one duplicate still pass as 99 formats, while case variants stay distinct.
        string[] formats = supportedFormats.Distinct(StringComparer.Ordinal).ToArray();
        if (formats.Length is < 1 or > 99)
            throw new ArgumentException(
                "HICAZS must advertise from one through 99 CAMT formats.",
                nameof(supportedFormats));
        // Each format goes through RequireText with a limit of 256; a failure surfaces as an
        // exception naming supportedFormats.
        foreach (string format in formats)
            FinTsValueValidation.RequireText(format, 256, nameof(supportedFormats));
        SegmentNumber = segmentNumber;
        MaximumOrdersPerMessage = maximumOrdersPerMessage;
        MinimumSignatures = minimumSignatures;
        SecurityClass = securityClass;
        StorageDurationDays = storageDurationDays;
        SupportsMaximumEntries = supportsMaximumEntries;
        SupportsAllAccounts = supportsAllAccounts;
        SupportedFormats = formats;
    }

    public int SegmentNumber { get; }
    public int MaximumOrdersPerMessage { get; }
    public int MinimumSignatures { get; }
    public int SecurityClass { get; }
    public int StorageDurationDays { get; }
    public bool SupportsMaximumEntries { get; }
    public bool SupportsAllAccounts { get; }
    public IReadOnlyList<string> SupportedFormats { get; }
}
