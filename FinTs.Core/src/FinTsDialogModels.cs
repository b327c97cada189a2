/*
 * Models one FinTS dialog as a phase-driven state machine and builds the plans sent at each step.
 * FinTsDialogSession starts in New and follows either the system-ID synchronization path or the
 * initialization path, then moves through dialog end to Closed; any phase except Closed can drop
 * to Failed. Each Prepare method stores the current dialog ID and message number in a plan and
 * keeps that plan as pending. The matching Mark...Sent method accepts only that same instance. The
 * Apply or Complete step records the bank's answer and advances the message number.
 * FinTsDialogInitializationResponseEvaluator applies a decoded initialization response to the
 * session, either failing or accepting it.
 */
using FinTs.Protocol;

namespace FinTs.Core;

public sealed record FinTsDialogInitializationOptions
{
    public FinTsDialogInitializationOptions(
        FinTsBankIdentifier bankIdentifier,
        string customerId,
        string systemId,
        string productId,
        string productVersion,
        int bankParameterVersion = 0,
        int userParameterVersion = 0,
        FinTsDialogLanguage language = FinTsDialogLanguage.German)
    {
        ArgumentNullException.ThrowIfNull(bankIdentifier);

        // Reuse the segment validators so all identifier constraints have one source.
        _ = new FinTsIdentification(1, bankIdentifier, customerId, systemId, FinTsSystemIdStatus.Required);
        _ = new FinTsProcessingPreparation(1, bankParameterVersion, userParameterVersion, language, productId, productVersion);

        // Properties are assigned only after both validating constructors succeed, so every
        // options object holds values the segment types accepted.
        BankIdentifier = bankIdentifier;
        CustomerId = customerId;
        SystemId = systemId;
        ProductId = productId;
        ProductVersion = productVersion;
        BankParameterVersion = bankParameterVersion;
        UserParameterVersion = userParameterVersion;
        Language = language;
    }

    public FinTsBankIdentifier BankIdentifier { get; }
    public string CustomerId { get; }
    public string SystemId { get; }
    public string ProductId { get; }
    public string ProductVersion { get; }
    public int BankParameterVersion { get; }
    public int UserParameterVersion { get; }
    public FinTsDialogLanguage Language { get; }
}

/// <summary>
/// Immutable snapshot handed out by FinTsDialogSession.PrepareInitialization; the session later
/// recognises it only by reference, so a plan from another session or an earlier call is refused.
/// </summary>
public sealed class FinTsDialogInitializationPlan
{
    internal FinTsDialogInitializationPlan(
        string dialogId,
        int messageNumber,
        FinTsDialogInitializationOptions options)
    {
        DialogId = dialogId;
        MessageNumber = messageNumber;
        Options = options;
    }

    public string DialogId { get; }
    public int MessageNumber { get; }
    public FinTsDialogInitializationOptions Options { get; }

    public IReadOnlyList<FinTsEncodedSegment> EncodeAdministrativeSegments(int firstSegmentNumber)
    {
        // The two segments use firstSegmentNumber and the number after it, so capping at 998 keeps
        // the second at most 999; for example, 2 yields identification segment 2 and processing
        // preparation segment 3.
        ArgumentOutOfRangeException.ThrowIfLessThan(firstSegmentNumber, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(firstSegmentNumber, 998);

        return
        [
            FinTsIdentificationCodec.Encode(new(
                firstSegmentNumber,
                Options.BankIdentifier,
                Options.CustomerId,
                Options.SystemId,
                FinTsSystemIdStatus.Required)),
            FinTsProcessingPreparationCodec.Encode(new(
                firstSegmentNumber + 1,
                Options.BankParameterVersion,
                Options.UserParameterVersion,
                Options.Language,
                Options.ProductId,
                Options.ProductVersion))
        ];
    }
}

public static class FinTsDialogInitializationResponseEvaluator
{
    public static FinTsInitializationEvaluation Evaluate(
        FinTsDialogSession session,
        FinTsDecodedMessage response)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(response);

        if (session.Phase != FinTsDialogPhase.AwaitingInitializationResponse)
        {
            throw new InvalidOperationException(
                "An initialization response can only be evaluated while the session is awaiting it.");
        }

        // NextMessageNumber grows only after a response is applied, so while awaiting it still
        // equals the sent initialization's number, which the response header must repeat; a plan
        // numbered 1 expects a response numbered 1.
        if (response.Header.MessageNumber != session.NextMessageNumber)
        {
            throw new InvalidOperationException(
                $"Expected response message {session.NextMessageNumber}, " +
                $"received {response.Header.MessageNumber}.");
        }

        FinTsInitializationEvaluation evaluation = FinTsInitializationResponseEvaluator.Evaluate(response);

        // A rejection moves the session to Failed and clears all pending plans before the
        // evaluation is returned.
        if (evaluation.Status == FinTsInitializationEvaluationStatus.Rejected)
        {
            session.MarkFailed();
            return evaluation;
        }

        // Without global responses the session stays in AwaitingInitializationResponse, so
        // Evaluate can be called again for the same message.
        if (evaluation.GlobalResponses.Count == 0)
        {
            return evaluation;
        }

        // Every other outcome counts as acceptance; ApplyInitializationResult throws on a blank or
        // "0" dialog ID in the header, leaving the phase unchanged.
        session.ApplyInitializationResult(response.Header.DialogId);
        return evaluation;
    }
}

public sealed class FinTsDialogSession
{
    /// <summary>
    /// Each pending field holds the one plan issued for the current step; the Apply, Complete and
    /// MarkFailed steps clear it again.
    /// </summary>
    private FinTsSynchronizationPlan? _pendingSynchronization;
    private FinTsDialogInitializationPlan? _pendingInitialization;
    private FinTsDialogEndPlan? _pendingDialogEnd;

    /// <summary>
    /// "0" means no ID has been assigned yet; the Apply methods reject a bank answer that still
    /// carries this value.
    /// </summary>
    public string DialogId { get; private set; } = "0";
    public string SystemId { get; private set; } = "0";
    /// <summary>
    /// Plans copy this when prepared, and it grows by one per accepted response: initialization 1,
    /// then an authenticated exchange 2, then dialog end 3.
    /// </summary>
    public int NextMessageNumber { get; private set; } = 1;
    public FinTsDialogPhase Phase { get; private set; } = FinTsDialogPhase.New;

    public FinTsSynchronizationPlan PrepareSystemIdSynchronization(
        FinTsSynchronizationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Both synchronization and initialization start only from New, so a session follows
        // exactly one of the two paths.
        RequirePhase(FinTsDialogPhase.New);

        var plan = new FinTsSynchronizationPlan(
            DialogId,
            NextMessageNumber,
            options);
        _pendingSynchronization = plan;
        Phase = FinTsDialogPhase.SynchronizationPrepared;
        return plan;
    }

    public FinTsDialogInitializationPlan PrepareInitialization(
        FinTsDialogInitializationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        RequirePhase(FinTsDialogPhase.New);

        var plan = new FinTsDialogInitializationPlan(
            DialogId,
            NextMessageNumber,
            options);
        _pendingInitialization = plan;
        // The system ID is taken from the options at preparation time; the initialization response
        // only supplies the dialog ID.
        SystemId = options.SystemId;
        Phase = FinTsDialogPhase.InitializationPrepared;
        return plan;
    }

    public void MarkInitializationSent(FinTsDialogInitializationPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        RequirePhase(FinTsDialogPhase.InitializationPrepared);

        // Reference equality ties the confirmation to the exact plan this session issued; an
        // equal-looking plan from elsewhere is refused.
        if (!ReferenceEquals(plan, _pendingInitialization))
        {
            throw new InvalidOperationException("The plan does not belong to this dialog session.");
        }

        Phase = FinTsDialogPhase.AwaitingInitializationResponse;
    }

    public void ApplyInitializationResult(string dialogId)
    {
        RequirePhase(FinTsDialogPhase.AwaitingInitializationResponse);
        ArgumentException.ThrowIfNullOrWhiteSpace(dialogId);

        if (dialogId == "0")
        {
            throw new ArgumentException(
                "The bank response must contain an assigned dialog ID.",
                nameof(dialogId));
        }

        DialogId = dialogId;
        // The bank's answer uses up the current message number, so the next outgoing message takes
        // the following one.
        NextMessageNumber++;
        _pendingInitialization = null;
        Phase = FinTsDialogPhase.InitializationAccepted;
    }

    public void MarkSynchronizationSent(FinTsSynchronizationPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        RequirePhase(FinTsDialogPhase.SynchronizationPrepared);

        if (!ReferenceEquals(plan, _pendingSynchronization))
        {
            throw new InvalidOperationException("The plan does not belong to this dialog session.");
        }

        Phase = FinTsDialogPhase.AwaitingSynchronizationResponse;
    }

    public void ApplySynchronizationResult(string dialogId, string systemId)
    {
        RequirePhase(FinTsDialogPhase.AwaitingSynchronizationResponse);
        ArgumentException.ThrowIfNullOrWhiteSpace(dialogId);
        ArgumentException.ThrowIfNullOrWhiteSpace(systemId);

        if (dialogId == "0" ||
            systemId == "0")
        {
            throw new ArgumentException(
                "The bank response must contain assigned dialog and system IDs.");
        }

        DialogId = dialogId;
        SystemId = systemId;
        NextMessageNumber++;
        _pendingSynchronization = null;
        Phase = FinTsDialogPhase.SynchronizationSucceeded;
    }

    public FinTsDialogEndPlan PrepareDialogEnd()
    {
        // Dialog end is allowed after either successful path, which a single RequirePhase call
        // cannot express.
        if (Phase is not FinTsDialogPhase.SynchronizationSucceeded and not FinTsDialogPhase.InitializationAccepted)
        {
            throw new InvalidOperationException(
                $"Operation requires an accepted synchronization or initialization, current phase is {Phase}.");
        }

        var plan = new FinTsDialogEndPlan(DialogId, NextMessageNumber);
        _pendingDialogEnd = plan;
        Phase = FinTsDialogPhase.DialogEndPrepared;
        return plan;
    }
    /// <summary>
    /// Only the initialization path accepts authenticated exchanges, and the phase stays
    /// InitializationAccepted, so this repeats with each call. The dialog ID must match ordinally
    /// and the number must equal the expected one; each successful call advances the number by one.
    /// </summary>
    public void ApplyAuthenticatedMessageResult(string dialogId, int messageNumber)
    {
        RequirePhase(FinTsDialogPhase.InitializationAccepted);
        ArgumentException.ThrowIfNullOrWhiteSpace(dialogId);

        if (!string.Equals(dialogId, DialogId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The response belongs to a different FinTS dialog.");
        }

        if (messageNumber != NextMessageNumber)
        {
            throw new InvalidOperationException(
                $"Expected response message {NextMessageNumber}, received {messageNumber}.");
        }

        NextMessageNumber++;
    }

    public void MarkDialogEndSent(FinTsDialogEndPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        RequirePhase(FinTsDialogPhase.DialogEndPrepared);

        if (!ReferenceEquals(plan, _pendingDialogEnd))
        {
            throw new InvalidOperationException("The dialog-end plan does not belong to this session.");
        }

        Phase = FinTsDialogPhase.AwaitingDialogEndResponse;
    }

    internal void CompleteDialogEnd()
    {
        RequirePhase(FinTsDialogPhase.AwaitingDialogEndResponse);
        NextMessageNumber++;
        _pendingDialogEnd = null;
        Phase = FinTsDialogPhase.Closed;
    }

    /// <summary>
    /// Allowed from every phase except Closed, including Failed; dropping all pending plans means
    /// no earlier plan can be confirmed afterwards.
    /// </summary>
    public void MarkFailed()
    {
        if (Phase == FinTsDialogPhase.Closed)
        {
            throw new InvalidOperationException("A closed dialog cannot change state.");
        }

        _pendingSynchronization = null;
        _pendingInitialization = null;
        _pendingDialogEnd = null;
        Phase = FinTsDialogPhase.Failed;
    }

    /// <summary>
    /// The only local route to Closed; a dialog that has not failed closes through
    /// CompleteDialogEnd after the bank's reply.
    /// </summary>
    public void MarkClosed()
    {
        if (Phase != FinTsDialogPhase.Failed)
        {
            throw new InvalidOperationException(
                "Only a failed dialog can be closed locally without a bank response.");
        }

        Phase = FinTsDialogPhase.Closed;
    }

    private void RequirePhase(FinTsDialogPhase expected)
    {
        if (Phase != expected)
        {
            throw new InvalidOperationException(
                $"Operation requires dialog phase {expected}, current phase is {Phase}.");
        }
    }
}
