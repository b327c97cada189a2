/*
 * Defines the status strings an institute record can carry and the asynchronous contract for a
 * local store of FinTS institute records. Callers can read all records, search them by a query
 * string, upsert a batch, create or update a single record from a list of values plus a status,
 * and apply one bulk change to a set of database ids.
 */
namespace FinDS.Core;

/// <summary>
/// Statuses are plain lowercase strings, so records carry them as text rather than as an enum
/// value.
/// </summary>
public static class FinTsInstituteStatuses
{
    public const string Active = "active";

    public const string Inactive = "inactive";

    public const string Liquidated = "liquidated";

    public const string Merged = "merged";

    public const string Invalid = "invalid";
}

/// <summary>
/// Lokaler Speicher der FinTS-Institute.
/// </summary>
public interface IFinTsInstituteStore {
    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<FinTsInstituteRecord>> ReadAllAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<FinTsInstituteRecord>> SearchAsync(
        string query,
        CancellationToken cancellationToken = default
    );

    Task UpsertAsync(
        IReadOnlyCollection<FinTsInstituteRecord> records,
        CancellationToken cancellationToken = default
    );

    Task<FinTsInstituteRecord> CreateManualAsync(
        IReadOnlyList<string> values,
        string status,
        CancellationToken cancellationToken = default
    );

    Task<FinTsInstituteRecord> UpdateAsync(
        long databaseId,
        IReadOnlyList<string> values,
        string status,
        CancellationToken cancellationToken = default
    );

    Task<int> BulkUpdateAsync(
        IReadOnlyCollection<long> databaseIds,
        FinTsInstituteBulkUpdate update,
        CancellationToken cancellationToken = default
    );
}
