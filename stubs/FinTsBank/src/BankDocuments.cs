/*
 * Builds bank documents as byte arrays from the account, customer and booking data it is given,
 * and reads payment orders back. Camt052 writes UTF-8 XML with an opening balance for the day
 * before `from`, a closing balance for `to` (both from BalanceOn) and one Ntry per booking, each
 * built by Entry. Mt940 and Mt535 write CRLF-separated text lines encoded as Latin-1, and Clean
 * first spells out umlauts and drops characters outside its short list. In Mt940 the :86: details
 * are split into 65-character lines, and in Mt535 the HOLP total is the sum of each holding's
 * quantity times price, rounded to two places. ReadPain001 returns null when the XML is malformed,
 * when the root namespace lacks "pain.001", when there is not exactly one CdtTrfTxInf, or when
 * InstdAmt is missing or not a plain decimal. IsValidIban accepts 15 to 34 letters or digits that
 * begin with two letters and whose mod-97 remainder is 1.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace FinTsBank;

/// <summary>Writes camt.052, MT940 and MT535 documents from the bank's data and reads pain.001 orders.</summary>
internal static class BankDocuments
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public static byte[] Camt052(BankState state, BankCustomer customer, BankAccount account, IReadOnlyList<Booking> bookings,
        DateOnly from, DateOnly to, int page)
    {
        XNamespace ns = BankParameterData.CamtFormat;
        var opening = account.BalanceOn(from.AddDays(-1));
        var closing = account.BalanceOn(to);
        XElement Balance(string code, decimal amount, DateOnly day) => new(ns + "Bal",
            new XElement(ns + "Tp", new XElement(ns + "CdOrPrtry", new XElement(ns + "Cd", code))),
            new XElement(ns + "Amt", new XAttribute("Ccy", account.Currency), Math.Abs(amount).ToString("0.00", Invariant)),
            new XElement(ns + "CdtDbtInd", amount < 0 ? "DBIT" : "CRDT"),
            new XElement(ns + "Dt", new XElement(ns + "Dt", day.ToString("yyyy-MM-dd", Invariant))));
        var created = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss", Invariant);
        var document = new XElement(ns + "Document",
            new XElement(ns + "BkToCstmrAcctRpt",
                new XElement(ns + "GrpHdr",
                    new XElement(ns + "MsgId", $"CAMT{account.Number}{from:yyyyMMdd}{page:D3}"),
                    new XElement(ns + "CreDtTm", created)),
                new XElement(ns + "Rpt",
                    new XElement(ns + "Id", $"{account.Number}-{from:yyyyMMdd}-{to:yyyyMMdd}-{page}"),
                    new XElement(ns + "CreDtTm", created),
                    new XElement(ns + "FrToDt",
                        new XElement(ns + "FrDtTm", from.ToString("yyyy-MM-dd", Invariant) + "T00:00:00"),
                        new XElement(ns + "ToDtTm", to.ToString("yyyy-MM-dd", Invariant) + "T23:59:59")),
                    new XElement(ns + "Acct",
                        new XElement(ns + "Id", new XElement(ns + "IBAN", account.Iban)),
                        new XElement(ns + "Ccy", account.Currency),
                        new XElement(ns + "Ownr", new XElement(ns + "Nm", account.HolderName ?? customer.Name)),
                        new XElement(ns + "Svcr", new XElement(ns + "FinInstnId", new XElement(ns + "BICFI", state.Bic)))),
                    Balance("PRCD", opening, from.AddDays(-1)),
                    Balance("CLBD", closing, to),
                    bookings.Select(booking => Entry(ns, account, customer, booking)))));
        return Encoding.UTF8.GetBytes(new XDeclaration("1.0", "UTF-8", null) + document.ToString(SaveOptions.DisableFormatting));
    }

    private static XElement Entry(XNamespace ns, BankAccount account, BankCustomer customer, Booking booking)
    {
        var credit = booking.Amount >= 0;
        var amount = new XElement(ns + "Amt", new XAttribute("Ccy", account.Currency), Math.Abs(booking.Amount).ToString("0.00", Invariant));
        // The counterparty is the debtor of a credit and the creditor of a debit.
        var party = credit ? "Dbtr" : "Cdtr";
        var own = credit ? "Cdtr" : "Dbtr";
        return new XElement(ns + "Ntry",
            amount,
            new XElement(ns + "CdtDbtInd", credit ? "CRDT" : "DBIT"),
            new XElement(ns + "Sts", new XElement(ns + "Cd", "BOOK")),
            new XElement(ns + "BookgDt", new XElement(ns + "Dt", booking.Date.ToString("yyyy-MM-dd", Invariant))),
            new XElement(ns + "ValDt", new XElement(ns + "Dt", booking.Date.ToString("yyyy-MM-dd", Invariant))),
            new XElement(ns + "AcctSvcrRef", booking.Reference),
            new XElement(ns + "BkTxCd", new XElement(ns + "Domn", new XElement(ns + "Cd", "PMNT"),
                new XElement(ns + "Fmly", new XElement(ns + "Cd", credit ? "RCDT" : "ICDT"), new XElement(ns + "SubFmlyCd", "ESCT")))),
            new XElement(ns + "NtryDtls", new XElement(ns + "TxDtls",
                new XElement(ns + "Refs", new XElement(ns + "EndToEndId", booking.EndToEndId ?? "NOTPROVIDED")),
                new XElement(ns + "AmtDtls", new XElement(ns + "TxAmt", new XElement(amount))),
                new XElement(ns + "RltdPties",
                    new XElement(ns + party, new XElement(ns + "Pty", new XElement(ns + "Nm", booking.Counterparty))),
                    booking.CounterpartyIban is null ? null : new XElement(ns + party + "Acct", new XElement(ns + "Id", new XElement(ns + "IBAN", booking.CounterpartyIban))),
                    new XElement(ns + own, new XElement(ns + "Pty", new XElement(ns + "Nm", account.HolderName ?? customer.Name))),
                    new XElement(ns + own + "Acct", new XElement(ns + "Id", new XElement(ns + "IBAN", account.Iban)))),
                new XElement(ns + "RmtInf", new XElement(ns + "Ustrd", booking.Purpose)))));
    }

    /// <summary>An MT940 statement in the German Kreditwirtschaft layout (:86: with ?20 purpose and ?32 name).</summary>
    public static byte[] Mt940(BankState state, BankAccount account, IReadOnlyList<Booking> bookings, DateOnly from, DateOnly to, int page)
    {
        var text = new StringBuilder();
        void Line(string value) => text.Append(value).Append("\r\n");
        string Balance(string tag, decimal amount, DateOnly day) =>
            $":{tag}:{(amount < 0 ? 'D' : 'C')}{day:yyMMdd}{account.Currency}{Math.Abs(amount).ToString("0.00", Invariant).Replace('.', ',')}";
        Line(":20:STARTUMSE");
        Line($":25:{state.BankCode}/{account.Number}");
        Line($":28C:{page:D5}/001");
        Line(Balance("60F", account.BalanceOn(from.AddDays(-1)), from.AddDays(-1)));
        foreach (var booking in bookings)
        {
            var debit = booking.Amount < 0;
            Line($":61:{booking.Date:yyMMdd}{booking.Date:MMdd}{(debit ? 'D' : 'C')}{booking.AmountText}NMSC{booking.EndToEndId ?? "NONREF"}//{booking.Reference}");
            var details = new StringBuilder(debit ? "177?00SEPA-UEBERWEISUNG" : "166?00SEPA-GUTSCHRIFT");
            var purpose = Clean(booking.Purpose);
            for (int index = 0, field = 20; index < purpose.Length && field <= 29; index += 27, field++)
                details.Append($"?{field}{purpose.Substring(index, Math.Min(27, purpose.Length - index))}");
            if (booking.CounterpartyIban is not null) details.Append($"?31{booking.CounterpartyIban}");
            var name = Clean(booking.Counterparty);
            details.Append($"?32{name[..Math.Min(27, name.Length)]}");
            if (name.Length > 27) details.Append($"?33{name[27..Math.Min(54, name.Length)]}");
            var value = details.ToString();
            Line($":86:{value[..Math.Min(65, value.Length)]}");
            for (var index = 65; index < value.Length; index += 65) Line(value.Substring(index, Math.Min(65, value.Length - index)));
        }
        Line(Balance("62F", account.BalanceOn(to), to));
        Line("-");
        return Encoding.Latin1.GetBytes(text.ToString());
    }

    /// <summary>Keeps the SWIFT character set: umlauts spelled out, '?' and other signs removed.</summary>
    private static string Clean(string value) => new(value
        .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("Ä", "Ae").Replace("Ö", "Oe").Replace("Ü", "Ue").Replace("ß", "ss")
        .Where(character => char.IsAsciiLetterOrDigit(character) || " /-.,:()+'".Contains(character)).ToArray());

    /// <summary>An MT535 statement of holdings for the depot.</summary>
    public static byte[] Mt535(BankState state, BankAccount depot, DateOnly day)
    {
        var text = new StringBuilder();
        void Line(string value) => text.Append(value).Append("\r\n");
        string Amount(decimal value) => value.ToString("0.00####", Invariant).TrimEnd('0').Replace('.', ',');
        Line(":16R:GENL");
        Line(":28E:1/ONLY");
        Line($":20C::SEME//{depot.Number}{day:yyMMdd}");
        Line(":23G:NEWM");
        Line($":98A::STAT//{day:yyyyMMdd}");
        Line(":22F::STTY//CUST");
        Line($":97A::SAFE//{depot.Number}");
        Line($":17B::ACTI//{(depot.Holdings.Count > 0 ? "Y" : "N")}");
        Line(":16S:GENL");
        decimal total = 0;
        foreach (var holding in depot.Holdings)
        {
            var value = Math.Round(holding.Quantity * holding.Price, 2);
            total += value;
            Line(":16R:FIN");
            Line($":35B:ISIN {holding.Isin}");
            Line(Clean(holding.Name));
            Line($":90B::MRKT//ACTU/{holding.Currency}{Amount(holding.Price)}");
            Line($":98A::PRIC//{day.AddDays(-holding.PriceDaysAgo):yyyyMMdd}");
            Line($":93B::AGGR//UNIT/{Amount(holding.Quantity)}");
            Line($":19A::HOLD//{holding.Currency}{Amount(value)}");
            Line(":16S:FIN");
        }
        Line(":16R:ADDINFO");
        Line($":19A::HOLP//{depot.Currency}{Amount(total)}");
        Line(":16S:ADDINFO");
        Line("-");
        return Encoding.Latin1.GetBytes(text.ToString());
    }

    /// <summary>The single credit transfer of a pain.001 document, read by element names.</summary>
    public static PaymentOrder? ReadPain001(ReadOnlyMemory<byte> document)
    {
        try
        {
            var root = XDocument.Parse(Encoding.UTF8.GetString(document.Span)).Root;
            if (root is null || !root.Name.NamespaceName.Contains("pain.001", StringComparison.Ordinal)) return null;
            string? Value(XElement? parent, params string[] path)
            {
                var current = parent;
                foreach (var name in path) current = current?.Descendants().FirstOrDefault(item => item.Name.LocalName == name);
                return current?.Value.Trim();
            }
            var transactions = root.Descendants().Where(item => item.Name.LocalName == "CdtTrfTxInf").ToArray();
            if (transactions.Length != 1) return null;
            var transaction = transactions[0];
            var amountElement = transaction.Descendants().FirstOrDefault(item => item.Name.LocalName == "InstdAmt");
            if (amountElement is null || !decimal.TryParse(amountElement.Value, NumberStyles.AllowDecimalPoint, Invariant, out var amount)) return null;
            return new PaymentOrder(
                Value(root, "DbtrAcct", "IBAN") ?? "",
                Value(transaction, "Cdtr", "Nm") ?? "",
                Value(transaction, "CdtrAcct", "IBAN") ?? "",
                amount,
                amountElement.Attribute("Ccy")?.Value ?? "",
                Value(transaction, "RmtInf", "Ustrd") ?? "",
                Value(transaction, "EndToEndId"),
                root.Descendants().Any(item => item.Name.LocalName == "LclInstrm" && item.Value.Trim() == "INST"));
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }

    /// <summary>ISO 13616 check digits (mod 97).</summary>
    public static bool IsValidIban(string iban)
    {
        var value = BankState.NormalizeIban(iban);
        if (value.Length is < 15 or > 34 || !value.All(char.IsAsciiLetterOrDigit) || !char.IsAsciiLetter(value[0]) || !char.IsAsciiLetter(value[1])) return false;
        var rearranged = value[4..] + value[..4];
        var remainder = 0;
        foreach (var character in rearranged)
        {
            var digits = char.IsAsciiDigit(character) ? (character - '0').ToString(Invariant) : (character - 'A' + 10).ToString(Invariant);
            foreach (var digit in digits) remainder = (remainder * 10 + (digit - '0')) % 97;
        }
        return remainder == 1;
    }
}

internal sealed record PaymentOrder(
    string DebtorIban,
    string CreditorName,
    string CreditorIban,
    decimal Amount,
    string Currency,
    string Purpose,
    string? EndToEndId,
    bool Instant);
