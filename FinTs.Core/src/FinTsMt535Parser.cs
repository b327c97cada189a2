/*
 * Parses an MT535 portfolio statement into a summary holding the safekeeping account, statement
 * date, activity flag, holdings total and one position per FIN sequence. The bytes are decoded as
 * Latin-1 and ReadTags splits the text into tag/value pairs. Parse tracks open 16R/16S blocks on a
 * stack and buffers every field found inside a FIN block. When that FIN block closes,
 * ParsePosition turns the buffered fields into a position. Fields outside FIN fill the header
 * values. Missing or malformed required data raises InvalidDataException.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace FinTs.Core;

/// <summary>Parses SWIFT MT535 portfolio messages.</summary>
public static partial class FinTsMt535Parser
{
    public static FinTsPortfolioSummary Parse(ReadOnlyMemory<byte> payload)
    {
        if (payload.IsEmpty) throw new InvalidDataException("The MT535 portfolio payload is empty.");
        // CRLF and lone CR are both turned into LF first, so ReadTags can split on '\n' alone.
        var tags = ReadTags(System.Text.Encoding.Latin1.GetString(payload.Span).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n'));
        var positions = new List<FinTsPortfolioPosition>();
        var blocks = new Stack<string>();
        var fields = new List<(string Tag, string Value)>();
        string? safekeepingAccount = null;
        DateOnly? statementDate = null;
        bool? activity = null;
        FinTsPortfolioMoney? holpTotal = null, holsStatementTotal = null;

        foreach (var (tag, value) in tags)
        {
            // Opening a FIN block clears the buffer, so each position starts with no fields left
            // over from an earlier one.
            if (tag == "16R") { blocks.Push(value.Trim()); if (value.Trim() == "FIN") fields.Clear(); continue; }
            if (tag == "16S")
            {
                var ending = value.Trim();
                // The stack is popped only when the closing name matches the innermost open block,
                // so a mismatched 16S leaves the stack unchanged.
                if (ending == "FIN") { positions.Add(ParsePosition(fields)); fields.Clear(); }
                if (blocks.Count > 0 && blocks.Peek() == ending) blocks.Pop();
                continue;
            }
            // Contains searches the whole stack, so fields in subsequences nested inside FIN also
            // reach the position buffer; the nested 16R/16S tags themselves are not buffered.
            if (blocks.Contains("FIN")) { fields.Add((tag, value)); continue; }
            // A later matching field overwrites an earlier one, and leading slashes left after the
            // ":SAFE//" prefix are removed.
            if ((tag == "97A" || tag == "97B") && TryQualifiedValue(value, "SAFE", out var account)) safekeepingAccount = account.TrimStart('/');
            else if ((tag == "98A" || tag == "98C") && TryQualifiedValue(value, "STAT", out var date)) statementDate = ParseDate(date, "statement date");
            else if (tag == "17B" && TryQualifiedValue(value, "ACTI", out var flag)) activity = flag switch { "Y" => true, "N" => false, _ => throw new InvalidDataException("MT535 activity flag must be Y or N.") };
            else if (tag == "19A" && TryParseMoney(value, "HOLP", out var holp)) holpTotal = holp;
            else if (tag == "19A" && TryParseMoney(value, "HOLS", out var hols)) holsStatementTotal = hols;
        }
        // This only detects an unclosed FIN that has already collected at least one field; an
        // empty open FIN passes silently.
        if (fields.Count > 0) throw new InvalidDataException("MT535 contains an unterminated FIN sequence.");
        // A HOLS total takes precedence over HOLP, and the final flag records whether the total
        // came from HOLS.
        return new(safekeepingAccount, statementDate, activity, holsStatementTotal ?? holpTotal, positions, holsStatementTotal is not null);
    }

    private static FinTsPortfolioPosition ParsePosition(IReadOnlyList<(string Tag, string Value)> fields)
    {
        // Only the first 35B is used. "ISIN XX0000000000\nSome Fund\nClass A" yields ISIN
        // "XX0000000000" and the description "Some Fund Class A". Without the "ISIN " prefix, the
        // first line becomes the identifier and the ISIN stays null.
        var instrumentValue = fields.FirstOrDefault(field => field.Tag == "35B").Value;
        if (string.IsNullOrWhiteSpace(instrumentValue)) throw new InvalidDataException("MT535 FIN sequence has no :35B: instrument identification.");
        var lines = instrumentValue.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var firstLine = lines[0];
        var isin = firstLine.StartsWith("ISIN ", StringComparison.Ordinal) ? firstLine[5..].Trim() : null;
        var instrumentIdentifier = isin ?? firstLine;
        string? description = lines.Length > 1 ? string.Join(' ', lines.Skip(1)) : null;

        // Only the first 93B is tried, so if it is not an AGGR quantity the method throws even
        // when a later 93B would match.
        if (!TryParseQuantity(fields.FirstOrDefault(field => field.Tag == "93B").Value, out var quantity, out var quantityType))
            throw new InvalidDataException("MT535 FIN sequence has no supported :93B::AGGR quantity.");

        DateOnly? priceDate = null;
        // The first 98A/98C with a PRIC qualifier supplies the price date, and its content is
        // extracted again on the next line.
        var marketValue = fields.FirstOrDefault(field => (field.Tag == "98A" || field.Tag == "98C") && TryQualifiedValue(field.Value, "PRIC", out _)).Value;
        if (!string.IsNullOrWhiteSpace(marketValue) && TryQualifiedValue(marketValue, "PRIC", out var priceDateValue))
            priceDate = ParseDate(priceDateValue, "price date");
        FinTsPortfolioPrice? price = null;
        // A 90A percentage price wins over a 90B amount, and only the first field of each tag is
        // checked. A percentage price carries a null currency.
        if (TryParsePercentagePrice(fields.FirstOrDefault(field => field.Tag == "90A").Value, out var percentagePrice)) price = new(percentagePrice, null, true, priceDate);
        else if (TryParseAmountPrice(fields.FirstOrDefault(field => field.Tag == "90B").Value, out var amountPrice, out var currency)) price = new(amountPrice, currency, false, priceDate);

        FinTsPortfolioMoney? marketValueMoney = null;
        // The first 19A that parses as HOLD becomes the market value; if none does, it stays null.
        foreach (var field in fields.Where(field => field.Tag == "19A"))
            if (TryParseMoney(field.Value, "HOLD", out marketValueMoney)) break;

        return new(isin, instrumentIdentifier, description, quantity, quantityType, price, marketValueMoney);
    }

    /// <summary>
    /// A line matching ":NNx:" starts a new tag. Other lines are appended to the current value,
    /// joined by '\n'. Lines that are just "-" or "}", and any text before the first tag, are
    /// dropped.
    /// </summary>
    private static List<(string Tag, string Value)> ReadTags(string text)
    {
        var tags = new List<(string Tag, string Value)>();
        string? tag = null;
        var value = new System.Text.StringBuilder();
        foreach (var line in text.Split('\n'))
        {
            var current = line.TrimEnd();
            var matched = TagLine().Match(current);
            if (matched.Success)
            {
                if (tag is not null) tags.Add((tag, value.ToString()));
                tag = matched.Groups[1].Value; value.Clear(); value.Append(matched.Groups[2].Value);
            }
            else if (tag is not null && current != "-" && current != "}")
            {
                if (value.Length > 0) value.Append('\n');
                value.Append(current);
            }
        }
        if (tag is not null) tags.Add((tag, value.ToString()));
        return tags;
    }

    /// <summary>
    /// The value must start with exactly ":QUAL//"; a null value returns false with empty content.
    /// </summary>
    private static bool TryQualifiedValue(string? value, string qualifier, out string content)
    {
        var prefix = $":{qualifier}//";
        if (value?.StartsWith(prefix, StringComparison.Ordinal) == true) { content = value[prefix.Length..]; return true; }
        content = string.Empty; return false;
    }

    private static bool TryParseQuantity(string? value, out decimal quantity, out string quantityType)
    {
        var matched = Quantity().Match(value ?? string.Empty);
        if (!matched.Success) { quantity = 0; quantityType = string.Empty; return false; }
        // For example, ":AGGR//UNIT/N12,5" gives a quantity of -12.5 and the type "UNIT", because
        // the N marks a negative number.
        quantity = ParseNumber(matched.Groups[3].Value, matched.Groups[2].Success);
        quantityType = matched.Groups[1].Value;
        return true;
    }

    private static bool TryParseMoney(string? value, string qualifier, out FinTsPortfolioMoney money)
    {
        var matched = Money().Match(value ?? string.Empty);
        // The regex accepts HOLP, HOLS and HOLD, but only the requested qualifier counts as a
        // match.
        if (!matched.Success || matched.Groups[1].Value != qualifier) { money = null!; return false; }
        money = new(ParseNumber(matched.Groups[4].Value, matched.Groups[2].Success), matched.Groups[3].Value);
        return true;
    }

    private static bool TryParsePercentagePrice(string? value, out decimal price)
    {
        var matched = PercentagePrice().Match(value ?? string.Empty); if (!matched.Success) { price = 0; return false; }
        price = ParseNumber(matched.Groups[2].Value, matched.Groups[1].Success); return true;
    }

    private static bool TryParseAmountPrice(string? value, out decimal price, out string currency)
    {
        var matched = AmountPrice().Match(value ?? string.Empty); if (!matched.Success) { price = 0; currency = string.Empty; return false; }
        price = ParseNumber(matched.Groups[3].Value, matched.Groups[1].Success); currency = matched.Groups[2].Value; return true;
    }

    /// <summary>
    /// The comma decimal becomes a dot, so "12," parses as 12. The sign comes only from the N flag,
    /// since the number styles permit no sign.
    /// </summary>
    private static decimal ParseNumber(string value, bool negative) => decimal.Parse(value.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) * (negative ? -1M : 1M);
    /// <summary>
    /// Only the first eight characters are read as yyyyMMdd, so a time appended in a 98C value is
    /// ignored.
    /// </summary>
    private static DateOnly ParseDate(string value, string name) => DateOnly.TryParseExact(value.Length >= 8 ? value[..8] : value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : throw new InvalidDataException($"MT535 {name} is invalid.");

    /// <summary>
    /// A tag is two digits plus an optional capital letter, for example "35B" or "16R".
    /// </summary>
    [GeneratedRegex(@"^:(\d{2}[A-Z]?):(.*)$", RegexOptions.CultureInvariant)] private static partial Regex TagLine();
    [GeneratedRegex(@"^:AGGR//(UNIT|FAMT|AMOR)/(N)?(\d+(?:,\d*)?)$", RegexOptions.CultureInvariant)] private static partial Regex Quantity();
    [GeneratedRegex(@"^:(HOLP|HOLS|HOLD)//(N)?([A-Z]{3})(\d+(?:,\d*)?)$", RegexOptions.CultureInvariant)] private static partial Regex Money();
    [GeneratedRegex(@"^:MRKT//(?:PRCT|DISC)/(N)?(\d+(?:,\d*)?)$", RegexOptions.CultureInvariant)] private static partial Regex PercentagePrice();
    [GeneratedRegex(@"^:MRKT//ACTU/(N)?([A-Z]{3})(\d+(?:,\d*)?)$", RegexOptions.CultureInvariant)] private static partial Regex AmountPrice();
}
