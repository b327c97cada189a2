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
