/*
 * Drives the FinTS client library against the bank from StandInBank, with one test per bank job:
 * synchronisation, PIN and TAN login, decoupled approval, balance, CAMT and MT940 statements,
 * portfolio, payee verification, transfers and instant payments. Each test starts its own bank and
 * disposes it at the end, so bookings and the console's TAN lines from one test never reach
 * another. Most tests first call RegisterAsync to get a profile whose system ID has passed a TAN
 * login, then run one probe method with it. Where possible, expected values are computed from the
 * bank's State. Freeze builds the payment envelopes for the transfer tests, and SendAsync builds
 * PIN/TAN messages by hand for the HKKAZ test.
 */
using FinTs.Client;
using FinTs.Core;
using FinTs.Protocol;
using FinTs.Security.PinTan;

namespace IXBAN.Tests.Bank;

/// <summary>The FinTS client library against the stand-in bank (stubs/FinTsBank), one test per bank job.</summary>
public class FinTsBankTests
{
    /// <summary>
    /// The first account listed at synchronisation, the debtor account in Freeze and the account
    /// queried by the MT940 test.
    /// </summary>
    private const string GiroIban = "DE87123456781234567890";
    /// <summary>
    /// The payee account in the transfer tests; the credit for it is looked up in the second
    /// customer's first account.
    /// </summary>
    private const string MaxIban = "DE24123456782345678901";

    [Fact]
    public async Task Synchronisation_reads_tan_methods_and_accounts()
    {
        // await using disposes the host and deletes its certificate file even when an assertion
        // fails.
        await using var bank = await StandInBank.StartAsync();
        // The with copy clears the security function that Options otherwise sets to 942, so
        // synchronisation starts without naming a TAN method.
        var result = await new FinTsReadOnlyProbe(bank.Transport, bank.Log.Add).RunAsync(bank.Options() with { InitializationSecurityFunction = null }, StandInBank.Pin.ToCharArray());

        Assert.Equal(FinTsSynchronizationEvaluationStatus.Succeeded, result.SynchronizationStatus);
        Assert.Equal(FinTsDialogEndEvaluationStatus.Succeeded, result.DialogEndStatus);
        // Each method is formatted as function/HITANS version/decoupled, so 942 must come first on
        // version 6 and not decoupled, then 946 on version 7 and decoupled.
        Assert.Equal(["942/6/False", "946/7/True"], result.CapabilityProfile.TanMethods.Select(method => $"{method.SecurityFunction}/{method.HitansVersion}/{method.IsDecoupled}"));
        // The null third entry is an account reported without an IBAN; the sequence comparison
        // also fixes the order of the accounts.
        Assert.Equal(new string?[] { GiroIban, "DE60123456781234567891", null }, result.CapabilityProfile.Accounts.Select(account => account.Account.Iban));
    }

    [Fact]
    public async Task Wrong_pin_is_refused()
    {
        await using var bank = await StandInBank.StartAsync();
        // Only this probe gets a feedback callback, so the bank's return messages land in
        // bank.Feedback, where the next assertion looks for them.
        var probe = new FinTsReadOnlyProbe(bank.Transport, bank.Log.Add, bank.Feedback.Add);
        // Any PIN other than StandInBank.Pin would do here.
        var result = await probe.RunAsync(bank.Options(), "99999".ToCharArray());

        Assert.NotEqual(FinTsSynchronizationEvaluationStatus.Succeeded, result.SynchronizationStatus);
        // The test passes if any collected message has code 9942, whichever segment it belongs to.
        Assert.Contains(bank.Feedback, message => message.Code == "9942");
    }

    [Fact]
    public async Task Login_of_a_new_system_needs_the_printed_tan_and_refuses_another()
    {
        await using var bank = await StandInBank.StartAsync();
        var sync = await new FinTsReadOnlyProbe(bank.Transport, bank.Log.Add).RunAsync(bank.Options(), StandInBank.Pin.ToCharArray());
        // A fresh synchronisation under the default 942 must report that strong authentication is
        // still needed.
        Assert.True(sync.StrongCustomerAuthenticationRequired);

        var wrong = await bank.Probe.RunAsync(bank.Options(), sync.BankAccessProfile!, StandInBank.Pin.ToCharArray());
        var tan = bank.LastTan();
        // The first digit is swapped so the TAN always differs from the one sent: 123456 becomes
        // 923456, and 987654 becomes 087654.
        var other = (tan[0] == '9' ? "0" : "9") + new string(tan[1..]);
        var refused = await bank.Probe.CompleteTanContinuationAsync(wrong.TanContinuation!, StandInBank.Pin.ToCharArray(), other.ToCharArray(), default);
        Assert.Contains(bank.Feedback, message => message.Code == "9941");
        // The refused TAN leaves DialogEndStatus null, yet the profile it returns is used for the
        // next login.
        Assert.Null(refused.DialogEndStatus);

        var login = await bank.Probe.RunAsync(bank.Options(), refused.BankAccessProfile, StandInBank.Pin.ToCharArray());
        // Even after the refusal, a new login must ask for a TAN again.
        Assert.NotNull(login.TanContinuation);
        // LastTan takes the last matching console line, so here it returns the TAN sent for this
        // login, not the refused one.
        var done = await bank.Probe.CompleteTanContinuationAsync(login.TanContinuation!, StandInBank.Pin.ToCharArray(), bank.LastTan(), default);
        Assert.Equal(FinTsDialogEndEvaluationStatus.Succeeded, done.DialogEndStatus);

        var again = await bank.Probe.RunAsync(bank.Options(), done.BankAccessProfile, StandInBank.Pin.ToCharArray());
        // Once a TAN has been accepted, the same system ID logs in without a TAN continuation;
        // RegisterAsync relies on this.
        Assert.Null(again.TanContinuation);
        Assert.Equal(FinTsDialogEndEvaluationStatus.Succeeded, again.DialogEndStatus);
    }

    [Fact]
    public async Task App_approval_is_pending_then_granted()
    {
        await using var bank = await StandInBank.StartAsync();
        // 946 is the method the synchronisation test reports as decoupled.
        var sync = await new FinTsReadOnlyProbe(bank.Transport, bank.Log.Add).RunAsync(bank.Options("946"), StandInBank.Pin.ToCharArray());
        var login = await bank.Probe.RunAsync(bank.Options("946"), sync.BankAccessProfile!, StandInBank.Pin.ToCharArray());

        // The first continuation must come back pending, with code 3956 in the feedback and a
        // continuation that the next call picks up.
        var pending = await bank.Probe.ContinueAfterDecoupledScaAsync(login.TanContinuation!, StandInBank.Pin.ToCharArray(), DateTimeOffset.UtcNow.AddSeconds(5));
        Assert.Contains(bank.Feedback, message => message.Code == "3956");
        // Continuing from the pending continuation with a later deadline must end the dialog,
        // leaving no further continuation.
        var granted = await bank.Probe.ContinueAfterDecoupledScaAsync(pending.TanContinuation!, StandInBank.Pin.ToCharArray(), DateTimeOffset.UtcNow.AddSeconds(10));

        Assert.Equal(FinTsDialogEndEvaluationStatus.Succeeded, granted.DialogEndStatus);
        Assert.Null(granted.TanContinuation);
    }

    [Fact]
    public async Task Balance_is_the_sum_of_the_bookings()
    {
        await using var bank = await StandInBank.StartAsync();
        var profile = await bank.RegisterAsync();
        var result = await bank.Probe.RunBalanceAsync(bank.Options(), profile, StandInBank.Pin.ToCharArray(), 1);

        // The expectation is summed from the first customer's first account in the bank state, so
        // it follows whatever bank.json holds.
        var expected = bank.State.Customers[0].Accounts[0].Bookings.Sum(booking => booking.Amount);
        // Assert.Single also fails if the bank reports more than one balance.
        Assert.Equal(expected, Assert.Single(result.Balances!).BookedBalance!.Amount.Value);
    }

    /// <summary>
    /// Each row gives days back from today, the expected booking count and the expected page count;
    /// the counts depend on the bookings in bank.json.
    /// </summary>
    [Theory]
    [InlineData(60, 16, 2)]
    [InlineData(10, 3, 1)]
    public async Task Camt_statements_cover_the_asked_dates_in_pages(int days, int transactions, int pages)
    {
        await using var bank = await StandInBank.StartAsync();
        var profile = await bank.RegisterAsync();
        var today = DateOnly.FromDateTime(DateTime.Today);
        var result = await bank.Probe.RunStatementsAsync(bank.Options(), profile, StandInBank.Pin.ToCharArray(), 1, today.AddDays(-days), today);

        var booked = result.Statements!.SelectMany(statement => statement.Transactions!).ToArray();
        Assert.Equal(transactions, booked.Length);
        Assert.Equal(pages, result.StatementPages);
        // Every booking date must lie within the asked range, with both ends included.
        Assert.All(booked, transaction => Assert.InRange(transaction.BookingDate!.Value, today.AddDays(-days), today));
    }

    [Fact]
    public async Task Mt940_statement_answers_hkkaz()
    {
        await using var bank = await StandInBank.StartAsync();
        var profile = await bank.RegisterAsync();
        var today = DateOnly.FromDateTime(DateTime.Today);
        var session = new FinTsDialogSession();
        // The dialog is initialised from the registered profile's system ID and parameter
        // versions, without going through a probe.
        var init = session.PrepareInitialization(new FinTsDialogInitializationOptions(new FinTsBankIdentifier("280", bank.State.BankCode), "erika",
            profile.SystemId, "IXBAN", "1.0", profile.BankParameterVersion, profile.UserParameterVersion));
        var initReply = await SendAsync(bank, profile, init.DialogId, init.MessageNumber,
            [.. init.EncodeAdministrativeSegments(3), FinTsTanRequestCodec.Encode(new FinTsTanRequest(5, 6, FinTsTanProcess.Step4, new SegmentCode("HKIDN")))]);
        var account = new FinTsBalanceAccountReference(null, GiroIban, bank.State.Bic);
        // The dialog ID is taken from the bank's reply header, and the message number is 2 because
        // initialisation was message 1.
        var reply = await SendAsync(bank, profile, initReply.Header.DialogId, 2,
        [
            FinTsMt940StatementRequestCodec.Encode(new FinTsMt940StatementRequest(3, 7, account, false, today.AddDays(-30), today)),
            FinTsTanRequestCodec.Encode(new FinTsTanRequest(4, 6, FinTsTanProcess.Step4, new SegmentCode("HKKAZ")))
        ]);

        // The MT940 evaluator reports with the CAMT status enum.
        var evaluation = FinTsMt940StatementResponseEvaluator.Evaluate(reply);
        var transactions = evaluation.Statements.SelectMany(statement => statement.Transactions!).ToArray();
        Assert.Equal(FinTsCamtStatementEvaluationStatus.Succeeded, evaluation.Status);
        // Bookings in the state are signed, while the evaluated transaction amounts are compared
        // unsigned, hence Math.Abs; the order must match too.
        Assert.Equal(bank.State.Customers[0].Accounts[0].BookingsBetween(today.AddDays(-30), today).Select(booking => Math.Abs(booking.Amount)),
            transactions.Select(transaction => transaction.Amount!.Value));
    }

    [Fact]
    public async Task Portfolio_lists_the_depot_holdings()
    {
        await using var bank = await StandInBank.StartAsync();
        var profile = await bank.RegisterAsync();
        var result = await bank.Probe.RunPortfolioAsync(bank.Options(), profile, StandInBank.Pin.ToCharArray(), 3);

        var portfolio = Assert.Single(result.Portfolios!);
        // The positions must arrive in this ISIN order.
        Assert.Equal(["DE0005190003", "IE00B4L5Y983", "DE0007164600"], portfolio.Positions.Select(position => position.Isin));
        // Each holding is rounded to cents before summing, and midpoints go to the even digit: 3 ×
        // 33.335 = 100.005 counts as 100.00.
        Assert.Equal(bank.State.Customers[0].Accounts[2].Holdings.Sum(holding => Math.Round(holding.Quantity * holding.Price, 2)), portfolio.TotalValue!.Value);
    }

    [Fact]
    public async Task Transfer_with_matching_payee_and_tan_debits_the_account()
    {
        await using var bank = await StandInBank.StartAsync();
        var profile = await bank.RegisterAsync();
        var payment = Freeze(profile, "Max Mustermann", MaxIban, "HKCCS");
        // The authorization is confirmed against the envelope's own fingerprint.
        var started = await bank.Probe.BeginVopPaymentAuthorizationAsync(bank.Options(), profile, StandInBank.Pin.ToCharArray(), payment,
            FinTsConfirmedPaymentAuthorization.Confirm(payment, payment.Fingerprint));
        // The exact holder name yields Match, and the TAN step follows in the same call.
        Assert.Equal(FinTsVopResponseState.Match, started.VopBankResponse!.VopEvaluation!.State);

        var done = await bank.Probe.CompleteTanContinuationAsync(started.TanContinuation!, StandInBank.Pin.ToCharArray(), bank.LastTan(), default);
        Assert.Equal(FinTsVopDecoupledAuthorizationState.Completed, done.VopAuthorizationState);
        var balance = await bank.Probe.RunBalanceAsync(bank.Options(), done.BankAccessProfile, StandInBank.Pin.ToCharArray(), 1);
        // The starting balance counts only bookings with Sequence below 1000, so the test expects
        // the transfer's own booking to be numbered 1000 or above.
        var before = bank.State.Customers[0].Accounts[0].Bookings.Where(booking => booking.Sequence < 1000).Sum(booking => booking.Amount);
        Assert.Equal(before - 25.50m, balance.Balances![0].BookedBalance!.Amount.Value);
        // The credit appears as a positive 25.50 on the second customer's first account.
        Assert.Contains(bank.State.Customers[1].Accounts[0].Bookings, booking => booking.Amount == 25.50m && booking.Counterparty == "Erika Mustermann");
    }

    /// <summary>
    /// A misspelled name or the surname-first form gives CloseMatch and returns the holder's name;
    /// a different name gives NoMatch; another IBAN gives NotApplicable; neither of the last two
    /// returns a name.
    /// </summary>
    [Theory]
    [InlineData("Max Musterman", MaxIban, FinTsVopResultCode.CloseMatch, "Max Mustermann")]
    [InlineData("Mustermann, Max", MaxIban, FinTsVopResultCode.CloseMatch, "Max Mustermann")]
    [InlineData("Hans Meier", MaxIban, FinTsVopResultCode.NoMatch, null)]
    [InlineData("Hans Meier", "DE89370400440532013000", FinTsVopResultCode.NotApplicable, null)]
    public async Task Payee_check_compares_the_name_with_the_account_holder(string payee, string iban, FinTsVopResultCode code, string? holder)
    {
        await using var bank = await StandInBank.StartAsync();
        var profile = await bank.RegisterAsync();
        var result = await bank.Probe.RunInitialVopAsync(bank.Options(), profile, StandInBank.Pin.ToCharArray(), Freeze(profile, payee, iban, "HKCCS"));

        var single = result.VopBankResponse!.VopEvaluation!.SingleResult!;
        Assert.Equal((code, holder), (single.ResultCode, single.DifferentName));
        // The initial check only verifies the payee, stops before authorization and still ends its
        // dialog normally.
        Assert.True(result.VopStoppedBeforeAuthorization);
        Assert.Equal(FinTsDialogEndEvaluationStatus.Succeeded, result.DialogEndStatus);
    }

    [Fact]
    public async Task Confirmed_close_match_goes_through_hkvpa_and_tan()
    {
        await using var bank = await StandInBank.StartAsync();
        var profile = await bank.RegisterAsync();
        var payment = Freeze(profile, "Max Musterman", MaxIban, "HKCCS");
        var shown = await bank.Probe.RunInitialVopAsync(bank.Options(), profile, StandInBank.Pin.ToCharArray(), payment);
        // The mismatch confirmation binds the result the user saw to the payment's fingerprint.
        var mismatch = FinTsConfirmedVopMismatchAuthorization.Confirm(payment, shown.VopBankResponse!.VopEvaluation!, payment.Fingerprint);

        // The next step runs on the profile returned by the check, not the one from RegisterAsync.
        var started = await bank.Probe.BeginVopPaymentAuthorizationAfterMismatchAsync(bank.Options(), shown.BankAccessProfile, StandInBank.Pin.ToCharArray(),
            payment, FinTsConfirmedPaymentAuthorization.Confirm(payment, payment.Fingerprint), mismatch);
        Assert.True(started.VopAuthorizationRequestSent);
        var done = await bank.Probe.CompleteTanContinuationAsync(started.TanContinuation!, StandInBank.Pin.ToCharArray(), bank.LastTan(), default);

        Assert.Equal(FinTsVopDecoupledAuthorizationState.Completed, done.VopAuthorizationState);
        // The debit is booked under the payee name as entered, not the holder's name the bank
        // returned.
        Assert.Contains(bank.State.Customers[0].Accounts[0].Bookings, booking => booking.Amount == -25.50m && booking.Counterparty == "Max Musterman");
    }

    [Fact]
    public async Task Instant_payment_reports_its_status_through_hkips()
    {
        await using var bank = await StandInBank.StartAsync();
        var profile = await bank.RegisterAsync();
        var payment = Freeze(profile, "Max Mustermann", MaxIban, "HKIPZ");
        var started = await bank.Probe.BeginVopPaymentAuthorizationAsync(bank.Options(), profile, StandInBank.Pin.ToCharArray(), payment,
            FinTsConfirmedPaymentAuthorization.Confirm(payment, payment.Fingerprint));
        var accepted = await bank.Probe.CompleteTanContinuationAsync(started.TanContinuation!, StandInBank.Pin.ToCharArray(), bank.LastTan(), default);
        // For an instant payment, the TAN alone leaves the state Pending with an order ID; the
        // status query must then report Completed.
        Assert.Equal(FinTsVopDecoupledAuthorizationState.Pending, accepted.VopAuthorizationState);
        Assert.NotNull(accepted.InstantPaymentOrderId);

        var status = await bank.Probe.ContinueInstantPaymentStatusAsync(accepted.InstantPaymentVerificationContinuation!, StandInBank.Pin.ToCharArray());
        Assert.Equal(FinTsVopDecoupledAuthorizationState.Completed, status.VopAuthorizationState);
        // The verification dialog must be closed explicitly, and that close is the step expected
        // to end it successfully.
        var closed = await bank.Probe.CloseInstantPaymentVerificationAsync(status.InstantPaymentVerificationContinuation!, StandInBank.Pin.ToCharArray());
        Assert.Equal(FinTsDialogEndEvaluationStatus.Succeeded, closed.DialogEndStatus);
    }

    /// <summary>A 25,50 EUR transfer from Erika's giro account, prepared and frozen as the app does it.</summary>
    private static FinTsFrozenPaymentEnvelope Freeze(FinTsBankAccessProfile profile, string payee, string iban, string code)
    {
        // Single throws unless the first account offers exactly one operation with the given
        // request code.
        var capability = FinTsPaymentCapabilityEvaluator.Evaluate(profile.Parameters!).Accounts[0].Operations.Single(item => item.RequestCode.Value == code);
        // A fresh message ID of MSG plus 20 hex digits, 23 characters in all, is made for each
        // payment.
        var context = new FinTsSepaCreditTransferDocumentContext("MSG" + Guid.NewGuid().ToString("N")[..20], "PMT1", "E2E1", DateTimeOffset.Now);
        var prepared = FinTsSepaCreditTransferPreparer.Prepare(
            new FinTsSepaCreditTransferDraft(GiroIban, "STNDDEFFXXX", "Erika Mustermann", payee, iban, 25.50m, "EUR", "Geschenk"),
            capability, DateOnly.FromDateTime(DateTime.Today), context);
        // Preparation! assumes the preparer accepted the draft.
        return FinTsFrozenPaymentEnvelope.Freeze(prepared.Preparation!, context);
    }

    private static async Task<FinTsDecodedMessage> SendAsync(StandInBank bank, FinTsBankAccessProfile profile, string dialogId, int messageNumber,
        IReadOnlyList<FinTsEncodedSegment> segments)
    {
        // The context always uses security function 942 and takes the next signature ID from the
        // profile.
        var context = new FinTsPinTanSecurityContext("280", bank.State.BankCode, "erika", profile.SystemId, "942", profile.NextSignatureId,
            "12345678901234", DateOnly.FromDateTime(DateTime.Today), TimeOnly.FromDateTime(DateTime.Now));
        // Both envelopes are disposed after use, and the PIN is passed here as a string.
        using var request = FinTsPinTanEnvelopeBuilder.Build(dialogId, messageNumber, context, segments, StandInBank.Pin);
        using var response = await bank.Transport.SendAsync(bank.Host.Endpoint, request.Bytes);
        var envelope = FinTsPinTanEnvelopeDecoder.Decode(response.Bytes);
        // The decoded envelope is rebuilt as a FinTsDecodedMessage so the response evaluators can
        // read it.
        return new FinTsDecodedMessage(envelope.Header, envelope.BusinessSegments, envelope.Trailer);
    }
}
