/*
 * Covers the SEPA credit-transfer path: validating a draft, generating pain.001 XML for a given
 * format, and the preparer that joins both with the bank capability. XML is checked by element
 * name within the format's namespace. Validation failures are checked by issue code and field
 * name.
 */
using System.Xml.Linq;
using FinTs.Core;
using static IXBAN.Tests.Core.CoreTestData;

namespace IXBAN.Tests.Core;

public class SepaTests
{
    /// <summary>
    /// Today matches the date used by CoreTestData.Payment, so execution-date checks are relative
    /// to 2024-01-31.
    /// </summary>
    private static readonly DateOnly Today = new(2024, 1, 31);

    [Fact]
    public void Preparer_BuildsPain001DocumentForTheBankFormat()
    {
        // With no execution date in the draft, the preparer chooses HKCCS version 1 and the
        // descriptor of the capability's preferred format.
        var result = FinTsSepaCreditTransferPreparer.Prepare(Draft(), Capability(), Today, Context);

        Assert.True(result.IsPrepared);
        Assert.Equal(("HKCCS", 1, "urn:iso:std:iso:20022:tech:xsd:pain.001.001.09"),
            (result.Preparation.RequestCode.Value, result.Preparation.SegmentVersion, result.Preparation.SepaDescriptor));
        var xml = XDocument.Parse(result.Preparation.Document.Xml);
        XNamespace ns = "urn:iso:std:iso:20022:tech:xsd:pain.001.001.09";
        string Value(string name) => xml.Descendants(ns + name).Single().Value;
        Assert.Equal(("MSG-1", "PMT-1", "E2E-1"), (Value("MsgId"), Value("PmtInfId"), Value("EndToEndId")));
        Assert.Equal("12.50", Value("InstdAmt"));
        Assert.Equal("EUR", xml.Descendants(ns + "InstdAmt").Single().Attribute("Ccy")!.Value);
        Assert.Equal(CreditorIban, xml.Descendants(ns + "CdtrAcct").Single().Value);
        Assert.Equal("COBADEFFXXX", Value("BICFI"));
        // The draft sets no execution date, and the document carries the fixed value 1999-01-01
        // rather than today's date.
        Assert.Equal("1999-01-01", xml.Descendants(ns + "ReqdExctnDt").Single().Element(ns + "Dt")!.Value);
        Assert.Equal("Miete Januar", Value("Ustrd"));
        // A normal transfer has no local instrument; only instant payments get one.
        Assert.Empty(xml.Descendants(ns + "LclInstrm"));
    }

    /// <summary>
    /// Older formats use a "BIC" element and put the date directly in ReqdExctnDt without a Dt
    /// child; instant payments add LclInstrm with INST.
    /// </summary>
    [Theory]
    [InlineData("pain.001.001.03", "BIC")]
    [InlineData("pain.001.003.03", "BIC")]
    public void Generator_UsesFlatLayoutForOlderFormatsAndMarksInstantPayments(string format, string bicElement)
    {
        var transfer = FinTsSepaCreditTransferValidator.Validate(Draft(), Today).Transfer!;
        var xml = XDocument.Parse(FinTsSepaCreditTransferDocumentGenerator.Generate(transfer, format, Context, instantPayment: true).Xml);
        XNamespace ns = "urn:iso:std:iso:20022:tech:xsd:" + format;

        Assert.Equal("COBADEFFXXX", xml.Descendants(ns + bicElement).Single().Value);
        Assert.Equal("1999-01-01", xml.Descendants(ns + "ReqdExctnDt").Single().Value);
        Assert.Equal("INST", xml.Descendants(ns + "LclInstrm").Single().Value);
    }

    [Fact]
    public void Generator_RefusesUnknownFormat()
    {
        var transfer = FinTsSepaCreditTransferValidator.Validate(Draft(), Today).Transfer!;
        // pain.001.002.03 is not one of the formats the generator accepts, so it throws rather
        // than emitting a best guess.
        Assert.Throws<NotSupportedException>(() => FinTsSepaCreditTransferDocumentGenerator.Generate(transfer, "pain.001.002.03", Context));
    }

    /// <summary>
    /// Examples: the IBAN has its last digit changed, so the check digits fail. 1.005 has three
    /// fractional digits, and 141 characters is one over the limit. 2024-02-01 lies after Today, so
    /// it needs a scheduled transfer.
    /// </summary>
    [Theory]
    [InlineData("creditorIban", "DE02120300000000202052", "payment.iban-invalid")]   // check digits
    [InlineData("creditorIban", "DE0212030000", "payment.iban-invalid")]              // too short
    [InlineData("debtorBic", "COBADE", "payment.bic-invalid")]
    [InlineData("creditorName", " ", "payment.text-required")]
    [InlineData("amount", "0", "payment.amount-not-positive")]
    [InlineData("amount", "-1", "payment.amount-not-positive")]
    [InlineData("amount", "1.005", "payment.amount-fraction-digits")]
    [InlineData("amount", "1000000000", "payment.amount-too-large")]
    [InlineData("currency", "USD", "payment.currency-not-sepa")]
    [InlineData("remittanceInformation", "141", "payment.text-too-long")]
    [InlineData("remittanceInformation", "Zeile\n2", "payment.text-control-character")]
    [InlineData("requestedExecutionDate", "2024-01-30", "payment.execution-date-in-past")]
    [InlineData("requestedExecutionDate", "2024-02-01", "payment.scheduled-transfer-required")]
    public void Validator_RefusesInvalidTransfers(string field, string value, string code)
    {
        // Amount and purpose are Draft parameters, while the other fields are record properties
        // replaced with `with`.
        var draft = field switch
        {
            "creditorIban" => Draft() with { CreditorIban = value },
            "debtorBic" => Draft() with { DebtorBic = value },
            "creditorName" => Draft() with { CreditorName = value },
            "amount" => Draft(decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture)),
            "currency" => Draft() with { Currency = value },
            "remittanceInformation" => Draft(purpose: value == "141" ? new string('x', 141) : value),
            _ => Draft() with { RequestedExecutionDate = DateOnly.Parse(value, System.Globalization.CultureInfo.InvariantCulture) },
        };

        var result = FinTsSepaCreditTransferValidator.Validate(draft, Today);

        Assert.False(result.IsValid);
        Assert.Null(result.Transfer);
        Assert.Contains(result.Issues, issue => issue.Code == code && issue.Field == field);
    }

    [Fact]
    public void Validator_NormalisesGroupedIbanAndAcceptsLimits()
    {
        // These values sit exactly at the limits: 999999999.99 and 140 characters pass. A grouped
        // lowercase IBAN is normalised to the compact uppercase form, and a null BIC is allowed.
        var draft = Draft(999999999.99m, new string('x', 140)) with { CreditorIban = "de02 1203 0000 0000 2020 51", DebtorBic = null };
        var result = FinTsSepaCreditTransferValidator.Validate(draft, Today);

        Assert.True(result.IsValid);
        Assert.Equal(CreditorIban, result.Transfer.CreditorIban);
    }

    [Fact]
    public void Preparer_RefusesWhenBankOrKernelCannotPrepare()
    {
        var capability = Capability() with { BankAvailability = FinTsBankPaymentAvailability.NotAuthorized, PreferredPainFormat = null };
        var result = FinTsSepaCreditTransferPreparer.Prepare(Draft(), capability, Today, Context);

        Assert.False(result.IsPrepared);
        // Three issues are reported together and in this order, rather than stopping at the first.
        Assert.Equal(["payment.bank-capability-unavailable", "payment.kernel-preparation-unsupported", "payment.protocol-selection-incomplete"],
            result.Issues.Select(issue => issue.Code));
    }
}
