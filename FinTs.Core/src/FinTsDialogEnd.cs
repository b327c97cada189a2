/*
 * Ends a FinTS dialog. FinTsDialogEndPlan holds the dialog id and message number, and encodes the
 * dialog-end segment with the segment number the caller gives. The evaluator accepts a response
 * only while the session awaits it and its message number is the one expected. It decodes the
 * HIRMG and HIRMS segments and moves the session to failed or completed depending on the return
 * messages.
 */
using FinTs.Protocol;

namespace FinTs.Core;

public sealed record FinTsDialogEndEvaluation(
    FinTsDialogEndEvaluationStatus Status,
    IReadOnlyList<FinTsGlobalResponse> GlobalResponses,
    IReadOnlyList<FinTsSegmentResponse> SegmentResponses)
{
    /// <summary>
    /// Global messages come before segment messages, and the sequence is enumerated again on every
    /// access.
    /// </summary>
    public IEnumerable<FinTsReturnMessage> ReturnMessages =>
        GlobalResponses.SelectMany(response => response.Messages)
            .Concat(SegmentResponses.SelectMany(response => response.Messages));
}

public sealed class FinTsDialogEndPlan
{
    /// <summary>
    /// The constructor is internal, so only this assembly can create plans.
    /// </summary>
    internal FinTsDialogEndPlan(string dialogId, int messageNumber)
    {
        DialogId = dialogId;
        MessageNumber = messageNumber;
    }

    public string DialogId { get; }

    public int MessageNumber { get; }

    public FinTsEncodedSegment EncodeAdministrativeSegment(int segmentNumber)
    {
        return FinTsDialogEndCodec.Encode(new FinTsDialogEnd(segmentNumber, DialogId));
    }
}

public static class FinTsDialogEndResponseEvaluator
{
    private static readonly SegmentCode GlobalResponseCode = new("HIRMG");
    private static readonly SegmentCode SegmentResponseCode = new("HIRMS");

    public static FinTsDialogEndEvaluation Evaluate(
        FinTsDialogSession session,
        FinTsDecodedMessage response)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(response);

        // The phase is checked before the response is read, so a session in the wrong phase throws
        // without being changed.
        if (session.Phase != FinTsDialogPhase.AwaitingDialogEndResponse)
        {
            throw new InvalidOperationException(
                "A dialog-end response can only be evaluated while the session is awaiting it.");
        }

        // For example, if the session expects message 4 and the response says 3, this throws and
        // the session stays as it was.
        if (response.Header.MessageNumber != session.NextMessageNumber)
        {
            throw new InvalidOperationException(
                $"Expected response message {session.NextMessageNumber}, received " +
                $"{response.Header.MessageNumber}.");
        }

        var globalResponses = response.Body
            .Where(segment => segment.Header.Code == GlobalResponseCode)
            .Select(FinTsGlobalResponseCodec.Decode)
            .ToArray();
        var segmentResponses = response.Body
            .Where(segment => segment.Header.Code == SegmentResponseCode)
            .Select(FinTsSegmentResponseCodec.Decode)
            .ToArray();
        var returnMessages = globalResponses.SelectMany(item => item.Messages)
            .Concat(segmentResponses.SelectMany(item => item.Messages))
            .ToArray();
        // Any error message marks the session failed and gives Rejected, even when global
        // responses are present.
        if (returnMessages.Any(message => message.IsError))
        {
            session.MarkFailed();
            return new FinTsDialogEndEvaluation(
                FinTsDialogEndEvaluationStatus.Rejected,
                globalResponses,
                segmentResponses);
        }

        // With no errors but no HIRMG segment, the result is Incomplete and the session is left in
        // its awaiting phase.
        if (globalResponses.Length == 0)
        {
            return new FinTsDialogEndEvaluation(
                FinTsDialogEndEvaluationStatus.Incomplete,
                globalResponses,
                segmentResponses);
        }

        // Only this path, with no errors and at least one global response, completes the dialog
        // end.
        session.CompleteDialogEnd();
        return new FinTsDialogEndEvaluation(
            FinTsDialogEndEvaluationStatus.Succeeded,
            globalResponses,
            segmentResponses);
    }
}
