using System.Globalization;

namespace Finance.Manager;

/// <summary>
/// A stored category; ParentId and ParentName are null for a main category.
/// </summary>
public sealed record StoredCategory(
    long Id,
    string Name,
    long? ParentId,
    string? ParentName)
{
    /// <summary>
    /// Main category and subcategory joined by an arrow, e.g. "Einnahmen › Lohn / Gehalt"; a main
    /// category shows its own name.
    /// </summary>
    public string PathDisplay => ParentName is null ? Name : $"{ParentName} › {Name}";
}

/// <summary>
/// One line of the category CSV; ParentName is null for a main category.
/// </summary>
public sealed record CategorySeedRow(
    int SourceNumber,
    string Name,
    string? ParentName);

/// <summary>
/// Reads the semicolon-separated category list "Nr;Kategorie;Hauptkategorie" (UTF-8, header line
/// first). An empty third column marks a main category.
/// </summary>
public static class CategoryCsvReader
{
    public static IReadOnlyList<CategorySeedRow> Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using var reader = new StreamReader(stream, leaveOpen: true);
        var rows = new List<CategorySeedRow>();
        var lineNumber = 0;
        // The first line is the header and is skipped; blank lines are ignored.
        reader.ReadLine();
        while (reader.ReadLine() is { } line)
        {
            lineNumber++;
            if (string.IsNullOrWhiteSpace(line))
                continue;

            var fields = line.Split(';');
            if (fields.Length != 3
                || !int.TryParse(fields[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                || string.IsNullOrWhiteSpace(fields[1]))
            {
                throw new InvalidDataException($"Die Kategorienliste ist in Zeile {lineNumber + 1} ungültig.");
            }

            rows.Add(new CategorySeedRow(
                number,
                fields[1].Trim(),
                string.IsNullOrWhiteSpace(fields[2]) ? null : fields[2].Trim()));
        }

        return rows;
    }
}
