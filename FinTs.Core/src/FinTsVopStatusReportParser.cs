/*
 * Turns a pain.002.001.10 VoP payment status report into a FinTsVopStatusReport. Parse(response)
 * takes the document and descriptor from the response. Parse(document, descriptor) checks the
 * descriptor, loads the XML with DTDs and external resolution disabled under a character cap, then
 * zeroes its byte copy. ParseDocument reads the group header and optional original group data,
 * then adds one item per TxInfAndSts, or one aggregate item for a payment group without
 * transactions. Every text value passes NormalizeValue, and any rule broken there or in the
 * structure throws InvalidDataException.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using FinTs.Protocol;

namespace FinTs.Core;

public static class FinTsVopStatusReportParser
{
    public const string SupportedFormat = "pain.002.001.10";
    public const string SupportedNamespace = "urn:iso:std:iso:20022:tech:xsd:pain.002.001.10";
    /// <summary>
    /// 4 × 1024 × 1024 = 4,194,304 characters. A larger document makes the reader raise
    /// XmlException, which Parse rethrows as InvalidDataException.
    /// </summary>
    private const long MaximumCharacters = 4L * 1024L * 1024L;
    /// <summary>
    /// Aggregate and transaction items count alike. The check runs after each add, so the 10,001st
    /// item throws.
    /// </summary>
    private const int MaximumTransactions = 10_000;

    public static FinTsVopStatusReport Parse(FinTsVopCheckResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        // Both the descriptor and the report bytes must be present. If either is null, the method
        // falls through to the InvalidDataException.
        if (response.PaymentStatusReportDescriptor is { } descriptor &&
            response.PaymentStatusReport is { } document)
            return Parse(document, descriptor);
        throw new InvalidDataException("HIVPP does not contain a payment status report.");
    }

    public static FinTsVopStatusReport Parse(ReadOnlyMemory<byte> document, string descriptor)
    {
        if (document.IsEmpty) throw new InvalidDataException("The VoP payment status report is empty.");
        // The descriptor is compared after normalizing, so
        // "urn:iso:std:iso:20022:tech:xsd:pain.002.001.10.xsd" becomes "pain.002.001.10" and
        // passes. A blank descriptor, or one without "pain.", normalizes to null and is rejected.
        if (!string.Equals(NormalizeDescriptor(descriptor), SupportedFormat, StringComparison.Ordinal)) throw new NotSupportedException("The VoP status report descriptor is not supported: " + descriptor);
        // This array is a private copy. The finally block zeroes only the copy, never the caller's
        // memory.
        byte[] bytes = document.ToArray();
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            using XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                IgnoreWhitespace = true,
                MaxCharactersInDocument = MaximumCharacters,
                CloseInput = false,
            });
            return ParseDocument(XDocument.Load(reader, LoadOptions.None));
        }
        catch (XmlException exception)
        {
            throw new InvalidDataException("The bank returned malformed pain.002.001.10 XML.", exception);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private static FinTsVopStatusReport ParseDocument(XDocument xml)
    {
        XElement root = xml.Root ?? throw new InvalidDataException("The VoP report has no ISO 20022 Document root.");
        if (root.Name.LocalName != "Document") throw new InvalidDataException("The VoP report has no ISO 20022 Document root.");
        string namespaceName = root.Name.NamespaceName;
        // A document without a namespace is accepted. The empty XNamespace then matches
        // unqualified child names, and the report records this case in its last argument.
        if (namespaceName.Length != 0 &&
            !string.Equals(namespaceName, SupportedNamespace, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Unexpected VoP report namespace: " + namespaceName);
        }

        XNamespace ns = namespaceName;
        XElement report = root.Element(ns + "CstmrPmtStsRpt") ?? throw new InvalidDataException("The VoP report has no CstmrPmtStsRpt element.");
        XElement header = report.Element(ns + "GrpHdr") ?? throw new InvalidDataException("The VoP report has no GrpHdr element.");
        string responseMessageId = RequiredValue(header, ns + "MsgId", "GrpHdr/MsgId", 35);
        DateTimeOffset? createdAt = ReadDateTimeOffset(OptionalValue(header, ns + "CreDtTm", 64));
        // OrgnlGrpInfAndSts is optional. OptionalValue returns null for a null parent, so the
        // original id, name and group status then stay null.
        XElement? original = report.Element(ns + "OrgnlGrpInfAndSts");
        string? originalMessageId = OptionalValue(original, ns + "OrgnlMsgId", 35);
        string? originalMessageName = OptionalValue(original, ns + "OrgnlMsgNmId", 35);
        FinTsVopResultCode? groupStatus = ReadOptionalResultCode(OptionalValue(original, ns + "GrpSts", 4), "OrgnlGrpInfAndSts/GrpSts");
        var groupReasons = original is null ? Array.Empty<string>() : ReadAdditionalInformation(original, ns);
        var items = new List<FinTsVopStatusReportItem>();

        foreach (XElement paymentGroup in report.Elements(ns + "OrgnlPmtInfAndSts"))
        {
            string paymentId = RequiredValue(paymentGroup, ns + "OrgnlPmtInfId", "OrgnlPmtInfAndSts/OrgnlPmtInfId", 35);
            XElement[] transactions = paymentGroup.Elements(ns + "TxInfAndSts").ToArray();
            var paymentReasons = ReadAdditionalInformation(paymentGroup, ns);
            // A payment group with no TxInfAndSts must carry its own PmtInfSts. It yields one
            // aggregate item with only the payment id, status and reasons.
            if (transactions.Length == 0)
            {
                FinTsVopResultCode status = ReadRequiredResultCode(
                    RequiredValue(paymentGroup, ns + "PmtInfSts", "OrgnlPmtInfAndSts/PmtInfSts", 4),
                    "OrgnlPmtInfAndSts/PmtInfSts");

                items.Add(new FinTsVopStatusReportItem(
                    paymentId,
                    OriginalEndToEndId: null,
                    OriginalUetr: null,
                    status,
                    CreditorIban: null,
                    OriginalCreditorName: null,
                    Amount: null,
                    Currency: null,
                    RemittanceInformation: Array.Empty<string>(),
                    AdditionalInformation: paymentReasons,
                    IsPaymentInformationAggregate: true));
                EnsureTransactionLimit(items.Count);
                continue;
            }

            foreach (XElement transaction in transactions)
            {
                items.Add(ParseTransaction(transaction, paymentId, paymentReasons, ns));
                EnsureTransactionLimit(items.Count);
            }
        }

        return new FinTsVopStatusReport(
            responseMessageId,
            createdAt,
            originalMessageId,
            originalMessageName,
            groupStatus,
            groupReasons,
            items,
            namespaceName.Length == 0);
    }

    private static FinTsVopStatusReportItem ParseTransaction(
        XElement transaction,
        string paymentId,
        IReadOnlyList<string> paymentAdditionalInformation,
        XNamespace ns)
    {
        FinTsVopResultCode status = ReadRequiredResultCode(
            RequiredValue(transaction, ns + "TxSts", "TxInfAndSts/TxSts", 4),
            "TxInfAndSts/TxSts");
        // Each null-conditional step leaves its result null when any level of the path is absent,
        // so missing creditor, account or amount data gives null fields, not an error.
        XElement? original = transaction.Element(ns + "OrgnlTxRef");
        XElement? party = original?.Element(ns + "Cdtr")?.Element(ns + "Pty");
        XElement? account = original?.Element(ns + "CdtrAcct")?.Element(ns + "Id");
        XElement? amountElement = original?.Element(ns + "Amt")?.Element(ns + "InstdAmt");
        decimal? amount = null;
        string? currency = null;
        if (amountElement is not null)
        {
            // With only AllowDecimalPoint, "12.50" parses, but "-1", "1,000.00", "1e3" or a value
            // padded with spaces throws.
            if (!decimal.TryParse(
                amountElement.Value,
                NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out decimal parsedAmount) ||
                parsedAmount < 0)
                throw new InvalidDataException("TxInfAndSts contains an invalid InstdAmt value.");
            amount = parsedAmount;
            // Ccy is matched by local name in any namespace and may be at most 3 characters.
            currency = OptionalAttributeValue(amountElement, "Ccy", 3);
        }

        return new FinTsVopStatusReportItem(
            paymentId,
            OriginalEndToEndId: OptionalValue(transaction, ns + "OrgnlEndToEndId", 35),
            OriginalUetr: OptionalValue(transaction, ns + "OrgnlUETR", 36),
            ResultCode: status,
            CreditorIban: OptionalValue(account, ns + "IBAN", 34),
            OriginalCreditorName: OptionalValue(party, ns + "Nm", 140),
            Amount: amount,
            Currency: currency,
            RemittanceInformation: original?.Element(ns + "RmtInf") is { } remittance
                ? remittance.Elements(ns + "Ustrd").Select(value => NormalizeValue(value.Value, 140, "RmtInf/Ustrd")).ToArray()
                : Array.Empty<string>(),
            AdditionalInformation: paymentAdditionalInformation
                .Concat(ReadAdditionalInformation(transaction, ns))
                .Distinct(StringComparer.Ordinal)
                .ToArray(),
            IsPaymentInformationAggregate: false);
    }

    /// <summary>
    /// Gathers every AddtlInf under every StsRsnInf in document order, each checked to at most 1050
    /// characters. An empty AddtlInf throws.
    /// </summary>
    private static string[] ReadAdditionalInformation(XElement parent, XNamespace ns) =>
        parent.Elements(ns + "StsRsnInf")
            .SelectMany(reason => reason.Elements(ns + "AddtlInf"))
            .Select(value => NormalizeValue(value.Value, 1050, "StsRsnInf/AddtlInf"))
            .ToArray();

    /// <summary>
    /// Decoding is left to FinTsVopResultCodeCodec. Any value it does not recognize aborts the
    /// whole parse.
    /// </summary>
    private static FinTsVopResultCode ReadRequiredResultCode(string value, string path)
    {
        if (!FinTsVopResultCodeCodec.TryDecode(value, out FinTsVopResultCode code))
            throw new InvalidDataException(path + " contains an unknown VoP result code: " + value);
        return code;
    }

    private static FinTsVopResultCode? ReadOptionalResultCode(string? value, string path) =>
        value is null ? null : ReadRequiredResultCode(value, path);

    /// <summary>
    /// Parsing uses the invariant culture. A timestamp without an offset takes the local offset,
    /// per DateTimeOffset.TryParse.
    /// </summary>
    private static DateTimeOffset? ReadDateTimeOffset(string? value)
    {
        if (value is null) return null;
        if (!DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces,
            out DateTimeOffset parsed))
        {
            throw new InvalidDataException("GrpHdr/CreDtTm is not a valid ISO 20022 date and time.");
        }

        return parsed;
    }

    /// <summary>
    /// A whitespace-only element counts as missing, so the error names the path rather than
    /// reporting invalid text.
    /// </summary>
    private static string RequiredValue(XElement? parent, XName name, string path, int maximumLength) =>
        OptionalValue(parent, name, maximumLength) ?? throw new InvalidDataException("The VoP report is missing " + path + ".");

    /// <summary>
    /// Takes the first matching child, using its full text content. Validation errors here name
    /// only the element's local name, not the full path.
    /// </summary>
    private static string? OptionalValue(XElement? parent, XName name, int maximumLength)
    {
        string? value = parent?.Element(name)?.Value;
        return string.IsNullOrWhiteSpace(value) ? null : NormalizeValue(value, maximumLength, name.LocalName);
    }

    private static string? OptionalAttributeValue(XElement element, string name, int maximumLength)
    {
        string? value = element.Attributes()
            .FirstOrDefault(attribute => attribute.Name.LocalName == name)?.Value;
        return string.IsNullOrWhiteSpace(value)
            ? null
            : NormalizeValue(value, maximumLength, name);
    }

    /// <summary>
    /// Trims the value, then rejects empty text, text longer than maximumLength (a 37-character
    /// UETR against 36 throws) and any control character, tabs and line breaks included.
    /// </summary>
    private static string NormalizeValue(string value, int maximumLength, string path)
    {
        string trimmed = value.Trim();
        if (trimmed.Length == 0 || trimmed.Length > maximumLength || trimmed.Any(char.IsControl))
            throw new InvalidDataException(path + " contains an invalid text value.");
        return trimmed;
    }

    private static void EnsureTransactionLimit(int count)
    {
        if (count > MaximumTransactions)
            throw new InvalidDataException($"The VoP report exceeds {MaximumTransactions} result items.");
    }

    /// <summary>
    /// Keeps the text from the first "pain." (any case), trims it, drops a trailing ".xsd" and
    /// lower-cases it. So "PAIN.002.001.10.XSD" normalizes to "pain.002.001.10".
    /// </summary>
    private static string? NormalizeDescriptor(string? descriptor)
    {
        if (string.IsNullOrWhiteSpace(descriptor)) return null;
        int index = descriptor.IndexOf("pain.", StringComparison.OrdinalIgnoreCase);
        if (index < 0) return null;
        ReadOnlySpan<char> value = descriptor.AsSpan(index).Trim();
        if (value.EndsWith(".xsd", StringComparison.OrdinalIgnoreCase)) value = value[..^4];
        return value.ToString().ToLowerInvariant();
    }
}
