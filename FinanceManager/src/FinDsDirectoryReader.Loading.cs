/*
 * Loads a bank directory from a FinDS package or a raw JSON file and turns it into a
 * FinDsDirectoryInfo. FindLatest selects the newest package in a workspace folder. LoadAsync opens
 * the file, reads the header fields and the records array, and then validates every record. Every
 * JSON field is looked up first under a camelCase name and then under a snake_case name through
 * the private helpers. Each format or content error becomes an InvalidDataException carrying a
 * German message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Finance.Manager;

public static class FinDsDirectoryReader
{
    /// <summary>
    /// If no candidate remains after the filter, the method throws FileNotFoundException rather
    /// than returning null, so callers never receive an empty path.
    /// </summary>
    public static string FindLatest(string directoryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);

        if (!Directory.Exists(directoryPath))
        {
            throw new DirectoryNotFoundException("Der FinDS-Ordner des Workspace wurde nicht gefunden.");
        }

        // Picks the newest package BundledFinDsInstaller wrote by comparing file names without
        // extension in descending ordinal-ignore-case order, so names must sort lexically by age.
        // Temporary files of interrupted installs match the pattern and are filtered out first.
        return Directory.EnumerateFiles(directoryPath, "finds-directory-*.zip", SearchOption.TopDirectoryOnly)
            .Where(path => !path.EndsWith(".tmp.zip", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(path => Path.GetFileNameWithoutExtension(path), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault()
            ?? throw new FileNotFoundException("Im FinDS-Ordner wurde kein FinDS-Verzeichnis gefunden.");
    }

    /// <summary>
    /// Both steps run inside the async body, so a missing folder or package surfaces as a faulted
    /// task and not as a synchronous throw.
    /// </summary>
    public static async Task<FinDsDirectoryInfo> LoadLatestAsync(
        string directoryPath,
        CancellationToken cancellationToken = default)
        => await LoadAsync(FindLatest(directoryPath), cancellationToken);

    public static async Task<FinDsDirectoryInfo> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = Path.GetFullPath(path);
        await using var stream = File.OpenRead(fullPath);
        // Only the extension decides the format: a ".zip" path is opened as an archive, and any
        // other path is parsed directly as JSON. leaveOpen is set because the file stream has its
        // own using and is disposed after the archive.
        using var archive = Path.GetExtension(fullPath).Equals(".zip", StringComparison.OrdinalIgnoreCase)
            ? new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true)
            : null;
        // Stays null for plain JSON files. For archives, a missing "finds-directory.json" entry
        // throws immediately instead of falling back to the raw stream.
        await using var entry = archive is null
            ? null
            : archive.GetEntry("finds-directory.json")?.Open()
                ?? throw new InvalidDataException("Das FinDS-Paket enthält kein Bankverzeichnis.");
        // Parses the zip entry when one exists and otherwise the file stream itself. The usings
        // dispose the document, entry, archive and stream in reverse order.
        using var document = await JsonDocument.ParseAsync(entry ?? stream, cancellationToken: cancellationToken);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Die FinDS-Datei enthält kein gültiges JSON-Objekt.");
        }

        // The header fields are read before records and formatVersion are checked, so a missing
        // records array is reported before a non-positive format_version such as 0.
        var formatVersion = RequiredInt(root, "formatVersion", "format_version");
        var directoryVersion = RequiredString(root, "directoryVersion", "directory_version");
        if (!DateTimeOffset.TryParse(
                RequiredString(root, "generatedAt", "generated_at"),
                out var generatedAt))
        {
            throw new InvalidDataException("Die FinDS-Datei enthält keinen gültigen Erstellungszeitpunkt.");
        }

        var records = RequiredProperty(root, "records", "records");
        if (records.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Die FinDS-Datei enthält keine Datensatzliste records.");
        }

        if (formatVersion <= 0)
        {
            throw new InvalidDataException("Die FinDS-Datei enthält keine gültige format_version.");
        }

        if (string.IsNullOrWhiteSpace(directoryVersion))
        {
            throw new InvalidDataException("Die FinDS-Datei enthält keine gültige directory_version.");
        }

        var parsedRecords = new List<FinDsBankRecord>();
        // All records are parsed before any is validated. TryGetProperty throws
        // InvalidOperationException when an array element is not a JSON object.
        foreach (var record in records.EnumerateArray())
        {
            // bankCode and institutionName go through RequiredString and so already reject absent
            // or blank values here. The other four fields become an empty string when absent.
            parsedRecords.Add(new FinDsBankRecord(
                RequiredString(record, "bankCode", "bank_code"),
                OptionalString(record, "bic", "bic"),
                RequiredString(record, "institutionName", "institution_name"),
                OptionalString(record, "postalCode", "postal_code"),
                OptionalString(record, "city", "city"),
                OptionalString(record, "pinTanUrl", "pin_tan_url")));
        }

        foreach (var bank in parsedRecords)
        {
            // Requires exactly eight ASCII digits. "12345678" passes, while "1234567" and
            // "1234567A" throw.
            if (string.IsNullOrWhiteSpace(bank.BankCode) ||
                bank.BankCode.Length != 8 ||
                bank.BankCode.Any(value => !char.IsAsciiDigit(value)))
            {
                throw new InvalidDataException($"Der FinDS-Datensatz '{bank.InstitutionName}' enthält keine gültige BLZ.");
            }

            if (string.IsNullOrWhiteSpace(bank.InstitutionName))
            {
                throw new InvalidDataException($"Der FinDS-Datensatz zur BLZ {bank.BankCode} enthält keinen Institutsnamen.");
            }
        }

        return new FinDsDirectoryInfo(formatVersion, directoryVersion, generatedAt, fullPath, parsedRecords);
    }

    private static JsonElement RequiredProperty(
        JsonElement element,
        string canonicalName,
        string legacyName)
    {
        // The canonical name wins when both names are present. For "records" both names are the
        // same, so the second lookup just repeats the first.
        if (element.TryGetProperty(canonicalName, out var canonical) ||
            element.TryGetProperty(legacyName, out canonical))
        {
            return canonical;
        }

        throw new InvalidDataException($"Die FinDS-Datei enthält das Pflichtfeld {canonicalName} nicht.");
    }

    private static string RequiredString(
        JsonElement element,
        string canonicalName,
        string legacyName)
    {
        // Builds on OptionalString, so a value that is a number instead of a string counts as
        // empty and is rejected.
        var value = OptionalString(element, canonicalName, legacyName);
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidDataException($"Die FinDS-Datei enthält keinen gültigen Wert für {canonicalName}.");
        }

        return value;
    }

    private static string OptionalString(
        JsonElement element,
        string canonicalName,
        string legacyName)
    {
        // Because && binds tighter than ||, this reads as "neither name found, or the value is
        // null/undefined".
        if (!element.TryGetProperty(canonicalName, out var canonical) &&
            !element.TryGetProperty(legacyName, out canonical) ||
            canonical.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return string.Empty;
        }

        // Non-string values yield an empty string. For example, "bankCode": 12345678 given as a
        // number is treated as missing.
        return canonical.ValueKind == JsonValueKind.String
            ? canonical.GetString() ?? string.Empty
            : string.Empty;
    }

    private static int RequiredInt(
        JsonElement element,
        string canonicalName,
        string legacyName)
    {
        var value = RequiredProperty(element, canonicalName, legacyName);
        // Rejects fractional numbers like 1.5 and values outside Int32 such as 3000000000, along
        // with any non-number.
        if (value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt32(out var result))
        {
            throw new InvalidDataException($"Die FinDS-Datei enthält keinen gültigen Wert für {canonicalName}.");
        }

        return result;
    }
}
