/*
 * Feeds raw MT940, MT535 and camt.052 payloads to their parsers and checks the amounts, signs,
 * dates and partner details they extract. Malformed inputs must be refused with an exception
 * rather than partly parsed. The camt payload is wrapped in an HICAZ reply via
 * CoreTestData.Message and read through the statement response evaluator.
 */
using System.Text;
using FinTs.Core;
using FinTs.Protocol;
using static IXBAN.Tests.Core.CoreTestData;

namespace IXBAN.Tests.Core;

public class StatementParsingTests
{
    /// <summary>
    /// Two statements hold three :61: bookings: a debit of 50 with ?20, ?31 and ?32 details (the
    /// :86: field runs onto the next line), a credit of 1200 with a number-like purpose, and a
    /// reversed debit "RD12,5".
    /// </summary>
    private const string Mt940 =
        ":20:STARTUMS\r\n:25:10020030/1234567\r\n:28C:00001/001\r\n:60F:C231231EUR1000,00\r\n" +
        ":61:2401020102D50,00NMSCNONREF//BANK1\r\n" +
        ":86:177?00SEPA-UEBERWEISUNG?20EREF+E2E-1 ?21Miete Januar?30COBADEFF?31DE02120300000000202051\r\n?32Max Mustermann\r\n" +
        ":61:2401030103C1200,NTRFNONREF\r\n:86:166?00GUTSCHRIFT?20Lohn PN 12 3456 7890 1234?32Arbeitgeber GmbH\r\n" +
        ":62F:C240103EUR2150,00\r\n-\r\n" +
        ":20:STARTUMS\r\n:25:10020030/1234567\r\n:28C:00002/001\r\n:60F:C240103EUR2150,00\r\n" +
        ":61:2401050105RD12,5NMSCNONREF\r\n:62F:C240105EUR2162,50\r\n-";

    [Fact]
    public void Mt940_ReadsBookingsSignsAndDetailsAcrossStatements()
    {
        var summary = FinTsMt940Parser.Parse(Encoding.Latin1.GetBytes(Mt940), FinTsCamtBookingStatus.Booked);

        // All three bookings from both statements are counted.
        Assert.Equal(3, summary.BookedEntryCount);
        // In ":61:2401020102", the first six digits are the value date 2024-01-02 and the next
        // four are the entry month and day.
        Assert.Equal(new DateOnly(2024, 1, 2), summary.EarliestBookingDate);
        Assert.Equal(new DateOnly(2024, 1, 5), summary.LatestBookingDate);
        var rent = summary.Transactions![0];
        Assert.Equal(-50m, rent.SignedAmount);
        Assert.Equal("Max Mustermann", rent.PartnerName);
        Assert.Equal(CreditorIban, rent.PartnerIban);
        Assert.Equal("E2E-1", rent.EndToEndId);
        // "BANK1" follows "//" in the first :61: line and becomes the account servicer reference.
        Assert.Equal("BANK1", rent.AccountServicerReference);
        Assert.Equal(1200m, summary.Transactions[1].SignedAmount);
        // Only the account subfield names the partner's IBAN, not a number in the purpose.
        Assert.Null(summary.Transactions[1].PartnerIban);
        // A reversal of a debit gives the money back.
        Assert.True(summary.Transactions[2].IsReversal);
        Assert.Equal(12.5m, summary.Transactions[2].SignedAmount);
    }

    /// <summary>
    /// The cases are a mark other than D or C, a value date cut to five digits, and a month of 13.
    /// </summary>
    [Theory]
    [InlineData(":61:2401020102X50,00NMSC")]     // no debit/credit mark
    [InlineData(":61:24010D50,00NMSC")]           // short value date
    [InlineData(":61:2413020102D50,00NMSC")]      // month 13
    public void Mt940_RefusesMalformedTransactionField(string line)
        => Assert.ThrowsAny<Exception>(() =>
            FinTsMt940Parser.Parse(Encoding.Latin1.GetBytes(":20:X\n" + line + "\n-"), FinTsCamtBookingStatus.Booked));

    /// <summary>
    /// The GENL block gives the statement date and the SAFE depot. The first FIN holds a share
    /// priced at EUR 12,34 with holding value 1234. The second holds a bond priced as a percentage,
    /// PRCT 98,5, whose holding "NEUR5" means -5. ADDINFO HOLP supplies the total 2219.
    /// </summary>
    private const string Mt535 =
        ":16R:GENL\n:28E:1/ONLY\n:98A::STAT//20240131\n:97A::SAFE//10020030/1234567\n:17B::ACTI//Y\n:16S:GENL\n" +
        ":16R:FIN\n:35B:ISIN DE0005140008\nDEUTSCHE BANK AG\n:90B::MRKT//ACTU/EUR12,34\n:98A::PRIC//20240130\n" +
        ":93B::AGGR//UNIT/100,\n:19A::HOLD//EUR1234,\n:16S:FIN\n" +
        ":16R:FIN\n:35B:ISIN DE0001102580\nBUND 2030\n:90A::MRKT//PRCT/98,5\n:93B::AGGR//FAMT/1000,\n:19A::HOLD//NEUR5,\n:16S:FIN\n" +
        ":16R:ADDINFO\n:19A::HOLP//EUR2219,\n:16S:ADDINFO\n-";

    [Fact]
    public void Mt535_ReadsDepotPositionsPricesAndTotal()
    {
        var portfolio = FinTsMt535Parser.Parse(Encoding.Latin1.GetBytes(Mt535));

        Assert.Equal("10020030/1234567", portfolio.DepotAccount);
        Assert.Equal(new DateOnly(2024, 1, 31), portfolio.StatementDate);
        Assert.True(portfolio.HasHoldings);
        Assert.Equal(new FinTsPortfolioMoney(2219m, "EUR"), portfolio.TotalValue);
        // The total comes from ADDINFO HOLP, and the parser reports it as not a statement total.
        Assert.False(portfolio.TotalValueIsStatementTotal);
        var (share, bond) = (portfolio.Positions[0], portfolio.Positions[1]);
        Assert.Equal(("DE0005140008", "DEUTSCHE BANK AG", 100m, "UNIT"), (share.Isin, share.Name, share.Quantity, share.QuantityType));
        Assert.Equal(new FinTsPortfolioPrice(12.34m, "EUR", false, new DateOnly(2024, 1, 30)), share.MarketPrice);
        Assert.Equal(new FinTsPortfolioMoney(1234m, "EUR"), share.MarketValue);
        Assert.True(bond.MarketPrice.IsPercentage);
        Assert.Equal(98.5m, bond.MarketPrice.Value);
        Assert.Equal(-5m, bond.MarketValue.Value);
    }

    /// <summary>
    /// The cases: a FIN without :35B:, a FIN without quantity, a FIN never closed, and STAT date
    /// 20241340, which has month 13 and day 40.
    /// </summary>
    [Theory]
    [InlineData(":16R:FIN\n:93B::AGGR//UNIT/1,\n:16S:FIN\n-")]                 // no :35B:
    [InlineData(":16R:FIN\n:35B:ISIN DE0005140008\n:16S:FIN\n-")]             // no quantity
    [InlineData(":16R:FIN\n:35B:ISIN DE0005140008\n:93B::AGGR//UNIT/1,\n-")]  // FIN never closed
    [InlineData(":98A::STAT//20241340\n-")]                                    // impossible date
    public void Mt535_RefusesMalformedSequences(string payload)
        => Assert.Throws<InvalidDataException>(() => FinTsMt535Parser.Parse(Encoding.Latin1.GetBytes(payload)));

    /// <summary>
    /// The first entry is a 50.00 debit with full transaction details. The second is a 300.00
    /// credit batch split into two TxDtls of 100.00 and 200.00.
    /// </summary>
    private const string Camt =
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Document xmlns=\"urn:iso:std:iso:20022:tech:xsd:camt.052.001.08\">" +
        "<BkToCstmrAcctRpt><GrpHdr><MsgId>M1</MsgId></GrpHdr><Rpt><Id>R1</Id>" +
        "<Ntry><Amt Ccy=\"EUR\">50.00</Amt><CdtDbtInd>DBIT</CdtDbtInd><BookgDt><Dt>2024-01-02</Dt></BookgDt>" +
        "<ValDt><Dt>2024-01-02</Dt></ValDt><BkTxCd><Domn><Cd>PMNT</Cd><Fmly><Cd>ICDT</Cd><SubFmlyCd>ESCT</SubFmlyCd></Fmly></Domn></BkTxCd>" +
        "<NtryDtls><TxDtls><Refs><EndToEndId>E2E-1</EndToEndId></Refs><RltdPties><Dbtr><Nm>Erika</Nm></Dbtr>" +
        "<Cdtr><Nm>Vermieter</Nm></Cdtr><CdtrAcct><Id><IBAN>DE02120300000000202051</IBAN></Id></CdtrAcct></RltdPties>" +
        "<RmtInf><Ustrd>Miete Januar</Ustrd></RmtInf></TxDtls></NtryDtls></Ntry>" +
        "<Ntry><Amt Ccy=\"EUR\">300.00</Amt><CdtDbtInd>CRDT</CdtDbtInd><BookgDt><Dt>2024-01-05</Dt></BookgDt><NtryDtls>" +
        "<TxDtls><Amt Ccy=\"EUR\">100.00</Amt><RltdPties><Dbtr><Nm>A</Nm></Dbtr></RltdPties></TxDtls>" +
        "<TxDtls><Amt Ccy=\"EUR\">200.00</Amt><RltdPties><Dbtr><Nm>B</Nm></Dbtr></RltdPties></TxDtls></NtryDtls></Ntry>" +
        "</Rpt></BkToCstmrAcctRpt></Document>";

    /// <summary>
    /// The document travels as a binary element in HICAZ after a success HIRMG, as a real bank
    /// reply would.
    /// </summary>
    private static FinTsDecodedMessage CamtReply(string document) => Message(
        "HIRMG:2:2+0010::Nachricht entgegengenommen.'" +
        $"HICAZ:3:1:3+{DebtorIban}:COBADEFFXXX+camt.052.001.08+{Bin(document)}'");

    [Fact]
    public void Camt052_SummarisesEntriesAndBatchDetails()
    {
        var evaluation = FinTsCamtStatementResponseEvaluator.Evaluate(CamtReply(Camt));

        Assert.Equal(FinTsCamtStatementEvaluationStatus.Succeeded, evaluation.Status);
        var summary = Assert.Single(evaluation.Statements);
        // One document holds two Ntry elements, but the transaction list has three items, because
        // each TxDtls of the batch becomes its own transaction.
        Assert.Equal(("camt.052.001.08", 1, 2), (summary.Format, summary.BookedDocumentCount, summary.BookedEntryCount));
        Assert.Equal((new DateOnly(2024, 1, 2), new DateOnly(2024, 1, 5)), (summary.EarliestBookingDate!.Value, summary.LatestBookingDate!.Value));
        var rent = summary.Transactions![0];
        // For a debit the partner is the creditor, and the bank transaction code joins domain,
        // family and subfamily with slashes.
        Assert.Equal((-50m, "Vermieter", CreditorIban, "Miete Januar", "E2E-1", "PMNT/ICDT/ESCT"),
            (rent.SignedAmount, rent.PartnerName, rent.PartnerIban, rent.RemittanceInformation, rent.EndToEndId, rent.BankTransactionCode));
        Assert.Equal([100m, 200m], summary.Transactions.Skip(1).Select(item => item.SignedAmount!.Value));
        Assert.Equal(["A", "B"], summary.Transactions.Skip(1).Select(item => item.PartnerName!));
    }

    /// <summary>
    /// Broken XML and a camt.053 namespace are both rejected as FinTsSyntaxException instead of an
    /// XML exception.
    /// </summary>
    [Theory]
    [InlineData("<Document><Ntry>")]                                                    // broken XML
    [InlineData("<Document xmlns=\"urn:iso:std:iso:20022:tech:xsd:camt.053.001.02\"/>")] // not camt.052
    public void Camt052_RefusesMalformedDocuments(string document)
        => Assert.Throws<FinTsSyntaxException>(() => FinTsCamtStatementResponseEvaluator.Evaluate(CamtReply(document)));
}
