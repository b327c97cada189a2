/*
 * Reads securities portfolios with the HKWPD segment inside an open dialog and can also cancel a
 * pending TAN continuation by ending its dialog. ExecutePortfolioAsync checks the account, its UPD
 * authorization and the segment version, then hands a request context to SendPortfolioPageAsync.
 * Each answered page goes to ProcessPortfolioEvaluationAsync, which either requests the next page
 * with the bank's continuation token or calls EndPortfolioDialogAsync. A page that needs strong
 * customer authentication stops the chain and returns a TAN continuation instead. Every message is
 * signed with the current signature ID and goes through the shared FinTsDialogSession, so the ID
 * and the request count grow by one with each message sent.
 */
using FinTs.Core;
using FinTs.Diagnostics;
using FinTs.Protocol;
using FinTs.Security.PinTan;
using FinTs.Transport.Http;

namespace FinTs.Client;

public sealed partial class FinTsKnownAccessProbe
{
    /// <summary>
    /// Abandons a TAN continuation that this probe handed out earlier by sending a signed dialog
    /// end instead of a TAN. The result keeps the initialization status and capabilities stored in
    /// the continuation, uses the dialog-end evaluation as its dialog status, and reports the
    /// profile as completed without successful strong customer authentication.
    /// </summary>
    public async Task<FinTsKnownAccessProbeResult> CancelTanContinuationAsync(
        FinTsTanContinuation continuation,
        char[] pin,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(continuation);
        ArgumentNullException.ThrowIfNull(pin);
        // An empty PIN array is rejected here, before the continuation is consumed, so it can
        // still be used.
        if (pin.Length is 0)
        {
            throw new ArgumentException("PIN cannot be empty.", nameof(pin));
        }
        // The check compares object references, so a continuation from another probe is refused
        // even when its contents match.
        if (!ReferenceEquals(continuation.Owner, this))
        {
            throw new InvalidOperationException("The TAN continuation belongs to another probe instance.");
        }

        // The continuation is consumed and its SCA session cancelled before any message is built,
        // so both stay in effect if building, sending or decoding throws later.
        continuation.Consume();
        continuation.ScaSession.Cancel();
        // The dialog end uses the signature ID after the one stored in the continuation; checked
        // arithmetic throws rather than wrapping at long.MaxValue. Example: stored ID 7 gives 8
        // here and 9 as the profile's next ID.
        var signatureId = checked(continuation.InitialSignatureId + 1L);
        var options = continuation.Options;
        var dialogEndPlan = continuation.DialogSession.PrepareDialogEnd();
        var security = CreateSecurityContext(
            options,
            continuation.BankAccessProfile.SystemId,
            signatureId,
            continuation.TanMethod.SecurityFunction);
        using var request = FinTsPinTanEnvelopeBuilder.Build(
            dialogEndPlan.DialogId,
            dialogEndPlan.MessageNumber,
            security,
            [FinTsDialogEndCodec.Encode(
                new FinTsDialogEnd(3, dialogEndPlan.DialogId))],
            pin);
        // This log line shows that no TAN and no payment segment go out with the closing message.
        protocolLog(
            "APP TAN continuation cancelled; TAN=false; payment-segment=false; " +
            "dialog=closing");
        protocolLog(FinTsRedactedProtocolInspector.Inspect(
            "OUT",
            request.Bytes,
            DateTimeOffset.UtcNow).ToCopyableText());
        // The session records the dialog end as sent before the transport call, so it holds that
        // state even if the send fails.
        continuation.DialogSession.MarkDialogEndSent(dialogEndPlan);
        using var response = await transport
            .SendAsync(options.Endpoint, request.Bytes, cancellationToken)
            .ConfigureAwait(false);

        protocolLog(FinTsRedactedProtocolInspector.Inspect(
            "IN",
            response.Bytes,
            DateTimeOffset.UtcNow).ToCopyableText());
        var envelope = FinTsPinTanEnvelopeDecoder.Decode(response.Bytes);
        var decoded = new FinTsDecodedMessage(
            envelope.Header,
            envelope.BusinessSegments,
            envelope.Trailer);
        var evaluation = FinTsDialogEndResponseEvaluator.Evaluate(
            continuation.DialogSession,
            decoded);
        LogReturnCodes(evaluation.ReturnMessages);
        // The profile is marked completed with strong customer authentication not succeeded, and
        // its next signature ID is one past the ID just used.
        var finalProfile = continuation.BankAccessProfile.ApplyInitialization(
            parameterUpdate: null,
            selectedTanSecurityFunction: continuation.TanMethod.SecurityFunction,
            nextSignatureId: checked(signatureId + 1L),
            completed: true,
            strongCustomerAuthenticationSucceeded: false,
            receivedAt: DateTimeOffset.UtcNow);
        // The request count adds only the single dialog-end message to the requests sent before
        // the continuation was created. For a VOP payment continuation, the last argument reports
        // the decoupled authorization as rejected, otherwise it is null.
        return new FinTsKnownAccessProbeResult(
            continuation.InitializationStatus,
            evaluation.Status,
            continuation.CapabilityProfile,
            finalProfile,
            continuation.TransportRequestsBeforeContinuation + 1,
            false,
            null,
            false,
            null,
            null,
            null,
            null,
            0,
            null,
            null,
            0,
            false,
            false,
            null,
            false,
            false,
            null,
            null,
            null,
            null,
            continuation.Purpose == FinTsTanContinuationPurpose.VopPayment
                ? FinTsVopDecoupledAuthorizationState.Rejected : null);
    }

    /// <summary>
    /// Starts a portfolio read for a one-based account index into the UPD account list. Example:
    /// with three accounts, index 3 selects Accounts[2], while 0 or 4 throws.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> ExecutePortfolioAsync(
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile profile,
        FinTsDialogSession session,
        FinTsTanMethodCapability method,
        FinTsInitializationEvaluationStatus initializationStatus,
        FinTsCapabilityProfile capabilities,
        char[] pin,
        long signatureId,
        int accountIndex,
        CancellationToken cancellationToken)
    {
        if (accountIndex < 1 || accountIndex > capabilities.Accounts.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(accountIndex), "The account index is not present in UPD.");
        }

        var segmentCode = new SegmentCode("HKWPD");
        var account = capabilities.Accounts[accountIndex - 1];
        // Only an explicit NotAllowed blocks the request; any other authorization status goes
        // ahead and is logged below.
        if (account.GetAuthorization(segmentCode) is FinTsAuthorizationStatus.NotAllowed)
        {
            throw new InvalidOperationException("UPD does not authorize HKWPD for the selected account.");
        }

        // Versions 5 and 6 are offered, and the highest one the bank also advertises is used; null
        // means there is no overlap.
        var version = capabilities.SelectHighestMutualVersion(
            segmentCode,
            [5, 6]);
        if (version is null)
        {
            throw new InvalidOperationException("The bank does not advertise a supported HKWPD version.");
        }
        // SingleOrDefault throws if the bank lists more than one parameter set for the chosen
        // version, and the ?? throws if it lists none.
        FinTsPortfolioRetrievalCapability retrieval = capabilities.PortfolioRetrievals
            .SingleOrDefault(item => item.SegmentVersion == version!.Value)
            ?? throw new InvalidOperationException(
                $"The bank did not provide usable HIWPDS v{version.Value} parameters.");
        // The depot is addressed only by its national identifier, so an account without one cannot
        // be queried.
        var legacyAccount = account.Account.LegacyAccount
            ?? throw new InvalidOperationException("HKWPD requires the national depot identifier from UPD.");

        // The first page starts with no continuation token, zero completed pages and an empty
        // portfolio list. Whether a maximum entry count may be sent comes from the bank's
        // parameters.
        var requestContext = new FinTsPortfolioRequestContext(
            accountIndex,
            version.Value,
            legacyAccount,
            retrieval.SupportsMaximumEntries,
            null,
            null,
            0,
            []);
        protocolLog(
            $"APP portfolio request; account-index={accountIndex}; HKWPD=v{version.Value}; " +
            $"account-addressing=national; authorization={account.GetAuthorization(segmentCode)}");
        // With requestsBeforePage set to 1, the first page's result reports 2 requests.
        return await SendPortfolioPageAsync(
                options,
                profile,
                session,
                method,
                initializationStatus,
                capabilities,
                pin,
                signatureId,
                requestsBeforePage: 1,
                requestContext,
                strongCustomerAuthenticationCompleted: false,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Sends one HKWPD page and evaluates the answer. If strong customer authentication is
    /// required, it returns a continuation that holds the current request context. Otherwise it
    /// passes the evaluation on to the paging logic with the next signature ID.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> SendPortfolioPageAsync(
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile profile,
        FinTsDialogSession session,
        FinTsTanMethodCapability method,
        FinTsInitializationEvaluationStatus initializationStatus,
        FinTsCapabilityProfile capabilities,
        char[] pin,
        long signatureId,
        int requestsBeforePage,
        FinTsPortfolioRequestContext requestContext,
        bool strongCustomerAuthenticationCompleted,
        CancellationToken cancellationToken)
    {
        var segmentCode = new SegmentCode("HKWPD");
        // The PIN/TAN requirement decides whether HKTAN goes along with HKWPD.
        var requirement = capabilities.GetPinTanRequirement(segmentCode);
        var business = new List<FinTsEncodedSegment>
        {
            FinTsPortfolioRequestCodec.Encode(new FinTsPortfolioRequest(
                3,
                requestContext.SegmentVersion,
                requestContext.Depot,
                null,
                null,
                requestContext.SupportsMaximumEntries ? requestContext.MaximumEntries : null,
                requestContext.ContinuationToken)),
        };
        // Any requirement other than PinOnly adds HKTAN process step 4 for the HKWPD segment,
        // numbered directly after it.
        if (requirement is not FinTsPinTanRequirement.PinOnly)
        {
            business.Add(FinTsTanRequestCodec.Encode(new FinTsTanRequest(
                4,
                method.HitansVersion,
                FinTsTanProcess.Step4,
                segmentCode)));
        }
        protocolLog(
            $"APP portfolio PIN/TAN requirement={requirement}; " +
            $"HKTAN-included={(requirement is not FinTsPinTanRequirement.PinOnly).ToString().ToLowerInvariant()}");
        var security = CreateSecurityContext(
            options,
            profile.SystemId,
            signatureId,
            method.SecurityFunction);
        // Page messages use the session's current dialog ID and next message number; the session
        // is updated from the response header further down.
        using var request = FinTsPinTanEnvelopeBuilder.Build(
            session.DialogId,
            session.NextMessageNumber,
            security,
            business,
            pin);
        protocolLog(FinTsRedactedProtocolInspector.Inspect(
            "OUT",
            request.Bytes,
            DateTimeOffset.UtcNow).ToCopyableText());
        using var response = await transport
            .SendAsync(options.Endpoint, request.Bytes, cancellationToken)
            .ConfigureAwait(false);
        protocolLog(FinTsRedactedProtocolInspector.Inspect(
            "IN",
            response.Bytes,
            DateTimeOffset.UtcNow).ToCopyableText());
        var envelope = FinTsPinTanEnvelopeDecoder.Decode(response.Bytes);
        var decoded = new FinTsDecodedMessage(
            envelope.Header,
            envelope.BusinessSegments,
            envelope.Trailer);
        // Segment shapes are logged before evaluation, so they appear even if evaluation or
        // identity checking throws.
        LogContinuationSegmentShapes(decoded);
        var evaluation = FinTsPortfolioResponseEvaluator.Evaluate(decoded);
        LogReturnCodes(evaluation.ReturnMessages);
        // Every returned portfolio must belong to the requested depot; a mismatch throws before
        // the session or profile is updated.
        ValidatePortfolioIdentity(requestContext.Depot, evaluation.Portfolios);
        // The profile stays not completed because the dialog is still open; its next signature ID
        // is one past the ID this page used.
        var finalProfile = profile.ApplyInitialization(
            parameterUpdate: null,
            selectedTanSecurityFunction: method.SecurityFunction,
            nextSignatureId: checked(signatureId + 1L),
            completed: false,
            strongCustomerAuthenticationSucceeded: strongCustomerAuthenticationCompleted,
            receivedAt: DateTimeOffset.UtcNow);
        // The request count includes this page. Example: the first page arrives with 1 and leaves
        // with 2.
        var requestsCompleted = checked(requestsBeforePage + 1);
        if (evaluation.Status is FinTsPortfolioEvaluationStatus.StrongCustomerAuthenticationRequired)
        {
            // The dialog ID and message number from the response are applied before the
            // continuation is created, so a resumed dialog carries on from this response.
            session.ApplyAuthenticatedMessageResult(
                decoded.Header.DialogId,
                decoded.Header.MessageNumber);
            var continuation = CreateTanContinuation(
                options,
                finalProfile,
                session,
                method,
                initializationStatus,
                capabilities,
                signatureId,
                decoded,
                FinTsTanContinuationPurpose.Portfolio,
                requestsCompleted,
                portfolioRequestContext: requestContext);
            // The portfolios and page count come from the context, so they cover only earlier
            // pages; this page is not merged in.
            return new FinTsKnownAccessProbeResult(
                initializationStatus,
                null,
                capabilities,
                finalProfile,
                requestsCompleted,
                true,
                continuation,
                strongCustomerAuthenticationCompleted,
                null,
                null,
                null,
                null,
                0,
                evaluation.Status,
                requestContext.Portfolios,
                requestContext.PagesCompleted);
        }
        session.ApplyAuthenticatedMessageResult(
            decoded.Header.DialogId,
            decoded.Header.MessageNumber);
        // The next message must use a fresh signature ID, so the ID just used is incremented here.
        return await ProcessPortfolioEvaluationAsync(
                options,
                finalProfile,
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
    /// Merges this page into the collected portfolios and decides whether to fetch another page or
    /// end the dialog.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> ProcessPortfolioEvaluationAsync(
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile profile,
        FinTsDialogSession session,
        FinTsTanMethodCapability method,
        FinTsInitializationEvaluationStatus initializationStatus,
        FinTsCapabilityProfile capabilities,
        FinTsPortfolioEvaluation evaluation,
        FinTsPortfolioRequestContext requestContext,
        char[] pin,
        long signatureId,
        int requestsBeforeNextAction,
        bool strongCustomerAuthenticationCompleted,
        CancellationToken cancellationToken)
    {
        FinTsPortfolioSummary[] portfolios = MergePortfolioPages(
            requestContext.Portfolios,
            evaluation.Portfolios);
        // A page answered with "strong customer authentication required" is not counted; every
        // other status adds one page.
        var pages = checked(requestContext.PagesCompleted +
            (evaluation.Status is FinTsPortfolioEvaluationStatus.StrongCustomerAuthenticationRequired ? 0 : 1));
        // Another page is requested only while the bank reports Partial, sends a continuation
        // token and fewer than 10 pages are done. Example: after the tenth page pages equals 10,
        // so the dialog ends even if a token was sent.
        if (evaluation.Status is FinTsPortfolioEvaluationStatus.Partial &&
            evaluation.ContinuationToken is not null &&
            pages < 10)
        {
            protocolLog(
                $"APP portfolio continuation; completed-pages={pages}; " +
                "continuation-token-present=true; local-page-limit=10");
            return await SendPortfolioPageAsync(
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
                        PagesCompleted = pages,
                        Portfolios = portfolios,
                    },
                    strongCustomerAuthenticationCompleted,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        // Here a Partial status means either the token was missing or the local limit was reached,
        // and the same log line covers both cases.
        if (evaluation.Status is FinTsPortfolioEvaluationStatus.Partial)
        {
            protocolLog(
                $"APP portfolio continuation stopped; completed-pages={pages}; " +
                "local-page-limit=10");
        }
        return await EndPortfolioDialogAsync(
                options,
                profile,
                session,
                method,
                initializationStatus,
                capabilities,
                evaluation.Status,
                portfolios,
                pages,
                pin,
                signatureId,
                requestsBeforeNextAction,
                strongCustomerAuthenticationCompleted,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Closes the portfolio dialog with a signed dialog end and returns the portfolios that were
    /// collected. The portfolio status is reported separately from the dialog-end status.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> EndPortfolioDialogAsync(
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile profile,
        FinTsDialogSession session,
        FinTsTanMethodCapability method,
        FinTsInitializationEvaluationStatus initializationStatus,
        FinTsCapabilityProfile capabilities,
        FinTsPortfolioEvaluationStatus status,
        IReadOnlyList<FinTsPortfolioSummary> portfolios,
        int pages,
        char[] pin,
        long signatureId,
        int requestsBeforeEnd,
        bool strongCustomerAuthenticationCompleted,
        CancellationToken cancellationToken)
    {
        var dialogEndPlan = session.PrepareDialogEnd();
        var security = CreateSecurityContext(
            options,
            profile.SystemId,
            signatureId,
            method.SecurityFunction);
        using var request = FinTsPinTanEnvelopeBuilder.Build(
            dialogEndPlan.DialogId,
            dialogEndPlan.MessageNumber,
            security,
            [FinTsDialogEndCodec.Encode(
                new FinTsDialogEnd(3, dialogEndPlan.DialogId))],
            pin);
        protocolLog(FinTsRedactedProtocolInspector.Inspect(
            "OUT",
            request.Bytes,
            DateTimeOffset.UtcNow).ToCopyableText());
        // The end is marked as sent before the transport call, the same order
        // CancelTanContinuationAsync uses.
        session.MarkDialogEndSent(dialogEndPlan);
        using var response = await transport
            .SendAsync(options.Endpoint, request.Bytes, cancellationToken)
            .ConfigureAwait(false);
        protocolLog(FinTsRedactedProtocolInspector.Inspect(
            "IN",
            response.Bytes,
            DateTimeOffset.UtcNow).ToCopyableText());
        var envelope = FinTsPinTanEnvelopeDecoder.Decode(response.Bytes);
        var decoded = new FinTsDecodedMessage(
            envelope.Header,
            envelope.BusinessSegments,
            envelope.Trailer);
        var evaluation = FinTsDialogEndResponseEvaluator.Evaluate(session, decoded);
        LogReturnCodes(evaluation.ReturnMessages);
        // Completed is true because the dialog is closed; the SCA flag is passed through unchanged
        // from the page requests.
        var finalProfile = profile.ApplyInitialization(
            parameterUpdate: null,
            selectedTanSecurityFunction: method.SecurityFunction,
            nextSignatureId: checked(signatureId + 1L),
            completed: true,
            strongCustomerAuthenticationSucceeded: strongCustomerAuthenticationCompleted,
            receivedAt: DateTimeOffset.UtcNow);
        // The request count adds one for the dialog-end message to the count after the last page.
        return new FinTsKnownAccessProbeResult(
            initializationStatus,
            evaluation.Status,
            capabilities,
            finalProfile,
            requestsBeforeEnd + 1,
            false,
            null,
            strongCustomerAuthenticationCompleted,
            null,
            null,
            null,
            null,
            0,
            status,
            portfolios,
            pages);
    }

    /// <summary>
    /// Checks that each portfolio names the requested depot after both numbers are normalized. An
    /// empty list passes, and the first missing or differing depot throws InvalidDataException.
    /// </summary>
    private static void ValidatePortfolioIdentity(
        FinTsLegacyAccountIdentifier requestedDepot,
        IReadOnlyList<FinTsPortfolioSummary> portfolios)
    {
        var requested = NormalizeAccountNumber(requestedDepot.AccountNumber);
        foreach (var portfolio in portfolios)
        {
            // A blank depot field is rejected rather than skipped, so no portfolio with an unknown
            // owner gets through.
            if (string.IsNullOrWhiteSpace(portfolio.DepotAccount))
            {
                throw new InvalidDataException(
                    "MT535 does not identify the requested depot account.");
            }
            var depot = NormalizeAccountNumber(portfolio.DepotAccount);
            // The normalized numbers are compared ordinally, so they must match exactly character
            // for character.
            if (!string.Equals(requested, depot, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "MT535 belongs to a different depot account.");
            }
        }
    }
}
