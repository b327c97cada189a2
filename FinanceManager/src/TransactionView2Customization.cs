/*
 * Keeps the user's column order and visibility for a transaction table in a JSON file under the
 * workspace's settings folder. Load and Save both pass entries through Normalize, which maps
 * stored keys onto the fixed default column definitions. A missing, unreadable or malformed file
 * yields the defaults, and any stored list comes back holding every default column exactly once.
 */
using System.Text.Json;

namespace Finance.Manager;

public sealed record TransactionView2ColumnPreference(
    string Key,
    string DisplayName,
    bool IsVisible);

public static class TransactionView2ColumnSettings
{
    /// <summary>
    /// Only the key and visibility are persisted; display names always come from Defaults.
    /// </summary>
    public sealed record StoredColumnPreference(string Key, bool IsVisible);

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// As an expression-bodied property it builds a new list on each access, so no caller shares an
    /// instance, and the order here is the default column order.
    /// </summary>
    public static IReadOnlyList<TransactionView2ColumnPreference> Defaults =>
    [
        new("date", "Datum", true),
        new("valueDate", "Wertstellung", true),
        new("partner", "Empfänger/Auftraggeber", true),
        new("purpose", "Verwendungszweck", true),
        new("category", "Kategorie", true),
        new("costCenter", "Kostenstelle", true),
        new("amount", "Betrag", true),
        new("balance", "Saldo", true),
        new("account", "Konto", true)
    ];

    public static string GetPath(string workspaceRoot) =>
        Path.Combine(workspaceRoot, "settings", "transaction-view2-columns.json");

    public static IReadOnlyList<TransactionView2ColumnPreference> Load(string path)
    {
        if (!File.Exists(path)) return Defaults;

        try
        {
            List<StoredColumnPreference>? stored = JsonSerializer.Deserialize<List<StoredColumnPreference>>(
                File.ReadAllText(path));
            // A JSON literal null deserializes to null; Normalize treats that as an empty list and
            // returns the defaults.
            return Normalize(stored!);
        }
        catch (IOException)
        {
            return Defaults;
        }
        catch (UnauthorizedAccessException)
        {
            return Defaults;
        }
        catch (JsonException)
        {
            return Defaults;
        }
    }

    public static void Save(
        string path,
        IReadOnlyList<TransactionView2ColumnPreference> preferences)
    {
        var stored = Normalize(preferences.Select(preference =>
            new StoredColumnPreference(preference.Key, preference.IsVisible))).Select(preference =>
            new StoredColumnPreference(preference.Key, preference.IsVisible)).ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing a sibling temporary file and then moving it over the target means a failed write
        // leaves the previous settings file as it was.
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(stored, SerializerOptions));
        File.Move(temporary, path, true);
    }

    public static IReadOnlyList<TransactionView2ColumnPreference> Normalize(
        IEnumerable<StoredColumnPreference> stored)
    {
        Dictionary<string, TransactionView2ColumnPreference> byKey = Defaults.ToDictionary(
            item => item.Key,
            StringComparer.Ordinal);
        var ordered = new List<TransactionView2ColumnPreference>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Entries keep their stored order, a repeated key keeps only its first entry, and unknown
        // keys are dropped. For example, amount hidden, date, amount visible, foo gives amount
        // hidden, date, then the other seven defaults in default order.
        foreach (StoredColumnPreference preference in stored ?? [])
        {
            if (!seen.Add(preference.Key) ||
                !byKey.TryGetValue(preference.Key, out TransactionView2ColumnPreference? definition)) continue;
            ordered.Add(definition with { IsVisible = preference.IsVisible });
        }

        foreach (TransactionView2ColumnPreference definition in Defaults)
            if (seen.Add(definition.Key)) ordered.Add(definition);
        return ordered;
    }
}
