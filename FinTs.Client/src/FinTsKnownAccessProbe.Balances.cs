/*
 * Runs balance (HKSAL) and statement (HKCAZ with CAMT.052) requests inside a PIN/TAN dialog that
 * the session already holds, and merges paged depot summaries. ExecuteBalanceAsync checks the
 * account, signs and sends HKSAL together with an HKTAN, then decodes and evaluates the reply. If
 * strong authentication is needed, it returns a TAN continuation. Otherwise it hands off to
 * EndBalanceDialogAsync, which either keeps the dialog for a payment or sends the dialog end.
 * ExecuteStatementsAsync validates the query and passes the first page to SendStatementPageAsync.
 * The session's dialog ID and message numbers, and the signature ID that rises by one for each
 * signed message, tie the steps together.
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
    /// Folds depot summaries from earlier pages and the current page into a single summary. For
    /// example, suppose page A has a statement total of 100 and page B has a non-statement value of
    /// 90. The merged TotalValue is 100 and is flagged as a statement total. If no page carries a
    /// statement total, the last non-null TotalValue wins and the flag is false. Positions are
    /// concatenated in page order.
    /// </summary>
    private static FinTsPortfolioSummary[] MergePortfolioPages(
        IReadOnlyList<FinTsPortfolioSummary> completedPages,
        IReadOnlyList<FinTsPortfolioSummary> currentPage)
    {
        FinTsPortfolioSummary[] merged = completedPages.Concat(currentPage).ToArray();
        // Zero or one summary is returned unchanged, so empty input gives an empty array and a
        // single page is never rebuilt.
        if (merged.Length <= 1)
        {
            return merged;
        }

        FinTsPortfolioSummary? statementTotalSummary = merged.LastOrDefault(static item =>
            item.TotalValueIsStatementTotal && item.TotalValue is not null);
        FinTsPortfolioSummary? totalSummary = statementTotalSummary
            ?? merged.LastOrDefault(static item => item.TotalValue is not null);
        // HasHoldings is true if any page says true and false only if every page says false. A mix
        // of false and null yields null.
        bool? hasHoldings = merged.Any(static item => item.HasHoldings == true)
            ? true
            : merged.All(static item => item.HasHoldings == false)
                ? false
                : null;
        return
        [
            new FinTsPortfolioSummary(
                DepotAccount: merged.Select(static item => item.DepotAccount)
                    .FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value)),
                StatementDate: merged.Select(static item => item.StatementDate)
                    .Where(static value => value.HasValue)
                    .Max(),
                HasHoldings: hasHoldings,
                TotalValue: totalSummary?.TotalValue,
                Positions: merged.SelectMany(static item => item.Positions).ToArray(),
                TotalValueIsStatementTotal: statementTotalSummary is not null)
        ];
    }

    /// <summary>
    /// Keeps only letters and digits, then drops leading zeros. For example, "00-12 34" becomes
    /// "1234". Input that is all zeros or has no alphanumerics becomes "0", so the result is never
    /// empty.
    /// </summary>
    private static string NormalizeAccountNumber(string value)
    {
        string normalized = new(value.Where(char.IsLetterOrDigit).ToArray());
        return normalized.TrimStart('0') is { Length: > 0 } withoutLeadingZeros
            ? withoutLeadingZeros
            : "0";
    }

    private async Task<FinTsKnownAccessProbeResult> ExecuteBalanceAsync(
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
        // accountIndex is 1-based into the UPD account list, so 1 selects Accounts[0].
        if (accountIndex < 1 || accountIndex > capabilities.Accounts.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(accountIndex), "The account index is not present in UPD.");
        }

        // Offers versions 5 to 8 and takes the highest one the bank also advertises. A null
        // result, meaning no shared version, becomes an exception before anything is sent.
        int balanceInformationSegmentVersion = capabilities.SelectHighestMutualVersion(
            new SegmentCode("HKSAL"),
            [5, 6, 7, 8])
            ?? throw new InvalidOperationException("The bank does not advertise a supported HKSAL version.");

        FinTsAccountCapability selectedAccount = capabilities.Accounts[accountIndex - 1];
        // Only an explicit NotAllowed blocks the request; any other authorization status lets it
        // proceed.
        if (selectedAccount.GetAuthorization(new SegmentCode("HKSAL"))
            == FinTsAuthorizationStatus.NotAllowed)
        {
            throw new InvalidOperationException("UPD does not authorize HKSAL for the selected account.");
        }

        // International addressing needs both the account IBAN and a BIC from the options; if
        // either is blank, only the legacy account is sent. The legacy account is passed in both
        // cases.
        bool hasInternationalAddressing = !string.IsNullOrWhiteSpace(selectedAccount.Account.Iban)
            && !string.IsNullOrWhiteSpace(options.Bic);
        FinTsBalanceAccountReference accountReference = new(
            selectedAccount.Account.LegacyAccount,
            hasInternationalAddressing ? selectedAccount.Account.Iban : null,
            hasInternationalAddressing ? options.Bic : null);
        protocolLog(
            $"APP balance request; account-index={accountIndex}; " +
            $"HKSAL=v{balanceInformationSegmentVersion}; " +
            $"account-addressing={(hasInternationalAddressing ? "international" : "national")}; " +
            $"authorization={selectedAccount.GetAuthorization(new SegmentCode("HKSAL"))}");

        // The HKTAN segment names HKSAL as its order segment and uses the TAN method's HITANS
        // version, so the bank can require strong authentication for this balance order.
        FinTsEncodedSegment[] businessSegments =
        [
            FinTsBalanceRequestCodec.Encode(new FinTsBalanceRequest(
                SegmentNumber: 3,
                SegmentVersion: balanceInformationSegmentVersion,
                Account: accountReference,
                AllAccounts: false,
                MaximumEntries: null,
                ContinuationToken: null)),
            FinTsTanRequestCodec.Encode(new FinTsTanRequest(
                segmentNumber: 4,
                segmentVersion: method.HitansVersion,
                process: FinTsTanProcess.Step4,
                orderSegmentCode: new SegmentCode("HKSAL")))
        ];

        // The request is signed with the current signatureId; every later signed message in this
        // flow uses signatureId + 1.
        FinTsPinTanSecurityContext security = CreateSecurityContext(
            options,
            profile.SystemId,
            signatureId,
            method.SecurityFunction);
        using FinTsSensitiveBuffer request = FinTsPinTanEnvelopeBuilder.Build(
            dialogId: session.DialogId,
            messageNumber: session.NextMessageNumber,
            security: security,
            businessSegments: businessSegments,
            pin: pin);
        // Request and response are logged only through the redacting inspector, before sending and
        // right after receiving.
        protocolLog(FinTsRedactedProtocolInspector.Inspect("OUT", request.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        using FinTsSensitiveBuffer response = await transport.SendAsync(
            options.Endpoint,
            request.Bytes,
            cancellationToken).ConfigureAwait(false);
        protocolLog(FinTsRedactedProtocolInspector.Inspect("IN", response.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        FinTsDecodedPinTanEnvelope decoded = FinTsPinTanEnvelopeDecoder.Decode(response.Bytes);
        FinTsDecodedMessage decodedMessage = new(
            decoded.Header,
            decoded.BusinessSegments,
            decoded.Trailer);
        LogContinuationSegmentShapes(decodedMessage);
        FinTsBalanceEvaluation balance = FinTsBalanceResponseEvaluator.Evaluate(decodedMessage);
        LogReturnCodes(balance.ReturnMessages);
        // Records signatureId + 1 as the next signature ID with completed false, because the
        // dialog is still open. The checked addition throws on overflow instead of wrapping.
        FinTsBankAccessProfile profileAfterBalanceExchange = profile.ApplyInitialization(
            parameterUpdate: null,
            selectedTanSecurityFunction: method.SecurityFunction,
            nextSignatureId: checked(signatureId + 1),
            completed: false,
            strongCustomerAuthenticationSucceeded: false,
            receivedAt: DateTimeOffset.UtcNow);

        // When strong authentication is required, no dialog end is sent. The caller gets a TAN
        // continuation and an empty balance list to resume with later.
        if (balance.Status == FinTsBalanceEvaluationStatus.StrongCustomerAuthenticationRequired)
        {
            // The reply's dialog ID and message number are applied first, so the continuation
            // builds on the session state that follows this exchange.
            session.ApplyAuthenticatedMessageResult(
                decodedMessage.Header.DialogId,
                decodedMessage.Header.MessageNumber);
            FinTsTanContinuation continuation = CreateTanContinuation(
                options,
                profileAfterBalanceExchange,
                session,
                method,
                initializationStatus,
                capabilities,
                signatureId,
                decodedMessage,
                FinTsTanContinuationPurpose.Balance,
                2);
            // TransportRequests is 2 here, the same count passed as requestsBeforeEnd below.
            return new FinTsKnownAccessProbeResult(
                initializationStatus,
                DialogEndStatus: null,
                capabilities,
                profileAfterBalanceExchange,
                TransportRequests: 2,
                StrongCustomerAuthenticationRequired: true,
                TanContinuation: continuation,
                StrongCustomerAuthenticationCompleted: false,
                BalanceStatus: balance.Status,
                Balances: []);
        }
        // This is applied before the end message is prepared, so PrepareDialogEnd works from the
        // message number this reply advanced.
        session.ApplyAuthenticatedMessageResult(
            decodedMessage.Header.DialogId,
            decodedMessage.Header.MessageNumber);

        // The end message is signed with signatureId + 1 and starts from a count of 2 requests, so
        // a completed dialog reports 3.
        return await EndBalanceDialogAsync(
            options,
            profileAfterBalanceExchange,
            session,
            method,
            initializationStatus,
            capabilities,
            balance,
            pin,
            signatureId: checked(signatureId + 1),
            requestsBeforeEnd: 2,
            strongCustomerAuthenticationCompleted: false,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Finishes a balance exchange. A successful result may instead be kept open for a payment, in
    /// which case that result is returned with DialogEndStatus null and no extra request. Otherwise
    /// it sends a signed dialog end, evaluates the reply and marks the profile as completed.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> EndBalanceDialogAsync(
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile profile,
        FinTsDialogSession session,
        FinTsTanMethodCapability method,
        FinTsInitializationEvaluationStatus initializationStatus,
        FinTsCapabilityProfile capabilities,
        FinTsBalanceEvaluation balanceEvaluation,
        char[] pin,
        long signatureId,
        int requestsBeforeEnd,
        bool strongCustomerAuthenticationCompleted,
        CancellationToken cancellationToken)
    {
        // A technical-TAN status may keep the dialogue open for a payment instead of ending it; in
        // that case no end message is sent and DialogEndStatus stays null.
        if (balanceEvaluation.Status == FinTsBalanceEvaluationStatus.Succeeded
            && TryKeepPaymentDialog(
                options,
                session,
                method,
                new FinTsKnownAccessProbeResult(
                    initializationStatus,
                    DialogEndStatus: null,
                    capabilities,
                    profile,
                    requestsBeforeEnd,
                    StrongCustomerAuthenticationRequired: false,
                    TanContinuation: null,
                    strongCustomerAuthenticationCompleted,
                    BalanceStatus: balanceEvaluation.Status,
                    balanceEvaluation.Balances),
                out FinTsKnownAccessProbeResult keptPaymentDialog))
        {
            return keptPaymentDialog;
        }

        // PrepareDialogEnd supplies the dialog ID and message number that the end envelope and its
        // segment must carry.
        FinTsDialogEndPlan endPlan = session.PrepareDialogEnd();
        FinTsPinTanSecurityContext security = CreateSecurityContext(
            options,
            profile.SystemId,
            signatureId,
            method.SecurityFunction);
        using FinTsSensitiveBuffer request = FinTsPinTanEnvelopeBuilder.Build(
            endPlan.DialogId,
            endPlan.MessageNumber,
            security,
            [FinTsDialogEndCodec.Encode(new FinTsDialogEnd(3, endPlan.DialogId))],
            pin);
        protocolLog(FinTsRedactedProtocolInspector.Inspect("OUT", request.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        // The end is marked as sent before the transport call, so the session records it even if
        // sending throws.
        session.MarkDialogEndSent(endPlan);

        using FinTsSensitiveBuffer response = await transport.SendAsync(
            options.Endpoint,
            request.Bytes,
            cancellationToken).ConfigureAwait(false);
        protocolLog(FinTsRedactedProtocolInspector.Inspect("IN", response.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        FinTsDecodedPinTanEnvelope decodedResponse = FinTsPinTanEnvelopeDecoder.Decode(response.Bytes);
        FinTsDecodedMessage decodedMessage = new(
            decodedResponse.Header,
            decodedResponse.BusinessSegments,
            decodedResponse.Trailer);
        // The evaluator is given the session along with the decoded reply, so the outcome can be
        // judged against the end that was just recorded.
        FinTsDialogEndEvaluation endEvaluation = FinTsDialogEndResponseEvaluator.Evaluate(session, decodedMessage);
        LogReturnCodes(endEvaluation.ReturnMessages);

        // completed is true now, and the strong-authentication flag passed in by the caller is
        // kept. The next signature ID again moves one past the one just used.
        FinTsBankAccessProfile profileAfterEnd = profile.ApplyInitialization(
            parameterUpdate: null,
            selectedTanSecurityFunction: method.SecurityFunction,
            nextSignatureId: checked(signatureId + 1),
            completed: true,
            strongCustomerAuthenticationSucceeded: strongCustomerAuthenticationCompleted,
            receivedAt: DateTimeOffset.UtcNow);
        // The request count adds one for the dialog end, so a starting value of 2 gives 3.
        return new FinTsKnownAccessProbeResult(
            initializationStatus,
            endEvaluation.Status,
            capabilities,
            profileAfterEnd,
            TransportRequests: requestsBeforeEnd + 1,
            StrongCustomerAuthenticationRequired: false,
            TanContinuation: null,
            StrongCustomerAuthenticationCompleted: strongCustomerAuthenticationCompleted,
            BalanceStatus: balanceEvaluation.Status,
            Balances: balanceEvaluation.Balances);
    }

    /// <summary>
    /// Validates a statement query and builds the first-page request context for the selected
    /// account, then delegates to SendStatementPageAsync with one earlier request counted.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> ExecuteStatementsAsync(
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile profile,
        FinTsDialogSession session,
        FinTsTanMethodCapability method,
        FinTsInitializationEvaluationStatus initializationStatus,
        FinTsCapabilityProfile capabilities,
        char[] pin,
        long signatureId,
        FinTsStatementQuery query,
        CancellationToken cancellationToken)
    {
        if (query.AccountIndex < 1 || query.AccountIndex > capabilities.Accounts.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(query), "The account index is not present in UPD.");
        }

        // The order check runs only when both dates are given, so a period open at either end is
        // accepted.
        if (query.FromDate is not null && query.ToDate is not null && query.FromDate > query.ToDate)
        {
            throw new ArgumentException(
                "The statement start date cannot be after the end date.",
                nameof(query));
        }

        // Authorization is checked against HKCAZ, and the same code is reported in the log line
        // below.
        SegmentCode archiveSupportedBusinessTransaction = new("HKCAZ");
        FinTsAccountCapability selectedAccount = capabilities.Accounts[query.AccountIndex - 1];
        if (selectedAccount.GetAuthorization(archiveSupportedBusinessTransaction)
            == FinTsAuthorizationStatus.NotAllowed)
        {
            throw new InvalidOperationException("UPD does not authorize HKCAZ for the selected account.");
        }

        // Only CAMT.052 retrievals advertised with segment version 1 are considered. If there are
        // none, the request fails before anything is sent.
        FinTsStatementRetrievalCapability retrieval = capabilities.GetStatementRetrievals(FinTsStatementFormat.Camt052)
            .Where(static item => item.SegmentVersion == 1)
            .OrderByDescending(static item => item.SegmentVersion)
            .FirstOrDefault()
            ?? throw new InvalidOperationException("The bank does not advertise HKCAZ/CAMT.052.");
        // A null schema from SelectHighestCamt052Format means no usable CAMT.052 format and also
        // stops the request.
        string camtSchema = retrieval.SelectHighestCamt052Format()
            ?? throw new InvalidOperationException("The bank does not advertise a usable CAMT.052 schema.");
        bool hasInternationalAddressing = !string.IsNullOrWhiteSpace(selectedAccount.Account.Iban)
            && !string.IsNullOrWhiteSpace(options.Bic);
        // Unlike the balance request, the legacy account is left out and only the IBAN and BIC
        // identify the account.
        FinTsBalanceAccountReference accountReference = new(
            LegacyAccount: null,
            Iban: hasInternationalAddressing ? selectedAccount.Account.Iban : null,
            Bic: hasInternationalAddressing ? options.Bic : null);
        // Without both the IBAN and the BIC, there is no way to address the account, so the
        // request is refused here.
        if (!hasInternationalAddressing)
        {
            throw new InvalidOperationException(
                "HKCAZ requires the account IBAN and its BIC; pass the bank BIC with --bic.");
        }

        // The context carries the period, the MT940 fallback choice and whether a maximum entry
        // count is supported. It is built for the first page, with a zero count and an empty
        // summary array.
        var context = new FinTsCamtStatementRequestContext(
            query.AccountIndex,
            accountReference,
            camtSchema,
            query.FromDate,
            query.ToDate,
            query.AllowMt940Fallback,
            retrieval.SupportsMaximumEntries,
            null,
            null,
            0,
            Array.Empty<FinTsCamtStatementSummary>());
        protocolLog(
            $"APP statement request; account-index={query.AccountIndex}; " +
            $"HKCAZ=v{retrieval.SegmentVersion}; format={FormatCamtSchema(camtSchema)}; " +
            $"period={FormatStatementPeriod(query.FromDate, query.ToDate)}; " +
            $"account-addressing=international-minimal; " +
            $"authorization={selectedAccount.GetAuthorization(archiveSupportedBusinessTransaction)}");

        // requestsBeforePage is 1, so the page request counts as the second transport request.
        return await SendStatementPageAsync(
            options,
            profile,
            session,
            method,
            initializationStatus,
            capabilities,
            pin,
            signatureId,
            requestsBeforePage: 1,
            context,
            strongCustomerAuthenticationCompleted: false,
            cancellationToken).ConfigureAwait(false);
    }
}
