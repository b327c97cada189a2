/*
 * Holds a parsed bank directory (format and directory versions, generation time, source path and
 * bank entries), where each entry offers display text and a free-text filter for searching.
 */
using System.Data.Common;
using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace Finance.Manager;

public sealed record FinDsDirectoryInfo(
    int FormatVersion,
    string DirectoryVersion,
    DateTimeOffset GeneratedAt,
    string SourcePath,
    IReadOnlyList<FinDsBankRecord> Records);

public sealed record FinDsBankRecord(
    string BankCode,
    string Bic,
    string InstitutionName,
    string PostalCode,
    string City,
    string PinTanUrl)
{
    /// <summary>
    /// Joins only the non-blank parts, so a missing city yields just the postal code with no
    /// trailing space.
    /// </summary>
    public string LocationDisplay => string.Join(
        " ",
        new[] { PostalCode, City }.Where(value => !string.IsNullOrWhiteSpace(value)));

    public string PinTanStatus => string.IsNullOrWhiteSpace(PinTanUrl)
        ? "Kein FinTS PIN/TAN-Zugang hinterlegt"
        : "FinTS PIN/TAN verfügbar";

    public bool Matches(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return true;

        // A null or blank query matches every record; otherwise a record matches if any field
        // contains the query, ignoring case.
        return BankCode.Contains(query, StringComparison.OrdinalIgnoreCase)
               || Bic.Contains(query, StringComparison.OrdinalIgnoreCase)
               || InstitutionName.Contains(query, StringComparison.OrdinalIgnoreCase)
               || PostalCode.Contains(query, StringComparison.OrdinalIgnoreCase)
               || City.Contains(query, StringComparison.OrdinalIgnoreCase)
               || PinTanUrl.Contains(query, StringComparison.OrdinalIgnoreCase);
    }
}
