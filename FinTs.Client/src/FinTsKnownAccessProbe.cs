/*
 * Runs one FinTS dialog against a bank access that is already registered and stored locally, and
 * may run a single business operation inside that dialog. RunCoreAsync checks the profile against
 * the options, signs a dialog initialization with the stored system id and TAN method, sends it,
 * and merges any parameter data the bank returns. A TAN challenge, or an initialization the bank
 * does not accept, ends the call early and leaves the dialog open. Otherwise the call either runs
 * the requested balance, portfolio, statement or VOP payment step, keeps a registered payment
 * dialog open, or sends a dialog end. Each returned result carries an updated profile whose next
 * signature id has moved past every message signed here.
 */
using System.Runtime.CompilerServices;
using FinTs.Core;
using FinTs.Diagnostics;
using FinTs.Protocol;
using FinTs.Security.PinTan;
using FinTs.Transport.Http;

namespace FinTs.Client;

/// <summary>
/// Runs guarded FinTS interactions against already registered, locally saved bank access profiles.
/// Registration and first synchronisation are deliberately not performed here.
/// </summary>
public sealed partial class FinTsKnownAccessProbe
{
    /// <summary>
    /// Sends each signed request to the endpoint given in the options and returns the raw response
    /// bytes.
    /// </summary>
    private readonly IFinTsMessageTransport transport;
    /// <summary>
    /// Receives the login summary and redacted "OUT"/"IN" renderings of every message, never the
    /// raw request bytes.
    /// </summary>
    private readonly Action<string> protocolLog;
    /// <summary>
    /// Optional callback, so it may be null.
    /// </summary>
    private readonly Action<FinTsReturnMessage>? bankFeedback;
    /// <summary>
    /// Holds only sessions created with keepPaymentDialogOpen set. The table does not keep a
    /// session alive, so an entry disappears once the session is no longer referenced elsewhere.
    /// </summary>
    private readonly ConditionalWeakTable<FinTsDialogSession, object> paymentDialogs = new();

    /// <summary>
    /// Stores the callbacks without null checks, so a null transport or log callback fails only at
    /// first use inside RunCoreAsync.
    /// </summary>
    public FinTsKnownAccessProbe(
        IFinTsMessageTransport transport,
        Action<string> protocolLog,
        Action<FinTsReturnMessage>? bankFeedback = null)
    {
        this.transport = transport;
        this.protocolLog = protocolLog;
        this.bankFeedback = bankFeedback;
    }

    /// <summary>
    /// Runs the read-only probe for a previously registered and synchronised access profile.
    /// </summary>
    public async Task<FinTsKnownAccessProbeResult> RunAsync(
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile accessProfile,
        char[] pin,
        CancellationToken cancellationToken = default)
    {
        // Sets no operation, so a successful initialization either goes to TryKeepPaymentDialog or
        // is closed at once with a dialog end, using two transport requests.
        return await RunCoreAsync(
                options,
                accessProfile,
                pin,
                balanceAccountIndex: null,
                portfolioAccountIndex: null,
                statementQuery: null,
                initialVopPayment: null,
                performSingleVopPolling: false,
                liveVopAuthorization: null,
                mismatchAuthorization: null,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// accountIndex becomes the balance selector. Balance is checked after a VOP payment and before
    /// portfolio and statements when RunCoreAsync dispatches.
    /// </summary>
    public async Task<FinTsKnownAccessProbeResult> RunBalanceAsync(
        FinTsReadOnlyProbeOptions options, FinTsBankAccessProfile accessProfile, char[] pin, int accountIndex, CancellationToken cancellationToken = default)
    {
        return await RunCoreAsync(options, accessProfile, pin, accountIndex, portfolioAccountIndex: null, statementQuery: null, initialVopPayment: null, performSingleVopPolling: false, liveVopAuthorization: null, mismatchAuthorization: null, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Same flow as the balance run, but the index is passed as the portfolio selector.
    /// </summary>
    public async Task<FinTsKnownAccessProbeResult> RunPortfolioAsync(
        FinTsReadOnlyProbeOptions options, FinTsBankAccessProfile accessProfile, char[] pin, int accountIndex, CancellationToken cancellationToken = default)
    {
        return await RunCoreAsync(options, accessProfile, pin, balanceAccountIndex: null, accountIndex, statementQuery: null, initialVopPayment: null, performSingleVopPolling: false, liveVopAuthorization: null, mismatchAuthorization: null, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// The only statement variant that gives both dates and passes true as the query's last
    /// argument.
    /// </summary>
    public async Task<FinTsKnownAccessProbeResult> RunStatementsAsync(
        FinTsReadOnlyProbeOptions options, FinTsBankAccessProfile accessProfile, char[] pin, int accountIndex, DateOnly fromDate, DateOnly toDate, CancellationToken cancellationToken = default)
    {
        return await RunCoreAsync(options, accessProfile, pin, null, null, new FinTsStatementQuery(accountIndex, fromDate, toDate, true), null, false, null, null, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Passes no dates at all, so the date range is left to ExecuteStatementsAsync and the bank.
    /// </summary>
    public async Task<FinTsKnownAccessProbeResult> RunCurrentStatementsAsync(
        FinTsReadOnlyProbeOptions options, FinTsBankAccessProfile accessProfile, char[] pin, int accountIndex, CancellationToken cancellationToken = default)
    {
        return await RunCoreAsync(options, accessProfile, pin, null, null, new FinTsStatementQuery(accountIndex, null, null, false), null, false, null, null, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Gives only a start date, leaves the end date open and passes false as the last query
    /// argument.
    /// </summary>
    public async Task<FinTsKnownAccessProbeResult> RunStatementsFromAsync(
        FinTsReadOnlyProbeOptions options, FinTsBankAccessProfile accessProfile, char[] pin, int accountIndex, DateOnly fromDate, CancellationToken cancellationToken = default)
    {
        return await RunCoreAsync(options, accessProfile, pin, null, null, new FinTsStatementQuery(accountIndex, fromDate, null, false), null, false, null, null, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Builds the same query as RunStatementsFromAsync: start date only, no end date, last argument
    /// false.
    /// </summary>
    public async Task<FinTsKnownAccessProbeResult> RunStatementsFromInternationalOnlyAsync(
        FinTsReadOnlyProbeOptions options, FinTsBankAccessProfile accessProfile, char[] pin, int accountIndex, DateOnly fromDate, CancellationToken cancellationToken = default)
    {
        return await RunCoreAsync(options, accessProfile, pin, null, null, new FinTsStatementQuery(accountIndex, fromDate, null, false), null, false, null, null, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Sends one explicitly frozen restricted VOP payment. No write request is sent unless this method is invoked.
    /// </summary>
    public async Task<FinTsKnownAccessProbeResult> RunInitialVopAsync(
        FinTsReadOnlyProbeOptions options, FinTsBankAccessProfile accessProfile, char[] pin, FinTsFrozenPaymentEnvelope payment, CancellationToken cancellationToken = default)
    {
        // Passes performSingleVopPolling false and no confirmed authorization, so
        // ExecuteInitialVopAsync gets only the frozen payment.
        return await RunCoreAsync(options, accessProfile, pin, null, null, null, payment, false, null, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends one explicitly frozen restricted VOP payment and performs at most one explicit polling request.
    /// No automatic polling loop is run.
    /// </summary>
    public async Task<FinTsKnownAccessProbeResult> RunInitialVopWithSinglePollingAsync(
        FinTsReadOnlyProbeOptions options, FinTsBankAccessProfile accessProfile, char[] pin, FinTsFrozenPaymentEnvelope payment, CancellationToken cancellationToken = default)
    {
        // Differs from RunInitialVopAsync only by setting performSingleVopPolling to true.
        return await RunCoreAsync(options, accessProfile, pin, null, null, null, payment, true, null, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends one exact, already user-confirmed VOP payment request.
    /// </summary>
    public async Task<FinTsKnownAccessProbeResult> BeginVopPaymentAuthorizationAsync(
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile accessProfile,
        char[] pin,
        FinTsFrozenPaymentEnvelope payment,
        FinTsConfirmedPaymentAuthorization authorization,
        CancellationToken cancellationToken = default)
    {
        // Checks the authorization before any network traffic, so a confirmation for a different
        // payment fails without opening a dialog.
        ArgumentNullException.ThrowIfNull(authorization);
        if (!authorization.Matches(payment))
        {
            throw new InvalidOperationException("The authorization does not match the frozen payment.");
        }

        return await RunCoreAsync(
                options,
                accessProfile,
                pin,
                balanceAccountIndex: null,
                portfolioAccountIndex: null,
                statementQuery: null,
                initialVopPayment: payment,
                performSingleVopPolling: false,
                liveVopAuthorization: authorization,
                mismatchAuthorization: null,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the exact, already user-confirmed payment together with the confirmed VOP mismatch decision.
    /// </summary>
    public async Task<FinTsKnownAccessProbeResult> BeginVopPaymentAuthorizationAfterMismatchAsync(
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile accessProfile,
        char[] pin,
        FinTsFrozenPaymentEnvelope payment,
        FinTsConfirmedPaymentAuthorization authorization,
        FinTsConfirmedVopMismatchAuthorization mismatchAuthorization,
        CancellationToken cancellationToken = default)
    {
        // Both confirmations must be present, and the payment confirmation must match the frozen
        // payment, before any message is built or sent.
        ArgumentNullException.ThrowIfNull(authorization);
        ArgumentNullException.ThrowIfNull(mismatchAuthorization);
        if (!authorization.Matches(payment))
        {
            throw new InvalidOperationException("The authorization does not match the frozen payment.");
        }

        return await RunCoreAsync(
                options,
                accessProfile,
                pin,
                balanceAccountIndex: null,
                portfolioAccountIndex: null,
                statementQuery: null,
                initialVopPayment: payment,
                performSingleVopPolling: false,
                liveVopAuthorization: authorization,
                mismatchAuthorization: mismatchAuthorization,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Starts a decoupled VOP authorization by delegating to <see cref="BeginVopPaymentAuthorizationAsync"/>.
    /// </summary>
    public async Task<FinTsKnownAccessProbeResult> BeginDecoupledVopAuthorizationAsync(
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile accessProfile,
        char[] pin,
        FinTsFrozenPaymentEnvelope payment,
        FinTsConfirmedPaymentAuthorization authorization,
        CancellationToken cancellationToken = default)
    {
        // Adds nothing of its own: the same match check and the same RunCoreAsync arguments apply,
        // and no mismatch authorization is passed.
        return await BeginVopPaymentAuthorizationAsync(
                options,
                accessProfile,
                pin,
                payment,
                authorization,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Shared path for every public entry point. Each entry point sets at most one of the payment,
    /// balance, portfolio or statement arguments, so the dispatch order below decides nothing
    /// between them. At most one dialog is initialized per call.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> RunCoreAsync(
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile accessProfile,
        char[] pin,
        int? balanceAccountIndex,
        int? portfolioAccountIndex,
        FinTsStatementQuery? statementQuery,
        FinTsFrozenPaymentEnvelope? initialVopPayment,
        bool performSingleVopPolling,
        FinTsConfirmedPaymentAuthorization? liveVopAuthorization,
        FinTsConfirmedVopMismatchAuthorization? mismatchAuthorization,
        CancellationToken cancellationToken,
        bool keepPaymentDialogOpen = false)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(accessProfile);
        ArgumentNullException.ThrowIfNull(pin);
        // An empty PIN is rejected here, before the PIN reaches the envelope builder.
        if (pin.Length == 0)
        {
            throw new ArgumentException("PIN cannot be empty.", nameof(pin));
        }

        // The endpoint, bank code, user id and customer id from the options must equal the stored
        // identity, and the profile must not be Unregistered. This keeps a saved profile from
        // being used for a different access.
        if (new FinTsBankAccessIdentity(options.Endpoint, options.BankCode, options.UserId, options.CustomerId) != accessProfile.Identity
            || accessProfile.RegistrationState == FinTsBankAccessRegistrationState.Unregistered)
        {
            throw new InvalidOperationException("The stored profile does not belong to this registered bank access.");
        }

        // The stored parameter data is required, because the TAN methods and their HITANS versions
        // are read from it.
        var parameters = accessProfile.Parameters
                         ?? throw new InvalidOperationException("The stored bank access does not contain BPD.");
        var capabilities = FinTsCapabilityProfileBuilder.Build(parameters);
        // A security function set in the options wins over the one saved in the profile. If
        // neither is set, the call stops here.
        var securityFunction = options.InitializationSecurityFunction
                               ?? accessProfile.SelectedTanSecurityFunction
                               ?? throw new InvalidOperationException("No TAN method is selected for this bank access.");
        // SingleOrDefault also throws if two stored methods share the same security function.
        var selectedMethod = capabilities.TanMethods.SingleOrDefault(method => method.SecurityFunction == securityFunction)
                             ?? throw new InvalidOperationException("The selected TAN method is not present in the stored BPD.");
        protocolLog($"APP normal login; stored-system-id=true; security-function={selectedMethod.SecurityFunction}; HITANS=v{selectedMethod.HitansVersion}");

        var session = new FinTsDialogSession();
        // The session is registered before the first send, so it is already in the table for the
        // TryKeepPaymentDialog check further down.
        if (keepPaymentDialogOpen)
        {
            paymentDialogs.Add(session, new object());
        }
        var initialization = session.PrepareInitialization(new FinTsDialogInitializationOptions(
            new FinTsBankIdentifier("280", options.BankCode),
            options.CustomerId,
            accessProfile.SystemId,
            options.ProductId,
            options.ProductVersion,
            accessProfile.BankParameterVersion,
            accessProfile.UserParameterVersion,
            FinTsDialogLanguage.German));
        // Administrative segments are numbered from 3, and the TAN request that follows is
        // numbered 5.
        var businessSegments = initialization.EncodeAdministrativeSegments(3).ToList();
        businessSegments.Add(FinTsTanRequestCodec.Encode(new FinTsTanRequest(
            segmentNumber: 5,
            segmentVersion: selectedMethod.HitansVersion,
            process: FinTsTanProcess.Step4,
            orderSegmentCode: new SegmentCode("HKIDN"))));
        // The initialization is signed with this id. Follow-up messages use id + 1, and the
        // profile is advanced to match.
        var signatureId = accessProfile.NextSignatureId;

        var securityContext = CreateSecurityContext(
            options,
            accessProfile.SystemId,
            signatureId,
            securityFunction);
        using var request = FinTsPinTanEnvelopeBuilder.Build(
            initialization.DialogId,
            initialization.MessageNumber,
            securityContext,
            businessSegments,
            pin);
        // The inspector gets the built bytes, so the log shows the exact signed message. Writing
        // it into readable text is left to the redacted inspector.
        protocolLog(FinTsRedactedProtocolInspector.Inspect("OUT", request.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        // A transport timeout may still leave a stateful dialogue open on the bank side. Mark the exact outbound
        // initialization as sent before it is transmitted. A synchronous construction failure above still
        // leaves the normal first-request gate in the Created phase.
        session.MarkInitializationSent(initialization);

        // The request and response buffers are disposed when the method returns, including on the
        // early returns below.
        using var response = await transport.SendAsync(options.Endpoint, request.Bytes, cancellationToken)
            .ConfigureAwait(false);
        protocolLog(FinTsRedactedProtocolInspector.Inspect("IN", response.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        var envelope = FinTsPinTanEnvelopeDecoder.Decode(response.Bytes);
        var decoded = new FinTsDecodedMessage(envelope.Header, envelope.BusinessSegments, envelope.Trailer);
        LogContinuationSegmentShapes(decoded);
        FinTsInitializationEvaluation initializationEvaluation;
        // Only syntax errors are caught here. The response shape is logged for diagnosis, and the
        // bare throw keeps the original stack trace.
        try
        {
            initializationEvaluation = FinTsDialogInitializationResponseEvaluator.Evaluate(session, decoded);
        }
        catch (FinTsSyntaxException exception)
        {
            LogContinuationSyntaxFailure(decoded, exception);
            throw;
        }
        LogReturnCodes(initializationEvaluation.ReturnMessages);
        // Parameter data sent back by the bank is merged over the stored data, and capabilities
        // are rebuilt from the result. Without new data the stored set is used unchanged.
        var mergedParameters = initializationEvaluation.Parameters is null
            ? parameters
            : FinTsParameterDataMerger.Merge(parameters, initializationEvaluation.Parameters);
        var effectiveCapabilities = FinTsCapabilityProfileBuilder.Build(mergedParameters);
        // A rejection always stays Rejected. Otherwise, once both bank and user parameters exist
        // after the merge, the status becomes Succeeded, whatever the evaluator reported.
        var effectiveStatus = initializationEvaluation.Status == FinTsInitializationEvaluationStatus.Rejected
            ? FinTsInitializationEvaluationStatus.Rejected
            : mergedParameters.BankParameters is not null && mergedParameters.UserParameters is not null
                ? FinTsInitializationEvaluationStatus.Succeeded
                : initializationEvaluation.Status;
        // Decided only from the initialization return codes. When true, the dialog waits for a TAN
        // before it can go on.
        var continuationRequired = FinTsScaReturnCodeClassifier.RequiresContinuation(initializationEvaluation.ReturnMessages);
        // Stores only the new parameter data, not the merged set, and moves the next signature id
        // to signatureId + 1. For example, a stored value of 7 signs this message with 7 and saves
        // 8. Completed is set only for an accepted initialization that needs no TAN.
        var updatedProfile = accessProfile.ApplyInitialization(
            initializationEvaluation.Parameters,
            selectedMethod.SecurityFunction,
            signatureId + 1,
            completed: !continuationRequired && session.Phase == FinTsDialogPhase.InitializationAccepted,
            strongCustomerAuthenticationSucceeded: false,
            DateTimeOffset.UtcNow);
        // No dialog end is sent here. The session, the signature id and the decoded response go
        // into the TAN continuation so the dialog can be resumed there.
        if (continuationRequired)
        {
            return new FinTsKnownAccessProbeResult(
                effectiveStatus,
                null,
                effectiveCapabilities,
                updatedProfile,
                TransportRequests: 1,
                StrongCustomerAuthenticationRequired: true,
                TanContinuation: CreateTanContinuation(
                    options,
                    updatedProfile,
                    session,
                    selectedMethod,
                    effectiveStatus,
                    effectiveCapabilities,
                    signatureId,
                    decoded,
                    FinTsTanContinuationPurpose.Initialization),
                StrongCustomerAuthenticationCompleted: false,
                InitializationReturnMessages: initializationEvaluation.ReturnMessages.ToArray());
        }
        if (session.Phase != FinTsDialogPhase.InitializationAccepted)
        {
            // A correct PIN can still be rejected by the bank. Do not send HKEND and do not mark the stored
            // profile initialized in that case; the caller can distinguish this from a protocol/security failure.
            return new FinTsKnownAccessProbeResult(
                effectiveStatus,
                null,
                effectiveCapabilities,
                updatedProfile,
                TransportRequests: 1,
                StrongCustomerAuthenticationRequired: false,
                InitializationReturnMessages: initializationEvaluation.ReturnMessages.ToArray());
        }

        // Operations run inside the open dialog and get signatureId + 1 for their next signed
        // message. Closing the dialog is left to them.
        if (initialVopPayment is not null)
        {
            return await ExecuteInitialVopAsync(
                    options,
                    updatedProfile,
                    session,
                    selectedMethod,
                    effectiveStatus,
                    effectiveCapabilities,
                    pin,
                    signatureId + 1,
                    initialVopPayment,
                    performSingleVopPolling,
                    liveVopAuthorization,
                    mismatchAuthorization,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Reached only when no payment was given. Balance, portfolio and statements are tried in
        // that order, and the first one set takes over the rest of the call.
        if (balanceAccountIndex is not null)
        {
            return await ExecuteBalanceAsync(options, updatedProfile, session, selectedMethod, effectiveStatus, effectiveCapabilities, pin, signatureId + 1, balanceAccountIndex.Value, cancellationToken).ConfigureAwait(false);
        }
        if (portfolioAccountIndex is not null)
        {
            return await ExecutePortfolioAsync(options, updatedProfile, session, selectedMethod, effectiveStatus, effectiveCapabilities, pin, signatureId + 1, portfolioAccountIndex.Value, cancellationToken).ConfigureAwait(false);
        }
        if (statementQuery is not null)
        {
            return await ExecuteStatementsAsync(options, updatedProfile, session, selectedMethod, effectiveStatus, effectiveCapabilities, pin, signatureId + 1, statementQuery, cancellationToken).ConfigureAwait(false);
        }

        // When TryKeepPaymentDialog returns true, its result is returned unchanged and no dialog
        // end is sent.
        if (TryKeepPaymentDialog(
                options,
                session,
                selectedMethod,
                new FinTsKnownAccessProbeResult(
                    effectiveStatus,
                    null,
                    effectiveCapabilities,
                    updatedProfile,
                    TransportRequests: 1,
                    StrongCustomerAuthenticationRequired: false),
                out var keptResult))
        {
            return keptResult;
        }

        // Closing the dialogue is required for defined state.
        var end = session.PrepareDialogEnd();
        // The dialog end uses the next signature id after the initialization. In the example
        // above, where the initialization was signed with 7, this message is signed with 8.
        var endSecurityContext = CreateSecurityContext(
            options,
            accessProfile.SystemId,
            signatureId + 1,
            selectedMethod.SecurityFunction);
        // The single dialog-end segment is numbered 3 and names the same dialog id that the
        // session prepared.
        using var endRequest = FinTsPinTanEnvelopeBuilder.Build(
            end.DialogId,
            end.MessageNumber,
            endSecurityContext,
            new[] { FinTsDialogEndCodec.Encode(new FinTsDialogEnd(3, end.DialogId)) },
            pin);
        protocolLog(FinTsRedactedProtocolInspector.Inspect("OUT", endRequest.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        // As with the initialization, the end is marked sent before it is transmitted, so a
        // timeout leaves the session in the ending phase.
        session.MarkDialogEndSent(end);
        using var endResponse = await transport.SendAsync(options.Endpoint, endRequest.Bytes, cancellationToken)
            .ConfigureAwait(false);
        protocolLog(FinTsRedactedProtocolInspector.Inspect("IN", endResponse.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        var endEnvelope = FinTsPinTanEnvelopeDecoder.Decode(endResponse.Bytes);
        var endMessage = new FinTsDecodedMessage(endEnvelope.Header, endEnvelope.BusinessSegments, endEnvelope.Trailer);
        // The end response is evaluated against the session, and its status goes into the result
        // separately from the initialization status.
        var endEvaluation = FinTsDialogEndResponseEvaluator.Evaluate(session, endMessage);
        LogReturnCodes(endEvaluation.ReturnMessages);
        // No new parameter data is applied, because it was already stored above. The profile is
        // marked completed, and the next signature id moves to signatureId + 2, which is 9 in the
        // example.
        updatedProfile = updatedProfile.ApplyInitialization(
            parameterUpdate: null,
            selectedMethod.SecurityFunction,
            signatureId + 2,
            completed: true,
            strongCustomerAuthenticationSucceeded: false,
            DateTimeOffset.UtcNow);

        // Two transport requests were made, the initialization and the dialog end, and no TAN step
        // took place.
        return new FinTsKnownAccessProbeResult(
            effectiveStatus,
            endEvaluation.Status,
            effectiveCapabilities,
            updatedProfile,
            TransportRequests: 2,
            StrongCustomerAuthenticationRequired: false);
    }
}
