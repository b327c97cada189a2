/*
 * Deserializes and validates a catalog of per-bank PIN/TAN login field labels, then picks one
 * profile for a given bank. Parse and LoadAsync read JSON with shared options and pass the result
 * through Validate. Validate enforces format version 1, unique profile IDs and exactly one
 * "generic" profile. Resolve ranks non-generic profiles with Score against bank code, BIC, PIN/TAN
 * host and institution name, and falls back to the generic profile when nothing scores.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FinDS.Core;

/// <summary>Bankgebundene FinDS-PIN/TAN-Zugangsmetadaten.</summary>
/// <param name="Id">Stabile Profil-ID.</param>
/// <param name="Version">Freigegebene Profilversion.</param>
/// <param name="Priority">Höherer Wert gewinnt bei gleich starken Treffern.</param>
/// <param name="DisplayName">Benutzerfreundlicher Institutsname.</param>
/// <param name="Match">Deterministische Zuordnung aus BLZ/BIC, Endpunkthost und Institutsname.</param>
/// <param name="UserId">Bezeichnung der Benutzer-ID bzw. Alias.</param>
/// <param name="CustomerId">Bezeichnung und Verwendung der Kundenkennung.</param>
/// <param name="Pin">Bezeichnung des PIN-/Legitimationsfelds.</param>
/// <param name="SourceUrl">Quell-URL, falls verfügbar.</param>
/// <param name="VerifiedAt">Zeitpunkt der letzten Überprüfung.</param>
public sealed record FinDsBankLoginProfile(
    string Id,
    int Version,
    int Priority,
    string DisplayName,
    FinDsBankLoginMatch Match,
    FinDsLoginField UserId,
    FinDsCustomerIdField CustomerId,
    FinDsLoginField Pin,
    string SourceUrl,
    DateTimeOffset VerifiedAt);

/// <summary>Zuordnungsregeln eines Profils; jede Liste darf leer sein.</summary>
public sealed record FinDsBankLoginMatch(
    IReadOnlyList<string> BankCodes,
    IReadOnlyList<string> BicPrefixes,
    IReadOnlyList<string> HostSuffixes,
    IReadOnlyList<string> InstitutionTerms);

/// <summary>Bezeichnung und Hilfetext eines Anmeldefelds.</summary>
public sealed record FinDsLoginField(string Label, string? HelpText);

/// <summary>Verwendung, Bezeichnung und Hilfetext der Kundenkennung.</summary>
public sealed record FinDsCustomerIdField(FinDsCustomerIdMode Mode, string? Label, string? HelpText);

/// <summary>FinDS-Katalog mit banknahen PIN/TAN-Zugangsmetadaten.</summary>
/// <param name="FormatVersion">Unterstützte Katalogformatversion.</param>
/// <param name="CatalogVersion">Freigegebene Katalogversion.</param>
/// <param name="GeneratedAt">Erstellungszeit.</param>
/// <param name="Profiles">Bankprofile ohne interaktive Zugangsdaten.</param>
public sealed record FinDsBankLoginProfileCatalog(
    int FormatVersion,
    string CatalogVersion,
    DateTimeOffset GeneratedAt,
    IReadOnlyList<FinDsBankLoginProfile> Profiles)
{
    /// <summary>
    /// Shared by Parse and LoadAsync so both accept the same input: property names match
    /// case-insensitively, and enums may be camelCase strings or integers.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };

    /// <summary>Parst einen serialisierten FinDS-Zugangsprofilkatalog.</summary>
    public static FinDsBankLoginProfileCatalog Parse(string json)
    {
        // A null or blank string fails with ArgumentException. Malformed JSON fails inside the
        // serializer.
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        FinDsBankLoginProfileCatalog? catalog = JsonSerializer.Deserialize<FinDsBankLoginProfileCatalog>(json, SerializerOptions);
        // The JSON literal null deserializes to null, so it is reported here rather than failing
        // later in Validate.
        if (catalog is null) throw new InvalidDataException("Der FinDS-Zugangsprofilkatalog ist leer.");
        Validate(catalog);
        return catalog;
    }

    /// <summary>Lädt einen FinDS-Zugangsprofilkatalog aus einem Stream.</summary>
    public static async Task<FinDsBankLoginProfileCatalog> LoadAsync(
        Stream stream,
        CancellationToken cancellationToken = default)
    {
        // The caller keeps ownership of the stream; this method does not dispose it.
        ArgumentNullException.ThrowIfNull(stream);
        FinDsBankLoginProfileCatalog? catalog = await JsonSerializer
            .DeserializeAsync<FinDsBankLoginProfileCatalog>(stream, SerializerOptions, cancellationToken);
        if (catalog is null) throw new InvalidDataException("Der FinDS-Zugangsprofilkatalog ist leer.");
        Validate(catalog);
        return catalog;
    }

    /// <summary>Ermittelt deterministisch das passende Bankzugangsprofil.</summary>
    public FinDsBankLoginProfile Resolve(
        string bankCode,
        string bic,
        string pinTanUrl,
        string institutionName)
    {
        // A relative or unparseable URL yields an empty host, so that input cannot contribute a
        // host-suffix match.
        string host = Uri.TryCreate(pinTanUrl, UriKind.Absolute, out Uri? parsedUrl)
            ? parsedUrl.Host
            : string.Empty;
        // The generic profile is kept out of scoring so it is only used as the fallback. Ties on
        // score go to the higher Priority, then to the ordinally smaller Id, so the result does
        // not depend on catalog order.
        FinDsBankLoginProfile? match = Profiles
            .Where(profile => !profile.Id.Equals("generic", StringComparison.OrdinalIgnoreCase))
            .Select(profile => (profile, score: Score(profile.Match, bankCode, bic, host, institutionName)))
            .Where(candidate => candidate.score > 0)
            .OrderByDescending(candidate => candidate.score)
            .ThenByDescending(candidate => candidate.profile.Priority)
            .ThenBy(candidate => candidate.profile.Id, StringComparer.Ordinal)
            .Select(candidate => candidate.profile)
            .FirstOrDefault();
        // Single throws unless exactly one generic profile exists, which Validate guarantees for
        // catalogs loaded through Parse or LoadAsync.
        return match ?? Profiles.Single(profile => profile.Id.Equals("generic", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Validiert Katalogformat und Invarianten.</summary>
    public static void Validate(FinDsBankLoginProfileCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        // Only format version 1 is understood; any other number is rejected rather than read with
        // possibly different meaning.
        if (catalog.FormatVersion != 1)
            throw new InvalidDataException($"Nicht unterstützte FinDS-Zugangsprofilversion: {catalog.FormatVersion}.");
        if (string.IsNullOrWhiteSpace(catalog.CatalogVersion))
            throw new InvalidDataException("Dem FinDS-Zugangsprofilkatalog fehlt eine Katalogversion.");
        if (catalog.Profiles.Count == 0)
            throw new InvalidDataException("Der FinDS-Zugangsprofilkatalog enthält keine Profile.");
        // Resolve depends on this count being exactly one for its fallback.
        if (catalog.Profiles.Count(profile => profile.Id.Equals("generic", StringComparison.OrdinalIgnoreCase)) != 1)
            throw new InvalidDataException("Der FinDS-Zugangsprofilkatalog benötigt genau ein generisches Profil.");

        // Case-insensitive, so "Abc" and "abc" count as duplicates, matching how "generic" is
        // compared.
        HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
        foreach (FinDsBankLoginProfile profile in catalog.Profiles)
        {
            // Add returns false for a repeated ID, so blank and duplicate IDs share one error.
            if (string.IsNullOrWhiteSpace(profile.Id) || !ids.Add(profile.Id))
                throw new InvalidDataException($"Ungültige oder doppelte Profil-ID: '{profile.Id}'.");
            if (profile.Version <= 0 || string.IsNullOrWhiteSpace(profile.DisplayName))
                throw new InvalidDataException($"Das Profil '{profile.Id}' hat ungültige Versionsdaten.");
            ValidateField(profile.Id, profile.UserId, "Benutzerkennung");
            ValidateField(profile.Id, profile.Pin, "PIN");
            // A customer-ID label is needed only when the field is shown (Required or Optional).
            // Other modes may leave Label null.
            if (profile.CustomerId.Mode is FinDsCustomerIdMode.Required or FinDsCustomerIdMode.Optional
                && string.IsNullOrWhiteSpace(profile.CustomerId.Label))
                throw new InvalidDataException($"Dem Profil '{profile.Id}' fehlt die Bezeichnung der Kundenkennung.");
            // SourceUrl is optional; a blank value passes, and only a non-blank value must be an
            // absolute URI.
            if (!string.IsNullOrWhiteSpace(profile.SourceUrl)
                && !Uri.TryCreate(profile.SourceUrl, UriKind.Absolute, out _))
                throw new InvalidDataException($"Das Profil '{profile.Id}' enthält keine gültige Quellen-URL.");
        }
    }

    /// <summary>
    /// Only Label is required; HelpText may be null.
    /// </summary>
    private static void ValidateField(string id, FinDsLoginField field, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(field.Label))
            throw new InvalidDataException($"Dem Profil '{id}' fehlt die Bezeichnung für {fieldName}.");
    }

    /// <summary>
    /// Each criterion has its own band, and the highest single match wins instead of being summed.
    /// Longer BIC prefixes, host suffixes and terms score higher within their band. For example,
    /// BIC prefix "ABCD" gives 3004, but a bank-code hit on the same profile lifts the result to
    /// 4000. Returns 0 when nothing matches.
    /// </summary>
    private static int Score(FinDsBankLoginMatch match, string bankCode, string bic, string host, string institutionName)
    {
        int score = 0;
        // An exact bank-code match outranks every other criterion, provided prefixes, suffixes and
        // terms stay shorter than 1000 characters.
        if (match.BankCodes.Any(value => value.Equals(bankCode, StringComparison.OrdinalIgnoreCase)))
            score = Math.Max(score, 4000);
        foreach (string prefix in match.BicPrefixes.Where(value => bic.StartsWith(value, StringComparison.OrdinalIgnoreCase)))
            score = Math.Max(score, 3000 + prefix.Length);
        // A suffix matches the whole host or a dot-separated tail. "example.de" matches
        // "banking.example.de" but not "myexample.de".
        foreach (string suffix in match.HostSuffixes.Where(value =>
            host.Equals(value, StringComparison.OrdinalIgnoreCase)
            || host.EndsWith("." + value, StringComparison.OrdinalIgnoreCase)))
            score = Math.Max(score, 2000 + suffix.Length);
        // Terms are substring matches anywhere in the institution name, ignoring case.
        foreach (string term in match.InstitutionTerms.Where(value => institutionName.Contains(value, StringComparison.OrdinalIgnoreCase)))
            score = Math.Max(score, 1000 + term.Length);
        return score;
    }
}
