/*
 * Builds a one-transaction ISO 20022 customer credit transfer initiation as an XML string from an
 * already normalized transfer. Generate checks its arguments and the three context identifiers. It
 * then turns the pain format name into two switches for Create: whether the execution date is
 * wrapped in a Dt child, and whether the debtor BIC element is named BICFI or BIC. Create builds
 * the tree from the inside out, starting with the debtor agent and transaction, then the payment
 * information block, then the group header and root. Every element uses one namespace derived from
 * the format name, and the result pairs that format with the serialized text.
 */
namespace FinTs.Core;

/// <summary>
/// Generates minimal ISO 20022 credit transfer documents without depending on the banking format library.
/// </summary>
public static class FinTsSepaCreditTransferDocumentGenerator
{
    /// <summary>
    /// Generates a complete XML document for a normalized SEPA credit transfer.
    /// </summary>
    /// <param name="transfer">The payment to encode.</param>
    /// <param name="painFormat">The target pain format.</param>
    /// <param name="context">Identifiers and timestamp required by the message.</param>
    /// <param name="instantPayment">Whether to request instant execution.</param>
    /// <returns>The generated document.</returns>
    /// <exception cref="ArgumentNullException">A required argument is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">An identifier is invalid.</exception>
    /// <exception cref="NotSupportedException">The pain format is not supported.</exception>
    public static FinTsSepaCreditTransferDocument Generate(
        FinTsNormalizedSepaCreditTransfer transfer,
        string painFormat,
        FinTsSepaCreditTransferDocumentContext context,
        bool instantPayment = false)
    {
        ArgumentNullException.ThrowIfNull(transfer);
        ArgumentException.ThrowIfNullOrWhiteSpace(painFormat);
        ArgumentNullException.ThrowIfNull(context);
        // The identifiers are checked before the format switch, so a bad identifier raises
        // ArgumentException even when the format would also be rejected.
        ValidateIdentifier(context.MessageId, nameof(context.MessageId));
        ValidateIdentifier(context.PaymentInformationId, nameof(context.PaymentInformationId));
        ValidateIdentifier(context.EndToEndId, nameof(context.EndToEndId));

        // Only these three exact strings are accepted, and the comparison is case-sensitive. Both
        // ".03" formats use a bare date and a BIC element, while pain.001.001.09 uses a Dt wrapper
        // and BICFI.
        return painFormat switch
        {
            "pain.001.001.03" => Create(transfer, painFormat, context, false, false, instantPayment),
            "pain.001.001.09" => Create(transfer, painFormat, context, true, true, instantPayment),
            "pain.001.003.03" => Create(transfer, painFormat, context, false, false, instantPayment),
            _ => throw new NotSupportedException($"The pain format '{painFormat}' is not supported.")
        };
    }

    private static FinTsSepaCreditTransferDocument Create(
        FinTsNormalizedSepaCreditTransfer transfer,
        string painFormat,
        FinTsSepaCreditTransferDocumentContext context,
        bool usesDateChoice,
        bool usesBicFi,
        bool instantPayment)
    {
        // The namespace is the fixed prefix plus the format, so "pain.001.001.09" gives
        // "urn:iso:std:iso:20022:tech:xsd:pain.001.001.09".
        System.Xml.Linq.XNamespace ns = "urn:iso:std:iso:20022:tech:xsd:" + painFormat;
        // The invariant culture with "0.00" always writes a dot and two decimals, so 12.5m becomes
        // "12.50" and 1234m becomes "1234.00". This one string fills InstdAmt and both CtrlSum
        // elements, so the totals always equal the single amount.
        var amount = transfer.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        var executionDate = transfer.RequestedExecutionDate.ToString(
            "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture);
        // Without a BIC, the agent is identified by an Othr/Id of "NOTPROVIDED" instead of a BIC
        // element.
        var debtorAgent = new System.Xml.Linq.XElement(
            ns + "DbtrAgt",
            new System.Xml.Linq.XElement(
                ns + "FinInstnId",
                transfer.DebtorBic is null
                    ? new System.Xml.Linq.XElement(ns + "Othr", new System.Xml.Linq.XElement(ns + "Id", "NOTPROVIDED"))
                    : new System.Xml.Linq.XElement(ns + (usesBicFi ? "BICFI" : "BIC"), transfer.DebtorBic)));
        // A null remittance gives a null child, which XElement skips, so RmtInf is left out rather
        // than written empty.
        var transaction = new System.Xml.Linq.XElement(
            ns + "CdtTrfTxInf",
            new System.Xml.Linq.XElement(
                ns + "PmtId",
                new System.Xml.Linq.XElement(ns + "EndToEndId", context.EndToEndId)),
            new System.Xml.Linq.XElement(
                ns + "Amt",
                new System.Xml.Linq.XElement(
                    ns + "InstdAmt",
                    new System.Xml.Linq.XAttribute("Ccy", transfer.Currency),
                    amount)),
            new System.Xml.Linq.XElement(
                ns + "Cdtr",
                new System.Xml.Linq.XElement(ns + "Nm", transfer.CreditorName)),
            new System.Xml.Linq.XElement(
                ns + "CdtrAcct",
                new System.Xml.Linq.XElement(
                    ns + "Id",
                    new System.Xml.Linq.XElement(ns + "IBAN", transfer.CreditorIban))),
            transfer.RemittanceInformation is null
                ? null
                : new System.Xml.Linq.XElement(
                    ns + "RmtInf",
                    new System.Xml.Linq.XElement(ns + "Ustrd", transfer.RemittanceInformation)));
        // NbOfTxs is fixed at "1" because exactly one CdtTrfTxInf is added. LclInstrm/INST appears
        // only for instant payments, since a null child is dropped. The order of these children
        // follows the schema's element sequence.
        var paymentInformation = new System.Xml.Linq.XElement(
            ns + "PmtInf",
            new System.Xml.Linq.XElement(ns + "PmtInfId", context.PaymentInformationId),
            new System.Xml.Linq.XElement(ns + "PmtMtd", "TRF"),
            new System.Xml.Linq.XElement(ns + "NbOfTxs", "1"),
            new System.Xml.Linq.XElement(ns + "CtrlSum", amount),
            new System.Xml.Linq.XElement(
                ns + "PmtTpInf",
                new System.Xml.Linq.XElement(ns + "SvcLvl", new System.Xml.Linq.XElement(ns + "Cd", "SEPA")),
                instantPayment
                    ? new System.Xml.Linq.XElement(ns + "LclInstrm", new System.Xml.Linq.XElement(ns + "Cd", "INST"))
                    : null),
            usesDateChoice
                ? new System.Xml.Linq.XElement(ns + "ReqdExctnDt", new System.Xml.Linq.XElement(ns + "Dt", executionDate))
                : new System.Xml.Linq.XElement(ns + "ReqdExctnDt", executionDate),
            new System.Xml.Linq.XElement(ns + "Dbtr", new System.Xml.Linq.XElement(ns + "Nm", transfer.DebtorName)),
            new System.Xml.Linq.XElement(
                ns + "DbtrAcct",
                new System.Xml.Linq.XElement(
                    ns + "Id",
                    new System.Xml.Linq.XElement(ns + "IBAN", transfer.DebtorIban))),
            debtorAgent,
            new System.Xml.Linq.XElement(ns + "ChrgBr", "SLEV"),
            transaction);
        // A null standalone value means the declaration carries only version and encoding.
        var document = new System.Xml.Linq.XDocument(
            new System.Xml.Linq.XDeclaration("1.0", "UTF-8", null),
            new System.Xml.Linq.XElement(
                ns + "Document",
                new System.Xml.Linq.XElement(
                    ns + "CstmrCdtTrfInitn",
                    new System.Xml.Linq.XElement(
                        ns + "GrpHdr",
                        new System.Xml.Linq.XElement(ns + "MsgId", context.MessageId),
                        new System.Xml.Linq.XElement(
                            ns + "CreDtTm",
                            context.CreationTime.ToString("yyyy-MM-dd'T'HH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture)),
                        new System.Xml.Linq.XElement(ns + "NbOfTxs", "1"),
                        new System.Xml.Linq.XElement(ns + "CtrlSum", amount),
                        new System.Xml.Linq.XElement(
                            ns + "InitgPty",
                            new System.Xml.Linq.XElement(ns + "Nm", transfer.DebtorName))),
                    paymentInformation)));
        // The declaration is prepended by hand because XElement.ToString never writes one.
        // DisableFormatting keeps the body on a single line, so the text begins like `<?xml
        // version="1.0" encoding="UTF-8"?><Document`.
        var xml = document.Declaration?.ToString() + document.Root!.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);

        return new FinTsSepaCreditTransferDocument(painFormat, xml);
    }

    /// <summary>
    /// An identifier passes only if it is not blank, has at most 35 UTF-16 characters and contains
    /// no control characters. A 36-character value or one holding a tab throws, while "MSG-1"
    /// passes.
    /// </summary>
    private static void ValidateIdentifier(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);

        // The blank check above has already run, so the length test only needs an upper bound to
        // enforce the range of 1 to 35.
        if (value.Length > 35 || value.Any(char.IsControl))
        {
            throw new ArgumentException(
                "A SEPA identifier must contain 1 to 35 characters without control characters.",
                parameterName);
        }
    }
}
