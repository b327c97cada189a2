using System.Globalization;
using System.Text;
using FinTs.Protocol;

namespace FinTsBank;

/// <summary>
/// Compares the payee name of a transfer with the account holder's name, as Verification of Payee
/// does: equal after normalisation is a match; the same words in another order, a missing legal
/// form, initials for first names or a small spelling difference are a close match; anything else
/// does not match.
/// </summary>
internal static class PayeeNameComparer
{
    private static readonly HashSet<string> LegalForms = ["gmbh", "ag", "kg", "ohg", "gbr", "ug", "ev", "eg", "mbh", "co", "se", "kgaa"];

    public static FinTsVopResultCode Compare(string payee, string holder)
    {
        var given = Words(payee);
        var actual = Words(holder);
        if (given.Length == 0) return FinTsVopResultCode.NoMatch;
        if (given.SequenceEqual(actual)) return FinTsVopResultCode.Match;

        var givenCore = given.Where(word => !LegalForms.Contains(word)).Order(StringComparer.Ordinal).ToArray();
        var actualCore = actual.Where(word => !LegalForms.Contains(word)).Order(StringComparer.Ordinal).ToArray();
        if (givenCore.Length > 0 && givenCore.SequenceEqual(actualCore)) return FinTsVopResultCode.CloseMatch;
        if (InitialsMatch(given, actual)) return FinTsVopResultCode.CloseMatch;
        var joinedGiven = string.Join(' ', given);
        var joinedActual = string.Join(' ', actual);
        var distance = Distance(joinedGiven, joinedActual);
        return distance <= Math.Max(1, Math.Max(joinedGiven.Length, joinedActual.Length) / 8)
            ? FinTsVopResultCode.CloseMatch
            : FinTsVopResultCode.NoMatch;
    }

    /// <summary>"E. Mustermann" for "Erika Mustermann": same last word, first letters of the others.</summary>
    private static bool InitialsMatch(string[] given, string[] actual) =>
        given.Length == actual.Length && given.Length > 1 && given[^1] == actual[^1]
        && given[..^1].Zip(actual[..^1]).All(pair => pair.First == pair.Second || pair.First.Length == 1 && pair.Second.StartsWith(pair.First, StringComparison.Ordinal));

    /// <summary>Lower case, umlauts spelled out, accents and punctuation removed.</summary>
    private static string[] Words(string name)
    {
        var text = name.ToLowerInvariant().Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss").Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder();
        foreach (var character in text)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark || character == '.') continue;
            builder.Append(char.IsLetterOrDigit(character) ? character : ' ');
        }
        return builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    private static int Distance(string first, string second)
    {
        var previous = Enumerable.Range(0, second.Length + 1).ToArray();
        for (var i = 1; i <= first.Length; i++)
        {
            var current = new int[second.Length + 1];
            current[0] = i;
            for (var j = 1; j <= second.Length; j++)
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + (first[i - 1] == second[j - 1] ? 0 : 1));
            previous = current;
        }
        return previous[second.Length];
    }
}
