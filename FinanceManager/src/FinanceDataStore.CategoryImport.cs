/*
 * Seeds the category table from a CSV stream at most once, within a single transaction. Rows are
 * sorted by source number, top-level categories are inserted first and their new ids recorded by
 * name, then child rows resolve their parent through that map.
 */
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace Finance.Manager;

public sealed partial class FinanceDataStore
{
    public async Task<int> ImportDefaultCategoriesAsync(
        Stream csvStream,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<CategorySeedRow> rows = CategoryCsvReader.Read(csvStream);

        await using SqliteConnection connection = await OpenAsync(cancellationToken);
        await using SqliteTransaction transaction =
            (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);

        await using (SqliteCommand countCommand = connection.CreateCommand())
        {
            countCommand.Transaction = transaction;
            countCommand.CommandText = "SELECT COUNT(*) FROM categories;";

            long existingCategories = Convert.ToInt64(
                await countCommand.ExecuteScalarAsync(cancellationToken),
                CultureInfo.InvariantCulture);

            // A non-empty table ends the import with nothing inserted, so repeated calls after a
            // first successful seed return 0.
            if (existingCategories > 0)
            {
                await transaction.CommitAsync(cancellationToken);
                return 0;
            }
        }

        // Parent names are matched ignoring case, so a child naming "haushalt" finds a top-level
        // "Haushalt"; a duplicate top-level name makes Add throw, and the uncommitted transaction
        // is rolled back on disposal.
        Dictionary<string, long> categoryIds = new(StringComparer.CurrentCultureIgnoreCase);
        CategorySeedRow[] orderedRows = rows
            .OrderBy(row => row.SourceNumber)
            .ToArray();

        foreach (CategorySeedRow row in orderedRows
                     .Where(row => row.ParentName is null))
        {
            long id = await InsertCategoryAsync(
                connection,
                transaction,
                row,
                parentId: null,
                cancellationToken);

            categoryIds.Add(row.Name, id);
        }

        foreach (CategorySeedRow row in orderedRows
                     .Where(row => row.ParentName is not null))
        {
            // An unknown parent aborts the whole import, so no partial set of categories is
            // committed.
            if (!categoryIds.TryGetValue(row.ParentName!, out long parentId))
                throw new InvalidDataException(
                    $"Die Hauptkategorie ‚{row.ParentName}‘ wurde nicht gefunden.");

            await InsertCategoryAsync(
                connection,
                transaction,
                row,
                parentId,
                cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
        // The count covers parents and children alike.
        return orderedRows.Length;
    }
}
