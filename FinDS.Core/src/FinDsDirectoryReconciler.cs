/*
 * Reconciles Bundesbank bank-code rows and FinTS institute rows against the existing directory
 * records and produces a review snapshot of proposed changes. Prepare projects each Bundesbank row
 * with a valid bank code through CreateProjection, which fills a missing BIC from the unique
 * primary BIC for that bank code and asks ResolveProfiles for matching PIN/TAN profiles.
 * Projections that share a DirectoryKey collapse to one, and exactly one projection per bank code
 * is flagged as preferred. Each projection is then classified against the existing record under
 * the same key, existing keys without a projection are reported as removed, and per-status counts
 * are summarized.
 */
namespace FinDS.Core;

/// <summary>
/// Transforms raw source rows into the normalized review model without knowing about any import service.
/// </summary>
public static class FinDsDirectoryReconciler
{
    /// <summary>
    /// Creates one deterministic reconciliation snapshot from immutable source records and the current FinDS baseline.
    /// </summary>
    public static FinDsDirectoryReviewSnapshot Prepare(
        IReadOnlyCollection<BundesbankBankCodeRecord> bundesbankRecords,
        IReadOnlyCollection<FinTsInstituteRecord> finTsRecords,
        IReadOnlyCollection<FinDsDirectoryRecord> existingRecords)
    {
        ArgumentNullException.ThrowIfNull(bundesbankRecords);
        ArgumentNullException.ThrowIfNull(finTsRecords);
        ArgumentNullException.ThrowIfNull(existingRecords);

        // Maps a trimmed bank code to the distinct, upper-cased BICs of its active rows with
        // Merkmal "1". For example, BICs "abcdefgh" and "ABCDEFGH" collapse to a single entry, so
        // that bank code still counts as having one unique primary BIC.
        var primaryBics = bundesbankRecords
            .Where(record => record.Status == "active" && record.Get("Merkmal") == "1" && !string.IsNullOrWhiteSpace(record.Get("BIC")))
            .GroupBy(record => NormalizeBankCode(record.Get("BLZ")), StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.Select(record => NormalizeBic(record.Get("BIC"))).Where(value => value != null).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                StringComparer.Ordinal);

        // Only active FinTS rows with a valid eight-digit bank code can later supply a URL or
        // version.
        var finTsByBankCode = finTsRecords
            .Where(record => record.Status == "active" && IsValidBankCode(record.Get("BLZ")))
            .GroupBy(record => NormalizeBankCode(record.Get("BLZ")), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);

        // Inactive Bundesbank rows are projected too. Rows that yield the same DirectoryKey are
        // reduced to one: a Merkmal "1" row wins first, then a row with a BIC, then the first by
        // name and city.
        var projections = bundesbankRecords
            .Where(record => IsValidBankCode(record.Get("BLZ")))
            .Select(record => CreateProjection(record, primaryBics, finTsByBankCode))
            .GroupBy(projection => DirectoryKey(projection.Record), StringComparer.Ordinal)
            .Select(group => group
                .OrderByDescending(projection => projection.IsPrimary)
                .ThenByDescending(projection => !string.IsNullOrWhiteSpace(projection.Record.Bic))
                .ThenBy(projection => projection.Record.InstitutionName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(projection => projection.Record.City, StringComparer.OrdinalIgnoreCase)
                .First())
            .ToArray();

        // Chooses one directory key per bank code. The order is active status first, then primary,
        // then has a BIC, then name and city. This lookup is built from the same projections, so
        // the indexer on the next statement always finds the bank code.
        var preferredKeys = projections
            .GroupBy(projection => projection.Record.BankCode, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => DirectoryKey(group
                    .OrderByDescending(projection => projection.Record.Status == "active")
                    .ThenByDescending(projection => projection.IsPrimary)
                    .ThenByDescending(projection => !string.IsNullOrWhiteSpace(projection.Record.Bic))
                    .ThenBy(projection => projection.Record.InstitutionName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(projection => projection.Record.City, StringComparer.OrdinalIgnoreCase)
                    .First().Record),
                StringComparer.Ordinal);

        // Records are immutable, so each projection is copied. PreferredForBankCode is true only
        // for the single chosen key.
        projections = projections.Select(projection => projection with
        {
            Record = projection.Record with
            {
                PreferredForBankCode = string.Equals(preferredKeys[projection.Record.BankCode], DirectoryKey(projection.Record), StringComparison.Ordinal)
            }
        }).ToArray();

        // If existing records share a key, only the first one takes part in the comparison.
        var existingByKey = existingRecords.GroupBy(DirectoryKey, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var desiredKeys = projections.Select(projection => DirectoryKey(projection.Record)).ToHashSet(StringComparer.Ordinal);
        var candidates = new List<FinDsDirectoryCandidate>(projections.Length + existingRecords.Count);
        // Sorting by bank code, name and city keeps the candidate order stable for the same
        // inputs.
        foreach (var projection in projections.OrderBy(item => item.Record.BankCode, StringComparer.Ordinal)
                     .ThenBy(item => item.Record.InstitutionName, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(item => item.Record.City, StringComparer.OrdinalIgnoreCase))
        {
            var key = DirectoryKey(projection.Record);
            existingByKey.TryGetValue(key, out var existing);
            // An ambiguous FinTS mapping is reported as Conflict even when an equivalent existing
            // record is present.
            var status = projection.HasConflict ? FinDsDirectoryCandidateStatus.Conflict
                : existing == null ? FinDsDirectoryCandidateStatus.New
                : IsEquivalent(existing, projection.Record) ? FinDsDirectoryCandidateStatus.Current
                : FinDsDirectoryCandidateStatus.Update;
            candidates.Add(new FinDsDirectoryCandidate(key, status, projection.Record, existing, projection.Note, projection.MappingKind, projection.Evidence));
        }

        // Existing records whose key no longer appears are proposed as inactive copies. The copy
        // keeps its existing PinTanUrl, so it still counts toward the with-URL total below.
        foreach (var removed in existingRecords.Where(record => !desiredKeys.Contains(DirectoryKey(record))))
        {
            candidates.Add(new FinDsDirectoryCandidate(
                DirectoryKey(removed),
                FinDsDirectoryCandidateStatus.Removed,
                removed with { Status = "inactive" },
                removed,
                "Der Datensatz ist im aktuellen Bundesbank-Grundbestand nicht mehr enthalten.",
                FinDsDirectoryMappingKind.NoUrl,
                null));
        }

        // The third count covers Bundesbank rows that produced no candidate. For example, 10 rows
        // with 1 invalid bank code and 2 rows sharing a key give 7 projections, so the count is 3.
        var summary = new FinDsDirectoryReviewSummary(
            bundesbankRecords.Count,
            candidates.Count,
            Math.Max(0, bundesbankRecords.Count - projections.Length),
            candidates.Count(candidate => candidate.Status == FinDsDirectoryCandidateStatus.New),
            candidates.Count(candidate => candidate.Status == FinDsDirectoryCandidateStatus.Update),
            candidates.Count(candidate => candidate.Status == FinDsDirectoryCandidateStatus.Current),
            candidates.Count(candidate => candidate.Status == FinDsDirectoryCandidateStatus.Conflict),
            candidates.Count(candidate => candidate.Status == FinDsDirectoryCandidateStatus.Removed),
            candidates.Count(candidate => !string.IsNullOrWhiteSpace(candidate.ProposedRecord.PinTanUrl)),
            candidates.Count(candidate => string.IsNullOrWhiteSpace(candidate.ProposedRecord.PinTanUrl)),
            candidates.Count(candidate => candidate.MappingKind == FinDsDirectoryMappingKind.BankCodeAndBic),
            candidates.Count(candidate => candidate.MappingKind == FinDsDirectoryMappingKind.BankCodeOnly));

        return new FinDsDirectoryReviewSnapshot(DateTimeOffset.UtcNow, summary, candidates);
    }

    private static SourceProjection CreateProjection(
        BundesbankBankCodeRecord source,
        IReadOnlyDictionary<string, string[]> primaryBics,
        IReadOnlyDictionary<string, FinTsInstituteRecord[]> finTsByBankCode)
    {
        var bankCode = NormalizeBankCode(source.Get("BLZ"));
        var bic = NormalizeBic(source.Get("BIC"));
        // A missing BIC is filled only when the bank code has exactly one primary BIC. Two
        // distinct primary BICs leave it null.
        if (bic == null && primaryBics.TryGetValue(bankCode, out var primaryMatches) && primaryMatches.Length == 1)
        {
            bic = primaryMatches[0];
        }

        // More than one distinct profile means a conflict, and URL and version stay empty. Zero
        // profiles also leave them empty, but without a conflict.
        var profiles = ResolveProfiles(bankCode, bic, finTsByBankCode);
        var hasConflict = profiles.Length > 1;
        var profile = profiles.Length == 1 ? profiles[0] : null;
        // The name falls back from Bezeichnung to Kurzbez, then to the bank code. Any status other
        // than "active" becomes "inactive". PreferredForBankCode starts false and is set later in
        // Prepare.
        var record = new FinDsDirectoryRecord(
            null,
            bankCode,
            bic,
            Required(source.Get("Bezeichnung"), source.Get("Kurzbez"), bankCode),
            Optional(source.Get("Kurzbez")),
            Optional(source.Get("Ort")),
            hasConflict ? null : profile?.Url,
            hasConflict ? null : profile?.Version,
            source.Status == "active" ? "active" : "inactive",
            false,
            null);

        var note = hasConflict
            ? $"Mehrdeutige FinTS-Zuordnung: {profiles.Length} unterschiedliche URL-/Versionsprofile für diese BLZ/BIC."
            : profile == null
                ? "Keine eindeutige PIN/TAN-URL in FinTS.Org gefunden; die URL bleibt leer."
                : bic != null && profile.MatchedByBic
                    ? "PIN/TAN-URL wurde über BLZ und BIC eindeutig zugeordnet."
                    : "PIN/TAN-URL wurde über die BLZ eindeutig zugeordnet.";

        var mappingKind = hasConflict ? FinDsDirectoryMappingKind.Ambiguous
            : profile == null ? FinDsDirectoryMappingKind.NoUrl
            : profile.MatchedByBic ? FinDsDirectoryMappingKind.BankCodeAndBic
            : FinDsDirectoryMappingKind.BankCodeOnly;
        // IsPrimary depends only on Merkmal, not on status. The evidence lists every resolved
        // profile, including all the candidates of a conflict.
        return new SourceProjection(
            record,
            source.Get("Merkmal") == "1",
            hasConflict,
            note,
            mappingKind,
            new FinDsDirectoryEvidence(
                source.Get("DsNr"),
                source.Get("Merkmal"),
                record.InstitutionName,
                profiles.Select(item => new FinDsDirectoryAccessProfile(item.Bic, item.Url, item.Version, item.InstitutionName)).ToArray()));
    }

    /// <summary>
    /// When the BIC matches at least one FinTS row for the bank code, only those rows are used and
    /// MatchedByBic is true. Otherwise all rows for the bank code are used with MatchedByBic false.
    /// Rows without a URL are dropped.
    /// </summary>
    private static AccessProfile[] ResolveProfiles(
        string bankCode,
        string? bic,
        IReadOnlyDictionary<string, FinTsInstituteRecord[]> finTsByBankCode)
    {
        if (!finTsByBankCode.TryGetValue(bankCode, out var bankCodeRows)) return [];

        var exactBicRows = bic == null
            ? []
            : bankCodeRows.Where(record => string.Equals(NormalizeBic(record.Get("BIC")), bic, StringComparison.OrdinalIgnoreCase)).ToArray();
        var selectedRows = exactBicRows.Length > 0 ? exactBicRows : bankCodeRows;

        return selectedRows
            .Select(record => new AccessProfile(
                NormalizeBic(record.Get("BIC")),
                NormalizeUrl(record.Get("PIN/TAN-Zugang URL")),
                NormalizeVersion(record.Get("Version")),
                exactBicRows.Length > 0,
                Required(record.Get("Institut"), record.Get("BLZ"))))
            .Where(profile => profile.Url != null)
            .GroupBy(profile => $"{profile.Url!.ToUpperInvariant()}|{profile.Version?.ToUpperInvariant() ?? string.Empty}|{profile.MatchedByBic}", StringComparer.Ordinal)
            .Select(group => group.First())
            .OrderBy(profile => profile.Url, StringComparer.OrdinalIgnoreCase)
            .ThenBy(profile => profile.Version, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Only URL, version, status and the preferred flag decide between Update and Current. A change
    /// in bank code, BIC, name, short name or city alters the key instead, which shows up as a New
    /// candidate plus a Removed one.
    /// </summary>
    private static bool IsEquivalent(FinDsDirectoryRecord left, FinDsDirectoryRecord right)
        => string.Equals(NormalizeUrl(left.PinTanUrl), NormalizeUrl(right.PinTanUrl), StringComparison.OrdinalIgnoreCase)
           && string.Equals(Optional(left.FinTsVersion), Optional(right.FinTsVersion), StringComparison.OrdinalIgnoreCase)
           && string.Equals(left.Status, right.Status, StringComparison.Ordinal)
           && left.PreferredForBankCode == right.PreferredForBankCode;

    /// <summary>
    /// Parts are trimmed and upper-cased, and a missing BIC contributes an empty segment. Keys
    /// therefore ignore differences in case and surrounding whitespace.
    /// </summary>
    private static string DirectoryKey(FinDsDirectoryRecord record)
        => string.Join(
            '|',
            NormalizeBankCode(record.BankCode),
            NormalizeBic(record.Bic) ?? string.Empty,
            NormalizeText(record.InstitutionName),
            NormalizeText(record.ShortName),
            NormalizeText(record.City));

    /// <summary>
    /// Returns the first non-blank trimmed value, or "Unbekannt" when every value is blank or null.
    /// </summary>
    private static string Required(params string?[] values)
        => values.Select(Optional).FirstOrDefault(value => value != null) ?? "Unbekannt";

    /// <summary>
    /// Only trims the value. Validity is checked separately by IsValidBankCode.
    /// </summary>
    private static string NormalizeBankCode(string? value) => value?.Trim() ?? string.Empty;

    /// <summary>
    /// Accepts exactly eight ASCII digits after trimming. Null fails because the null-conditional
    /// length is not 8.
    /// </summary>
    private static bool IsValidBankCode(string? value)
    {
        var text = value?.Trim();
        return text?.Length == 8 && text.All(char.IsAsciiDigit);
    }

    private static string? NormalizeBic(string? value) => Optional(value)?.ToUpperInvariant();

    private static string NormalizeText(string? value) => Optional(value)?.ToUpperInvariant() ?? string.Empty;

    /// <summary>
    /// Shared base of the normalizers: a blank value becomes null, and anything else is trimmed.
    /// </summary>
    private static string? Optional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Strips the prefix "FinTS V" and then any remaining "FinTS". For example, "FinTS V3.0" and
    /// "FinTS 3.0" both give "3.0".
    /// </summary>
    private static string? NormalizeVersion(string? value)
        => Optional(value)?.Replace("FinTS V", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("FinTS", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim();

    private static string? NormalizeUrl(string? value)
    {
        var text = Optional(value);
        if (text == null) return null;
        // Text that is not an absolute URI is returned trimmed but otherwise unchanged.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)) return text;

        var normalized = new UriBuilder(uri) { Scheme = uri.Scheme.ToLowerInvariant(), Host = uri.Host.ToLowerInvariant() };
        if (normalized.Uri.IsDefaultPort)
        {
            normalized.Port = -1;
        }

        var builderUri = normalized.Uri.AbsoluteUri;
        return builderUri.EndsWith('/') && normalized.Uri.AbsolutePath != "/" ? builderUri.TrimEnd('/') : builderUri;
    }

    /// <summary>
    /// Carries a projected record together with the flags Prepare uses for deduplication, preferred
    /// selection and status.
    /// </summary>
    private sealed record SourceProjection(
        FinDsDirectoryRecord Record,
        bool IsPrimary,
        bool HasConflict,
        string Note,
        FinDsDirectoryMappingKind MappingKind,
        FinDsDirectoryEvidence Evidence);

    /// <summary>
    /// MatchedByBic is part of the dedupe key in ResolveProfiles, and it decides between the two
    /// mapping kinds that report a URL.
    /// </summary>
    private sealed record AccessProfile(string? Bic, string? Url, string? Version, bool MatchedByBic, string InstitutionName);
}
