namespace FinTs.Core;

using FinTs.Protocol;

/// <summary>
/// Describes a negotiated statement request capability.
/// </summary>
public sealed class FinTsStatementRetrievalCapability
{
    internal FinTsStatementRetrievalCapability(
        FinTsStatementFormat format,
        SegmentCode requestCode,
        int segmentVersion,
        int maximumOrdersPerMessage,
        int minimumSignatures,
        int? securityClass,
        int storageDurationDays,
        bool supportsMaximumEntries,
        bool supportsAllAccounts,
        IReadOnlyList<string> supportedCamtFormats)
    {
        Format = format;
        RequestCode = requestCode;
        SegmentVersion = segmentVersion;
        MaximumOrdersPerMessage = maximumOrdersPerMessage;
        MinimumSignatures = minimumSignatures;
        SecurityClass = securityClass;
        StorageDurationDays = storageDurationDays;
        SupportsMaximumEntries = supportsMaximumEntries;
        SupportsAllAccounts = supportsAllAccounts;
        SupportedCamtFormats = supportedCamtFormats;
    }

    /// <summary>The negotiated statement request form.</summary>
    public FinTsStatementFormat Format { get; }

    /// <summary>The bank-specific request code.</summary>
    public SegmentCode RequestCode { get; }

    /// <summary>The negotiated request segment version.</summary>
    public int SegmentVersion { get; }

    /// <summary>The upper bank limit for orders per message.</summary>
    public int MaximumOrdersPerMessage { get; }

    /// <summary>The minimum number of required requester signatures.</summary>
    public int MinimumSignatures { get; }

    /// <summary>The required security class, when specified.</summary>
    public int? SecurityClass { get; }

    /// <summary>The minimum statement availability period in days.</summary>
    public int StorageDurationDays { get; }

    /// <summary>Whether the request supports a maximum number of entries.</summary>
    public bool SupportsMaximumEntries { get; }

    /// <summary>Whether the request supports all-accounts retrieval.</summary>
    public bool SupportsAllAccounts { get; }

    /// <summary>Supported CAMT XML schema identifiers.</summary>
    public IReadOnlyList<string> SupportedCamtFormats { get; }

    /// <summary>
    /// Selects the CAMT-052 schema using the supplied kernel preference.
    /// </summary>
    public string? SelectCamtFormat(IEnumerable<string> kernelPreference)
    {
        ArgumentNullException.ThrowIfNull(kernelPreference);
        if (Format != FinTsStatementFormat.Camt052)
        {
            return null;
        }

        // Matching is ordinal and case-sensitive, so schema names must match the bank's spelling
        // exactly.
        HashSet<string> supported = SupportedCamtFormats.ToHashSet(StringComparer.Ordinal);
        // The caller's preference order wins; returns null when no preferred schema is supported.
        return kernelPreference.FirstOrDefault(supported.Contains);
    }

    /// <summary>Selects the supported CAMT-052 schema with the highest revision.</summary>
    public string? SelectHighestCamt052Format()
    {
        if (Format != FinTsStatementFormat.Camt052)
        {
            return null;
        }

        // Only names containing "camt.052" in any case are considered; others are ignored even
        // when listed.
        return SupportedCamtFormats
            .Where(format => format.Contains("camt.052", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(ParseSchemaRevision)
            .ThenByDescending(format => format, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    private static int ParseSchemaRevision(string format)
    {
        int separator = format.LastIndexOf('.');
        // A name without a dot or with a non-numeric tail gets -1, so it ranks below every parsed
        // revision.
        return separator >= 0 && int.TryParse(format.AsSpan(separator + 1), out int revision)
            ? revision
            : -1;
    }
}
