/*
 * Runs a FinTS PIN/TAN probe against one endpoint in up to four round trips: a system-ID
 * synchronization, its dialog end, then, if a TAN security function was chosen, a fresh
 * initialization carrying an HKTAN request and that dialog's own end. Every outgoing and incoming
 * message goes through the redacted inspector into the protocol log. Bank return messages also go
 * to the optional feedback callback. One parameter state object is shared by both initializations,
 * so the later parameter update merges onto the first. Signature IDs start from the
 * synchronization response and are advanced with checked arithmetic for each later message. The
 * private helpers turn decode failures into segment, field and reason labels for the log.
 */
using System.Globalization;
using FinTs.Core;
using FinTs.Diagnostics;
using FinTs.Protocol;
using FinTs.Security.PinTan;
using FinTs.Transport.Http;

namespace FinTs.Client;

/// <summary>
/// Runs a redacted administrative read-only initialization and dialog-end.
/// </summary>
public sealed partial class FinTsReadOnlyProbe(IFinTsMessageTransport transport, Action<string> protocolLog, Action<FinTsReturnMessage>? bankFeedback = null)
{
    private readonly IFinTsMessageTransport _transport = transport;
    /// <summary>
    /// Receives every inspector line and every APP or BANK diagnostic line, in the order the
    /// exchange happens.
    /// </summary>
    private readonly Action<string> _protocolLog = protocolLog;
    /// <summary>
    /// Optional; when set, it is invoked for each return message just before that message's BANK
    /// log line is written.
    /// </summary>
    private readonly Action<FinTsReturnMessage>? _bankFeedback = bankFeedback;

    /// <summary>
    /// Reads the bank parameters first. A second initialization submits one HKTAN request only when the operator selected a TAN
    /// method and the bank advertised exactly that method.
    /// </summary>
    public async Task<FinTsReadOnlyProbeResult> RunAsync(
        FinTsReadOnlyProbeOptions options,
        char[] pin,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(pin);
        // An empty PIN is rejected before any envelope is built. The same array is read as a span
        // by every envelope builder, so it must stay unchanged for the whole run.
        if (pin.Length == 0) throw new ArgumentException("PIN cannot be empty.", nameof(pin));
        var dialog = new FinTsDialogSession();
        var identity = new FinTsBankAccessIdentity(options.Endpoint, options.BankCode, options.UserId, options.CustomerId);
        // Both version arguments are zero here, while the later initialization passes the
        // bank-parameter version received in this first exchange. The system-ID status is Required
        // because no system ID exists yet.
        var synchronizationPlan = dialog.PrepareSystemIdSynchronization(new FinTsSynchronizationOptions(
            new FinTsBankIdentifier("280", options.BankCode),
            options.CustomerId,
            options.ProductId,
            options.ProductVersion,
            0,
            0,
            FinTsDialogLanguage.German,
            FinTsSystemIdStatus.Required));
        // Signature ID of the synchronization message. It is also the fallback for the last known
        // ID when the bank returns no synchronization response.
        const long initialisationSignatureId = 1;
        int responseIndex = 0;
        // System ID "0" is used because the synchronization dialog is the one that obtains the
        // real system ID.
        var synchronizationContext = CreateSecurityContext(options, "0", initialisationSignatureId);
        using var firstEnvelope = FinTsPinTanEnvelopeBuilder.Build(
            synchronizationPlan.DialogId,
            synchronizationPlan.MessageNumber,
            synchronizationContext,
            synchronizationPlan.EncodeAdministrativeSegments(3),
            pin.AsSpan());
        // The outgoing message is logged before sending, so it is recorded even if the transport
        // throws.
        _protocolLog(FinTsRedactedProtocolInspector.Inspect("OUT", firstEnvelope.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        // The dialog is marked as having sent the synchronization before the await, so the
        // evaluator later checks the response against that sent plan.
        dialog.MarkSynchronizationSent(synchronizationPlan);
        using var firstResponse = await _transport.SendAsync(options.Endpoint, firstEnvelope.Bytes, cancellationToken).ConfigureAwait(false);
        // Counts responses received and is returned in every result: 1 when synchronization fails,
        // 2 after the first dialog end, then 3 or 4 in the TAN stage.
        responseIndex++;
        _protocolLog(FinTsRedactedProtocolInspector.Inspect("IN", firstResponse.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        FinTsDecodedMessage firstMessage;
        // A response that fails protected-envelope decoding gets a second try as an unprotected
        // error response. The original syntax exception is rethrown, with its offset logged, only
        // when that second try also yields nothing.
        try
        {
            var firstDecoded = FinTsPinTanEnvelopeDecoder.Decode(firstResponse.Bytes);
            firstMessage = new FinTsDecodedMessage(firstDecoded.Header, firstDecoded.BusinessSegments, firstDecoded.Trailer);
        }
        catch (FinTsSyntaxException exception)
        {
            var errorResponse = TryDecodeUnprotectedErrorResponse(firstResponse.Bytes);
            if (errorResponse is null)
            {
                _protocolLog($"APP syntax-failure stage=envelope-decode; offset={exception.Offset}");
                throw;
            }
            // The fallback message feeds the evaluators only so its error codes can be reported.
            // The log line marks it as never counting as success.
            _protocolLog($"APP unprotected-error-response; segments={errorResponse.Body.Count}; accepted-for=error-diagnostics; success-forbidden=true");
            firstMessage = errorResponse;
        }
        // Segment shapes are logged before evaluation, so they are still in the log when
        // evaluation throws.
        LogTypedSegmentShapes(firstMessage);
        FinTsInitializationEvaluation evaluation;
        // On a syntax failure, the segments are decoded one by one to name the failing segment and
        // field before the exception is rethrown.
        try { evaluation = FinTsInitializationResponseEvaluator.Evaluate(firstMessage); }
        catch (FinTsSyntaxException exception) { LogInitializationSyntaxFailure(firstMessage, exception); throw; }
        LogReturnMessages(evaluation.ReturnMessages);
        var synchronizationEvaluation = FinTsSynchronizationResponseEvaluator.Evaluate(dialog, firstMessage);
        var state = new FinTsParameterState();
        var parameterUpdate = state.Apply(evaluation, DateTimeOffset.UtcNow);
        // Uses the merged parameter set when it is complete. Otherwise it builds capabilities
        // straight from this response's parameters, or stays null if there were none.
        var capabilities = parameterUpdate.Current?.Capabilities ??
            (evaluation.Parameters is null ? null : FinTsCapabilityProfileBuilder.Build(evaluation.Parameters));
        LogParameterProfile(capabilities);

        // Example: if the bank reports signature ID 41, the dialog end uses 42. With no
        // synchronization response the fallback 1 gives 2.
        long lastKnownSignatureId = synchronizationEvaluation.SynchronizationResponse?.SignatureId ?? initialisationSignatureId;
        long nextSignatureId = checked(lastKnownSignatureId + 1);
        // A failed synchronization returns after one response, and no dialog end is sent.
        if (synchronizationEvaluation.Status != FinTsSynchronizationEvaluationStatus.Succeeded)
        {
            return new FinTsReadOnlyProbeResult(
                synchronizationEvaluation.Status,
                evaluation.Status,
                null,
                capabilities,
                responseIndex,
                null,
                null,
                false);
        }
        var endPlan = dialog.PrepareDialogEnd();
        // The profile stores nextSignatureId + 1 because nextSignatureId itself is used by the
        // dialog-end message below. For example, 42 is sent and 43 is stored.
        var bankAccess = FinTsBankAccessProfile.CreateUnregistered(identity, DateTimeOffset.UtcNow)
            .ApplySystemId(dialog.SystemId, checked(nextSignatureId + 1), evaluation.Parameters, DateTimeOffset.UtcNow);
        var secondContext = CreateSecurityContext(options, dialog.SystemId, nextSignatureId);
        using var endEnvelope = FinTsPinTanEnvelopeBuilder.Build(
            endPlan.DialogId, endPlan.MessageNumber, secondContext, [FinTsDialogEndCodec.Encode(new FinTsDialogEnd(3, endPlan.DialogId))], pin.AsSpan());
        _protocolLog(FinTsRedactedProtocolInspector.Inspect("OUT", endEnvelope.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        dialog.MarkDialogEndSent(endPlan);
        using var secondResponse = await _transport.SendAsync(options.Endpoint, endEnvelope.Bytes, cancellationToken).ConfigureAwait(false);
        responseIndex++;
        _protocolLog(FinTsRedactedProtocolInspector.Inspect("IN", secondResponse.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        // Unlike the first response, there is no unprotected-error fallback here, so a syntax
        // exception propagates to the caller.
        var secondDecoded = FinTsPinTanEnvelopeDecoder.Decode(secondResponse.Bytes);
        var secondMessage = new FinTsDecodedMessage(secondDecoded.Header, secondDecoded.BusinessSegments, secondDecoded.Trailer);
        var secondEnd = FinTsDialogEndResponseEvaluator.Evaluate(dialog, secondMessage);
        LogReturnMessages(secondEnd.ReturnMessages);
        // The TAN stage runs only when a security function was chosen and the synchronization
        // dialog closed successfully. Otherwise the result carries the profile with its stored
        // system ID.
        if (options.InitializationSecurityFunction is null || secondEnd.Status != FinTsDialogEndEvaluationStatus.Succeeded)
            return new FinTsReadOnlyProbeResult(
                synchronizationEvaluation.Status,
                evaluation.Status,
                secondEnd.Status,
                capabilities,
                responseIndex,
                null,
                null,
                false,
                BankAccessProfile: bankAccess);

        // SingleOrDefault throws if the bank lists the same security function twice. Null
        // capabilities give null, which leads to the exception on the next line.
        var selectedMethod = capabilities?.TanMethods.SingleOrDefault(method => method.SecurityFunction == options.InitializationSecurityFunction);
        if (selectedMethod is null) throw new InvalidOperationException("The selected TAN method was not advertised by the bank.");
        _protocolLog($"APP selected TAN security-function={selectedMethod.SecurityFunction}; HITANS=v{selectedMethod.HitansVersion}");

        // A new session is used because the synchronization dialog has already been ended. Only
        // its system ID carries over.
        var thirdDialog = new FinTsDialogSession();
        // Passes the bank-parameter version from the first exchange, or 0 when none was received.
        var initPlan = thirdDialog.PrepareInitialization(new FinTsDialogInitializationOptions(
            new FinTsBankIdentifier("280", options.BankCode), options.CustomerId, dialog.SystemId, options.ProductId, options.ProductVersion,
            evaluation.Parameters?.BankParameters?.ParameterVersion ?? 0, 0, FinTsDialogLanguage.German));
        var initSegments = initPlan.EncodeAdministrativeSegments(3).ToList();
        // The TAN request is appended after the administrative segments. It uses the HITANS
        // version the bank advertised for the selected method and refers to HKIDN with process
        // step 4.
        initSegments.Add(FinTsTanRequestCodec.Encode(new FinTsTanRequest(
            5,
            selectedMethod.HitansVersion,
            FinTsTanProcess.Step4,
            new SegmentCode("HKIDN"))));
        // This matches the next ID already stored in the profile: with 42 used for the dialog end,
        // this message signs with 43.
        var thirdSignatureId = checked(nextSignatureId + 1);
        // Uses the selected method's security function instead of the default from the options.
        var thirdContext = CreateSecurityContext(options, dialog.SystemId, thirdSignatureId, selectedMethod.SecurityFunction);
        using var thirdEnvelope = FinTsPinTanEnvelopeBuilder.Build(
            initPlan.DialogId,
            initPlan.MessageNumber,
            thirdContext,
            initSegments,
            pin.AsSpan());
        _protocolLog(FinTsRedactedProtocolInspector.Inspect("OUT", thirdEnvelope.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        thirdDialog.MarkInitializationSent(initPlan);
        using var thirdResponse = await _transport.SendAsync(options.Endpoint, thirdEnvelope.Bytes, cancellationToken).ConfigureAwait(false);
        responseIndex++;
        _protocolLog(FinTsRedactedProtocolInspector.Inspect("IN", thirdResponse.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        var thirdDecoded = FinTsPinTanEnvelopeDecoder.Decode(thirdResponse.Bytes);
        var thirdMessage = new FinTsDecodedMessage(thirdDecoded.Header, thirdDecoded.BusinessSegments, thirdDecoded.Trailer);
        LogTypedSegmentShapes(thirdMessage);
        FinTsInitializationEvaluation thirdEvaluation;
        try { thirdEvaluation = FinTsDialogInitializationResponseEvaluator.Evaluate(thirdDialog, thirdMessage); }
        catch (FinTsSyntaxException exception) { LogInitializationSyntaxFailure(thirdMessage, exception); throw; }
        LogReturnMessages(thirdEvaluation.ReturnMessages);
        var thirdParameterUpdate = state.Apply(thirdEvaluation, DateTimeOffset.UtcNow);
        var thirdCapabilities = thirdParameterUpdate.Current?.Capabilities ??
            (thirdEvaluation.Parameters is null ? null : FinTsCapabilityProfileBuilder.Build(thirdEvaluation.Parameters));
        // Rejected always wins. Otherwise the stage counts as Succeeded once the merged parameters
        // are complete, and keeps the evaluator's own status when they are not.
        var thirdStatus = thirdEvaluation.Status == FinTsInitializationEvaluationStatus.Rejected
            ? FinTsInitializationEvaluationStatus.Rejected
            : thirdParameterUpdate.Current is null ? thirdEvaluation.Status : FinTsInitializationEvaluationStatus.Succeeded;
        LogParameterUpdate(thirdParameterUpdate);
        LogParameterProfile(thirdCapabilities);
        // Decided only from the return codes. When true, the dialog is left open and no dialog end
        // is sent.
        bool scaProcessStarted = FinTsScaReturnCodeClassifier.RequiresContinuation(thirdEvaluation.ReturnMessages);
        // The profile records a completed initialization only when no SCA step is pending and the
        // dialog reached InitializationAccepted. It stores thirdSignatureId + 1 as the next ID,
        // for example 44.
        bankAccess = bankAccess.ApplyInitialization(
            thirdEvaluation.Parameters,
            selectedMethod.SecurityFunction,
            checked(thirdSignatureId + 1),
            !scaProcessStarted && thirdDialog.Phase == FinTsDialogPhase.InitializationAccepted,
            false,
            DateTimeOffset.UtcNow);
        // With SCA pending, the challenge fields are logged and the result is returned with the
        // continuation flag set and no end status.
        if (scaProcessStarted)
        {
            LogChallengeField(thirdMessage, selectedMethod);
            return new FinTsReadOnlyProbeResult(
                synchronizationEvaluation.Status,
                evaluation.Status,
                secondEnd.Status,
                thirdCapabilities ?? capabilities,
                responseIndex,
                thirdStatus,
                null,
                true,
                bankAccess);
        }

        // Only an accepted dialog is closed explicitly. In any other phase the result returns with
        // a null dialog-end status.
        bool requiresExplicitDialogEnd = thirdDialog.Phase == FinTsDialogPhase.InitializationAccepted;
        if (!requiresExplicitDialogEnd)
            return new FinTsReadOnlyProbeResult(
                synchronizationEvaluation.Status,
                evaluation.Status,
                secondEnd.Status,
                thirdCapabilities ?? capabilities,
                responseIndex,
                thirdStatus,
                null,
                false,
                bankAccess);
        var thirdEndPlan = thirdDialog.PrepareDialogEnd();
        // Signs with thirdSignatureId + 1, for example 44, which is the value the profile stored
        // on the step before.
        var thirdEndContext = CreateSecurityContext(options, dialog.SystemId, checked(thirdSignatureId + 1), selectedMethod.SecurityFunction);
        using var thirdEndEnvelope = FinTsPinTanEnvelopeBuilder.Build(
            thirdEndPlan.DialogId,
            thirdEndPlan.MessageNumber,
            thirdEndContext,
            [FinTsDialogEndCodec.Encode(new FinTsDialogEnd(3, thirdEndPlan.DialogId))],
            pin.AsSpan());
        _protocolLog(FinTsRedactedProtocolInspector.Inspect("OUT", thirdEndEnvelope.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        thirdDialog.MarkDialogEndSent(thirdEndPlan);
        using var thirdEndResponse = await _transport.SendAsync(options.Endpoint, thirdEndEnvelope.Bytes, cancellationToken).ConfigureAwait(false);
        responseIndex++;
        _protocolLog(FinTsRedactedProtocolInspector.Inspect("IN", thirdEndResponse.Bytes, DateTimeOffset.UtcNow).ToCopyableText());
        var thirdEndDecoded = FinTsPinTanEnvelopeDecoder.Decode(thirdEndResponse.Bytes);
        var thirdEndMessage = new FinTsDecodedMessage(thirdEndDecoded.Header, thirdEndDecoded.BusinessSegments, thirdEndDecoded.Trailer);
        var thirdEndEvaluation = FinTsDialogEndResponseEvaluator.Evaluate(thirdDialog, thirdEndMessage);
        LogReturnMessages(thirdEndEvaluation.ReturnMessages);
        // The stored next ID moves to thirdSignatureId + 2, for example 45, whatever status the
        // dialog-end evaluation returned.
        bankAccess = bankAccess.ApplyInitialization(null, selectedMethod.SecurityFunction, checked(thirdSignatureId + 2), true, false, DateTimeOffset.UtcNow);
        return new FinTsReadOnlyProbeResult(
            synchronizationEvaluation.Status,
            evaluation.Status,
            secondEnd.Status,
            thirdCapabilities ?? capabilities,
            responseIndex,
            thirdStatus,
            thirdEndEvaluation.Status,
            false,
            bankAccess);

        // A local function, so it shares the closing state of RunAsync. Error messages carry their
        // text with CR and LF replaced by spaces so each stays on one log line. Other message
        // classes log no text at all.
        void LogReturnMessages(IEnumerable<FinTsReturnMessage> messages)
        {
            foreach (var message in messages)
            {
                _bankFeedback?.Invoke(message);
                string text = message.MessageClass == FinTsReturnMessageClass.Error
                    ? "; text=" + message.Text.Replace('\r', ' ').Replace('\n', ' ').Trim()
                    : string.Empty;
                // Global scope is labelled HIRMG and any other known scope HIRMS. Unknown scope
                // drops the source and the segment numbers. The referenced segment is added only
                // when present.
                string source = message.Scope == FinTsReturnMessageScope.Unknown
                    ? string.Empty
                    : $"; source={(message.Scope == FinTsReturnMessageScope.Global ? "HIRMG" : "HIRMS")}; response-segment={message.ResponseSegmentNumber}" +
                      (message.ReferencedSegmentNumber is int referenced ? $"; referenced-segment={referenced}" : string.Empty);
                _protocolLog($"BANK code={message.Code}; class={message.MessageClass}{text}; parameters={message.Parameters.Count}{source}");
            }
        }

        // A null profile writes one "unavailable" line. Otherwise it writes a count line followed
        // by one line per TAN method.
        void LogParameterProfile(FinTsCapabilityProfile? profile)
        {
            if (profile is null)
            {
                _protocolLog("APP parameter profile unavailable");
                return;
            }
            _protocolLog($"APP accounts={profile.Accounts.Count}; TAN methods={profile.TanMethods.Count}");
            foreach (var method in profile.TanMethods)
                _protocolLog($"APP TAN security-function={method.SecurityFunction}; HITANS=v{method.HitansVersion}; type={method.Kind}; decoupled={method.IsDecoupled}");
        }

        void LogParameterUpdate(FinTsParameterUpdateResult update)
        {
            var current = update.Current;
            // Version numbers are logged only when the merge produced a complete current parameter
            // set.
            _protocolLog(current is null
                ? $"APP parameter merge={update.Status}; complete=false"
                : $"APP parameter merge={update.Status}; complete=true; BPD-version={current.BankParameterVersion}; UPD-version={current.UserParameterVersion}");
        }
    }

    /// <summary>
    /// Restricted to the fixed set of response and parameter segment codes; all other segments are
    /// skipped.
    /// </summary>
    private void LogTypedSegmentShapes(FinTsDecodedMessage message)
    {
        // Logs only the shape of each segment, never field contents.
        foreach (var segment in message.Body.Where(IsTypedDiagnosticSegment))
        {
            var counts = FormatElementCounts(segment);
            _protocolLog($"APP segment={segment.Header.Code}; version={segment.Header.Version}; fields={segment.Fields.Count}; elements={counts}");
        }
    }

    /// <summary>
    /// Reports which challenge fields the bank's HITAN carries, never their content.
    /// </summary>
    private void LogChallengeField(FinTsDecodedMessage message, FinTsTanMethodCapability method)
    {
        // Each HITAN segment is decoded in full, but only the version, process and whether the
        // text or image challenge is present are logged.
        foreach (var challenge in message.Body.Where(segment => segment.Header.Code.Value == "HITAN").Select(FinTsTanResponseCodec.Decode))
        {
            _protocolLog($"APP SCA challenge; HITAN=v{challenge.SegmentVersion}; process={challenge.Process}; " +
                $"security-function={method.SecurityFunction}; decoupled={method.IsDecoupled}; " +
                $"challenge-text={(challenge.Challenge is null ? "absent" : "present")}; " +
                $"challenge-image={(challenge.ChallengeHhduc is null ? "absent" : "present")}");
        }
    }

    /// <summary>
    /// Accepts a plain-decoded message only if its body is non-empty, holds nothing but HIRMG and
    /// HIRMS segments, and carries at least one error. For example, a body of HIRMG plus HIBPA
    /// returns null. Any syntax failure also returns null.
    /// </summary>
    private static FinTsDecodedMessage? TryDecodeUnprotectedErrorResponse(ReadOnlyMemory<byte> bytes)
    {
        try
        {
            var message = FinTsMessageDecoder.Decode(bytes);
            if (message.Body.Count == 0 || message.Body.Any(segment => segment.Header.Code.Value is not "HIRMG" and not "HIRMS")) return null;
            var returnMessages = message.Body.SelectMany(segment => segment.Header.Code.Value == "HIRMG"
                ? FinTsGlobalResponseCodec.Decode(segment).Messages
                : FinTsSegmentResponseCodec.Decode(segment).Messages);
            return returnMessages.Any(item => item.IsError) ? message : null;
        }
        catch (FinTsSyntaxException) { return null; }
    }

    /// <summary>
    /// Up to 32 fields, the counts are joined as they are. Longer lists are run-length packed, so
    /// counts 2,2,2,1,3,3 become "2x3,1,3x2".
    /// </summary>
    private static string FormatElementCounts(FinTsParsedSegment segment)
    {
        var counts = segment.Fields.Select(field => field.Elements.Count).ToArray();
        if (counts.Length <= 32) return string.Join(',', counts);
        var runs = new List<string>();
        for (int i = 0; i < counts.Length;)
        {
            int runStart = i;
            // The pre-increment always advances i by at least one, so the outer loop makes
            // progress. i stops at the first count that differs from the run start.
            while (++i < counts.Length && counts[i] == counts[runStart]) { }
            int runLength = i - runStart;
            runs.Add(runLength == 1 ? counts[runStart].ToString(CultureInfo.InvariantCulture) : $"{counts[runStart]}x{runLength}");
        }
        return string.Join(',', runs);
    }

    /// <summary>
    /// Re-decodes each diagnostic segment on its own and logs only the first one that fails. If
    /// every segment decodes alone, the failure is reported at the evaluation stage with the
    /// original offset.
    /// </summary>
    private void LogInitializationSyntaxFailure(FinTsDecodedMessage message, FinTsSyntaxException originalException)
    {
        foreach (var segment in message.Body.Where(IsTypedDiagnosticSegment))
        {
            try { DecodeDiagnosticSegment(segment); }
            catch (FinTsSyntaxException exception)
            {
                string location = DescribeSafeFailureLocation(segment, exception);
                _protocolLog($"APP syntax-failure stage=segment-decode; segment={segment.Header.Code}; version={segment.Header.Version};{location} reason={ClassifySafeReason(exception)}; offset={exception.Offset}");
                return;
            }
        }
        _protocolLog($"APP syntax-failure stage=initialization-evaluation; offset={originalException.Offset}");
    }

    private static bool IsTypedDiagnosticSegment(FinTsParsedSegment segment) => segment.Header.Code.Value is "HIRMG" or "HIRMS" or "HIBPA" or "HIUPA" or "HIUPD" or "HISYN" or "HITAN" or "HIKAZS" or "HICAZS" or "HISALS" or "HIPINS" or "HITANS";

    private static void DecodeDiagnosticSegment(FinTsParsedSegment segment)
    {
        switch (segment.Header.Code.Value)
        {
            case "HIRMG": FinTsGlobalResponseCodec.Decode(segment); break;
            case "HIRMS": FinTsSegmentResponseCodec.Decode(segment); break;
            case "HISYN": FinTsSynchronizationResponseCodec.Decode(segment); break;
            // Any other diagnostic code is parsed as parameter data, wrapped in a one-segment
            // list.
            default: FinTsParameterDataParser.Parse([segment]); break;
        }
    }

    /// <summary>
    /// Each parameter name is matched as a substring of the exception message. The first match in
    /// array order picks the reason label.
    /// </summary>
    private static readonly SafeParameterReason[] HitansParameterReasons =
    [
        new("securityFunction", "security-function"), new("processVariant", "process-variant"),
        new("technicalId", "technical-id"), new("dkMethodName", "dk-method-name"), new("dkMethodVersion", "dk-method-version"),
        new("displayName", "display-name"), new("maximumTanLength", "maximum-tan-length"), new("tanFormat", "tan-format"),
        new("inputInfo", "input-info"), new("maximumInputLength", "maximum-input-length"), new("tanTimeDialogCode", "tan-time-dialog-code"),
        new("smsAccountRequirement", "sms-account-requirement"), new("orderAccountRequirement", "order-account-requirement"),
        new("initializationMode", "initialization-mode"), new("tanMediumRequirement", "tan-medium-requirement"),
        new("activeTanMediaCount", "active-tan-media-count"), new("decoupledParameters", "decoupled-parameters")
    ];

    /// <summary>
    /// Label the first three elements of the fourth HITANS field, which come before the per-method
    /// blocks.
    /// </summary>
    private static readonly string[] HitansGeneralFieldNames = ["one-step-support", "multiple-method-support", "order-hash-mode"];
    /// <summary>
    /// Label the element positions inside one TAN-method block. Positions past the end of this list
    /// are named decoupled-1, decoupled-2 and so on.
    /// </summary>
    private static readonly string[] HitansMethodFieldNames =
    [
        "security-function", "process-variant", "technical-id", "dk-method-name", "dk-method-version", "display-name",
        "maximum-tan-length", "tan-format", "input-info", "maximum-input-length", "multiple-tan-support", "tan-time-dialog-code",
        "cancellation-support", "sms-account-requirement", "order-account-requirement", "challenge-class-requirement",
        "structured-challenge", "initialization-mode", "tan-medium-requirement", "hhduc-response-requirement", "active-tan-media-count"
    ];

    private sealed record SafeParameterReason(string ParameterName, string Reason);

    private static string DescribeSafeFailureLocation(FinTsParsedSegment segment, FinTsSyntaxException exception)
    {
        // Only a HITANS segment with exactly four fields is mapped; for any other segment the
        // location is left empty.
        if (segment.Header.Code.Value != "HITANS" || segment.Fields.Count != 4) return "";
        var elements = segment.Fields[3].Elements;
        for (int index = 0; index < elements.Count; index++)
        {
            // The failing element is found by matching its offset to the exception's offset. With
            // no match, the location stays empty.
            if (elements[index].Offset != exception.Offset) continue;
            if (index < 3) return $" field={HitansGeneralFieldNames[index]};";
            // Method blocks hold 26 elements in version 7 and 21 otherwise. Example: version 6 at
            // index 27 gives (27 - 3) / 21 + 1 = method 2 and (27 - 3) % 21 = 3, which is
            // dk-method-name.
            int method = (index - 3) / (segment.Header.Version == 7 ? 26 : 21) + 1;
            int methodIndex = (index - 3) % (segment.Header.Version == 7 ? 26 : 21);
            var field = methodIndex < HitansMethodFieldNames.Length ? HitansMethodFieldNames[methodIndex] : $"decoupled-{methodIndex - HitansMethodFieldNames.Length + 1}";
            return $" method={method}; field={field};";
        }
        return "";
    }

    /// <summary>
    /// Matches fixed phrases in the exception message. "TAN length and TAN format" is checked
    /// before the shorter "TAN format", which it contains, so the pair label wins. Unmatched
    /// messages fall back to "schema-constraint".
    /// </summary>
    private static string ClassifySafeReason(FinTsSyntaxException exception)
    {
        string message = exception.Message;
        var reason = HitansParameterReasons.FirstOrDefault(item => message.Contains(item.ParameterName, StringComparison.Ordinal));
        if (reason is not null) return reason.Reason;
        if (message.Contains("Order-account requirement", StringComparison.Ordinal)) return "order-account-requirement";
        if (message.Contains("TAN length and TAN format", StringComparison.Ordinal)) return "tan-length-format-pair";
        if (message.Contains("maximum TAN length", StringComparison.Ordinal)) return "maximum-tan-length";
        if (message.Contains("TAN format", StringComparison.Ordinal)) return "tan-format";
        if (message.Contains("maximum TAN input length", StringComparison.Ordinal)) return "maximum-input-length";
        if (message.Contains("must contain J or N", StringComparison.Ordinal)) return "yes-no-code";
        if (message.Contains("incomplete TAN method", StringComparison.Ordinal)) return "incomplete-method";
        if (message.Contains("duplicate security functions", StringComparison.Ordinal)) return "duplicate-security-function";
        return "schema-constraint";
    }

    /// <summary>
    /// Takes the bank code, user ID and default security function from the options. Date and time
    /// come from the local clock, and each call gets a fresh random security reference.
    /// </summary>
    private static FinTsPinTanSecurityContext CreateSecurityContext(FinTsReadOnlyProbeOptions options, string systemId, long signatureId, string? securityFunction = null)
        => new("280", options.BankCode, options.UserId, systemId, securityFunction ?? options.SecurityFunction, signatureId, CreateSecurityReference(),
            DateOnly.FromDateTime(DateTime.Now), TimeOnly.FromDateTime(DateTime.Now), 2);

    /// <summary>
    /// Builds fourteen decimal digits on the stack, each drawn separately from the cryptographic
    /// random generator in the range 0 to 9.
    /// </summary>
    private static string CreateSecurityReference()
    {
        Span<char> digits = stackalloc char[14];
        for (int index = 0; index < digits.Length; index++) digits[index] = (char)('0' + System.Security.Cryptography.RandomNumberGenerator.GetInt32(10));
        return new string(digits);
    }
}
