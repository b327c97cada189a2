/*
 * Defines the 27-column institute row layout as source headers and database names paired by
 * position, plus a record that reads one row's values by header and a set of optional field
 * changes for a bulk update.
 */
namespace FinDS.Core;

public static class FinTsInstituteColumns
{
    /// <summary>
    /// Headers and DatabaseNames must keep the same order and count, because Get turns a header
    /// into a position and reads Values at that index.
    /// </summary>
    public static readonly IReadOnlyList<string> Headers =
    [
        "Nr.", "BLZ", "BIC", "Institut", "Ort", "RZ", "Organisation",
        "HBCI-Zugang DNS", "HBCI- Zugang IP-Adresse", "HBCI-Version", "DDV",
        "RDH-1", "RDH-2", "RDH-3", "RDH-4", "RDH-5", "RDH-6", "RDH-7", "RDH-8", "RDH-9", "RDH-10",
        "RAH-7", "RAH-9", "RAH-10", "PIN/TAN-Zugang URL", "Version", "Datum letzte Änderung"
    ];

    public static readonly IReadOnlyList<string> DatabaseNames =
    [
        "source_number", "bank_code", "bic", "institution_name", "city", "data_center",
        "organization", "hbci_dns_host", "hbci_ip_address", "hbci_version", "ddv",
        "rdh_1", "rdh_2", "rdh_3", "rdh_4", "rdh_5", "rdh_6", "rdh_7", "rdh_8", "rdh_9", "rdh_10",
        "rah_7", "rah_9", "rah_10", "pin_tan_access_url", "pin_tan_version", "source_last_changed_on"
    ];
}

public sealed record FinTsInstituteRecord(
    int SourceRowNumber,
    IReadOnlyList<string> Values,
    long? DatabaseId = null,
    string Status = "active",
    DateTimeOffset? ChangedAt = null,
    string SourceContentHash = "")
{
    /// <summary>
    /// A non-blank "Nr." value such as "42" gives "source-42"; a blank one falls back to the row
    /// number, so row 7 gives "row-7".
    /// </summary>
    public string Id =>
        string.IsNullOrWhiteSpace(Get("Nr.")) ? $"row-{SourceRowNumber}" : $"source-{Get("Nr.")}";

    /// <summary>
    /// Matches headers without regard to case, and returns an empty string for an unknown header or
    /// when Values is too short to reach that header's position.
    /// </summary>
    public string Get(string header)
    {
        for (var index = 0; index < FinTsInstituteColumns.Headers.Count; index++)
        {
            if (!string.Equals(FinTsInstituteColumns.Headers[index], header, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return index < Values.Count ? Values[index] : string.Empty;
        }

        return string.Empty;
    }
}

public sealed record FinTsInstituteBulkUpdate(
    string? HbciDnsHost = null,
    string? HbciIpAddress = null,
    string? HbciVersion = null,
    string? PinTanAccessUrl = null,
    string? PinTanVersion = null)
{
    /// <summary>
    /// A null property leaves that field unchanged, while an empty string still counts as a change.
    /// </summary>
    public bool HasChanges =>
        HbciDnsHost is not null ||
        HbciIpAddress is not null ||
        HbciVersion is not null ||
        PinTanAccessUrl is not null ||
        PinTanVersion is not null;
}
