/*
 * Feeds decoded replies built by CoreTestData.Message into the response evaluators and checks the
 * status each one reports. The tests cover return-code sorting for strong customer authentication,
 * dialog initialisation, balance, MT940 statement and system-ID synchronisation replies. A last
 * test derives payment capabilities from encoded parameter data. The synchronisation tests also
 * check how the evaluator changes the FinTsDialogSession it is given.
 */
using System.Text;
using FinTs.Core;
using FinTs.Protocol;
using static IXBAN.Tests.Core.CoreTestData;

namespace IXBAN.Tests.Core;

public class EvaluatorTests
{
    /// <summary>
    /// Ok is a global HIRMG acknowledgement with success code 0010; most bodies start with it.
    /// </summary>
    private const string Ok = "HIRMG:2:2+0010::Nachricht entgegengenommen.'";
    private const string Bpd = "HIBPA:4:3:3+12+280:10020030+Testbank+1+1+300'";
    private const string Upd = "HIUPA:5:4:3+kunde1+4+0'";

    /// <summary>
    /// Each code is checked against all three classifiers at once, so every code falls into at most
    /// one category, and 0020 into none.
    /// </summary>
    [Theory]
    [InlineData("0030", true, false, false)]  // TAN required
    [InlineData("3955", true, false, false)]  // approve in the banking app
    [InlineData("3956", false, true, false)]  // approval pending
    [InlineData("3957", false, true, false)]
    [InlineData("9050", false, false, true)]  // any error
    [InlineData("9942", false, false, true)]
    [InlineData("3958", false, false, true)]  // retry limit
    [InlineData("0020", false, false, false)]
    public void ScaClassifier_SortsReturnCodes(string code, bool needsTan, bool pending, bool rejected)
    {
        FinTsReturnMessage[] messages = [new(code, null, "Text")];
        Assert.Equal((needsTan, pending, rejected), (
            FinTsScaReturnCodeClassifier.RequiresContinuation(messages),
            FinTsScaReturnCodeClassifier.IsPending(messages),
            FinTsScaReturnCodeClassifier.IsRejected(messages)));
    }

    /// <summary>
    /// The cases: a 3050 warning alone still succeeds, a missing UPD or a missing global HIRMG
    /// gives Incomplete, and a 9xxx global error gives Rejected.
    /// </summary>
    [Theory]
    [InlineData(Ok + "HIRMS:3:2:3+3050::UPD nicht mehr aktuell.'" + Bpd + Upd, FinTsInitializationEvaluationStatus.Succeeded)]
    [InlineData(Ok + Bpd, FinTsInitializationEvaluationStatus.Incomplete)]
    [InlineData(Bpd + Upd, FinTsInitializationEvaluationStatus.Incomplete)]
    [InlineData("HIRMG:2:2+9050::Teilweise fehlerhaft.'HIRMS:3:2:3+9931::PIN falsch.'" + Bpd + Upd, FinTsInitializationEvaluationStatus.Rejected)]
    public void InitializationEvaluator_NeedsGlobalAnswerAndBothParameterSets(string body, FinTsInitializationEvaluationStatus status)
    {
        var evaluation = FinTsInitializationResponseEvaluator.Evaluate(Message(body));

        Assert.Equal(status, evaluation.Status);
        // Bank parameters are exposed for every case except Rejected, even when the result is
        // Incomplete.
        Assert.Equal(status != FinTsInitializationEvaluationStatus.Rejected, evaluation.Parameters?.BankParameters is not null);
        // In "HIRMS:3:2:3", the last field points at segment 3, so the return message must be
        // scoped to that segment.
        if (body.Contains("HIRMS"))
            Assert.Contains(evaluation.ReturnMessages, message => message.Scope == FinTsReturnMessageScope.Segment && message.ReferencedSegmentNumber == 3);
    }

    /// <summary>
    /// The debit mark "D" on 12,50 means the booked balance has to come out as -12.50.
    /// </summary>
    private const string Hisal = $"HISAL:3:7:3+{DebtorIban}:COBADEFFXXX+Girokonto+EUR+D:12,50:EUR:20240131'";

    [Theory]
    [InlineData(Ok + Hisal, FinTsBalanceEvaluationStatus.Succeeded)]
    [InlineData(Ok, FinTsBalanceEvaluationStatus.Incomplete)]
    [InlineData(Ok + "HIRMS:3:2:4+0030::Auftrag empfangen - TAN erforderlich.'", FinTsBalanceEvaluationStatus.StrongCustomerAuthenticationRequired)]
    [InlineData("HIRMG:2:2+9010::Abbruch.'HIRMS:3:2:4+0030::TAN erforderlich.'" + Hisal, FinTsBalanceEvaluationStatus.Rejected)]
    public void BalanceEvaluator_ClassifiesReplies(string body, FinTsBalanceEvaluationStatus status)
    {
        var evaluation = FinTsBalanceResponseEvaluator.Evaluate(Message(body));

        Assert.Equal(status, evaluation.Status);
        if (status == FinTsBalanceEvaluationStatus.Succeeded)
            Assert.Equal(new FinTsMoney(-12.50m, "EUR"), Assert.Single(evaluation.Balances).BookedBalance!.Amount);
        else
            Assert.Empty(evaluation.Balances);
    }

    /// <summary>
    /// The MT940 text inside the binary element holds one statement with one credit booking.
    /// </summary>
    private static readonly string Hikaz = "HIKAZ:3:7:3+" + Bin(":20:X\n:61:2401020102C5,NTRFNONREF\n-") + "'";

    /// <summary>
    /// With 3040, a token after the last colon gives Partial; without one the reply is Incomplete.
    /// The 9210 case keeps HIKAZ but reports no statements.
    /// </summary>
    [Theory]
    [InlineData("HIRMS:3:2:3+3040::Weitere Umsätze vorhanden:T0K3N'", FinTsCamtStatementEvaluationStatus.Partial, "T0K3N", 1)]
    [InlineData("HIRMS:3:2:3+3040::Weitere Umsätze vorhanden'", FinTsCamtStatementEvaluationStatus.Incomplete, null, 1)]
    [InlineData("", FinTsCamtStatementEvaluationStatus.Succeeded, null, 1)]
    [InlineData("HIRMS:3:2:3+3010::Keine Umsätze vorhanden.'-", FinTsCamtStatementEvaluationStatus.NoEntries, null, 0)]
    [InlineData("HIRMS:3:2:3+9210::Auftrag abgelehnt.'", FinTsCamtStatementEvaluationStatus.Rejected, null, 0)]
    public void Mt940Evaluator_ClassifiesStatementReplies(string messages, FinTsCamtStatementEvaluationStatus status, string? token, int statements)
    {
        // A trailing "-" in the case marks a reply without HIKAZ.
        var body = Ok + messages.TrimEnd('-') + (messages.EndsWith('-') ? "" : Hikaz);
        var evaluation = FinTsMt940StatementResponseEvaluator.Evaluate(Message(body));

        Assert.Equal((status, token, statements), (evaluation.Status, evaluation.ContinuationToken, evaluation.Statements.Count));
    }

    /// <summary>
    /// The plan is marked as sent, so the session waits for a synchronisation reply before the
    /// evaluator runs.
    /// </summary>
    private static (FinTsDialogSession Session, FinTsSynchronizationPlan Plan) SynchronizingSession()
    {
        var session = new FinTsDialogSession();
        var plan = session.PrepareSystemIdSynchronization(new FinTsSynchronizationOptions(
            new FinTsBankIdentifier("280", "10020030"), "kunde1", "IXBAN", "1.0"));
        session.MarkSynchronizationSent(plan);
        return (session, plan);
    }

    [Fact]
    public void Synchronization_SendsHksynAndTakesTheNewSystemId()
    {
        var (session, plan) = SynchronizingSession();
        // Segment numbering starts at 3, so the third administrative segment is HKSYN number 5,
        // with "0" as its only field.
        var segments = plan.EncodeAdministrativeSegments(3);
        Assert.Equal("HKSYN:5:3+0'", Encoding.Latin1.GetString(segments[2].Bytes.Span));

        var evaluation = FinTsSynchronizationResponseEvaluator.Evaluate(session,
            Message(Ok + "HISYN:3:4:5+SYS-4711'", dialogId: "DLG-1"));

        Assert.Equal(FinTsSynchronizationEvaluationStatus.Succeeded, evaluation.Status);
        // A successful reply takes the system ID from HISYN and the dialog ID from the header, and
        // advances the next message number to 2.
        Assert.Equal(("SYS-4711", "DLG-1", 2, FinTsDialogPhase.SynchronizationSucceeded),
            (session.SystemId, session.DialogId, session.NextMessageNumber, session.Phase));
    }

    [Theory]
    [InlineData(Ok, FinTsSynchronizationEvaluationStatus.Incomplete, FinTsDialogPhase.AwaitingSynchronizationResponse)]
    [InlineData("HISYN:3:4:5+SYS-4711'", FinTsSynchronizationEvaluationStatus.Incomplete, FinTsDialogPhase.AwaitingSynchronizationResponse)]
    [InlineData("HIRMG:2:2+9800::Dialog abgebrochen.'HISYN:3:4:5+SYS-4711'", FinTsSynchronizationEvaluationStatus.Rejected, FinTsDialogPhase.Failed)]
    public void Synchronization_KeepsOrFailsTheSessionWithoutUsableAnswer(string body, FinTsSynchronizationEvaluationStatus status, FinTsDialogPhase phase)
    {
        var (session, _) = SynchronizingSession();
        var evaluation = FinTsSynchronizationResponseEvaluator.Evaluate(session, Message(body));

        // When a reply has no usable answer, the system ID stays "0"; only a rejection moves the
        // session to Failed.
        Assert.Equal((status, phase, "0"), (evaluation.Status, session.Phase, session.SystemId));
    }

    [Fact]
    public void PaymentCapability_SelectsSegmentVersionPainFormatAndVop()
    {
        // The account allows HKCCS and HKSAL, and its encoded UPD is combined with VOP, HICCSS and
        // HISPAS parameters to form a full parameter body.
        var account = new FinTsAccountInformation(6, 6,
            new FinTsLegacyAccountIdentifier("0532013000", null, new FinTsBankIdentifier("280", "37040044")),
            DebtorIban, "kunde1", 1, "EUR", "Erika Mustermann", null, "Girokonto", null,
            [new FinTsAllowedTransaction(new SegmentCode("HKCCS"), 1), new FinTsAllowedTransaction(new SegmentCode("HKSAL"), 1)]);
        var vop = new FinTsVopCheckParameters(9, 1, 1, 0, 1, false, "V", false, false, "pain.002.001.10", [new SegmentCode("HKCCS")]);
        var wire = Encoding.Latin1.GetString(FinTsAccountInformationCodec.Encode(account).Bytes.Span) +
            Encoding.Latin1.GetString(FinTsVopCheckParametersCodec.Encode(vop).Bytes.Span) +
            Upd + "HICCSS:7:1:3+1+1+0'" +
            "HISPAS:8:1:3+1+1+0+J:N:N:urn?:iso?:std?:iso?:20022?:tech?:xsd?:pain.001.001.03:urn?:iso?:std?:iso?:20022?:tech?:xsd?:pain.001.001.09'";
        var parameters = FinTsParameterDataParser.Parse(Message(wire).Body);

        var capabilities = Assert.Single(FinTsPaymentCapabilityEvaluator.Evaluate(parameters).Accounts);
        var transfer = capabilities.Get(FinTsPaymentOperationType.CreditTransfer);

        Assert.True(transfer.CanPrepare);
        Assert.Equal((1, "pain.001.001.09", "urn:iso:std:iso:20022:tech:xsd:pain.001.001.09"),
            (transfer.SelectedSegmentVersion, transfer.PreferredPainFormat, transfer.PreferredPainDescriptor));
        Assert.True(transfer.Vop.IsApplicable);
        Assert.Equal("pain.002.001.10", transfer.Vop.CheckParameters.PaymentStatusReportDescriptor);
        // Nothing in this wire advertises instant payments, so that operation reports
        // NotAdvertised.
        Assert.Equal(FinTsBankPaymentAvailability.NotAdvertised, capabilities.Get(FinTsPaymentOperationType.InstantPayment).BankAvailability);
    }
}
