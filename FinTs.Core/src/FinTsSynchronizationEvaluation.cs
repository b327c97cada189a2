namespace FinTs.Core;

using FinTs.Protocol;

/// <summary>Captures the evaluated outcome of a synchronization response.</summary>
/// <param name="Status">The evaluated processing state.</param>
/// <param name="GlobalResponses">Bank-wide responses and messages.</param>
/// <param name="SegmentResponses">Positioned segment responses and messages.</param>
/// <param name="SynchronizationResponse">The decoded synchronization response, if present.</param>
public sealed record FinTsSynchronizationEvaluation(
    FinTsSynchronizationEvaluationStatus Status,
    IReadOnlyList<FinTsGlobalResponse> GlobalResponses,
    IReadOnlyList<FinTsSegmentResponse> SegmentResponses,
    FinTsSynchronizationResponse? SynchronizationResponse)
{
    /// <summary>Gets all return messages in transport order.</summary>
    public IEnumerable<FinTsReturnMessage> ReturnMessages =>
        GlobalResponses.SelectMany(response => response.Messages)
            .Concat(SegmentResponses.SelectMany(response => response.Messages));
}
