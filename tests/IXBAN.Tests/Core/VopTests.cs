/*
 * Tests the payee name check for a SEPA payment from end to end. The covered steps are mapping a
 * single result or a pain.002 status report to a response state, decoding the bank's HIVPP segment
 * and binding it to the prepared request, and tying a user's confirmation of a mismatch to the
 * exact result that was shown. Report and Evaluate build synthetic inputs, while Payment, Message,
 * Bin and the IBANs come from the statically imported CoreTestData. Several tests chain the steps
 * in the order the client uses them: prepare the initial request, evaluate the reply, then prepare
 * polling or authorization from that evaluation.
 */
using System.Text;
using FinTs.Core;
using FinTs.Protocol;
using static IXBAN.Tests.Core.CoreTestData;

namespace IXBAN.Tests.Core;

public class VopTests
{
    /// <summary>
    /// The ASCII bytes of "VOP1" serve as the VoP-ID in every synthetic response, and the polling
    /// test reads them back as text.
    /// </summary>
    private static readonly ReadOnlyMemory<byte> VopId = Encoding.ASCII.GetBytes("VOP1");

    /// <summary>
    /// Each status becomes one TxInfAndSts entry with the same end-to-end id, creditor name and
    /// CreditorIban, so the entry count always equals the number of statuses. For example,
    /// "RCVC,RVMC" yields two entries.
    /// </summary>
    private static string Report(string messageId, params string[] statuses) =>
        "<Document xmlns=\"urn:iso:std:iso:20022:tech:xsd:pain.002.001.10\"><CstmrPmtStsRpt><GrpHdr><MsgId>R1</MsgId></GrpHdr>" +
        $"<OrgnlGrpInfAndSts><OrgnlMsgId>{messageId}</OrgnlMsgId><OrgnlMsgNmId>pain.001.001.09</OrgnlMsgNmId></OrgnlGrpInfAndSts>" +
        "<OrgnlPmtInfAndSts><OrgnlPmtInfId>PMT-1</OrgnlPmtInfId>" +
        string.Concat(statuses.Select(status =>
            $"<TxInfAndSts><OrgnlEndToEndId>E2E-1</OrgnlEndToEndId><TxSts>{status}</TxSts><OrgnlTxRef><Cdtr><Pty><Nm>Max Musterman</Nm></Pty></Cdtr>" +
            $"<CdtrAcct><Id><IBAN>{CreditorIban}</IBAN></Id></CdtrAcct></OrgnlTxRef></TxInfAndSts>")) +
        "</OrgnlPmtInfAndSts></CstmrPmtStsRpt></Document>";

    /// <summary>
    /// Wraps one single result for CreditorIban in a check response. The default differentName
    /// matches the creditor name in Report, so passing another name produces a result that differs
    /// only in that name.
    /// </summary>
    private static FinTsVopResponseEvaluation Evaluate(FinTsVopResultCode code, string? differentName = "Max Musterman") =>
        FinTsVopResponseEvaluator.Evaluate(new FinTsVopCheckResponse(5, 3, VopId,
            SingleResult: new FinTsVopSingleResult(CreditorIban, code, differentName)));

    /// <summary>
    /// Both CloseMatch and NoMatch map to UserDecisionRequired, and the overall result code echoes
    /// the single code unchanged.
    /// </summary>
    [Theory]
    [InlineData(FinTsVopResultCode.Match, FinTsVopResponseState.Match)]
    [InlineData(FinTsVopResultCode.CloseMatch, FinTsVopResponseState.UserDecisionRequired)]
    [InlineData(FinTsVopResultCode.NoMatch, FinTsVopResponseState.UserDecisionRequired)]
    [InlineData(FinTsVopResultCode.NotApplicable, FinTsVopResponseState.NotApplicable)]
    [InlineData(FinTsVopResultCode.Pending, FinTsVopResponseState.Pending)]
    public void ResponseEvaluator_MapsSingleResultToState(FinTsVopResultCode code, FinTsVopResponseState state)
    {
        var evaluation = Evaluate(code);
        Assert.Equal((state, code), (evaluation.State, evaluation.OverallResultCode!.Value));
    }

    /// <summary>
    /// From these rows, RCVC, RVMC, RVNM and RVNA read as Match, CloseMatch, NoMatch and
    /// NotApplicable. One entry is enough to pull the overall result down, so "RCVC,RVMC,RCVC"
    /// gives CloseMatch, and NotApplicable outranks Match.
    /// </summary>
    [Theory]
    [InlineData("RCVC,RCVC", FinTsVopResultCode.Match)]
    [InlineData("RCVC,RVMC,RCVC", FinTsVopResultCode.CloseMatch)]
    [InlineData("RVMC,RVNM", FinTsVopResultCode.NoMatch)]
    [InlineData("RCVC,RVNA", FinTsVopResultCode.NotApplicable)]
    public void ResponseEvaluator_TakesTheWorstResultOfAStatusReport(string statuses, FinTsVopResultCode overall)
    {
        var evaluation = FinTsVopResponseEvaluator.Evaluate(new FinTsVopCheckResponse(5, 3, VopId,
            PaymentStatusReportDescriptor: "urn:iso:std:iso:20022:tech:xsd:pain.002.001.10.xsd",
            PaymentStatusReport: Encoding.UTF8.GetBytes(Report("MSG-1", statuses.Split(',')))));

        Assert.Equal(overall, evaluation.OverallResultCode);
        // Every TxInfAndSts entry is kept as its own report item, not only the worst one.
        Assert.Equal(statuses.Split(',').Length, evaluation.StatusReport!.Items.Count);
    }

    [Theory]
    [InlineData("XXXX")]           // unknown result code
    [InlineData("<broken")]        // malformed XML
    public void ResponseEvaluator_RefusesUnreadableReport(string status)
    {
        // "<broken" is sent as raw bytes, while the other case is a well-formed report with an
        // unknown status. Both must yield InvalidResponse with no overall code, so one unreadable
        // entry spoils the whole report.
        var evaluation = FinTsVopResponseEvaluator.Evaluate(new FinTsVopCheckResponse(5, 3, VopId,
            PaymentStatusReportDescriptor: "pain.002.001.10",
            PaymentStatusReport: Encoding.UTF8.GetBytes(status == "<broken" ? status : Report("MSG-1", status))));
        // The cast makes the expected tuple's second element nullable, so it compares with
        // OverallResultCode.
        Assert.Equal((FinTsVopResponseState.InvalidResponse, (FinTsVopResultCode?)null), (evaluation.State, evaluation.OverallResultCode));
    }

    [Fact]
    public void ResponseEvaluator_AsksForPollingUntilAVopIdArrives()
    {
        // The response carries only a polling id and a retry hint and has no VoP-ID, so it asks
        // for polling.
        var polling = FinTsVopResponseEvaluator.Evaluate(new FinTsVopCheckResponse(5, 3, PollingId: VopId, RetryAfterSeconds: 2));
        Assert.True(polling.RequiresPolling);

        var payment = Payment();
        var request = FinTsVopPinTanInitialMessagePreparer.Prepare(payment, 7).VopRequest;
        // PreparePolling copies the polling id into the next request and turns RetryAfterSeconds 2
        // into a two-second RetryDelay.
        var next = FinTsVopContinuationPreparer.PreparePolling(payment, request, polling, 3);
        Assert.Equal(FinTsVopContinuationStatus.PollingPrepared, next.Status);
        Assert.Equal(TimeSpan.FromSeconds(2), next.RetryDelay);
        Assert.Equal("VOP1", Encoding.ASCII.GetString(next.PollingRequest!.PollingId!.Value.Span));

        // A response with neither a VoP-ID nor a polling id is invalid rather than treated as
        // pending.
        Assert.Equal(FinTsVopResponseState.InvalidResponse, FinTsVopResponseEvaluator.Evaluate(new FinTsVopCheckResponse(5, 3)).State);
    }

    /// <summary>
    /// The third header element (3) names the request segment being answered. The fields in order
    /// are the binary VoP-ID, a valid-until timestamp, an empty field, the report descriptor, the
    /// binary report, the single result as IBAN::name::code, and an information text.
    /// </summary>
    private static string Hivpp(string header = "HIVPP:4:1:3", string single = $"{CreditorIban}::Max Musterman::RVMC") =>
        $"{header}+{Bin("VOP1")}+20240131:120000++pain.002.001.10+{Bin(Report("MSG-1", "RVMC"))}+{single}+Name weicht ab+'";

    [Fact]
    public void BankResponse_DecodesHivppAndBindsItToThePayment()
    {
        var payment = Payment();
        var request = FinTsVopPinTanInitialMessagePreparer.Prepare(payment, 7).VopRequest;
        // The reply mixes a global HIRMG, a segment-level HIRMS with code 3090 and the HIVPP, so
        // the evaluator has to pick the HIVPP out of the other segments.
        var reply = Message("HIRMG:2:2+0010::Nachricht entgegengenommen.'HIRMS:3:2:3+3090::Ergebnis der Namensprüfung prüfen.'" + Hivpp());

        var result = FinTsVopBankResponseEvaluator.Evaluate(payment, request, reply);

        // Reason is passed as the failure message so that a refusal explains itself.
        Assert.True(result.Status == FinTsVopBankResponseEvaluationStatus.Evaluated, result.Reason);
        // The result carries the payment fingerprint, which later steps compare against the
        // payment.
        Assert.Equal(payment.Fingerprint, result.PaymentFingerprint);
        var vop = result.VopEvaluation!;
        // RVMC in the single-result field gives CloseMatch, and so UserDecisionRequired, and the
        // middle element becomes DifferentName.
        Assert.Equal((FinTsVopResponseState.UserDecisionRequired, FinTsVopResultCode.CloseMatch, "Max Musterman"),
            (vop.State, vop.OverallResultCode!.Value, vop.SingleResult!.DifferentName));
        // The timestamp field is split into a date part and a time part.
        Assert.Equal(new FinTsVopTimestamp(new DateOnly(2024, 1, 31), new TimeOnly(12, 0)), vop.VopIdValidUntil);
        Assert.Equal("Name weicht ab", vop.InformationText);
        // Return messages from the HIRMS are kept alongside the evaluation.
        Assert.Contains(result.ReturnMessages, message => message.Code == "3090");
    }

    /// <summary>
    /// The cases are: no HIVPP at all; two HIVPP segments, where neither is chosen; a header
    /// pointing at segment 9 instead of 3; a single result for an IBAN that is not the payee's;
    /// neither id present; and the unknown code ABCD.
    /// </summary>
    [Theory]
    [InlineData("", FinTsVopBankResponseEvaluationStatus.MissingVopResponse)]
    [InlineData("HIVPP:4:1:3+@4@VOP1'HIVPP:5:1:3+@4@VOP2'", FinTsVopBankResponseEvaluationStatus.AmbiguousVopResponse)]
    [InlineData("HIVPP:4:1:9+@4@VOP1'", FinTsVopBankResponseEvaluationStatus.BindingMismatch)]                    // answers another segment
    [InlineData("HIVPP:4:1:3+@4@VOP1+++++DE89370400440532013000::::RCVC'", FinTsVopBankResponseEvaluationStatus.BindingMismatch)] // other payee
    [InlineData("HIVPP:4:1:3+++++++Info'", FinTsVopBankResponseEvaluationStatus.InvalidResponse)]                // neither VoP-ID nor polling ID
    [InlineData("HIVPP:4:1:3+@4@VOP1+++++DE02120300000000202051::::ABCD'", FinTsVopBankResponseEvaluationStatus.InvalidResponse)]
    public void BankResponse_RefusesUnboundOrUnclearReplies(string segments, FinTsVopBankResponseEvaluationStatus status)
    {
        var payment = Payment();
        var request = FinTsVopPinTanInitialMessagePreparer.Prepare(payment, 7).VopRequest;
        var result = FinTsVopBankResponseEvaluator.Evaluate(payment, request, Message("HIRMG:2:2+0010::ok'" + segments));

        Assert.Equal(status, result.Status);
        // IsEvaluated stays false for every refusal status.
        Assert.False(result.IsEvaluated);
    }

    [Fact]
    public void Mismatch_ConfirmationIsBoundToTheDisplayedResult()
    {
        var payment = Payment();
        var displayed = Evaluate(FinTsVopResultCode.CloseMatch);

        // Confirm records the shown different name and result code. Matches later requires both of
        // them to be unchanged in the new evaluation, so another name or NoMatch instead of
        // CloseMatch no longer matches.
        var confirmation = FinTsConfirmedVopMismatchAuthorization.Confirm(payment, displayed, payment.Fingerprint);

        Assert.Equal(("Max Musterman", FinTsVopResultCode.CloseMatch), (confirmation.DifferentName, confirmation.ResultCode));
        Assert.True(confirmation.Matches(payment, Evaluate(FinTsVopResultCode.CloseMatch)));
        Assert.False(confirmation.Matches(payment, Evaluate(FinTsVopResultCode.CloseMatch, "Moritz Muster")));
        Assert.False(confirmation.Matches(payment, Evaluate(FinTsVopResultCode.NoMatch)));
    }

    [Theory]
    [InlineData("match")]
    [InlineData("not-applicable")]
    [InlineData("other-iban")]
    [InlineData("other-payment")]
    [InlineData("bank-forbids")]
    public void Mismatch_ConfirmationIsRefused(string fault)
    {
        // mismatchAuthorization is false only in the "bank-forbids" case, and every other case
        // keeps it true so that exactly one fault is tested at a time.
        var payment = Payment(mismatchAuthorization: fault != "bank-forbids");
        var displayed = fault switch
        {
            "match" => Evaluate(FinTsVopResultCode.Match),
            "not-applicable" => Evaluate(FinTsVopResultCode.NotApplicable),
            "other-iban" => Evaluate(FinTsVopResultCode.NoMatch) with { SingleResult = new(DebtorIban, FinTsVopResultCode.NoMatch, "X") },
            _ => Evaluate(FinTsVopResultCode.NoMatch),
        };
        // A fingerprint that is not the payment's stands for a confirmation made while a different
        // payment was shown.
        var fingerprint = fault == "other-payment" ? new string('0', 64) : payment.Fingerprint;

        Assert.Throws<InvalidOperationException>(() => FinTsConfirmedVopMismatchAuthorization.Confirm(payment, displayed, fingerprint));
    }

    /// <summary>
    /// Only an explicit Confirm of a mismatch the bank allows is Bound. Cancel, a plain Match with
    /// nothing to confirm, and a CloseMatch the bank forbids are all Blocked.
    /// DateTimeOffset.UnixEpoch only fixes the decision time.
    /// </summary>
    [Theory]
    [InlineData(FinTsVopUserDecision.Confirm, FinTsVopResultCode.NoMatch, true, FinTsVopAuthorizationDecisionStatus.Bound)]
    [InlineData(FinTsVopUserDecision.Cancel, FinTsVopResultCode.NoMatch, true, FinTsVopAuthorizationDecisionStatus.Blocked)]
    [InlineData(FinTsVopUserDecision.Confirm, FinTsVopResultCode.Match, true, FinTsVopAuthorizationDecisionStatus.Blocked)]
    [InlineData(FinTsVopUserDecision.Confirm, FinTsVopResultCode.CloseMatch, false, FinTsVopAuthorizationDecisionStatus.Blocked)]
    public void Mismatch_DecisionOnlyBindsAnExplicitConfirmationTheBankAllows(
        FinTsVopUserDecision decision, FinTsVopResultCode code, bool bankAllows, FinTsVopAuthorizationDecisionStatus status)
    {
        var payment = Payment(bankAllows);
        var request = FinTsVopPinTanInitialMessagePreparer.Prepare(payment, 7).VopRequest;
        var evaluation = Evaluate(code);

        var result = FinTsVopAuthorizationDecision.Bind(payment, request, evaluation, decision, DateTimeOffset.UnixEpoch);

        Assert.Equal(status, result.Status);
        // Decision is non-null exactly when the status is Bound.
        Assert.Equal(status == FinTsVopAuthorizationDecisionStatus.Bound, result.Decision is not null);
        // HKVPA follows only a direct match or a bound confirmation.
        Assert.Equal(status == FinTsVopAuthorizationDecisionStatus.Bound || code == FinTsVopResultCode.Match,
            FinTsVopContinuationPreparer.PrepareAuthorization(payment, request, evaluation, 3, result.Decision).IsPrepared);
    }
}
