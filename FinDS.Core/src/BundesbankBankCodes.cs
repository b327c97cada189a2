namespace FinDS.Core;

/// <summary>
/// Status values are stored as lower-case strings, and comparisons against them must match exactly.
/// </summary>
public static class BundesbankBankCodeStatuses {
    public const string Active = "active";

    public const string Deleted = "deleted";

    public const string Inactive = "inactive";
}

/// <summary>
/// The fields of one row of the Bundesbank bank code file, in file order.
/// </summary>
public static class BundesbankBankCodeColumns {
    public static readonly IReadOnlyList<string> Headers =
    [
        "BLZ", "Merkmal", "Bezeichnung", "PLZ", "Ort", "Kurzbez", "PAN", "BIC", "PZ", "DsNr",
        "Änderung", "Löschung", "Nachfolge-BLZ"
    ];
}

/// <summary>
/// One row of the Bundesbank bank code file; values follow BundesbankBankCodeColumns.Headers.
/// </summary>
public sealed record BundesbankBankCodeRecord(
    IReadOnlyList<string> Values,
    string Status = BundesbankBankCodeStatuses.Active) {
    public string Get(string header) {
        for (var index = 0; index < BundesbankBankCodeColumns.Headers.Count; index++) {
            if (string.Equals(BundesbankBankCodeColumns.Headers[index], header, StringComparison.OrdinalIgnoreCase))
                return index < Values.Count ? Values[index] : string.Empty;
        }

        return string.Empty;
    }
}

/// <summary>
/// Persistenter Katalog für Bankleitzahlen und ihre Banken.
/// </summary>
public interface IBundesbankBankCodeStore {
    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<BundesbankBankCodeRecord>> ReadAllAsync(CancellationToken cancellationToken = default);

    Task UpsertAsync(
        IReadOnlyCollection<BundesbankBankCodeRecord> records,
        CancellationToken cancellationToken = default
    );
}
