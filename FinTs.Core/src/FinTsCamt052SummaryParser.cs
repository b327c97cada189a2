/*
 * Reads a CAMT.052 XML document from bytes into a summary: the number of Ntry entries, the
 * transactions and the earliest and latest booking dates. Parse loads the XML with DTDs prohibited
 * and a character cap, then checks the root element. ParseEntry turns each entry into one
 * transaction per TxDtls element, or into a single transaction built from the entry itself.
 * CreateTransaction takes detail-level values first and falls back to entry-level ones. Every
 * lookup matches elements by local name only, so any namespace prefix works, and texts are trimmed
 * and capped in length. The working copy of the bytes is zeroed afterwards.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

namespace FinTs.Core;

internal static class FinTsCamt052SummaryParser
{
    /// <summary>
    /// Given to MaxCharactersInDocument; a larger document raises an XmlException, which becomes an
    /// InvalidDataException.
    /// </summary>
    private const long MaximumCharacters = 32L * 1024 * 1024;
    private const int MaximumShortText = 256;
    private const int MaximumPurposeText = 4096;

    public static FinTsCamtDocumentSummary Parse(ReadOnlyMemory<byte> document, FinTsCamtBookingStatus status)
    {
        if (document.IsEmpty) throw new InvalidDataException("The CAMT document is empty.");
        // Copied so the buffer can be zeroed in the finally block without touching the caller's
        // memory.
        byte[] bytes = document.ToArray();
        try
        {
            using var input = new MemoryStream(bytes, writable: false);
            using XmlReader reader = XmlReader.Create(input, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                IgnoreWhitespace = true,
                MaxCharactersInDocument = MaximumCharacters,
                CloseInput = false
            });
            XElement? root = XDocument.Load(reader, LoadOptions.None).Root;
            // The namespace check only needs "camt.052" to appear, so any namespace containing it
            // is accepted.
            if (root?.Name.LocalName != "Document" ||
                !root.Name.NamespaceName.Contains("camt.052", StringComparison.Ordinal))
                throw new InvalidDataException("The response is not a CAMT.052 document.");
            // Entries are found at any depth. The summary counts these Ntry elements, not
            // transactions, and the two differ when one entry has several TxDtls.
            XElement[] entries = [.. root.Descendants()
                .Where(item => item.Name.LocalName == "Ntry")];
            FinTsCamtTransaction[] transactions = [.. entries
                .SelectMany(entry => ParseEntry(entry, status))];
            // Only transactions with a booking date count; with none, both date bounds are null.
            DateOnly[] dates = [.. transactions
                .Select(item => item.BookingDate)
                .Where(item => item.HasValue)
                .Select(item => item!.Value)];
            return new FinTsCamtDocumentSummary(
                entries.Length,
                dates.Length == 0 ? null : dates.Min(),
                dates.Length == 0 ? null : dates.Max(),
                transactions);
        }
        catch (XmlException exception)
        {
            // Only XML syntax errors are wrapped here; the InvalidDataException from the root
            // check passes through as is.
            throw new InvalidDataException("The bank returned malformed CAMT XML.", exception);
        }
        finally
        {
            // Runs on success and failure alike.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private static IEnumerable<FinTsCamtTransaction> ParseEntry(
        XElement entry, FinTsCamtBookingStatus status)
    {
        DateOnly? bookingDate = ReadDate(Child(entry, "BookgDt"));
        DateOnly? valueDate = ReadDate(Child(entry, "ValDt"));
        Money? entryAmount = ReadAmount(Child(entry, "Amt"));
        FinTsCreditDebitIndicator entryIndicator =
            ReadIndicator(ChildValue(entry, "CdtDbtInd"));
        bool reversal = ReadBoolean(ChildValue(entry, "RvslInd"));
        // Searched at any depth, so TxDtls nested inside NtryDtls are found.
        XElement[] details = [.. entry.Descendants()
            .Where(item => item.Name.LocalName == "TxDtls")];
        if (details.Length == 0)
        {
            // With no details the entry serves as its own detail, so the detail lookups read the
            // entry's own elements.
            yield return CreateTransaction(entry, entry, status, bookingDate, valueDate,
                entryAmount, entryIndicator, reversal);
            yield break;
        }
        foreach (XElement detail in details)
            yield return CreateTransaction(entry, detail, status, bookingDate, valueDate,
                entryAmount, entryIndicator, reversal);
    }

    private static FinTsCamtTransaction CreateTransaction(
        XElement entry, XElement detail, FinTsCamtBookingStatus status,
        DateOnly? bookingDate, DateOnly? valueDate, Money? entryAmount,
        FinTsCreditDebitIndicator entryIndicator, bool reversal)
    {
        FinTsCreditDebitIndicator indicator =
            ReadIndicator(DescendantValue(detail, "CdtDbtInd"));
        // A CRDT or DBIT on the detail wins; a missing or other value falls back to the entry's
        // indicator.
        if (indicator == FinTsCreditDebitIndicator.Unknown) indicator = entryIndicator;
        Money? amount = ReadTransactionAmount(detail) ?? entryAmount;
        XElement? parties = Descendant(detail, "RltdPties");
        // For a credit the counterparty is the debtor, and otherwise the creditor; if that side
        // has no name or IBAN, the other side is tried. For example, a credit that carries only a
        // Cdtr name reports that name.
        string counterpartyPrefix = indicator == FinTsCreditDebitIndicator.Credit ? "Dbtr" : "Cdtr";
        string fallbackPrefix = counterpartyPrefix == "Dbtr" ? "Cdtr" : "Dbtr";
        string? counterpartyName = ReadPartyName(parties, counterpartyPrefix) ??
            ReadPartyName(parties, fallbackPrefix);
        string? counterpartyIban = ReadPartyIban(parties, counterpartyPrefix) ??
            ReadPartyIban(parties, fallbackPrefix);
        XElement? remittance = Descendant(detail, "RmtInf");
        // Unstructured and reference remittance texts are joined with " · ". Without any,
        // AddtlTxInf on the detail is used, then AddtlNtryInf on the entry.
        string? purpose = JoinValues(remittance?.Descendants()
                .Where(item => item.Name.LocalName is "Ustrd" or "Ref")
                .Select(item => item.Value), MaximumPurposeText) ??
            Limit(DescendantValue(detail, "AddtlTxInf") ?? ChildValue(entry, "AddtlNtryInf"), MaximumPurposeText);
        XElement? references = Descendant(detail, "Refs");
        return new FinTsCamtTransaction(
            status,
            bookingDate,
            valueDate,
            amount?.Value,
            amount?.Currency,
            indicator,
            reversal,
            Limit(counterpartyName, MaximumShortText),
            Limit(counterpartyIban, MaximumShortText),
            purpose,
            Limit(DescendantValue(references, "EndToEndId"), MaximumShortText),
            Limit(DescendantValue(references, "AcctSvcrRef") ?? ChildValue(entry, "AcctSvcrRef"),
                MaximumShortText),
            Limit(ReadBankTransactionCode(entry), MaximumShortText));
    }

    /// <summary>
    /// Order of preference: TxAmt, InstdAmt, CntrValAmt, then any Amt under AmtDtls. Without
    /// AmtDtls, the first Amt below the detail is used, which for an entry standing in as detail is
    /// its own amount.
    /// </summary>
    private static Money? ReadTransactionAmount(XElement detail)
    {
        XElement? amountDetails = Descendant(detail, "AmtDtls");
        if (amountDetails is null) return ReadAmount(Descendant(detail, "Amt"));
        foreach (string preferred in (string[])["TxAmt", "InstdAmt", "CntrValAmt"])
        {
            Money? amount = ReadAmount(Descendant(Descendant(amountDetails, preferred), "Amt"));
            if (amount is not null) return amount;
        }
        return ReadAmount(Descendant(amountDetails, "Amt"));
    }

    private static Money? ReadAmount(XElement? element)
    {
        // Invariant Number style accepts a sign and thousands separators, so "1,234.50" reads as
        // 1234.50; text that does not parse gives null, and the caller falls back to the entry
        // amount.
        if (element is null || !decimal.TryParse(
            element.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value))
            return null;
        string? currency = element.Attributes()
            .FirstOrDefault(attribute => attribute.Name.LocalName == "Ccy")?.Value;
        return new Money(value, Limit(currency, 3));
    }

    private static string? ReadPartyName(XElement? relatedParties, string prefix) =>
        DescendantValue(Descendant(relatedParties, prefix), "Nm");

    private static string? ReadPartyIban(XElement? relatedParties, string prefix) =>
        DescendantValue(Descendant(relatedParties, prefix + "Acct"), "IBAN");

    /// <summary>
    /// A proprietary code is preferred. Otherwise the domain, family and sub-family codes are
    /// joined with "/", such as "A/B/C", and any missing part is left out.
    /// </summary>
    private static string? ReadBankTransactionCode(XElement entry)
    {
        XElement? code = Child(entry, "BkTxCd");
        if (code is null) return null;
        string? proprietary = DescendantValue(Descendant(code, "Prtry"), "Cd");
        if (!string.IsNullOrWhiteSpace(proprietary)) return proprietary;
        XElement? domain = Descendant(code, "Domn");
        XElement? family = Descendant(domain, "Fmly");
        return JoinValues(
            [ChildValue(domain, "Cd"), ChildValue(family, "Cd"), ChildValue(family, "SubFmlyCd")],
            MaximumShortText, "/");
    }

    private static DateOnly? ReadDate(XElement? container)
    {
        // The container itself may be the Dt element. Only the first ten characters are parsed as
        // yyyy-MM-dd, so a DtTm keeps just its date, and shorter or malformed text gives null.
        string? raw = container?.DescendantsAndSelf()
            .FirstOrDefault(item => item.Name.LocalName is "Dt" or "DtTm")?.Value;
        return raw?.Length >= 10 && DateOnly.TryParseExact(
            raw.AsSpan(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateOnly date)
            ? date
            : null;
    }

    private static FinTsCreditDebitIndicator ReadIndicator(string? value) => value switch
    {
        "CRDT" => FinTsCreditDebitIndicator.Credit,
        "DBIT" => FinTsCreditDebitIndicator.Debit,
        _ => FinTsCreditDebitIndicator.Unknown
    };

    /// <summary>
    /// Only "true" or "1" count as set; a missing indicator means no reversal.
    /// </summary>
    private static bool ReadBoolean(string? value) => value is "true" or "1";

    /// <summary>
    /// Child looks at direct children and Descendant at any depth, taking the first in document
    /// order. A null parent gives null, so lookups can be chained over missing elements.
    /// </summary>
    private static XElement? Child(XElement? parent, string localName) => parent?.Elements()
        .FirstOrDefault(item => item.Name.LocalName == localName);

    private static XElement? Descendant(XElement? parent, string localName) => parent?.Descendants()
        .FirstOrDefault(item => item.Name.LocalName == localName);

    private static string? ChildValue(XElement? parent, string localName) =>
        Child(parent, localName)?.Value;

    private static string? DescendantValue(XElement? parent, string localName) =>
        Descendant(parent, localName)?.Value;

    private static string? JoinValues(
        IEnumerable<string?>? values, int maximumLength, string separator = " · ")
    {
        if (values is null) return null;
        // Blank values are dropped, the rest are trimmed, and exact duplicates are removed while
        // first-seen order is kept. If nothing is left, the result is null.
        string[] parts = [.. values.Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim()).Distinct(StringComparer.Ordinal)];
        return parts.Length == 0 ? null : Limit(string.Join(separator, parts), maximumLength);
    }

    private static string? Limit(string? value, int maximumLength)
    {
        // Blank text becomes null; longer text is cut, so 300 characters with a limit of 256 keep
        // the first 256.
        if (string.IsNullOrWhiteSpace(value)) return null;
        string trimmed = value.Trim();
        return trimmed.Length <= maximumLength ? trimmed : trimmed[..maximumLength];
    }

    private sealed record Money(decimal Value, string? Currency);
}
