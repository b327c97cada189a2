/*
 * Resumes a decoupled strong customer authentication (SCA) that a probe left pending. It builds
 * one signed status request on the dialog held by the continuation, sends it, and logs the
 * redacted traffic in both directions. It then sorts the bank's return codes. A rejection or an
 * expired wait yields a result with no continuation, while a still-pending answer yields a fresh
 * continuation that shares the same dialog and SCA sessions so the caller can poll again. On
 * success the response is evaluated for the continuation's purpose (MT940 or CAMT statement,
 * portfolio, balance, or else initialization) and passed to the matching follow-up step together
 * with the PIN and the next signature reference.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FinTs.Core;
using FinTs.Diagnostics;
using FinTs.Protocol;
using FinTs.Security.PinTan;

namespace FinTs.Client;

public sealed partial class FinTsKnownAccessProbe
{
    /// <summary>
    /// Sends one decoupled status request for a continuation this instance created, and returns a
    /// rejected, expired, pending or completed result. The now parameter falls back to the current
    /// UTC time and, with the confirmation flag, is passed unchanged into the status request.
    /// </summary>
    public async Task<FinTsKnownAccessProbeResult> ContinueAfterDecoupledScaAsync(
        FinTsTanContinuation continuation,
        char[] pin,
        DateTimeOffset? now = null,
        bool userConfirmedBankingApp = true,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(continuation);
        ArgumentNullException.ThrowIfNull(pin);

        // An empty PIN is rejected here, before any session state is touched.
        if (pin.Length == 0)
            throw new ArgumentException("PIN cannot be empty.", nameof(pin));
        // Continuations created below pass this instance as their owner, so a continuation from
        // another probe, whose sessions this instance does not hold, is refused.
        if (!ReferenceEquals(continuation.Owner, this))
            throw new InvalidOperationException("The decoupled continuation belongs to another probe instance.");
        // A continuation that expects a typed TAN cannot be used here, because this method sends a
        // status request instead of a TAN.
        if (!continuation.IsDecoupled)
            throw new InvalidOperationException("The continuation requires a TAN instead of a decoupled status request.");

        var dialog = continuation.DialogSession;
        // The request is prepared before Consume is called, so if preparation throws, the
        // continuation is not consumed.
        var request = continuation.ScaSession.PrepareStatusRequest(
            3,
            now ?? DateTimeOffset.UtcNow,
            userConfirmedBankingApp);
        continuation.Consume();

        // The status request is signed with the continuation's initial signature id plus one, for
        // example 41 gives 42. Checked arithmetic throws on overflow instead of wrapping to a
        // negative reference.
        var signatureSecurityControlReference = checked(continuation.InitialSignatureId + 1L);
        var securityContext = CreateSecurityContext(
            continuation.Options,
            continuation.BankAccessProfile.SystemId,
            signatureSecurityControlReference,
            continuation.TanMethod.SecurityFunction);
        // The envelope is disposed when the method exits, and the PIN is passed as a span without
        // building a string.
        using var envelope = FinTsPinTanEnvelopeBuilder.Build(
            dialog.DialogId,
            dialog.NextMessageNumber,
            securityContext,
            [FinTsTanRequestCodec.Encode(request)],
            pin.AsSpan());

        // Outgoing bytes are logged only through the redacting inspector, never as raw bytes.
        protocolLog(FinTsRedactedProtocolInspector.Inspect(
            "OUT",
            envelope.Bytes,
            DateTimeOffset.UtcNow).ToCopyableText());
        FinTsSensitiveBuffer receivedBuffer;
        // The SCA session is marked as having sent a status request before the transport call. Any
        // exception from marking or sending, cancellation included, marks the session failed and
        // is then rethrown unchanged.
        try
        {
            continuation.ScaSession.MarkStatusRequestSent(request);
            receivedBuffer = await transport.SendAsync(
                continuation.Options.Endpoint,
                envelope.Bytes,
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            continuation.ScaSession.MarkFailed();
            throw;
        }

        // Taking ownership of the received buffer here disposes it even when decoding or
        // evaluation below throws.
        using var response = receivedBuffer;
        protocolLog(FinTsRedactedProtocolInspector.Inspect(
            "IN",
            response.Bytes,
            DateTimeOffset.UtcNow).ToCopyableText());
        // Decoded header, business segments and trailer are regrouped into a decoded message,
        // which every evaluator and logger below reads.
        var responseEnvelope = FinTsPinTanEnvelopeDecoder.Decode(response.Bytes);
        var responseMessage = new FinTsDecodedMessage(
            responseEnvelope.Header,
            responseEnvelope.BusinessSegments,
            responseEnvelope.Trailer);

        LogContinuationSegmentShapes(responseMessage);
        var returnMessages = DecodeReturnMessages(responseMessage);
        LogReturnCodes(returnMessages);
        // Builds a provisional profile without new parameters and with both flags false, whose
        // next signature reference is this request's plus one (42 gives 43). The rejected and
        // pending results return it, and the statement, portfolio and balance branches build their
        // confirmed profile on top of it.
        var pendingBankProfile = continuation.BankAccessProfile.ApplyInitialization(
            null,
            continuation.TanMethod.SecurityFunction,
            checked(signatureSecurityControlReference + 1),
            false,
            false,
            DateTimeOffset.UtcNow);

        // Rejection is checked before pending, so a response matching both is treated as rejected.
        // Both sessions are marked failed, and the initialization status becomes Rejected only for
        // a dialog-end continuation, otherwise it keeps the stored status. Each purpose-specific
        // status is Rejected only for its own purpose and null otherwise. The transport count adds
        // one for this request. Statements come from whichever statement context exists, and pages
        // default to 0 when neither does.
        if (FinTsScaReturnCodeClassifier.IsRejected(returnMessages))
        {
            continuation.ScaSession.Reject();
            dialog.MarkFailed();
            protocolLog("APP decoupled SCA rejected; challenge data were not retained.");
            return new FinTsKnownAccessProbeResult(
                continuation.Purpose == FinTsTanContinuationPurpose.DialogEnd
                    ? FinTsInitializationEvaluationStatus.Rejected
                    : continuation.InitializationStatus,
                null,
                continuation.CapabilityProfile,
                pendingBankProfile,
                continuation.TransportRequestsBeforeContinuation + 1,
                false,
                null,
                false,
                continuation.Purpose == FinTsTanContinuationPurpose.Balance
                    ? FinTsBalanceEvaluationStatus.Rejected
                    : null,
                [],
                continuation.Purpose is FinTsTanContinuationPurpose.Statement or FinTsTanContinuationPurpose.Mt940Statement
                    ? FinTsCamtStatementEvaluationStatus.Rejected
                    : null,
                continuation.StatementContext?.Statements
                    ?? continuation.Mt940StatementContext?.Statements,
                continuation.StatementContext?.PagesCompleted
                    ?? continuation.Mt940StatementContext?.PagesCompleted ?? 0,
                continuation.Purpose == FinTsTanContinuationPurpose.Portfolio
                    ? FinTsPortfolioEvaluationStatus.Rejected
                    : null,
                continuation.PortfolioContext?.Portfolios,
                continuation.PortfolioContext?.PagesCompleted ?? 0);
        }

        // While the bank still waits for app approval, the dialog first takes the response's
        // dialog id and message number, so a later poll continues the message numbering. The SCA
        // session then records the pending answer at the current time.
        if (FinTsScaReturnCodeClassifier.IsPending(returnMessages))
        {
            continuation.DialogSession.ApplyAuthenticatedMessageResult(
                responseMessage.Header.DialogId,
                responseMessage.Header.MessageNumber);
            continuation.ScaSession.ApplyDecoupledPending(DateTimeOffset.UtcNow);
            // After the pending answer is recorded, the session can be Expired once the bank's
            // limit of status requests is reached. That result reports SCA still required but
            // carries no continuation, so polling stops.
            if (continuation.ScaSession.State == FinTsScaState.Expired)
            {
                protocolLog("APP decoupled SCA expired; bank maximum status requests reached.");
                return new FinTsKnownAccessProbeResult(
                    continuation.InitializationStatus,
                    null,
                    continuation.CapabilityProfile,
                    pendingBankProfile,
                    continuation.TransportRequestsBeforeContinuation + 1,
                    true,
                    null,
                    false,
                    continuation.Purpose == FinTsTanContinuationPurpose.Balance
                        ? FinTsBalanceEvaluationStatus.StrongCustomerAuthenticationRequired
                        : null,
                    [],
                    continuation.Purpose is FinTsTanContinuationPurpose.Statement or FinTsTanContinuationPurpose.Mt940Statement
                        ? FinTsCamtStatementEvaluationStatus.StrongCustomerAuthenticationRequired
                        : null,
                    continuation.StatementContext?.Statements
                        ?? continuation.Mt940StatementContext?.Statements,
                    continuation.StatementContext?.PagesCompleted
                        ?? continuation.Mt940StatementContext?.PagesCompleted ?? 0,
                    continuation.Purpose == FinTsTanContinuationPurpose.Portfolio
                        ? FinTsPortfolioEvaluationStatus.StrongCustomerAuthenticationRequired
                        : null,
                    continuation.PortfolioContext?.Portfolios,
                    continuation.PortfolioContext?.PagesCompleted ?? 0);
            }

            // The next continuation reuses the same dialog and SCA sessions and the provisional
            // profile. It stores this request's signature reference as its initial id, so the next
            // poll signs with one more (42 here, 43 next). The transport count accumulates across
            // polls.
            var nextContinuation = new FinTsTanContinuation(
                this,
                continuation.Options,
                pendingBankProfile,
                continuation.DialogSession,
                continuation.ScaSession,
                continuation.TanMethod,
                continuation.InitializationStatus,
                continuation.CapabilityProfile,
                signatureSecurityControlReference,
                continuation.Purpose,
                continuation.TransportRequestsBeforeContinuation + 1,
                continuation.StatementContext,
                continuation.Mt940StatementContext,
                continuation.PortfolioContext);
            // Logs only counters and timing, so the caller can see how many status requests were
            // sent and when the next one is due.
            protocolLog(
                $"APP decoupled SCA pending; status-requests={continuation.ScaSession.StatusRequestsSent}; next-status-at={continuation.ScaSession.NextStatusRequestAt:O}; continuation=ready");
            // Returns the pending result with the new continuation, which is the only way for the
            // caller to send the next status request.
            return new FinTsKnownAccessProbeResult(
                continuation.InitializationStatus,
                null,
                continuation.CapabilityProfile,
                pendingBankProfile,
                continuation.TransportRequestsBeforeContinuation + 1,
                true,
                nextContinuation,
                false,
                continuation.Purpose == FinTsTanContinuationPurpose.Balance
                    ? FinTsBalanceEvaluationStatus.StrongCustomerAuthenticationRequired
                    : null,
                [],
                continuation.Purpose is FinTsTanContinuationPurpose.Statement or FinTsTanContinuationPurpose.Mt940Statement
                    ? FinTsCamtStatementEvaluationStatus.StrongCustomerAuthenticationRequired
                    : null,
                continuation.StatementContext?.Statements
                    ?? continuation.Mt940StatementContext?.Statements,
                continuation.StatementContext?.PagesCompleted
                    ?? continuation.Mt940StatementContext?.PagesCompleted ?? 0,
                continuation.Purpose == FinTsTanContinuationPurpose.Portfolio
                    ? FinTsPortfolioEvaluationStatus.StrongCustomerAuthenticationRequired
                    : null,
                continuation.PortfolioContext?.Portfolios,
                continuation.PortfolioContext?.PagesCompleted ?? 0);
        }

        // Reaching here means the response was neither rejected nor pending, so it is treated as
        // final. The purposes are checked in order, and any purpose not matched below falls
        // through to initialization evaluation.
        if (continuation.Purpose == FinTsTanContinuationPurpose.Mt940Statement)
        {
            var statementContext = continuation.Mt940StatementContext
                ?? throw new InvalidOperationException("MT940 statement continuation context is missing.");
            // The account index is 1-based: index 1 reads Accounts[0]. That account's currency is
            // applied to the evaluated MT940 statement.
            var mt940StatementEvaluation = ApplyStatementCurrency(
                FinTsMt940StatementResponseEvaluator.Evaluate(responseMessage),
                continuation.CapabilityProfile.Accounts[statementContext.AccountIndex - 1].Account.Currency);
            // A final SCA status that still asks for SCA or rejects the statement is not accepted.
            // Both sessions are failed and a syntax error carrying the response's segment number
            // is thrown.
            if (mt940StatementEvaluation.Status is FinTsCamtStatementEvaluationStatus.StrongCustomerAuthenticationRequired
                or FinTsCamtStatementEvaluationStatus.Rejected)
            {
                continuation.ScaSession.MarkFailed();
                continuation.DialogSession.MarkFailed();
                throw new FinTsSyntaxException(
                    "Successful decoupled MT940 status did not contain a final statement result",
                    responseMessage.Header.SegmentNumber);
            }

            // The dialog takes the response's numbering and the SCA session completes only after
            // the evaluation has passed.
            continuation.DialogSession.ApplyAuthenticatedMessageResult(
                responseMessage.Header.DialogId,
                responseMessage.Header.MessageNumber);
            continuation.ScaSession.Complete();

            // The confirmed profile sets both flags true and keeps the same next reference as the
            // provisional profile, for example 43.
            var confirmedMt940Profile = pendingBankProfile.ApplyInitialization(
                null,
                continuation.TanMethod.SecurityFunction,
                checked(signatureSecurityControlReference + 1),
                true,
                true,
                DateTimeOffset.UtcNow);
            protocolLog("APP decoupled MT940 statement SCA completed; challenge data were not retained.");

            // The follow-up step signs its next message with the reference after this one (43 for
            // 42), counts this request, and is told that SCA was completed.
            return await ProcessMt940StatementEvaluationAsync(
                    continuation.Options,
                    confirmedMt940Profile,
                    continuation.DialogSession,
                    continuation.TanMethod,
                    continuation.InitializationStatus,
                    continuation.CapabilityProfile,
                    mt940StatementEvaluation,
                    statementContext,
                    pin,
                    checked(signatureSecurityControlReference + 1),
                    continuation.TransportRequestsBeforeContinuation + 1,
                    true,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // CAMT statements follow the MT940 path without applying any account currency.
        if (continuation.Purpose == FinTsTanContinuationPurpose.Statement)
        {
            var statementContext = continuation.StatementContext
                ?? throw new InvalidOperationException("Statement continuation context is missing.");
            var statement = FinTsCamtStatementResponseEvaluator.Evaluate(responseMessage);
            // Both statement statuses that would mean the SCA did not settle the request are
            // refused, just as in the MT940 branch.
            if (statement.Status is FinTsCamtStatementEvaluationStatus.StrongCustomerAuthenticationRequired or FinTsCamtStatementEvaluationStatus.Rejected)
            {
                continuation.ScaSession.MarkFailed();
                continuation.DialogSession.MarkFailed();
                throw new FinTsSyntaxException(
                    "Successful decoupled statement status did not contain a final statement result",
                    responseMessage.Header.SegmentNumber);
            }

            continuation.DialogSession.ApplyAuthenticatedMessageResult(
                responseMessage.Header.DialogId,
                responseMessage.Header.MessageNumber);
            continuation.ScaSession.Complete();

            var confirmedStatementProfile = pendingBankProfile.ApplyInitialization(
                null,
                continuation.TanMethod.SecurityFunction,
                checked(signatureSecurityControlReference + 1),
                true,
                true,
                DateTimeOffset.UtcNow);
            protocolLog("APP decoupled statement SCA completed; challenge data were not retained.");

            return await ProcessStatementEvaluationAsync(
                    continuation.Options,
                    confirmedStatementProfile,
                    continuation.DialogSession,
                    continuation.TanMethod,
                    continuation.InitializationStatus,
                    continuation.CapabilityProfile,
                    statement,
                    statementContext,
                    pin,
                    checked(signatureSecurityControlReference + 1),
                    continuation.TransportRequestsBeforeContinuation + 1,
                    true,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        if (continuation.Purpose == FinTsTanContinuationPurpose.Portfolio)
        {
            var portfolioContext = continuation.PortfolioContext
                ?? throw new InvalidOperationException("Portfolio continuation context is missing.");
            // The portfolio branch evaluates the response the same way, then checks that the
            // returned portfolios match the depot stored in the context.
            var portfolio = FinTsPortfolioResponseEvaluator.Evaluate(responseMessage);
            if (portfolio.Status is FinTsPortfolioEvaluationStatus.StrongCustomerAuthenticationRequired or FinTsPortfolioEvaluationStatus.Rejected)
            {
                continuation.ScaSession.MarkFailed();
                continuation.DialogSession.MarkFailed();
                throw new FinTsSyntaxException(
                    "Successful decoupled portfolio status did not contain a final portfolio result",
                    responseMessage.Header.SegmentNumber);
            }

            // This identity check runs before the dialog state advances, so a mismatch that throws
            // leaves the dialog numbering unchanged.
            ValidatePortfolioIdentity(portfolioContext.Depot, portfolio.Portfolios);
            continuation.DialogSession.ApplyAuthenticatedMessageResult(
                responseMessage.Header.DialogId,
                responseMessage.Header.MessageNumber);
            continuation.ScaSession.Complete();

            var confirmedPortfolioProfile = pendingBankProfile.ApplyInitialization(
                null,
                continuation.TanMethod.SecurityFunction,
                checked(signatureSecurityControlReference + 1),
                true,
                true,
                DateTimeOffset.UtcNow);
            protocolLog("APP decoupled portfolio SCA completed; challenge data were not retained.");

            return await ProcessPortfolioEvaluationAsync(
                    continuation.Options,
                    confirmedPortfolioProfile,
                    continuation.DialogSession,
                    continuation.TanMethod,
                    continuation.InitializationStatus,
                    continuation.CapabilityProfile,
                    portfolio,
                    portfolioContext,
                    pin,
                    checked(signatureSecurityControlReference + 1),
                    continuation.TransportRequestsBeforeContinuation + 1,
                    true,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        if (continuation.Purpose == FinTsTanContinuationPurpose.Balance)
        {
            var balance = FinTsBalanceResponseEvaluator.Evaluate(responseMessage);
            // Balance is stricter than the other branches: any status other than Succeeded counts
            // as a protocol error, not just SCA-required or rejected.
            if (balance.Status != FinTsBalanceEvaluationStatus.Succeeded)
            {
                continuation.ScaSession.MarkFailed();
                continuation.DialogSession.MarkFailed();
                throw new FinTsSyntaxException(
                    "Successful decoupled balance status did not contain HISAL",
                    responseMessage.Header.SegmentNumber);
            }

            continuation.DialogSession.ApplyAuthenticatedMessageResult(
                responseMessage.Header.DialogId,
                responseMessage.Header.MessageNumber);
            continuation.ScaSession.Complete();

            var confirmedBalanceProfile = pendingBankProfile.ApplyInitialization(
                null,
                continuation.TanMethod.SecurityFunction,
                checked(signatureSecurityControlReference + 1),
                true,
                true,
                DateTimeOffset.UtcNow);
            protocolLog("APP decoupled balance SCA completed; challenge data were not retained.");

            // Hands the balance result to the dialog-end step with the confirmed profile, the next
            // signature reference and the updated transport count.
            return await EndBalanceDialogAsync(
                    continuation.Options,
                    confirmedBalanceProfile,
                    continuation.DialogSession,
                    continuation.TanMethod,
                    continuation.InitializationStatus,
                    continuation.CapabilityProfile,
                    balance,
                    pin,
                    checked(signatureSecurityControlReference + 1),
                    continuation.TransportRequestsBeforeContinuation + 1,
                    true,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Initialization fallback: parameters returned by the bank are merged into the stored
        // ones, or the stored ones are reused when none were returned. Capabilities are built from
        // the merged set.
        var evaluation = FinTsInitializationResponseEvaluator.Evaluate(responseMessage);
        var parameters = evaluation.Parameters is null
            ? continuation.BankAccessProfile.Parameters
            : FinTsParameterDataMerger.Merge(continuation.BankAccessProfile.Parameters, evaluation.Parameters);
        var capabilities = FinTsCapabilityProfileBuilder.Build(parameters);
        // Once the merged set holds both bank and user parameters, the status is Succeeded even if
        // the evaluator reported otherwise. For example, stored bank parameters plus newly
        // returned user parameters are enough.
        var status = parameters.BankParameters is not null && parameters.UserParameters is not null
            ? FinTsInitializationEvaluationStatus.Succeeded
            : evaluation.Status;
        // Without complete parameters both sessions are failed and a syntax error is thrown,
        // instead of ending the dialog.
        if (status != FinTsInitializationEvaluationStatus.Succeeded)
        {
            continuation.ScaSession.MarkFailed();
            continuation.DialogSession.MarkFailed();
            throw new FinTsSyntaxException(
                "Successful decoupled initialization status did not contain complete UPD",
                responseMessage.Header.SegmentNumber);
        }

        continuation.DialogSession.ApplyAuthenticatedMessageResult(
            responseMessage.Header.DialogId,
            responseMessage.Header.MessageNumber);
        continuation.ScaSession.Complete();
        // Unlike the purpose branches, this profile builds on the continuation's stored profile
        // and receives only the parameters from this response. The merging above feeds the
        // capabilities alone.
        var confirmedBankProfile = continuation.BankAccessProfile.ApplyInitialization(
            evaluation.Parameters,
            continuation.TanMethod.SecurityFunction,
            checked(signatureSecurityControlReference + 1),
            true,
            true,
            DateTimeOffset.UtcNow);
        protocolLog("APP decoupled SCA completed; challenge data were not retained.");

        // Ends the initialization dialog with the forced status and the merged capabilities,
        // signing with the next reference after this request.
        return await EndInitializationDialogAsync(
                continuation.Options,
                confirmedBankProfile,
                continuation.DialogSession,
                continuation.TanMethod,
                status,
                capabilities,
                pin,
                checked(signatureSecurityControlReference + 1),
                continuation.TransportRequestsBeforeContinuation + 1,
                true,
                cancellationToken)
            .ConfigureAwait(false);
    }
}
