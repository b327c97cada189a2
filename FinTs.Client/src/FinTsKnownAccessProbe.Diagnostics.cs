/*
 * Ends FinTS dialogs, turns bank return codes and rejected response segments into single-line
 * diagnostics, builds the PIN/TAN security context for each outgoing message, and exposes the
 * public operations on a payment dialog that is kept open between calls. A dialog end goes through
 * the same steps each time: take the end data from the session, build and log the redacted
 * request, mark the end as sent, send it, then decode, evaluate and log the reply, and advance the
 * profile's signature id. The payment-dialog methods share the class's transport, protocol log,
 * bank feedback callback and paymentDialogs registry. Each one validates its continuation and
 * consumes it before handing it to the matching operation.
 */
using System.Globalization;
using System.Security.Cryptography;
using FinTs.Core;
using FinTs.Diagnostics;
using FinTs.Protocol;
using FinTs.Security.PinTan;
using FinTs.Transport.Http;

namespace FinTs.Client;

/// <summary>
///     Executes explicitly authorised read-only FinTS initialization against the configured endpoint.
///     Terminal message text is printed as received from the bank and is never interpreted as local success.
/// </summary>
public sealed partial class FinTsKnownAccessProbe
{
    /// <summary>
    /// Closes the dialog after a statement read and builds a result that carries the statement
    /// status, summaries and page count through, with the end evaluation as the dialog-end status.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> EndStatementDialogAsync(
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile profile,
        FinTsDialogSession session,
        FinTsTanMethodCapability method,
        FinTsInitializationEvaluationStatus initializationStatus,
        FinTsCapabilityProfile capabilities,
        FinTsCamtStatementEvaluationStatus statementStatus,
        IReadOnlyList<FinTsCamtStatementSummary> statements,
        int pages,
        char[] pin,
        long signatureId,
        int requestsBeforeEnd,
        bool strongCustomerAuthenticationCompleted,
        CancellationToken cancellationToken)
    {
        var dialogEnd = session.PrepareDialogEnd();
        // Each message gets a new security context with a fresh random control reference; the
        // signature id is the one reserved for this end message.
        var endSecurity = CreateSecurityContext(options, profile.SystemId, signatureId, method.SecurityFunction);
        using var endRequest = FinTsPinTanEnvelopeBuilder.Build(
            dialogEnd.DialogId, dialogEnd.MessageNumber, endSecurity,
            [FinTsDialogEndCodec.Encode(new FinTsDialogEnd(3, dialogEnd.DialogId))], pin);
        // The request is logged through the redacting inspector, so the raw bytes, which include
        // the PIN, never reach the log directly.
        protocolLog(FinTsRedactedProtocolInspector.Inspect("OUT", endRequest.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        // The end is recorded on the session before the transport call, so the session already
        // counts it as sent if SendAsync throws or is cancelled.
        session.MarkDialogEndSent(dialogEnd);
        using var endResponse = await transport.SendAsync(options.Endpoint, endRequest.Bytes, cancellationToken).ConfigureAwait(false);
        protocolLog(FinTsRedactedProtocolInspector.Inspect("IN", endResponse.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        var decryptedEnd = FinTsPinTanEnvelopeDecoder.Decode(endResponse.Bytes);
        var decodedEnd = new FinTsDecodedMessage(
            decryptedEnd.Header, decryptedEnd.BusinessSegments, decryptedEnd.Trailer);
        var endEvaluation = FinTsDialogEndResponseEvaluator.Evaluate(session, decodedEnd);
        LogReturnCodes(endEvaluation.ReturnMessages);
        // The next profile stores signatureId + 1 because this end message used signatureId; the
        // checked context throws OverflowException rather than wrapping at long.MaxValue.
        var nextProfile = profile.ApplyInitialization(
            parameterUpdate: null, method.SecurityFunction, checked(signatureId + 1), completed: true,
            strongCustomerAuthenticationCompleted, DateTimeOffset.UtcNow);
        // The request count includes the end message, so a dialog with 4 earlier requests reports
        // 5.
        return new FinTsKnownAccessProbeResult(
            initializationStatus, endEvaluation.Status, capabilities, nextProfile, checked(requestsBeforeEnd + 1),
            StrongCustomerAuthenticationRequired: false, TanContinuation: null,
            StrongCustomerAuthenticationCompleted: strongCustomerAuthenticationCompleted,
            BalanceStatus: null, Balances: null,
            StatementStatus: statementStatus, Statements: statements, StatementPages: pages,
            PortfolioStatus: null, Portfolios: null, PortfolioPages: 0);
    }

    /// <summary>
    /// Closes the dialog after initialization only, unless it can be kept open as a payment dialog;
    /// in that case no end message is sent and the profile and request count are returned
    /// unchanged.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> EndInitializationDialogAsync(
        FinTsReadOnlyProbeOptions options,
        FinTsBankAccessProfile profile,
        FinTsDialogSession session,
        FinTsTanMethodCapability method,
        FinTsInitializationEvaluationStatus initializationStatus,
        FinTsCapabilityProfile capabilities,
        char[] pin,
        long signatureId,
        int requestsBeforeEnd,
        bool strongCustomerAuthenticationCompleted,
        CancellationToken cancellationToken)
    {
        // The result passed in is a positional placeholder holding only the initialization status,
        // capabilities, profile, request count and SCA flag; every later member is left null,
        // false or 0.
        if (TryKeepPaymentDialog(
            options, session, method,
            new FinTsKnownAccessProbeResult(
                initializationStatus, null, capabilities, profile, requestsBeforeEnd, false, null,
                strongCustomerAuthenticationCompleted, null, null, null, null, 0, null, null, 0, false,
                false, null, false, false, null, null, null, null, null, null, false, false, null,
                null, null, null, null, null, null),
            out var openPaymentDialog))
        {
            return openPaymentDialog;
        }
        var dialogEnd = session.PrepareDialogEnd();
        var endSecurity = CreateSecurityContext(options, profile.SystemId, signatureId, method.SecurityFunction);
        using var endRequest = FinTsPinTanEnvelopeBuilder.Build(
            dialogEnd.DialogId, dialogEnd.MessageNumber, endSecurity,
            [FinTsDialogEndCodec.Encode(new FinTsDialogEnd(3, dialogEnd.DialogId))], pin);
        protocolLog(FinTsRedactedProtocolInspector.Inspect("OUT", endRequest.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        session.MarkDialogEndSent(dialogEnd);
        using var endResponse = await transport.SendAsync(options.Endpoint, endRequest.Bytes, cancellationToken).ConfigureAwait(false);
        protocolLog(FinTsRedactedProtocolInspector.Inspect("IN", endResponse.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        var decryptedEnd = FinTsPinTanEnvelopeDecoder.Decode(endResponse.Bytes);
        var decodedEnd = new FinTsDecodedMessage(
            decryptedEnd.Header, decryptedEnd.BusinessSegments, decryptedEnd.Trailer);
        var endEvaluation = FinTsDialogEndResponseEvaluator.Evaluate(session, decodedEnd);
        LogReturnCodes(endEvaluation.ReturnMessages);
        // The profile update passes false as the SCA success flag, while the returned result still
        // reports the caller's strongCustomerAuthenticationCompleted value.
        var nextProfile = profile.ApplyInitialization(
            parameterUpdate: null, method.SecurityFunction, checked(signatureId + 1), completed: true,
            strongCustomerAuthenticationSucceeded: false, DateTimeOffset.UtcNow);
        return new FinTsKnownAccessProbeResult(
            initializationStatus, endEvaluation.Status, capabilities, nextProfile, requestsBeforeEnd + 1,
            StrongCustomerAuthenticationRequired: false, TanContinuation: null,
            StrongCustomerAuthenticationCompleted: strongCustomerAuthenticationCompleted,
            BalanceStatus: null, Balances: null,
            StatementStatus: null, Statements: null, StatementPages: 0,
            PortfolioStatus: null, Portfolios: null, PortfolioPages: 0);
    }

    /// <summary>
    /// Collects return messages from the global (HIRMG) and segment (HIRMS) response segments in
    /// body order; other segment types are ignored, and an empty array means neither kind was
    /// present.
    /// </summary>
    private static FinTsReturnMessage[] DecodeReturnMessages(FinTsDecodedMessage message) =>
        message.Body
            .Where(segment => segment.Header.Code.Value is "HIRMG" or "HIRMS")
            .SelectMany(segment => segment.Header.Code.Value is "HIRMG"
                ? FinTsGlobalResponseCodec.Decode(segment).Messages
                : FinTsSegmentResponseCodec.Decode(segment).Messages)
            .ToArray();

    /// <summary>
    /// Lists each response segment as code and version, and appends the referenced segment number
    /// when the header carries one.
    /// </summary>
    private static string[] DescribeResponseSegments(FinTsDecodedMessage message) =>
        message.Body.Select(segment => segment.Header.Reference is { } reference
            ? $"{segment.Header.Code} v{segment.Header.Version} (Bezug {reference})"
            : $"{segment.Header.Code} v{segment.Header.Version}").ToArray();

    // LogReturnCodes only sends fields already decoded by the protocol layer to diagnostics.
    private void LogReturnCodes(IEnumerable<FinTsReturnMessage> messages, string? phase = null)
    {
        // The feedback callback sees every message, including warnings and information, before
        // anything is formatted; without a callback only the protocol log line is written.
        foreach (var message in messages)
        {
            bankFeedback?.Invoke(message);
            // Bank text is logged only for error-class messages; other classes record their code,
            // class and parameter count but no text.
            var text = message.MessageClass == FinTsReturnMessageClass.Error
                ? "; text=" + SanitizeDiagnosticText(message.Text)
                : string.Empty;
            var reference = string.IsNullOrWhiteSpace(message.Reference)
                ? string.Empty : "; reference=" + SanitizeDiagnosticText(message.Reference);
            // The phase is internal and generic; never derive it from Return text or code semantics.
            var phaseText = string.IsNullOrWhiteSpace(phase) ? string.Empty : "; phase=" + SanitizeDiagnosticText(phase);
            // Messages of unknown scope get no correlation part; the rest name their source
            // segment type and response segment number, plus the referenced segment when there is
            // one.
            var correlation = message.Scope == FinTsReturnMessageScope.Unknown
                ? string.Empty
                : $"; source={(message.Scope == FinTsReturnMessageScope.Global ? "HIRMG" : "HIRMS")}; " +
                    $"response-segment={message.ResponseSegmentNumber}" +
                    (message.ReferencedSegmentNumber is { } referencedSegment ? $"; referenced-segment={referencedSegment}" : "");
            protocolLog(
                $"BANK code={message.Code}; class={message.MessageClass}{reference}{text}; " +
                $"parameters={message.Parameters.Count}{correlation}{phaseText}");
        }
    }

    // A local syntax diagnostic is not bank evidence; keep the text opaque and on one receipt line.
    private static string SanitizeDiagnosticText(string value) =>
        value.Replace('\r', ' ').Replace('\n', ' ').Trim();

    // This key-value summary reports only the shape of segments whose decoders exposed a fail-closed
    // offset. It never applies those offsets to bank, payment, or identity text.
    private void LogContinuationSegmentShapes(FinTsDecodedMessage message)
    {
        foreach (var segment in message.Body.Where(IsContinuationDiagnosticSegment))
        {
            var elementCounts = FormatElementCounts(segment);
            protocolLog($"APP segment={segment.Header.Code}; version={segment.Header.Version}; fields={segment.Fields.Count}; elements={elementCounts}");
        }
    }

    // This reports element-count pattern only; it never includes child element values or bank text.
    private static string FormatElementCounts(FinTsParsedSegment segment)
    {
        // Short segments list every field's element count; for example, three fields with 1, 2 and
        // 2 elements give "1,2,2".
        var counts = segment.Fields.Select(field => field.Elements.Count).ToArray();
        if (counts.Length <= 32)
        {
            return string.Join(',', counts);
        }
        // With more than 32 fields, runs of equal counts are compressed: counts 1,1,1,2,3,3 become
        // "1x3,2,3x2", and a run of length one is written bare.
        var ranges = new List<string>();
        for (var index = 0; index < counts.Length;)
        {
            var endExclusive = index + 1;
            // The inner loop advances endExclusive over the run, and index then jumps to it, so
            // each field is visited once.
            while (endExclusive < counts.Length && counts[endExclusive] == counts[index])
            {
                endExclusive++;
            }
            var length = endExclusive - index;
            ranges.Add(length == 1
                ? counts[index].ToString(CultureInfo.InvariantCulture)
                : $"{counts[index]}x{length}");
            index = endExclusive;
        }
        return string.Join(',', ranges);
    }

    // LogContinuationSyntaxFailure retries typed response decoding only after an internal syntax rejection.
    // It reports a nonsensitive location classification; syntax reasons remain local.
    private void LogContinuationSyntaxFailure(FinTsDecodedMessage message, FinTsSyntaxException originalException)
    {
        // Re-decodes each typed segment in body order, and the first one that throws decides the
        // log line, after which the method returns; exceptions other than FinTsSyntaxException are
        // not caught here.
        foreach (var segment in message.Body.Where(IsContinuationTypedSegment))
        {
            try { DecodeContinuationDiagnosticSegment(segment); }
            catch (FinTsSyntaxException exception)
            {
                // The field location starts with a space and ends with a semicolon, or is empty,
                // so the log line stays well formed either way.
                var fieldLocation = DescribeSafeFieldLocation(segment, exception.Offset);
                protocolLog($"APP syntax-failure stage=segment-decode; segment={segment.Header.Code}; version={segment.Header.Version};{fieldLocation} reason=schema-constraint; offset={exception.Offset}");
                return;
            }
        }
        // Reached only when every typed segment decodes on its own; the offset then comes from the
        // exception that first rejected the message.
        protocolLog($"APP syntax-failure stage=initialization-evaluation; reason=schema-constraint; offset={originalException.Offset}");
    }

    /// <summary>
    /// HIKIM appears in this list but not in the typed list below, because the decode switch has no
    /// case for it; it only gets a shape summary.
    /// </summary>
    private static bool IsContinuationDiagnosticSegment(FinTsParsedSegment segment) =>
        segment.Header.Code.Value is "HIRMG" or "HIRMS" or "HIUPA" or "HIUPD" or "HIKIM" or "HITAN" or "HISAL" or "HICAZ";
    private static bool IsContinuationTypedSegment(FinTsParsedSegment segment) =>
        segment.Header.Code.Value is "HIRMG" or "HIRMS" or "HIUPA" or "HIUPD" or "HITAN" or "HISAL" or "HICAZ";
    /// <summary>
    /// The decoded values are discarded; each call exists only to see whether the codec throws. A
    /// code without a case does nothing.
    /// </summary>
    private static void DecodeContinuationDiagnosticSegment(FinTsParsedSegment segment)
    {
        switch (segment.Header.Code.Value)
        {
            case "HIRMG": FinTsGlobalResponseCodec.Decode(segment); break;
            case "HIRMS": FinTsSegmentResponseCodec.Decode(segment); break;
            case "HIUPA": FinTsUserParametersCodec.Decode(segment); break;
            case "HIUPD": FinTsAccountInformationCodec.Decode(segment); break;
            case "HITAN": FinTsTanResponseCodec.Decode(segment); break;
            case "HISAL": FinTsBalanceResponseCodec.Decode(segment); break;
            case "HICAZ": FinTsCamtStatementResponseCodec.Decode(segment); break;
        }
    }
    // This maps an element-level diagnostic offset to a data-element ordinal only. It never exposes
    // element values, lengths within a value, or alignment details.
    private static string DescribeSafeFieldLocation(FinTsParsedSegment segment, int offset)
    {
        // Element offsets are checked before the field's own offset, so an offset shared by both
        // reports the element. Ordinals are 1-based: the second element of the third field gives "
        // field=3; element=2;".
        for (var fieldIndex = 0; fieldIndex < segment.Fields.Count; fieldIndex++)
        {
            var field = segment.Fields[fieldIndex];
            for (var elementIndex = 0; elementIndex < field.Elements.Count; elementIndex++)
            {
                if (field.Elements[elementIndex].Offset == offset)
                {
                    return $" field={fieldIndex + 1}; element={elementIndex + 1};";
                }
            }
            if (field.Offset == offset)
            {
                return $" field={fieldIndex + 1};";
            }
        }
        // An empty string means the offset matched no field or element start, and the log line
        // then carries only the raw offset.
        return "";
    }

    // CreateSecurityContext returns the current PIN/TAN profile.
    // BankCode, UserId, and SystemId are protocol authentication data and must never be logged.
    private static FinTsPinTanSecurityContext CreateSecurityContext(
        FinTsReadOnlyProbeOptions options,
        string systemId,
        long signatureId,
        string securityFunction) =>
        new(
            countryCode: "280",
            bankCode: options.BankCode,
            userId: options.UserId,
            systemId: systemId,
            securityFunction: securityFunction,
            signatureId: signatureId,
            securityControlReference: CreateSecurityReference(),
            date: DateOnly.FromDateTime(DateTime.Now),
            time: TimeOnly.FromDateTime(DateTime.Now),
            2);

    // CreateSecurityReference generates a fresh 14-digit CSPRNG reference.
    private static string CreateSecurityReference()
    {
        // Each of the 14 characters is a uniform digit from RandomNumberGenerator, so leading
        // zeros are possible and the value is kept as a string.
        Span<char> digits = stackalloc char[14];
        for (var index = 0; index < digits.Length; index++)
        {
            digits[index] = (char)('0' + RandomNumberGenerator.GetInt32(10));
        }
        return new string(digits);
    }

    // --- Helpers ---

    // FormatCamtSchema keeps the concrete namespace version, such as camt.052.001.13.
    private static string FormatCamtSchema(string format)
    {
        // The last "camt.052" match is used, ignoring case, and everything after it is kept,
        // including version suffixes; without a match the bare "camt.052" is returned.
        var index = format.LastIndexOf("camt.052", StringComparison.OrdinalIgnoreCase);
        return index >= 0 ? format[index..] : "camt.052";
    }

    // FormatStatementPeriod describes the request boundary without logging account identifiers or amounts.
    private static string FormatStatementPeriod(DateOnly? fromDate, DateOnly? toDate) =>
        fromDate is not null || toDate is not null
            ? fromDate is { } from && toDate is null
                ? $"{from:yyyy-MM-dd}..open"
                : $"{fromDate:yyyy-MM-dd}..{toDate:yyyy-MM-dd}"
            : "current-without-date-boundaries";

    /// <summary>
    ///     Opens one bounded payment-forming dialog for statement, balance, and payment requests.
    /// </summary>
    public Task<FinTsKnownAccessProbeResult> OpenPaymentDialogAsync(
        FinTsReadOnlyProbeOptions options, FinTsBankAccessProfile profile, char[] pin,
        CancellationToken cancellationToken = default)
        => RunCoreAsync(
            options, profile, pin, balanceAccountIndex: null, portfolioAccountIndex: null, statementQuery: null, initialVopPayment: null,
            performSingleVopPolling: false, liveVopAuthorization: null, mismatchAuthorization: null,
            cancellationToken, keepPaymentDialogOpen: true);

    /// <summary>Reads a listed account balance on the already-open payment dialog.</summary>
    public Task<FinTsKnownAccessProbeResult> ReadPaymentDialogBalanceAsync(
        FinTsPaymentDialogContinuation dialog, char[] pin, int accountIndex,
        CancellationToken cancellationToken = default)
    {
        // Validation, the range check and the cancellation check all come before Consume, so a
        // call rejected by any of them never reaches Consume.
        ValidatePaymentDialog(dialog, pin);
        // Account indexes are 1-based: with three listed accounts, only 1, 2 and 3 are accepted.
        if (accountIndex < 1 || accountIndex > dialog.Capabilities.Accounts.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(accountIndex));
        }
        cancellationToken.ThrowIfCancellationRequested();
        dialog.Consume();
        // The signature id comes from the profile stored in the continuation's result, so it
        // follows on from the last message sent on this dialog.
        return ExecuteBalanceAsync(
            dialog.Options, dialog.Result.BankAccessProfile, dialog.Session, dialog.Method,
            dialog.Result.InitializationStatus, dialog.Capabilities, pin,
            dialog.Result.BankAccessProfile.NextSignatureId, accountIndex, cancellationToken);
    }

    /// <summary>Sends one exactly confirmed payment order on the already-open dialog. It never automatically resends a payment.</summary>
    public Task<FinTsKnownAccessProbeResult> SubmitPaymentInDialogAsync(
        FinTsPaymentDialogContinuation dialog, char[] pin, FinTsFrozenPaymentEnvelope payment,
        FinTsConfirmedPaymentAuthorization authorization, CancellationToken cancellationToken = default)
    {
        ValidatePaymentDialog(dialog, pin);
        ArgumentNullException.ThrowIfNull(payment);
        ArgumentNullException.ThrowIfNull(authorization);
        var requestCode = payment.RequestCode.Value;
        // Rejects any request code other than HKCCS or HKIPZ, and any authorization that does not
        // match this exact payment envelope.
        if ((requestCode != "HKCCS" && requestCode != "HKIPZ") || !authorization.Matches(payment))
        {
            throw new InvalidOperationException("The dialog requires a confirmed HKCCS or HKIPZ payment.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        dialog.Consume();
        // No polling and no mismatch confirmation are passed, so this is always a first
        // submission of the order.
        return ExecuteInitialVopAsync(
            dialog.Options, dialog.Result.BankAccessProfile, dialog.Session, dialog.Method,
            dialog.Result.InitializationStatus, dialog.Capabilities, pin,
            dialog.Result.BankAccessProfile.NextSignatureId, payment, performSingleVopPolling: false,
            authorization, mismatchAuthorization: null, cancellationToken);
    }

    /// <summary>Sends the dialog end only after the application says its local work is complete.</summary>
    public Task<FinTsKnownAccessProbeResult> ClosePaymentDialogAsync(
        FinTsPaymentDialogContinuation dialog, char[] pin, CancellationToken cancellationToken = default)
    {
        ValidatePaymentDialog(dialog, pin);
        cancellationToken.ThrowIfCancellationRequested();
        dialog.Consume();
        return SendPaymentDialogEndAsync(
            dialog.Options, dialog.Session, dialog.Method, pin, dialog.Result,
            dialog.Result.StrongCustomerAuthenticationCompleted, cancellationToken);
    }

    /// <summary>
    /// Shared guard for the payment-dialog entry points: the continuation and a non-empty PIN are
    /// required, and the continuation must have been created by this probe instance.
    /// </summary>
    private void ValidatePaymentDialog(FinTsPaymentDialogContinuation dialog, char[] pin)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        ArgumentNullException.ThrowIfNull(pin);
        if (pin.Length == 0)
        {
            throw new ArgumentException("PIN cannot be empty.", nameof(pin));
        }
        if (!ReferenceEquals(dialog.Owner, this))
        {
            throw new InvalidOperationException("The payment dialog belongs to another probe.");
        }
    }

    private bool TryKeepPaymentDialog(
        FinTsReadOnlyProbeOptions options, FinTsDialogSession session,
        FinTsTanMethodCapability method, FinTsKnownAccessProbeResult result, out FinTsKnownAccessProbeResult openDialog)
    {
        openDialog = result;
        // The dialog is kept only if all of these hold: the session is registered in
        // paymentDialogs, initialization was accepted and succeeded, no SCA is pending, and
        // capabilities are known.
        if (!paymentDialogs.TryGetValue(session, out _) || session.Phase != FinTsDialogPhase.InitializationAccepted
            || result.InitializationStatus != FinTsInitializationEvaluationStatus.Succeeded
            || result.StrongCustomerAuthenticationRequired || result.CapabilityProfile is null)
        {
            // On refusal, openDialog is the unchanged result, so callers can use it either way.
            return false;
        }
        // The continuation records this probe as owner, and ValidatePaymentDialog checks that by
        // reference on every later call.
        openDialog = result with { PaymentDialog = new FinTsPaymentDialogContinuation(this, options, session, method, result) };
        return true;
    }

    private Task<FinTsKnownAccessProbeResult> FinishPaymentDialogOperationAsync(
        FinTsReadOnlyProbeOptions options, FinTsDialogSession session, FinTsTanMethodCapability method,
        char[] pin, FinTsKnownAccessProbeResult result, bool scaCompleted, bool allowNextOrder,
        CancellationToken cancellationToken)
    {
        // The dialog stays open for another order only when the caller allows it and the VOP
        // authorization has completed; every other outcome sends the dialog end.
        if (allowNextOrder && result.VopAuthorizationState == FinTsVopDecoupledAuthorizationState.Completed
            && TryKeepPaymentDialog(options, session, method, result, out var openDialog))
        {
            // Keeping the dialog needs no network call, so the result is returned as an already
            // completed task.
            return Task.FromResult(openDialog);
        }
        return SendPaymentDialogEndAsync(options, session, method, pin, result, scaCompleted, cancellationToken);
    }
}
