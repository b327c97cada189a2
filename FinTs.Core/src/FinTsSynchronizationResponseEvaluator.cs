using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>
/// Evaluates the bank's reply to a system-ID synchronization and moves the session on.
/// </summary>
public static class FinTsSynchronizationResponseEvaluator
{
    private static readonly SegmentCode GlobalResponseCode = new("HIRMG");
    private static readonly SegmentCode SegmentResponseCode = new("HIRMS");
    private static readonly SegmentCode SynchronizationResponseCode = new("HISYN");

    /// <summary>
    /// Any error rejects the synchronization and fails the session. Without a global response or
    /// without one HISYN carrying a system ID the reply is incomplete and the session keeps
    /// waiting; otherwise the session takes the dialog ID and the new system ID.
    /// </summary>
    public static FinTsSynchronizationEvaluation Evaluate(
        FinTsDialogSession session,
        FinTsDecodedMessage response)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(response);

        if (session.Phase != FinTsDialogPhase.AwaitingSynchronizationResponse)
        {
            throw new InvalidOperationException(
                "A synchronization response can only be evaluated while the session is awaiting it.");
        }

        if (response.Header.MessageNumber != session.NextMessageNumber)
        {
            throw new InvalidOperationException(
                $"Expected response message {session.NextMessageNumber}, received " +
                $"{response.Header.MessageNumber}.");
        }

        var globalResponses = response.Body
            .Where(static segment => segment.Header.Code == GlobalResponseCode)
            .Select(FinTsGlobalResponseCodec.Decode)
            .ToArray();
        var segmentResponses = response.Body
            .Where(static segment => segment.Header.Code == SegmentResponseCode)
            .Select(FinTsSegmentResponseCodec.Decode)
            .ToArray();
        var synchronizationResponses = response.Body
            .Where(static segment => segment.Header.Code == SynchronizationResponseCode)
            .Select(FinTsSynchronizationResponseCodec.Decode)
            .ToArray();
        // Two HISYN segments leave it unclear which system ID applies, so none is taken.
        var synchronization = synchronizationResponses.Length == 1 ? synchronizationResponses[0] : null;

        if (globalResponses.SelectMany(static item => item.Messages)
            .Concat(segmentResponses.SelectMany(static item => item.Messages))
            .Any(static message => message.IsError))
        {
            session.MarkFailed();
            return new FinTsSynchronizationEvaluation(
                FinTsSynchronizationEvaluationStatus.Rejected,
                globalResponses,
                segmentResponses,
                synchronization);
        }

        if (globalResponses.Length == 0 || synchronization?.SystemId is not { } systemId)
        {
            return new FinTsSynchronizationEvaluation(
                FinTsSynchronizationEvaluationStatus.Incomplete,
                globalResponses,
                segmentResponses,
                synchronization);
        }

        session.ApplySynchronizationResult(response.Header.DialogId, systemId);
        return new FinTsSynchronizationEvaluation(
            FinTsSynchronizationEvaluationStatus.Succeeded,
            globalResponses,
            segmentResponses,
            synchronization);
    }
}
