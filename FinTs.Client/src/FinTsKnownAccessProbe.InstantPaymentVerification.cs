/*
 * Sends follow-up messages on an open PIN/TAN dialog left behind by an instant-payment
 * verification or a decoupled VoP authorization: polling the payment status with HKIPS, fetching
 * CAMT.052 statements with HKCAZ plus HKTAN, ending the dialog with HKEND, or cancelling the
 * authorization and ending the dialog. Each public method checks the continuation and PIN, calls
 * Consume on the continuation, and signs one message with a signature id one above the
 * continuation's last. It then sends that message over the shared transport, logs the redacted
 * outbound and inbound bytes, decodes the envelope and packs everything into a
 * FinTsKnownAccessProbeResult. The status and statement calls hand back a new continuation
 * carrying the new last signature id and transport count, so follow-up calls must use that
 * returned continuation. The close and cancel calls return none, so the chain ends there.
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
    /// Polls the bank once for the state of the instant payment tied to the continuation's order
    /// id, without resending the payment segment. With LastSignatureId 7 it signs with 8, stores 9
    /// into the bank access profile and returns a continuation whose LastSignatureId is 8. A
    /// Pending state may be routed through TryKeepPaymentDialog.
    /// </summary>
    public async Task<FinTsKnownAccessProbeResult> ContinueInstantPaymentStatusAsync(
        FinTsInstantPaymentVerificationContinuation continuation,
        char[] pin,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before Consume, so a null or empty PIN or a foreign continuation is
        // rejected without touching the continuation.
        ValidateInstantPaymentVerificationContinuation(continuation, pin);
        // Consume precedes all encoding and network work; if anything below throws, the caller has
        // no replacement continuation, because one is only built after a decoded response.
        continuation.Consume();

        // checked makes an exhausted signature counter throw OverflowException instead of wrapping
        // to a negative id.
        long statusSignatureId = checked(continuation.LastSignatureId + 1);
        // The request carries the payment's account, its SEPA descriptor as the only descriptor,
        // and the order id; it is business segment number 3, matching the HKCAZ and HKEND segments
        // built below.
        FinTsEncodedSegment statusSegment =
            FinTsInstantPaymentStatusRequestCodec.Encode(
                new FinTsInstantPaymentStatusRequest(
                    3,
                    continuation.Payment.Account,
                    [continuation.Payment.SepaDescriptor],
                    continuation.OrderId));
        // Signs with the system id from the stored bank access profile and the chosen TAN method's
        // security function; the envelope then uses the session's current dialog id and next
        // message number.
        FinTsPinTanSecurityContext securityContext =
            CreateSecurityContext(
                continuation.Options,
                continuation.BankAccessProfile.SystemId,
                statusSignatureId,
                continuation.TanMethod.SecurityFunction);
        using FinTsSensitiveBuffer request =
            FinTsPinTanEnvelopeBuilder.Build(
                continuation.DialogSession.DialogId,
                continuation.DialogSession.NextMessageNumber,
                securityContext,
                [statusSegment],
                pin);
        protocolLog(
            "APP instant-payment-verification-status; "
            + "segments=HKIPS; payment-segment=false; "
            + "order-id-bound=true; resubmission=false");
        // Outgoing bytes go to the protocol log only through the redacting inspector, which is
        // given the direction tag and a UTC timestamp.
        protocolLog(FinTsRedactedProtocolInspector
            .Inspect("OUT", request.Bytes, DateTimeOffset.UtcNow)
            .ToCopyableText());
        using FinTsSensitiveBuffer response =
            await transport.SendAsync(
                continuation.Options.Endpoint,
                request.Bytes,
                cancellationToken).ConfigureAwait(false);
        protocolLog(FinTsRedactedProtocolInspector
            .Inspect("IN", response.Bytes, DateTimeOffset.UtcNow)
            .ToCopyableText());
        // The decoded envelope is rewrapped as a FinTsDecodedMessage holding the header, business
        // segments and trailer, the form the evaluators and helpers below take.
        FinTsDecodedPinTanEnvelope envelope =
            FinTsPinTanEnvelopeDecoder.Decode(response.Bytes);
        var rawResponse = new FinTsDecodedMessage(
            envelope.Header,
            envelope.BusinessSegments,
            envelope.Trailer);
        // The session adopts the dialog id and message number from the response header before
        // return codes are evaluated, so it advances even when the bank reports an error.
        continuation.DialogSession.ApplyAuthenticatedMessageResult(
            rawResponse.Header.DialogId,
            rawResponse.Header.MessageNumber);
        IReadOnlyList<FinTsReturnMessage> returnMessages =
            DecodeReturnMessages(rawResponse);
        LogReturnCodes(returnMessages);
        // The evaluator is given the HKIPS segment number so it can match responses that refer to
        // the request. It also learns whether this dialog session is a key in paymentDialogs.
        FinTsVopDecoupledAuthorizationState status =
            EvaluateInstantPaymentStatusResponse(
                rawResponse,
                statusSegment.Header.Number,
                paymentDialogs.TryGetValue(
                    continuation.DialogSession,
                    out object? _));
        // No parameter update is applied, and completed is false because the dialog stays open;
        // the stored signature id is one past the id just used.
        FinTsBankAccessProfile effectiveProfile =
            continuation.BankAccessProfile.ApplyInitialization(
                null,
                continuation.TanMethod.SecurityFunction,
                checked(statusSignatureId + 1),
                completed: false,
                continuation.StrongCustomerAuthenticationCompleted,
                DateTimeOffset.UtcNow);
        // The replacement continuation keeps the dialog, payment, order id and TAN method, records
        // statusSignatureId as its last id and counts one more transport request.
        var updatedContinuation =
            new FinTsInstantPaymentVerificationContinuation(
                this,
                continuation.Options,
                effectiveProfile,
                continuation.DialogSession,
                continuation.TanMethod,
                continuation.InitializationStatus,
                continuation.CapabilityProfile,
                continuation.Payment,
                continuation.OrderId,
                statusSignatureId,
                continuation.TransportRequests + 1,
                continuation.StrongCustomerAuthenticationCompleted);
        protocolLog(
            $"APP instant-payment-verification-status-response={status}; "
            + "dialog=open; payment-segment=false; resubmission=false");
        // The result is built positionally; the evaluated status, the order id, the decoded return
        // messages, the response segment description and the replacement continuation fill their
        // slots, and the rest are null, false or 0.
        var result =
            new FinTsKnownAccessProbeResult(
                continuation.InitializationStatus,
                DialogEndStatus: null,
                continuation.CapabilityProfile,
                effectiveProfile,
                updatedContinuation.TransportRequests,
                StrongCustomerAuthenticationRequired: false,
                TanContinuation: null,
                continuation.StrongCustomerAuthenticationCompleted,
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
                status,
                null,
                false,
                true,
                continuation.OrderId,
                returnMessages,
                null,
                DescribeResponseSegments(rawResponse),
                null,
                updatedContinuation,
                null);
        // Only a Pending state is offered to TryKeepPaymentDialog. The copy passed in has its
        // continuation cleared; when the call succeeds its output is returned, otherwise the
        // result with the continuation is returned.
        if (status == FinTsVopDecoupledAuthorizationState.Pending &&
            TryKeepPaymentDialog(
                continuation.Options,
                continuation.DialogSession,
                continuation.TanMethod,
                result with
                {
                    InstantPaymentVerificationContinuation = null
                },
                out FinTsKnownAccessProbeResult keptResult))
        {
            return keptResult;
        }
        return result;
    }

    /// <summary>
    /// Fetches CAMT.052 statements from fromDate for one UPD account in the still-open dialog,
    /// pairing HKCAZ with an HKTAN status step bound to the order id. All local checks run before
    /// the continuation is consumed.
    /// </summary>
    public async Task<FinTsKnownAccessProbeResult> ContinueInstantPaymentStatementsAsync(
        FinTsInstantPaymentVerificationContinuation continuation,
        char[] pin,
        int accountIndex,
        DateOnly fromDate,
        CancellationToken cancellationToken = default)
    {
        ValidateInstantPaymentVerificationContinuation(continuation, pin);
        // accountIndex is 1-based: with three UPD accounts, 1 to 3 are accepted and 2 reads
        // Accounts[1]; 0 and 4 throw.
        if (accountIndex < 1 || accountIndex >
            continuation.CapabilityProfile.Accounts.Count)
        {
            throw new ArgumentOutOfRangeException(
                nameof(accountIndex),
                "The account index is not present in UPD.");
        }
        // The same HKCAZ code is used for the UPD authorization check and as the segment
        // referenced by HKTAN.
        var camtSegment = new SegmentCode("HKCAZ");
        FinTsAccountCapability account =
            continuation.CapabilityProfile.Accounts[accountIndex - 1];
        // Only an explicit NotAllowed is rejected; any other authorization status lets the request
        // proceed.
        if (account.GetAuthorization(camtSegment) ==
            FinTsAuthorizationStatus.NotAllowed)
        {
            throw new InvalidOperationException(
                "UPD does not authorize HKCAZ for the selected account.");
        }
        // Takes the first advertised CAMT.052 retrieval entry with segment version 1, then its
        // highest CAMT.052 format; a missing entry or a missing usable format each throws its own
        // InvalidOperationException.
        string statementFormat =
            (continuation.CapabilityProfile
                .GetStatementRetrievals(FinTsStatementFormat.Camt052)
                .Where(item => item.SegmentVersion == 1)
                .OrderByDescending(item => item.SegmentVersion)
                .FirstOrDefault()
            ?? throw new InvalidOperationException(
                "The bank does not advertise HKCAZ/CAMT.052."))
                .SelectHighestCamt052Format()
            ?? throw new InvalidOperationException(
                "The bank does not advertise a usable CAMT.052 schema.");
        // The account is addressed by IBAN plus the BIC from the options, so a blank value in
        // either stops the call before Consume.
        if (string.IsNullOrWhiteSpace(account.Account.Iban) ||
            string.IsNullOrWhiteSpace(continuation.Options.Bic))
        {
            throw new InvalidOperationException(
                "HKCAZ requires the account IBAN and its BIC.");
        }
        // Consume happens only after every check above has passed, so a rejected request leaves
        // the continuation usable.
        continuation.Consume();

        long requestSignatureId = checked(continuation.LastSignatureId + 1);
        // Segment number 3, the single selected schema format and fromDate; the account reference
        // has no first component, only IBAN and BIC.
        var request = new FinTsCamtStatementRequest(
            3,
            new FinTsBalanceAccountReference(
                null,
                account.Account.Iban,
                continuation.Options.Bic),
            [statementFormat],
            false,
            fromDate);
        FinTsEncodedSegment statementSegment =
            FinTsCamtStatementRequestCodec.Encode(request);
        // HKTAN follows as segment 4 using the TAN method's HITANS version and the status process.
        // It refers to HKCAZ and the order id, with notLastTan false.
        FinTsEncodedSegment tanSegment =
            FinTsTanRequestCodec.Encode(
                new FinTsTanRequest(
                    4,
                    continuation.TanMethod.HitansVersion,
                    FinTsTanProcess.Status,
                    camtSegment,
                    orderReference: continuation.OrderId,
                    notLastTan: false));
        FinTsPinTanSecurityContext securityContext =
            CreateSecurityContext(
                continuation.Options,
                continuation.BankAccessProfile.SystemId,
                requestSignatureId,
                continuation.TanMethod.SecurityFunction);
        using FinTsSensitiveBuffer authenticatedRequest =
            FinTsPinTanEnvelopeBuilder.Build(
                continuation.DialogSession.DialogId,
                continuation.DialogSession.NextMessageNumber,
                securityContext,
                [statementSegment, tanSegment],
                pin);
        protocolLog(
            $"APP instant-payment-verification-statements; account-index={accountIndex}; "
            + "segments=HKCAZ,HKTAN; payment-segment=false; resubmission=false");
        protocolLog(FinTsRedactedProtocolInspector
            .Inspect("OUT", authenticatedRequest.Bytes, DateTimeOffset.UtcNow)
            .ToCopyableText());
        using FinTsSensitiveBuffer response =
            await transport.SendAsync(
                continuation.Options.Endpoint,
                authenticatedRequest.Bytes,
                cancellationToken).ConfigureAwait(false);
        protocolLog(FinTsRedactedProtocolInspector
            .Inspect("IN", response.Bytes, DateTimeOffset.UtcNow)
            .ToCopyableText());
        FinTsDecodedPinTanEnvelope envelope =
            FinTsPinTanEnvelopeDecoder.Decode(response.Bytes);
        var rawResponse = new FinTsDecodedMessage(
            envelope.Header,
            envelope.BusinessSegments,
            envelope.Trailer);
        // Segment shapes are logged before evaluation, so they reach the log even if the evaluator
        // throws.
        LogContinuationSegmentShapes(rawResponse);
        // The evaluator yields the outcome status, the parsed statements and the return messages
        // logged next.
        FinTsCamtStatementEvaluation statements =
            FinTsCamtStatementResponseEvaluator.Evaluate(rawResponse);
        LogReturnCodes(statements.ReturnMessages);
        // Unlike the status poll, the session is updated only after evaluation succeeds, so an
        // evaluator exception leaves the session's message number unchanged.
        continuation.DialogSession.ApplyAuthenticatedMessageResult(
            rawResponse.Header.DialogId,
            rawResponse.Header.MessageNumber);
        // Same profile update as the status poll: dialog still open, stored signature id one past
        // requestSignatureId.
        FinTsBankAccessProfile effectiveProfile =
            continuation.BankAccessProfile.ApplyInitialization(
                null,
                continuation.TanMethod.SecurityFunction,
                checked(requestSignatureId + 1),
                completed: false,
                continuation.StrongCustomerAuthenticationCompleted,
                DateTimeOffset.UtcNow);
        var updatedContinuation =
            new FinTsInstantPaymentVerificationContinuation(
                this,
                continuation.Options,
                effectiveProfile,
                continuation.DialogSession,
                continuation.TanMethod,
                continuation.InitializationStatus,
                continuation.CapabilityProfile,
                continuation.Payment,
                continuation.OrderId,
                requestSignatureId,
                continuation.TransportRequests + 1,
                continuation.StrongCustomerAuthenticationCompleted);
        protocolLog(
            $"APP instant-payment-verification-statements-response={statements.Status}; "
            + "dialog=open; payment-segment=false; resubmission=false");
        // The sixth argument is true only for Succeeded, and the count slot is 1 for any other
        // status and 0 for success. The VoP state is reported as Completed, and the replacement
        // continuation is included.
        return new FinTsKnownAccessProbeResult(
            continuation.InitializationStatus,
            null,
            continuation.CapabilityProfile,
            effectiveProfile,
            updatedContinuation.TransportRequests,
            statements.Status == FinTsCamtStatementEvaluationStatus.Succeeded,
            null,
            continuation.StrongCustomerAuthenticationCompleted,
            null,
            null,
            statements.Status,
            statements.Statements,
            statements.Status !=
                FinTsCamtStatementEvaluationStatus.Succeeded ? 1 : 0,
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
            FinTsVopDecoupledAuthorizationState.Completed,
            null,
            false,
            false,
            continuation.OrderId,
            null,
            null,
            null,
            null,
            updatedContinuation,
            null);
    }

    /// <summary>
    /// Ends the verification dialog with HKEND and returns no continuation. The dialog id and
    /// message number come from the session's dialog-end plan rather than from NextMessageNumber.
    /// </summary>
    public async Task<FinTsKnownAccessProbeResult>
        CloseInstantPaymentVerificationAsync(
            FinTsInstantPaymentVerificationContinuation continuation,
            char[] pin,
            CancellationToken cancellationToken = default)
    {
        ValidateInstantPaymentVerificationContinuation(continuation, pin);
        continuation.Consume();
        long closeSignatureId = checked(continuation.LastSignatureId + 1);
        FinTsDialogEndPlan closingPlan =
            continuation.DialogSession.PrepareDialogEnd();
        FinTsPinTanSecurityContext securityContext =
            CreateSecurityContext(
                continuation.Options,
                continuation.BankAccessProfile.SystemId,
                closeSignatureId,
                continuation.TanMethod.SecurityFunction);
        using FinTsSensitiveBuffer request =
            FinTsPinTanEnvelopeBuilder.Build(
                closingPlan.DialogId,
                closingPlan.MessageNumber,
                securityContext,
                [FinTsDialogEndCodec.Encode(
                    new FinTsDialogEnd(3, closingPlan.DialogId))],
                pin);
        protocolLog(
            "APP instant-payment-verification-close; "
            + "segments=HKEND; payment-segment=false; resubmission=false");
        protocolLog(FinTsRedactedProtocolInspector
            .Inspect("OUT", request.Bytes, DateTimeOffset.UtcNow)
            .ToCopyableText());
        // The session records the dialog end as sent before transport, so the record stands even
        // if SendAsync throws or is cancelled.
        continuation.DialogSession.MarkDialogEndSent(closingPlan);
        using FinTsSensitiveBuffer response =
            await transport.SendAsync(
                continuation.Options.Endpoint,
                request.Bytes,
                cancellationToken).ConfigureAwait(false);
        protocolLog(FinTsRedactedProtocolInspector
            .Inspect("IN", response.Bytes, DateTimeOffset.UtcNow)
            .ToCopyableText());
        FinTsDecodedPinTanEnvelope envelope =
            FinTsPinTanEnvelopeDecoder.Decode(response.Bytes);
        var rawResponse = new FinTsDecodedMessage(
            envelope.Header,
            envelope.BusinessSegments,
            envelope.Trailer);
        // The dialog-end evaluator is given the session along with the response and supplies both
        // the end status and the return messages.
        FinTsDialogEndEvaluation dialogEnd =
            FinTsDialogEndResponseEvaluator.Evaluate(
                continuation.DialogSession,
                rawResponse);
        LogReturnCodes(dialogEnd.ReturnMessages);
        // completed is true here, marking the dialog as finished in the stored profile, with the
        // signature id one past closeSignatureId.
        FinTsBankAccessProfile effectiveProfile =
            continuation.BankAccessProfile.ApplyInitialization(
                null,
                continuation.TanMethod.SecurityFunction,
                checked(closeSignatureId + 1),
                completed: true,
                continuation.StrongCustomerAuthenticationCompleted,
                DateTimeOffset.UtcNow);
        // The transport count is incremented directly because no replacement continuation is
        // built; the VoP state is Completed and the continuation slots are null.
        return new FinTsKnownAccessProbeResult(
            continuation.InitializationStatus,
            dialogEnd.Status,
            continuation.CapabilityProfile,
            effectiveProfile,
            continuation.TransportRequests + 1,
            false,
            null,
            continuation.StrongCustomerAuthenticationCompleted,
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
            FinTsVopDecoupledAuthorizationState.Completed,
            null,
            false,
            false,
            continuation.OrderId,
            null,
            null,
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// Shared guard for the three instant-payment methods. It checks in this order: null
    /// continuation, null PIN, empty PIN, then owner identity. A continuation created by another
    /// probe instance is rejected by reference, whatever its contents.
    /// </summary>
    private void ValidateInstantPaymentVerificationContinuation(
        FinTsInstantPaymentVerificationContinuation continuation,
        char[] pin)
    {
        ArgumentNullException.ThrowIfNull(continuation);
        ArgumentNullException.ThrowIfNull(pin);
        if (pin.Length == 0)
        {
            throw new ArgumentException("PIN cannot be empty.", nameof(pin));
        }
        if (!ReferenceEquals(continuation.Owner, this))
        {
            throw new InvalidOperationException(
                "The instant-payment verification continuation belongs to another probe instance.");
        }
    }

    /// <summary>
    /// Abandons a pending decoupled VoP authorization by cancelling its local authorization session
    /// and ending the dialog with HKEND; only HKEND is sent. It repeats the guard checks inline
    /// because the continuation type differs.
    /// </summary>
    public async Task<FinTsKnownAccessProbeResult>
        CancelDecoupledVopAuthorizationAsync(
            FinTsVopDecoupledContinuation continuation,
            char[] pin,
            CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(continuation);
        ArgumentNullException.ThrowIfNull(pin);
        if (pin.Length == 0)
        {
            throw new ArgumentException("PIN cannot be empty.", nameof(pin));
        }
        if (!ReferenceEquals(continuation.Owner, this))
        {
            throw new InvalidOperationException(
                "The VoP continuation belongs to another probe instance.");
        }

        // Consume and the authorization session's Cancel both run before anything is sent, so both
        // stand even if building, sending or decoding the HKEND message fails.
        continuation.Consume();
        continuation.AuthorizationSession.Cancel();
        long cancelSignatureId = checked(continuation.LastSignatureId + 1);
        // The close follows the same plan, mark and send sequence as
        // CloseInstantPaymentVerificationAsync, with the dialog end marked as sent before
        // transport.
        FinTsDialogEndPlan closingPlan =
            continuation.DialogSession.PrepareDialogEnd();
        FinTsPinTanSecurityContext securityContext =
            CreateSecurityContext(
                continuation.Options,
                continuation.BankAccessProfile.SystemId,
                cancelSignatureId,
                continuation.TanMethod.SecurityFunction);
        using FinTsSensitiveBuffer request =
            FinTsPinTanEnvelopeBuilder.Build(
                closingPlan.DialogId,
                closingPlan.MessageNumber,
                securityContext,
                [FinTsDialogEndCodec.Encode(
                    new FinTsDialogEnd(3, closingPlan.DialogId))],
                pin);
        protocolLog(
            "APP live-vop cancellation; process-S=false; HKVPA=false; " +
            "payment-segment=false; dialog=closing");
        protocolLog(
            FinTsRedactedProtocolInspector.Inspect(
                "OUT",
                request.Bytes,
                DateTimeOffset.UtcNow).ToCopyableText());
        continuation.DialogSession.MarkDialogEndSent(closingPlan);
        using FinTsSensitiveBuffer response =
            await transport.SendAsync(
                continuation.Options.Endpoint,
                request.Bytes,
                cancellationToken).ConfigureAwait(false);
        protocolLog(
            FinTsRedactedProtocolInspector.Inspect(
                "IN",
                response.Bytes,
                DateTimeOffset.UtcNow).ToCopyableText());

        FinTsDecodedPinTanEnvelope envelope =
            FinTsPinTanEnvelopeDecoder.Decode(response.Bytes);
        var rawResponse = new FinTsDecodedMessage(
            envelope.Header,
            envelope.BusinessSegments,
            envelope.Trailer);
        FinTsDialogEndEvaluation dialogEnd =
            FinTsDialogEndResponseEvaluator.Evaluate(
                continuation.DialogSession,
                rawResponse);
        // ToArray takes a separate array of the evaluator's return messages before they are logged
        // and the result is built.
        IReadOnlyList<FinTsReturnMessage> returnMessages =
            dialogEnd.ReturnMessages.ToArray();
        LogReturnCodes(returnMessages);
        // Unlike the other methods, false is passed where the others forward
        // StrongCustomerAuthenticationCompleted, and completed is true because the dialog is
        // ended.
        FinTsBankAccessProfile effectiveProfile =
            continuation.BankAccessProfile.ApplyInitialization(
                parameterUpdate: null,
                continuation.TanMethod.SecurityFunction,
                checked(cancelSignatureId + 1),
                completed: true,
                false,
                DateTimeOffset.UtcNow);
        // Reports the Cancelled VoP state with no order id, no continuation and the same false
        // authentication flag that was stored in the profile.
        return new FinTsKnownAccessProbeResult(
            continuation.InitializationStatus,
            dialogEnd.Status,
            continuation.CapabilityProfile,
            effectiveProfile,
            continuation.TransportRequests + 1,
            StrongCustomerAuthenticationRequired: false,
            TanContinuation: null,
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
            FinTsVopDecoupledAuthorizationState.Cancelled,
            null,
            false,
            false,
            null,
            null,
            null,
            null,
            null,
            null,
            null);
    }
}
