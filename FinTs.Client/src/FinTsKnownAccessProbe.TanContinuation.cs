/*
 * Finishes a FinTS dialog that paused for strong customer authentication. It checks the caller's
 * continuation, sends the TAN in a signed PIN/TAN envelope and decodes the bank's answer. It then
 * hands that answer to the evaluator that matches the continuation's purpose: a bound payment, an
 * MT940 or camt statement, a portfolio, a balance, or, for any other purpose, dialog
 * initialization. On the initialization path it merges the returned parameters, may keep the
 * dialog open for payments, and otherwise sends and evaluates a dialog end. Signature ids and the
 * transport request count move forward in step with each message sent.
 */
using FinTs.Core;
using FinTs.Diagnostics;
using FinTs.Protocol;
using FinTs.Security.PinTan;

namespace FinTs.Client;

public sealed partial class FinTsKnownAccessProbe
{
    /// <summary>
    /// Takes a continuation created by this same probe, plus the PIN and the TAN as char arrays.
    /// The TAN array is wiped on every exit once the null checks pass: on validation errors, when
    /// Consume fails, and right after the envelope is built. The PIN is never cleared here, because
    /// later steps in this method and the per-purpose follow-ups sign more messages with it. The
    /// result reports statuses, the updated bank access profile and how many transport requests
    /// were made in total.
    /// </summary>
    public async Task<FinTsKnownAccessProbeResult> CompleteTanContinuationAsync(
        FinTsTanContinuation continuation,
        char[] pin,
        char[] tan,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(continuation);
        ArgumentNullException.ThrowIfNull(pin);
        ArgumentNullException.ThrowIfNull(tan);
        // An empty PIN is refused, and the TAN is wiped before throwing because it will not be
        // used.
        if (pin.Length == 0)
        {
            System.Array.Clear(tan);
            throw new ArgumentException("PIN cannot be empty.", nameof(pin));
        }

        // Nothing is cleared here because an empty TAN array holds no secret.
        if (tan.Length == 0)
        {
            throw new ArgumentException("TAN cannot be empty.", nameof(tan));
        }

        // The continuation carries dialog and SCA state that only make sense for the probe that
        // created it, so it is checked by reference identity. A continuation from another instance
        // is refused after the TAN is wiped.
        if (!ReferenceEquals(continuation.Owner, this))
        {
            System.Array.Clear(tan);
            throw new InvalidOperationException(
                "The TAN continuation belongs to another probe instance.");
        }

        try
        {
            // Consume runs before any state is read from the continuation. Whatever it throws, the
            // TAN is wiped first and the exception is rethrown unchanged.
            continuation.Consume();
        }
        catch
        {
            System.Array.Clear(tan);
            throw;
        }

        var session = continuation.DialogSession;
        var scaSession = continuation.ScaSession;
        var method = continuation.TanMethod;
        var options = continuation.Options;
        // The TAN message is signed with the next id after the one used when SCA was requested.
        // For example, an initial id of 5 signs this message with 6, records 7 in the profile and
        // signs the dialog end with 7, and records 8 once the end is done. The checked block
        // throws OverflowException instead of wrapping at the type's maximum.
        var signatureId = checked(continuation.InitialSignatureId + 1);
        // A step-2 TAN segment that quotes the order reference of the pending SCA session. Its
        // segment version comes from the chosen TAN method's HITANS version.
        var tanRequest = new FinTsTanRequest(
            segmentNumber: 3,
            segmentVersion: method.HitansVersion,
            process: FinTsTanProcess.Step2,
            orderReference: scaSession.OrderReference,
            notLastTan: false);
        // A payment continuation resends the business segments bound to it when SCA was requested,
        // and a missing binding is an error. Every other purpose sends only the encoded TAN
        // segment, so the tanRequest built above is not used for payments.
        var businessSegments = continuation.Purpose switch
        {
            FinTsTanContinuationPurpose.VopPayment => continuation.VopPaymentTanSegments
                ?? throw new InvalidOperationException(
                    "The VoP payment TAN continuation has no bound business segments."),
            _ => new[] { FinTsTanRequestCodec.Encode(tanRequest) }
        };
        // The security context uses the stored system id, this message's signature id and the TAN
        // method's security function.
        FinTsPinTanSecurityContext securityContext = CreateSecurityContext(
            options,
            continuation.BankAccessProfile.SystemId,
            signatureId,
            method.SecurityFunction);
        FinTsSensitiveBuffer envelope;
        try
        {
            // The PIN and TAN are placed into a sensitive buffer, with the current dialog id and
            // next message number from the session.
            envelope = FinTsPinTanEnvelopeBuilder.Build(
                session.DialogId,
                session.NextMessageNumber,
                securityContext,
                businessSegments,
                pin,
                tan);
        }
        finally
        {
            // Runs whether building succeeded or threw, so from here on the TAN array is empty.
            System.Array.Clear(tan);
        }

        // The outgoing envelope is released at the end of this block, which includes every early
        // return below.
        using (envelope)
        {
            // Only a redacted view of the outgoing bytes goes to the protocol log, never the raw
            // envelope.
            protocolLog(FinTsRedactedProtocolInspector
                .Inspect("OUT", envelope.Bytes, DateTimeOffset.UtcNow)
                .ToCopyableText());
            FinTsSensitiveBuffer response;
            try
            {
                // The SCA session is marked as submitted before the send. If the send throws,
                // including on cancellation, it is marked failed and the exception is rethrown.
                // The dialog session itself is left untouched on that path.
                scaSession.MarkTanSubmitted();
                response = await transport
                    .SendAsync(options.Endpoint, envelope.Bytes, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch
            {
                scaSession.MarkFailed();
                throw;
            }

            // Every branch below reads the decoded message while the response buffer is still in
            // scope, and the buffer is released when the block ends.
            using (response)
            {
                protocolLog(FinTsRedactedProtocolInspector
                    .Inspect("IN", response.Bytes, DateTimeOffset.UtcNow)
                    .ToCopyableText());
                // The decoded header, business segments and trailer are repacked into the message
                // type that all the response evaluators below accept.
                var decoded = FinTsPinTanEnvelopeDecoder.Decode(response.Bytes);
                var message = new FinTsDecodedMessage(
                    decoded.Header,
                    decoded.BusinessSegments,
                    decoded.Trailer);
                // Segment shapes are logged before the purpose dispatch, so they are recorded even
                // if evaluation later throws.
                LogContinuationSegmentShapes(message);
                // A payment continuation is handled in full elsewhere. It receives the signature
                // id used for the TAN message, not the next one.
                if (continuation.Purpose == FinTsTanContinuationPurpose.VopPayment)
                {
                    return await CompleteVopPaymentTanAsync(
                            continuation,
                            message,
                            pin,
                            signatureId,
                            cancellationToken)
                        .ConfigureAwait(false);
                }

                if (continuation.Purpose == FinTsTanContinuationPurpose.Mt940Statement)
                {
                    // The MT940 path needs its saved request context, which holds the pages
                    // already collected and the account index.
                    FinTsMt940StatementRequestContext request =
                        continuation.Mt940StatementContext
                        ?? throw new InvalidOperationException(
                            "MT940 statement continuation context is missing.");
                    // MT940 data is given the currency of the requested account. AccountIndex is
                    // 1-based, so an index of 1 reads Accounts[0].
                    FinTsCamtStatementEvaluation statements = ApplyStatementCurrency(
                        FinTsMt940StatementResponseEvaluator.Evaluate(message),
                        continuation.CapabilityProfile.Accounts[request.AccountIndex - 1]
                            .Account.Currency);
                    LogReturnCodes(statements.ReturnMessages);
                    // The next signature id is recorded before the status is checked, so both the
                    // rejected and the continuing paths return a profile that includes this
                    // message. No new parameters are applied, and the profile is not marked
                    // completed.
                    FinTsBankAccessProfile profile = continuation.BankAccessProfile
                        .ApplyInitialization(
                            null,
                            method.SecurityFunction,
                            checked(signatureId + 1),
                            completed: false,
                            strongCustomerAuthenticationSucceeded: false,
                            receivedAt: DateTimeOffset.UtcNow);
                    // On rejection both the SCA and the dialog are marked failed. The result
                    // returns only the statements and page count already stored in the request
                    // context, and counts one request more than before the continuation.
                    if (statements.Status == FinTsCamtStatementEvaluationStatus.Rejected)
                    {
                        scaSession.Reject();
                        session.MarkFailed();
                        protocolLog(
                            "APP MT940 statement SCA rejected; TAN and challenge data were not retained.");
                        return new FinTsKnownAccessProbeResult(
                            continuation.InitializationStatus,
                            DialogEndStatus: null,
                            continuation.CapabilityProfile,
                            profile,
                            continuation.TransportRequestsBeforeContinuation + 1,
                            StrongCustomerAuthenticationRequired: false,
                            StrongCustomerAuthenticationCompleted: false,
                            BalanceStatus: null,
                            Balances: null,
                            StatementStatus: statements.Status,
                            Statements: request.Statements,
                            StatementPages: request.PagesCompleted);
                    }
                    // A second SCA demand right after a TAN is treated as a protocol error. The
                    // dialog fails, and the SCA session is neither completed nor rejected.
                    if (statements.Status == FinTsCamtStatementEvaluationStatus.StrongCustomerAuthenticationRequired)
                    {
                        session.MarkFailed();
                        throw new FinTsSyntaxException(
                            "MT940 statement TAN continuation requested another immediate SCA continuation",
                            message.Header.SegmentNumber);
                    }
                    // The dialog id and message number from the response header are applied before
                    // the SCA is completed, so the follow-up request continues this numbering.
                    session.ApplyAuthenticatedMessageResult(
                        message.Header.DialogId,
                        message.Header.MessageNumber);
                    scaSession.Complete();
                    protocolLog(
                        "APP MT940 statement SCA completed; TAN and challenge data were not retained.");
                    // Further MT940 paging and the dialog end are handed on with the next
                    // signature id and a request count that includes the TAN message.
                    return await ProcessMt940StatementEvaluationAsync(
                            options,
                            profile,
                            session,
                            method,
                            continuation.InitializationStatus,
                            continuation.CapabilityProfile,
                            statements,
                            request,
                            pin,
                            checked(signatureId + 1),
                            continuation.TransportRequestsBeforeContinuation + 1,
                            strongCustomerAuthenticationCompleted: true,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                if (continuation.Purpose == FinTsTanContinuationPurpose.Statement)
                {
                    // Same flow as the MT940 path, but the camt evaluator is used and no account
                    // currency is applied.
                    FinTsCamtStatementRequestContext request = continuation.StatementContext
                        ?? throw new InvalidOperationException(
                            "Statement continuation context is missing.");
                    FinTsCamtStatementEvaluation statements =
                        FinTsCamtStatementResponseEvaluator.Evaluate(message);
                    LogReturnCodes(statements.ReturnMessages);
                    FinTsBankAccessProfile profile = continuation.BankAccessProfile
                        .ApplyInitialization(
                            null,
                            method.SecurityFunction,
                            checked(signatureId + 1),
                            completed: false,
                            strongCustomerAuthenticationSucceeded: false,
                            receivedAt: DateTimeOffset.UtcNow);
                    // A rejection returns the statements collected before the SCA and marks both
                    // the SCA and the dialog as failed.
                    if (statements.Status == FinTsCamtStatementEvaluationStatus.Rejected)
                    {
                        scaSession.Reject();
                        session.MarkFailed();
                        protocolLog(
                            "APP statement SCA rejected; TAN and challenge data were not retained.");
                        return new FinTsKnownAccessProbeResult(
                            continuation.InitializationStatus,
                            DialogEndStatus: null,
                            continuation.CapabilityProfile,
                            profile,
                            continuation.TransportRequestsBeforeContinuation + 1,
                            StrongCustomerAuthenticationRequired: false,
                            StrongCustomerAuthenticationCompleted: false,
                            BalanceStatus: null,
                            Balances: null,
                            StatementStatus: statements.Status,
                            Statements: request.Statements,
                            StatementPages: request.PagesCompleted);
                    }
                    if (statements.Status == FinTsCamtStatementEvaluationStatus.StrongCustomerAuthenticationRequired)
                    {
                        session.MarkFailed();
                        throw new FinTsSyntaxException(
                            "Statement TAN continuation requested another immediate SCA continuation",
                            message.Header.SegmentNumber);
                    }
                    // The session takes the server's dialog id and message number before the
                    // follow-up statement requests are signed.
                    session.ApplyAuthenticatedMessageResult(
                        message.Header.DialogId,
                        message.Header.MessageNumber);
                    scaSession.Complete();
                    protocolLog("APP statement SCA completed; TAN and challenge data were not retained.");
                    return await ProcessStatementEvaluationAsync(
                            options,
                            profile,
                            session,
                            method,
                            continuation.InitializationStatus,
                            continuation.CapabilityProfile,
                            statements,
                            request,
                            pin,
                            checked(signatureId + 1),
                            continuation.TransportRequestsBeforeContinuation + 1,
                            strongCustomerAuthenticationCompleted: true,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                if (continuation.Purpose == FinTsTanContinuationPurpose.Portfolio)
                {
                    // The portfolio path needs its saved request context, which holds the depot
                    // and the pages already collected.
                    FinTsPortfolioRequestContext request = continuation.PortfolioContext
                        ?? throw new InvalidOperationException(
                            "Portfolio continuation context is missing.");
                    FinTsPortfolioEvaluation portfolios =
                        FinTsPortfolioResponseEvaluator.Evaluate(message);
                    LogReturnCodes(portfolios.ReturnMessages);
                    // The depot identity is checked before any status check, so it applies to
                    // rejected and SCA-required answers as well.
                    ValidatePortfolioIdentity(request.Depot, portfolios.Portfolios);
                    FinTsBankAccessProfile profile = continuation.BankAccessProfile
                        .ApplyInitialization(
                            null,
                            method.SecurityFunction,
                            checked(signatureId + 1),
                            completed: false,
                            strongCustomerAuthenticationSucceeded: false,
                            receivedAt: DateTimeOffset.UtcNow);
                    // A rejection reports the portfolios gathered before the SCA, with the page
                    // count from the request context.
                    if (portfolios.Status == FinTsPortfolioEvaluationStatus.Rejected)
                    {
                        scaSession.Reject();
                        session.MarkFailed();
                        protocolLog(
                            "APP portfolio SCA rejected; TAN and challenge data were not retained.");
                        return new FinTsKnownAccessProbeResult(
                            continuation.InitializationStatus,
                            DialogEndStatus: null,
                            continuation.CapabilityProfile,
                            profile,
                            continuation.TransportRequestsBeforeContinuation + 1,
                            StrongCustomerAuthenticationRequired: false,
                            StrongCustomerAuthenticationCompleted: false,
                            BalanceStatus: null,
                            Balances: null,
                            PortfolioStatus: portfolios.Status,
                            Portfolios: request.Portfolios,
                            PortfolioPages: request.PagesCompleted);
                    }

                    // Another immediate SCA demand fails the dialog and surfaces as a syntax
                    // error.
                    if (portfolios.Status == FinTsPortfolioEvaluationStatus.StrongCustomerAuthenticationRequired)
                    {
                        session.MarkFailed();
                        throw new FinTsSyntaxException(
                            "Portfolio TAN continuation requested another immediate SCA continuation",
                            message.Header.SegmentNumber);
                    }
                    session.ApplyAuthenticatedMessageResult(
                        message.Header.DialogId,
                        message.Header.MessageNumber);
                    scaSession.Complete();
                    protocolLog(
                        "APP portfolio SCA completed; TAN and challenge data were not retained.");
                    // The evaluated portfolios continue with the next signature id and the updated
                    // request count.
                    return await ProcessPortfolioEvaluationAsync(
                            options,
                            profile,
                            session,
                            method,
                            continuation.InitializationStatus,
                            continuation.CapabilityProfile,
                            portfolios,
                            request,
                            pin,
                            checked(signatureId + 1),
                            continuation.TransportRequestsBeforeContinuation + 1,
                            strongCustomerAuthenticationCompleted: true,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                // The balance path needs no saved context; the evaluation carries the balances.
                if (continuation.Purpose == FinTsTanContinuationPurpose.Balance)
                {
                    FinTsBalanceEvaluation balances =
                        FinTsBalanceResponseEvaluator.Evaluate(message);
                    LogReturnCodes(balances.ReturnMessages);
                    FinTsBankAccessProfile profile = continuation.BankAccessProfile
                        .ApplyInitialization(
                            null,
                            method.SecurityFunction,
                            checked(signatureId + 1),
                            completed: false,
                            strongCustomerAuthenticationSucceeded: false,
                            receivedAt: DateTimeOffset.UtcNow);
                    // Unlike the statement and portfolio paths, a rejected balance answer returns
                    // the balances from this response.
                    if (balances.Status == FinTsBalanceEvaluationStatus.Rejected)
                    {
                        scaSession.Reject();
                        session.MarkFailed();
                        protocolLog(
                            "APP balance SCA rejected; TAN and challenge data were not retained.");
                        return new FinTsKnownAccessProbeResult(
                            continuation.InitializationStatus,
                            DialogEndStatus: null,
                            continuation.CapabilityProfile,
                            profile,
                            continuation.TransportRequestsBeforeContinuation + 1,
                            StrongCustomerAuthenticationRequired: false,
                            StrongCustomerAuthenticationCompleted: false,
                            BalanceStatus: balances.Status,
                            Balances: balances.Balances);
                    }
                    // Any status other than Rejected or Succeeded, including another SCA request,
                    // is reported as missing the balance segment, and the dialog is failed.
                    if (balances.Status != FinTsBalanceEvaluationStatus.Succeeded)
                    {
                        session.MarkFailed();
                        throw new FinTsSyntaxException(
                            "Balance TAN continuation did not contain HISAL",
                            message.Header.SegmentNumber);
                    }
                    session.ApplyAuthenticatedMessageResult(
                        message.Header.DialogId,
                        message.Header.MessageNumber);
                    scaSession.Complete();
                    protocolLog("APP balance SCA completed; TAN and challenge data were not retained.");
                    // Ending the balance dialog is delegated, with SCA marked as completed.
                    return await EndBalanceDialogAsync(
                            options,
                            profile,
                            session,
                            method,
                            continuation.InitializationStatus,
                            continuation.CapabilityProfile,
                            balances,
                            pin,
                            checked(signatureId + 1),
                            continuation.TransportRequestsBeforeContinuation + 1,
                            strongCustomerAuthenticationCompleted: true,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                // Every other purpose is treated as completing the dialog initialization that
                // requested SCA.
                FinTsInitializationEvaluation evaluation;
                try
                {
                    evaluation = FinTsInitializationResponseEvaluator.Evaluate(message);
                }
                catch (FinTsSyntaxException syntax)
                {
                    // Only syntax failures are logged against the message shape before being
                    // rethrown; other exceptions pass through without this log.
                    LogContinuationSyntaxFailure(message, syntax);
                    throw;
                }

                LogReturnCodes(evaluation.ReturnMessages);
                // This profile is used only on the rejected path; a successful answer builds its
                // own profile below.
                var profileAfterSign = continuation.BankAccessProfile.ApplyInitialization(
                    evaluation.Parameters,
                    method.SecurityFunction,
                    checked(signatureId + 1),
                    completed: false,
                    strongCustomerAuthenticationSucceeded: false,
                    receivedAt: DateTimeOffset.UtcNow);
                // A rejected initialization fails both the SCA and the dialog, and no dialog end
                // is sent.
                if (evaluation.Status == FinTsInitializationEvaluationStatus.Rejected)
                {
                    scaSession.Reject();
                    session.MarkFailed();
                    protocolLog("APP SCA rejected; TAN and challenge data were not retained.");
                    return new FinTsKnownAccessProbeResult(
                        FinTsInitializationEvaluationStatus.Rejected,
                        DialogEndStatus: null,
                        continuation.CapabilityProfile,
                        profileAfterSign,
                        TransportRequests: 2,
                        StrongCustomerAuthenticationRequired: false,
                        StrongCustomerAuthenticationCompleted: false,
                        BalanceStatus: null,
                        Balances: null);
                }

                session.ApplyAuthenticatedMessageResult(
                    message.Header.DialogId,
                    message.Header.MessageNumber);
                scaSession.Complete();
                // If the answer carries no parameters, the stored ones are kept as they are;
                // otherwise the new ones are merged over them. The capability profile is built
                // from this merged set.
                FinTsParameterData finalParameters = evaluation.Parameters is null
                    ? continuation.BankAccessProfile.Parameters
                    : FinTsParameterDataMerger.Merge(
                        continuation.BankAccessProfile.Parameters,
                        evaluation.Parameters);
                var capabilityProfile = FinTsCapabilityProfileBuilder.Build(finalParameters);
                // The status is upgraded to Succeeded whenever the merged data holds both bank and
                // user parameters. For example, stored bank parameters plus user parameters from
                // this answer yield Succeeded even if the evaluation reported something else.
                FinTsInitializationEvaluationStatus finalStatus =
                    finalParameters.BankParameters is not null &&
                    finalParameters.UserParameters is not null
                        ? FinTsInitializationEvaluationStatus.Succeeded
                        : evaluation.Status;
                // The final profile applies only this answer's parameters to the original profile,
                // not the merged set, and marks initialization and SCA as done.
                var finalProfile = continuation.BankAccessProfile.ApplyInitialization(
                    evaluation.Parameters,
                    method.SecurityFunction,
                    checked(signatureId + 1),
                    completed: true,
                    strongCustomerAuthenticationSucceeded: true,
                    receivedAt: DateTimeOffset.UtcNow);
                protocolLog("APP SCA completed; TAN and challenge data were not retained.");
                // If the dialog is kept open for payments, the result is returned at once,
                // counting one request more than before, and no dialog end is sent.
                if (TryKeepPaymentDialog(
                        options,
                        session,
                        method,
                        new FinTsKnownAccessProbeResult(
                            finalStatus,
                            DialogEndStatus: null,
                            capabilityProfile,
                            finalProfile,
                            continuation.TransportRequestsBeforeContinuation + 1,
                            StrongCustomerAuthenticationRequired: false,
                            StrongCustomerAuthenticationCompleted: true),
                        out FinTsKnownAccessProbeResult keptPaymentDialogResult))
                {
                    return keptPaymentDialogResult;
                }
                // The dialog end uses the dialog id and message number planned by the session. It
                // is signed with the id already recorded in the profile, and only the PIN is
                // supplied because no TAN is needed.
                FinTsDialogEndPlan endMessage = session.PrepareDialogEnd();
                var endSecurityContext = CreateSecurityContext(
                    options,
                    continuation.BankAccessProfile.SystemId,
                    checked(signatureId + 1),
                    method.SecurityFunction);
                var segment = FinTsDialogEndCodec.Encode(
                    new FinTsDialogEnd(segmentNumber: 3, dialogId: endMessage.DialogId));
                using var endEnvelope = FinTsPinTanEnvelopeBuilder.Build(
                    endMessage.DialogId,
                    endMessage.MessageNumber,
                    endSecurityContext,
                    [segment],
                    pin);
                protocolLog(FinTsRedactedProtocolInspector
                    .Inspect("OUT", endEnvelope.Bytes, DateTimeOffset.UtcNow)
                    .ToCopyableText());
                // The session records that the end was sent before the send is awaited. There is
                // no catch here, so a transport failure propagates with the end already recorded.
                session.MarkDialogEndSent(endMessage);
                using FinTsSensitiveBuffer endResponse = await transport
                    .SendAsync(options.Endpoint, endEnvelope.Bytes, cancellationToken)
                    .ConfigureAwait(false);
                protocolLog(FinTsRedactedProtocolInspector
                    .Inspect("IN", endResponse.Bytes, DateTimeOffset.UtcNow)
                    .ToCopyableText());
                var endDecoded = FinTsPinTanEnvelopeDecoder.Decode(endResponse.Bytes);
                var endDecodedMessage = new FinTsDecodedMessage(
                    endDecoded.Header,
                    endDecoded.BusinessSegments,
                    endDecoded.Trailer);
                // The end response is evaluated against the session, and its return codes are
                // logged like the other answers.
                FinTsDialogEndEvaluation endEvaluation =
                    FinTsDialogEndResponseEvaluator.Evaluate(session, endDecodedMessage);
                LogReturnCodes(endEvaluation.ReturnMessages);
                // The profile now records two ids past the TAN message, since the dialog end used
                // one. Its SCA flag is passed as false, while completed stays true.
                finalProfile = finalProfile.ApplyInitialization(
                    null,
                    method.SecurityFunction,
                    checked(signatureId + 2),
                    completed: true,
                    strongCustomerAuthenticationSucceeded: false,
                    receivedAt: DateTimeOffset.UtcNow);
                // The result carries the dialog end status and a fixed count of three transport
                // requests.
                return new FinTsKnownAccessProbeResult(
                    finalStatus,
                    endEvaluation.Status,
                    capabilityProfile,
                    finalProfile,
                    TransportRequests: 3,
                    StrongCustomerAuthenticationRequired: false,
                    StrongCustomerAuthenticationCompleted: true);
            }
        }
    }
}
