/*
 * Fetches account statements page by page inside an open FinTS PIN/TAN dialog, first as CAMT
 * through HKCAZ and, when a successful CAMT reply holds no statements and fallback is allowed, as
 * MT940 through HKKAZ. Each send method builds a signed request with a step-4 HKTAN segment, logs
 * redacted traffic, decodes and evaluates the reply, and advances the dialog session. It then
 * either returns a TAN continuation or hands the evaluation to its process method. The process
 * methods gather statements and recurse into the send method while the bank reports a partial
 * result with a continuation token, up to ten pages. Otherwise they finish through
 * EndStatementDialogAsync. Signature id and request count grow by one per page.
 */
using FinTs.Core;
using FinTs.Diagnostics;
using FinTs.Protocol;
using FinTs.Security.PinTan;

namespace FinTs.Client;

public sealed partial class FinTsKnownAccessProbe
{
    /// <summary>
    /// Sends one CAMT page and routes the reply. The given signatureId signs this message, and
    /// later steps get signatureId + 1 with a profile updated to that value, so a chain of pages
    /// uses consecutive ids, e.g. 41, 42, 43. requestsBeforePage counts messages already sent and
    /// grows by one per page.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> SendStatementPageAsync(
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile profile,
        FinTsDialogSession session,
        FinTsTanMethodCapability method,
        FinTsInitializationEvaluationStatus initializationStatus,
        FinTsCapabilityProfile capabilities,
        char[] pin,
        long signatureId,
        int requestsBeforePage,
        FinTsCamtStatementRequestContext requestContext,
        bool strongCustomerAuthenticationCompleted,
        CancellationToken cancellationToken)
    {
        // Segment number 3 is the CAMT request and 4 the HKTAN after it, matching the array order
        // below. Maximum entries is sent only when the context says the bank supports it;
        // otherwise the field is null.
        var camtRequest = new FinTsCamtStatementRequest(
            3,
            requestContext.Account,
            [requestContext.Format],
            false,
            requestContext.FromDate,
            requestContext.ToDate,
            requestContext.SupportsMaximumEntries ? requestContext.MaximumEntries : null,
            requestContext.ContinuationToken);
        // The step-4 HKTAN names HKCAZ as the business segment it accompanies.
        var segments = new[]
        {
            FinTsCamtStatementRequestCodec.Encode(camtRequest),
            FinTsTanRequestCodec.Encode(new FinTsTanRequest(
                4,
                method.HitansVersion,
                FinTsTanProcess.Step4,
                new SegmentCode("HKCAZ"))),
        };
        // The security context is built from the profile's system id and the current signature id.
        var security = CreateSecurityContext(
            options,
            profile.SystemId,
            signatureId,
            method.SecurityFunction);

        using FinTsSensitiveBuffer request =
            FinTsPinTanEnvelopeBuilder.Build(
                session.DialogId,
                session.NextMessageNumber,
                security,
                segments,
                pin);
        // Only redacted inspector text is logged, since the request is built with the PIN. The
        // request and response buffers are using declarations, so they stay undisposed until this
        // method returns, which includes the awaited work for every later page.
        protocolLog(FinTsRedactedProtocolInspector.Inspect("OUT", request.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        using FinTsSensitiveBuffer response =
            await transport.SendAsync(
                    options.Endpoint,
                    request.Bytes,
                    cancellationToken)
                .ConfigureAwait(false);
        protocolLog(FinTsRedactedProtocolInspector.Inspect("IN", response.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        var envelope = FinTsPinTanEnvelopeDecoder.Decode(response.Bytes);
        // Only header, business segments and trailer are kept for evaluation, continuation and
        // session updates.
        var decoded = new FinTsDecodedMessage(
            envelope.Header,
            envelope.BusinessSegments,
            envelope.Trailer);
        LogContinuationSegmentShapes(decoded);
        var evaluation = FinTsCamtStatementResponseEvaluator.Evaluate(decoded);
        // Return codes are logged before the status is branched on, so they appear even when a TAN
        // is required.
        LogReturnCodes(evaluation.ReturnMessages, null);
        // Computed before branching so the TAN continuation and any further pages share one
        // profile carrying the next signature id; checked makes an id at long.MaxValue throw
        // OverflowException instead of wrapping.
        var secured = profile.ApplyInitialization(
            null,
            method.SecurityFunction,
            checked(signatureId + 1L),
            false,
            strongCustomerAuthenticationCompleted,
            DateTimeOffset.UtcNow);
        var requestsCompleted = checked(requestsBeforePage + 1);
        // The bank wants a TAN before releasing this page. The result reports only statements and
        // page count gathered before this page, while the continuation keeps the full CAMT
        // context, including its token. CreateTanContinuation receives the unincremented
        // signatureId.
        if (evaluation.Status == FinTsCamtStatementEvaluationStatus.StrongCustomerAuthenticationRequired)
        {
            // The session must follow the reply's dialog id and message number before a
            // continuation is built from it.
            session.ApplyAuthenticatedMessageResult(
                decoded.Header.DialogId,
                decoded.Header.MessageNumber);
            var tanContinuation = CreateTanContinuation(
                options,
                secured,
                session,
                method,
                initializationStatus,
                capabilities,
                signatureId,
                decoded,
                FinTsTanContinuationPurpose.Statement,
                requestsCompleted,
                statementContext: requestContext);
            return new FinTsKnownAccessProbeResult(
                initializationStatus,
                null,
                capabilities,
                secured,
                requestsCompleted,
                true,
                tanContinuation,
                strongCustomerAuthenticationCompleted,
                StatementStatus: evaluation.Status,
                Statements: requestContext.Statements,
                StatementPages: requestContext.PagesCompleted);
        }

        // Must run before the next page is built, because SendStatementPageAsync reads
        // session.DialogId and session.NextMessageNumber for its envelope.
        session.ApplyAuthenticatedMessageResult(
            decoded.Header.DialogId,
            decoded.Header.MessageNumber);
        return await ProcessStatementEvaluationAsync(
                options,
                secured,
                session,
                method,
                initializationStatus,
                capabilities,
                evaluation,
                requestContext,
                pin,
                checked(signatureId + 1L),
                requestsCompleted,
                strongCustomerAuthenticationCompleted,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Decides what follows a CAMT page: another page, an MT940 fallback, or ending the dialog.
    /// Example: a context with 2 pages done and a Partial reply with a token gives pagesCompleted 3
    /// and a fourth request.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> ProcessStatementEvaluationAsync(
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile profile,
        FinTsDialogSession session,
        FinTsTanMethodCapability method,
        FinTsInitializationEvaluationStatus initializationStatus,
        FinTsCapabilityProfile capabilities,
        FinTsCamtStatementEvaluation evaluation,
        FinTsCamtStatementRequestContext requestContext,
        char[] pin,
        long signatureId,
        int requestsBeforeNextAction,
        bool strongCustomerAuthenticationCompleted,
        CancellationToken cancellationToken)
    {
        // Earlier pages come first, then this page's statements, keeping bank order across pages.
        var statements = requestContext.Statements
            .Concat(evaluation.Statements)
            .ToArray();
        // A TAN-required reply adds no page; any other status counts one, so 2 done plus Succeeded
        // gives 3.
        var pagesCompleted = checked(requestContext.PagesCompleted +
            (evaluation.Status == FinTsCamtStatementEvaluationStatus.StrongCustomerAuthenticationRequired
                ? 0
                : 1));
        // Paging needs all three: Partial status, a token and fewer than ten pages. After the
        // ninth page 9 < 10 sends a tenth; after the tenth, 10 < 10 fails and paging stops,
        // bounding the recursion depth.
        if (evaluation.Status ==
                FinTsCamtStatementEvaluationStatus.Partial &&
            evaluation.ContinuationToken is not null &&
            pagesCompleted < 10)
        {
            protocolLog(
                "APP statement continuation; completed-pages=" +
                pagesCompleted +
                "; continuation-token-present=true; local-page-limit=10");
            return await SendStatementPageAsync(
                    options,
                    profile,
                    session,
                    method,
                    initializationStatus,
                    capabilities,
                    pin,
                    signatureId,
                    requestsBeforeNextAction,
                    requestContext with
                    {
                        ContinuationToken = evaluation.ContinuationToken,
                        PagesCompleted = pagesCompleted,
                        Statements = statements,
                    },
                    strongCustomerAuthenticationCompleted,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Reached for a Partial reply when there is no token or the ten-page limit is hit; the log
        // text names the limit in both cases.
        if (evaluation.Status ==
            FinTsCamtStatementEvaluationStatus.Partial)
        {
            protocolLog(
                "APP statement continuation stopped; completed-pages=" +
                pagesCompleted +
                "; local-page-limit=10");
        }

        // Fallback happens only on a Succeeded status with no statement entries at all, counted as
        // statements rather than transactions, when the context allows it and the bank advertises
        // a usable MT940 version.
        if (evaluation.Status == FinTsCamtStatementEvaluationStatus.Succeeded &&
            statements.Length == 0 &&
            requestContext.AllowMt940Fallback &&
            TryCreateMt940FallbackContext(
                capabilities,
                requestContext,
                out var fallbackContext))
        {
            protocolLog(
                "APP statement fallback; reason=camt-no-entries; from=HKCAZ-v1; " +
                $"to=HKKAZ-v{fallbackContext.SegmentVersion}; bank-advertised=true");
            // The MT940 chain starts from a fresh context with zero pages, so the CAMT page count
            // is dropped; signatureId here is already the incremented value from the caller.
            return await SendMt940StatementPageAsync(
                    options,
                    profile,
                    session,
                    method,
                    initializationStatus,
                    capabilities,
                    pin,
                    signatureId,
                    requestsBeforeNextAction,
                    fallbackContext,
                    strongCustomerAuthenticationCompleted,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Every other outcome, including stopped paging and failures, ends the dialog with the
        // gathered statements and page count.
        return await EndStatementDialogAsync(
                options,
                profile,
                session,
                method,
                initializationStatus,
                capabilities,
                evaluation.Status,
                statements,
                pagesCompleted,
                pin,
                signatureId,
                requestsBeforeNextAction,
                strongCustomerAuthenticationCompleted,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Builds an MT940 request context from a CAMT one, returning false with a null context when
    /// the bank offers no HKKAZ version in 4..7, forbids HKKAZ for the account, or the needed
    /// account form is missing.
    /// </summary>
    private static bool TryCreateMt940FallbackContext(
        FinTsCapabilityProfile capabilities,
        FinTsCamtStatementRequestContext camtContext,
        out FinTsMt940StatementRequestContext context)
    {
        // Picks the highest advertised version in range: offers of 5, 6 and 8 leave 5 and 6, and 6
        // is chosen.
        var fallback = capabilities.GetStatementRetrievals(
                FinTsStatementFormat.Mt940)
            .Where(item => item.SegmentVersion is >= 4 and <= 7)
            .OrderByDescending(item => item.SegmentVersion)
            .FirstOrDefault();
        if (fallback is null)
        {
            context = null!;
            return false;
        }

        // AccountIndex is one-based here, so index 1 reads Accounts[0].
        var accountCapability = capabilities.Accounts[camtContext.AccountIndex - 1];
        // Only an explicit NotAllowed blocks fallback; any other authorization status lets it
        // proceed.
        if (accountCapability.GetAuthorization(new SegmentCode("HKKAZ")) ==
            FinTsAuthorizationStatus.NotAllowed)
        {
            context = null!;
            return false;
        }

        // Version 7 reuses the CAMT account reference for international addressing; lower versions
        // use a reference holding only the account's legacy form.
        var account = fallback.SegmentVersion == 7
            ? camtContext.Account
            : new FinTsBalanceAccountReference(
                accountCapability.Account.LegacyAccount, null, null);
        // Fails when the chosen version cannot be addressed: below 7 without a legacy account, or
        // 7 without an international account.
        if ((fallback.SegmentVersion < 7 && account.LegacyAccount is null) ||
            (fallback.SegmentVersion == 7 && !account.HasInternationalAccount))
        {
            context = null!;
            return false;
        }

        // Maximum entries and token start null, with zero pages and no statements, so the first
        // HKKAZ page asks from the beginning of the period.
        context = new FinTsMt940StatementRequestContext(
            camtContext.AccountIndex,
            fallback.SegmentVersion,
            account,
            camtContext.FromDate,
            camtContext.ToDate,
            fallback.SupportsMaximumEntries,
            null,
            null,
            0,
            Array.Empty<FinTsCamtStatementSummary>());
        return true;
    }

    /// <summary>
    /// Mirrors SendStatementPageAsync for HKKAZ, adding a request log line and filling missing
    /// transaction currencies from the account before the reply is used.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> SendMt940StatementPageAsync(
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile profile,
        FinTsDialogSession session,
        FinTsTanMethodCapability method,
        FinTsInitializationEvaluationStatus initializationStatus,
        FinTsCapabilityProfile capabilities,
        char[] pin,
        long signatureId,
        int requestsBeforePage,
        FinTsMt940StatementRequestContext requestContext,
        bool strongCustomerAuthenticationCompleted,
        CancellationToken cancellationToken)
    {
        // Segment numbers 3 and 4 again match array order; the HKKAZ version comes from the
        // fallback context.
        var statementRequest = new FinTsMt940StatementRequest(
            3,
            requestContext.SegmentVersion,
            requestContext.Account,
            false,
            requestContext.FromDate,
            requestContext.ToDate,
            requestContext.SupportsMaximumEntries
                ? requestContext.MaximumEntries
                : null,
            requestContext.ContinuationToken);
        var segments = new[]
        {
            FinTsMt940StatementRequestCodec.Encode(statementRequest),
            FinTsTanRequestCodec.Encode(new FinTsTanRequest(
                4,
                method.HitansVersion,
                FinTsTanProcess.Step4,
                new SegmentCode("HKKAZ"))),
        };
        // The authorization is looked up again with the one-based index so the log shows what
        // allowed the request.
        protocolLog(
            $"APP MT940 statement request; account-index={requestContext.AccountIndex}; " +
            $"HKKAZ=v{requestContext.SegmentVersion}; period={
                FormatStatementPeriod(requestContext.FromDate, requestContext.ToDate)}; " +
            $"account-addressing={
                (requestContext.SegmentVersion == 7 ? "international" : "national")}; " +
            $"authorization={capabilities.Accounts[requestContext.AccountIndex - 1].GetAuthorization(new SegmentCode("HKKAZ"))}");
        var security = CreateSecurityContext(
            options,
            profile.SystemId,
            signatureId,
            method.SecurityFunction);
        using FinTsSensitiveBuffer request =
            FinTsPinTanEnvelopeBuilder.Build(
                session.DialogId,
                session.NextMessageNumber,
                security,
                segments,
                pin);
        protocolLog(FinTsRedactedProtocolInspector.Inspect(
                "OUT",
                request.Bytes,
                DateTimeOffset.UtcNow)
            .ToCopyableText());
        using FinTsSensitiveBuffer response =
            await transport.SendAsync(
                    options.Endpoint,
                    request.Bytes,
                    cancellationToken)
                .ConfigureAwait(false);
        protocolLog(FinTsRedactedProtocolInspector.Inspect(
                "IN",
                response.Bytes,
                DateTimeOffset.UtcNow)
            .ToCopyableText());
        var envelope = FinTsPinTanEnvelopeDecoder.Decode(response.Bytes);
        var decoded = new FinTsDecodedMessage(
            envelope.Header,
            envelope.BusinessSegments,
            envelope.Trailer);
        LogContinuationSegmentShapes(decoded);
        var evaluation = FinTsMt940StatementResponseEvaluator.Evaluate(decoded);
        LogReturnCodes(evaluation.ReturnMessages, null);
        // Currency comes from the account capability, because MT940 transactions may lack one.
        evaluation = ApplyStatementCurrency(
            evaluation,
            capabilities.Accounts[requestContext.AccountIndex - 1]
                .Account.Currency);
        var secured = profile.ApplyInitialization(
            null,
            method.SecurityFunction,
            checked(signatureId + 1L),
            false,
            strongCustomerAuthenticationCompleted,
            DateTimeOffset.UtcNow);
        var requestsCompleted = checked(requestsBeforePage + 1);
        // Same TAN branch as for CAMT, but the continuation is tagged as MT940 and carries the
        // MT940 context.
        if (evaluation.Status ==
            FinTsCamtStatementEvaluationStatus.StrongCustomerAuthenticationRequired)
        {
            session.ApplyAuthenticatedMessageResult(
                decoded.Header.DialogId,
                decoded.Header.MessageNumber);
            var tanContinuation = CreateTanContinuation(
                options,
                secured,
                session,
                method,
                initializationStatus,
                capabilities,
                signatureId,
                decoded,
                FinTsTanContinuationPurpose.Mt940Statement,
                requestsCompleted,
                mt940StatementContext: requestContext);
            return new FinTsKnownAccessProbeResult(
                initializationStatus,
                null,
                capabilities,
                secured,
                requestsCompleted,
                true,
                tanContinuation,
                strongCustomerAuthenticationCompleted,
                StatementStatus: evaluation.Status,
                Statements: requestContext.Statements,
                StatementPages: requestContext.PagesCompleted);
        }

        // Must run before the next page reads the session's dialog id and message number.
        session.ApplyAuthenticatedMessageResult(
            decoded.Header.DialogId,
            decoded.Header.MessageNumber);
        return await ProcessMt940StatementEvaluationAsync(
                options,
                secured,
                session,
                method,
                initializationStatus,
                capabilities,
                evaluation,
                requestContext,
                pin,
                checked(signatureId + 1L),
                requestsCompleted,
                strongCustomerAuthenticationCompleted,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Like ProcessStatementEvaluationAsync but with no further fallback: MT940 pages either
    /// continue or end the dialog.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> ProcessMt940StatementEvaluationAsync(
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile profile,
        FinTsDialogSession session,
        FinTsTanMethodCapability method,
        FinTsInitializationEvaluationStatus initializationStatus,
        FinTsCapabilityProfile capabilities,
        FinTsCamtStatementEvaluation evaluation,
        FinTsMt940StatementRequestContext requestContext,
        char[] pin,
        long signatureId,
        int requestsBeforeNextAction,
        bool strongCustomerAuthenticationCompleted,
        CancellationToken cancellationToken)
    {
        var statements = requestContext.Statements
            .Concat(evaluation.Statements)
            .ToArray();
        // Always counts one page, even for a TAN-required status, unlike the CAMT path.
        var pagesCompleted = checked(requestContext.PagesCompleted + 1);
        // The same ten-page limit applies, counted from zero at the start of the MT940 chain.
        if (evaluation.Status ==
                FinTsCamtStatementEvaluationStatus.Partial &&
            evaluation.ContinuationToken is not null &&
            pagesCompleted < 10)
        {
            protocolLog(
                "APP MT940 statement continuation; completed-pages=" +
                pagesCompleted +
                "; continuation-token-present=true; local-page-limit=10");
            return await SendMt940StatementPageAsync(
                    options,
                    profile,
                    session,
                    method,
                    initializationStatus,
                    capabilities,
                    pin,
                    signatureId,
                    requestsBeforeNextAction,
                    requestContext with
                    {
                        ContinuationToken = evaluation.ContinuationToken,
                        PagesCompleted = pagesCompleted,
                        Statements = statements,
                    },
                    strongCustomerAuthenticationCompleted,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        if (evaluation.Status ==
            FinTsCamtStatementEvaluationStatus.Partial)
        {
            protocolLog(
                "APP MT940 statement continuation stopped; completed-pages=" +
                pagesCompleted +
                "; local-page-limit=10");
        }

        // Ends the dialog with the MT940 statements only; the CAMT chain that triggered fallback
        // held none.
        return await EndStatementDialogAsync(
                options,
                profile,
                session,
                method,
                initializationStatus,
                capabilities,
                evaluation.Status,
                statements,
                pagesCompleted,
                pin,
                signatureId,
                requestsBeforeNextAction,
                strongCustomerAuthenticationCompleted,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Fills a missing transaction currency with the account currency; existing currencies are
    /// never overwritten.
    /// </summary>
    private static FinTsCamtStatementEvaluation ApplyStatementCurrency(
        FinTsCamtStatementEvaluation evaluation,
        string currency)
    {
        // A null, empty or whitespace currency leaves the evaluation unchanged.
        if (string.IsNullOrWhiteSpace(currency))
        {
            return evaluation;
        }

        // A statement whose Transactions is null gets an empty array. Example: with currency EUR,
        // transactions with null and USD end as EUR and USD.
        var statements = evaluation.Statements
            .Select(statement => statement with
            {
                Transactions = (statement.Transactions ??
                        Array.Empty<FinTsCamtTransaction>())
                    .Select(transaction => transaction.Currency is null
                        ? transaction with { Currency = currency }
                        : transaction)
                    .ToArray(),
            })
            .ToArray();
        // Only Statements change; status, token and return messages carry over.
        return evaluation with { Statements = statements };
    }
}
