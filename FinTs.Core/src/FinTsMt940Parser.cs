/*
 * Turns an MT940 byte payload into a statement summary: the bytes are decoded as Latin-1 with line
 * endings normalised, split into tagged fields, and each :61: field is paired with the :86: that
 * follows it to form one transaction. A :61: with no :86: before the next :61: or the end of input
 * becomes a transaction without partner, purpose or end-to-end data. The whole payload counts as
 * one statement of the given status, and the date range spans every booking and value date found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FinTs.Core;

/// <summary>Parser for SWIFT MT940 statement messages.</summary>
public static partial class FinTsMt940Parser
{
    public static FinTsCamtStatementSummary Parse(ReadOnlyMemory<byte> payload, FinTsCamtBookingStatus status)
    {
        // An empty payload still counts as one Booked or Pending statement, just with no
        // transactions.
        if (payload.IsEmpty)
        {
            return Empty(status);
        }
        // CRLF is replaced first so that each remaining lone CR becomes LF without producing
        // doubled line breaks.
        var text = Encoding.Latin1.GetString(payload.Span).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        var tags = ReadTags(text);
        var transactions = new List<FinTsCamtTransaction>();
        PendingTransaction? pending = null;
        // Tags other than 61 and 86 are ignored, and an :86: with no pending :61: is dropped.
        foreach (var (key, value) in tags)
        {
            if (key == "61")
            {
                if (pending is not null) transactions.Add(pending.ToTransaction(status, null));
                pending = ParseTransaction(value);
            }
            else if (key == "86" && pending is not null)
            {
                transactions.Add(pending.ToTransaction(status, ParseDetails(value)));
                pending = null;
            }
        }
        if (pending is not null) transactions.Add(pending.ToTransaction(status, null));
        // Booking and value dates are pooled, so the range spans the earliest and latest of either
        // kind.
        var dates = transactions.SelectMany(static item => new[] { item.BookingDate, item.ValueDate }).Where(static item => item.HasValue).Select(static item => item!.Value).ToArray();
        // The transaction count goes into the booked or the pending slot, chosen by status.
        return new FinTsCamtStatementSummary("MT940", status == FinTsCamtBookingStatus.Booked ? 1 : 0, status == FinTsCamtBookingStatus.Pending ? 1 : 0, status == FinTsCamtBookingStatus.Booked ? transactions.Count : 0, status == FinTsCamtBookingStatus.Pending ? transactions.Count : 0, dates.Length == 0 ? null : dates.Min(), dates.Length == 0 ? null : dates.Max(), transactions);
    }

    private static FinTsCamtStatementSummary Empty(FinTsCamtBookingStatus status) => new("MT940", status == FinTsCamtBookingStatus.Booked ? 1 : 0, status == FinTsCamtBookingStatus.Pending ? 1 : 0, 0, 0, null, null, Array.Empty<FinTsCamtTransaction>());
    /// <summary>
    /// A line matching the tag pattern starts a new field, and later lines are continuations joined
    /// with "\n". A line that is exactly "-" is skipped, as is anything before the first tag.
    /// </summary>
    private static List<(string Key, string Value)> ReadTags(string text)
    {
        var result = new List<(string, string)>();
        string? current = null; var buffer = new StringBuilder();
        foreach (var rawLine in text.Split('\n'))
        {
            var match = TagLine().Match(rawLine);
            if (match.Success)
            {
                if (current is not null) result.Add((current, buffer.ToString()));
                current = match.Groups[1].Value; buffer.Clear(); buffer.Append(match.Groups[2].Value);
            }
            else if (current is not null && rawLine != "-")
            {
                // The separator goes only between lines, so a tag with empty first-line content
                // does not start with "\n".
                if (buffer.Length > 0) buffer.Append('\n');
                buffer.Append(rawLine);
            }
        }
        if (current is not null) result.Add((current, buffer.ToString()));
        return result;
    }

    private static PendingTransaction ParseTransaction(string value)
    {
        // Continuation lines are joined without a separator. Example:
        // "2401150115D123,45NTRFREF1//BANK1" gives value date 2024-01-15, entry date 01-15, debit,
        // 123.45, code NTRF, customer reference REF1 and bank reference BANK1.
        var match = TransactionLine().Match(value.Replace("\n", string.Empty, StringComparison.Ordinal));
        if (!match.Success) throw new InvalidDataException("MT940 field :61: has an unsupported structure.");
        var valueDate = ParseShortDate(match.Groups[1].Value);
        // Without the four-digit entry date the booking date equals the value date.
        var bookingDate = match.Groups[2].Success ? ParseEntryDate(valueDate, match.Groups[2].Value) : valueDate;
        var marker = match.Groups[3].Value;
        // "D" is a debit and "C" a credit. A reversal books the opposite way: "RC" (reversal of a
        // credit) is a debit and "RD" (reversal of a debit) a credit, both with IsReversal set.
        var indicator = marker is "D" or "RC" ? FinTsCreditDebitIndicator.Debit : FinTsCreditDebitIndicator.Credit;
        // The comma becomes a point, so "100," parses as 100. The amount is never signed;
        // direction lives in the indicator.
        var amount = decimal.Parse(match.Groups[4].Value.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
        var code = match.Groups[5].Value;
        // Only the first "//" splits; without one the bank reference is null.
        var references = match.Groups[6].Value.Split("//", 2, StringSplitOptions.None);
        return new PendingTransaction(bookingDate, valueDate, amount, indicator, marker.StartsWith('R'), code, references.ElementAtOrDefault(0), references.ElementAtOrDefault(1));
    }

    private static TransactionDetails ParseDetails(string value)
    {
        var text = value.Replace("\n", string.Empty, StringComparison.Ordinal).Trim();
        // Duplicate ?NN codes make ToDictionary throw.
        var fields = StructuredField().Matches(text).ToDictionary(static match => match.Groups[1].Value, static match => match.Groups[2].Value.Trim(), StringComparer.Ordinal);
        // Text with no ?NN subfields becomes the purpose whole, and an IBAN is searched anywhere
        // in it.
        if (fields.Count == 0) return new TransactionDetails(null, FindIban(text), text, null);
        var partnerName = Join(fields, "32", "33");
        // Purpose joins ?20 to ?29, then ?60 to ?63, and falls back to the full text when blank.
        // The IBAN is taken only from ?31.
        var purpose = Join(fields, "20", "21", "22", "23", "24", "25", "26", "27", "28", "29", "60", "61", "62", "63");
        return new TransactionDetails(string.IsNullOrWhiteSpace(partnerName) ? null : partnerName, FindIban(Join(fields, "31")), string.IsNullOrWhiteSpace(purpose) ? text : purpose, FindEndToEndId(text));
    }
    /// <summary>
    /// Spaces are stripped first so an IBAN written in groups of four still matches.
    /// </summary>
    private static string? FindIban(string value) => Iban().Match(value.Replace(" ", string.Empty, StringComparison.Ordinal)) is { Success: true } match ? match.Value : null;
    private static string? FindEndToEndId(string value) => EndToEndId().Match(value) is { Success: true } match ? match.Groups[1].Value : null;
    private static string Join(Dictionary<string, string> fields, params string[] keys) => string.Join(' ', keys.Where(fields.ContainsKey).Select(key => fields[key])).Trim();
    /// <summary>
    /// YYMMDD, always in the 2000s: "991231" becomes 2099-12-31.
    /// </summary>
    private static DateOnly ParseShortDate(string value) => new(2000 + int.Parse(value.AsSpan(0, 2), CultureInfo.InvariantCulture), int.Parse(value.AsSpan(2, 2), CultureInfo.InvariantCulture), int.Parse(value.AsSpan(4, 2), CultureInfo.InvariantCulture));
    private static DateOnly ParseEntryDate(DateOnly valueDate, string value)
    {
        var month = int.Parse(value.AsSpan(0, 2), CultureInfo.InvariantCulture); var day = int.Parse(value.AsSpan(2, 2), CultureInfo.InvariantCulture); var year = valueDate.Year;
        // Handles year rollover: value date 2024-01-02 with entry 1231 gives 2023-12-31, and value
        // date 2023-12-31 with entry 0102 gives 2024-01-02.
        if (month == 12 && valueDate.Month == 1) year--; else if (month == 1 && valueDate.Month == 12) year++;
        return new DateOnly(year, month, day);
    }

    [GeneratedRegex(@"^:(\d{2}[A-Z]?):(.*)$", RegexOptions.CultureInvariant)]
    private static partial Regex TagLine();
    [GeneratedRegex(@"^(\d{6})(\d{4})?(R?[CD])(?:[A-Z])?(\d+(?:,\d*)?)([A-Z][A-Z0-9]{3})(.*)$", RegexOptions.CultureInvariant)]
    private static partial Regex TransactionLine();
    [GeneratedRegex(@"\?(\d{2})([^?]*)", RegexOptions.CultureInvariant)]
    private static partial Regex StructuredField();
    [GeneratedRegex(@"[A-Z]{2}\d{2}[A-Z0-9]{11,30}", RegexOptions.CultureInvariant)]
    private static partial Regex Iban();
    [GeneratedRegex(@"(?:EREF|ENDTOENDID)\+([^?\s]+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex EndToEndId();

    /// <summary>
    /// Holds a parsed :61: until its :86: arrives or the next :61: ends it.
    /// </summary>
    private sealed record PendingTransaction(DateOnly BookingDate, DateOnly ValueDate, decimal Amount, FinTsCreditDebitIndicator Indicator, bool IsReversal, string TransactionCode, string? CustomerReference, string? BankReference)
    {
        /// <summary>
        /// The bank reference is preferred, with the customer reference as fallback.
        /// </summary>
        public FinTsCamtTransaction ToTransaction(FinTsCamtBookingStatus status, TransactionDetails? details) => new(status, BookingDate, ValueDate, Amount, null, Indicator, IsReversal, details?.PartnerName, details?.PartnerIban, details?.Purpose, details?.EndToEndId, BankReference ?? CustomerReference, TransactionCode);
    }
    private sealed record TransactionDetails(string? PartnerName, string? PartnerIban, string Purpose, string? EndToEndId);
}
