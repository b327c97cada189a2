/*
 * Sums up the result of checking a FinTS initialization response: a status, the decoded global and
 * segment responses, the parsed parameters, and the headers of segments left unclassified.
 */
using FinTs.Protocol;

namespace FinTs.Core;

public sealed record FinTsInitializationEvaluation(
    FinTsInitializationEvaluationStatus Status,
    IReadOnlyList<FinTsGlobalResponse> GlobalResponses,
    IReadOnlyList<FinTsSegmentResponse> SegmentResponses,
    FinTsParameterData? Parameters,
    IReadOnlyList<SegmentHeader> UnclassifiedSegments)
{
    /// <summary>
    /// Lists global-response messages first, then segment-response messages, each in list order; it
    /// is re-evaluated on every enumeration.
    /// </summary>
    public IEnumerable<FinTsReturnMessage> ReturnMessages =>
        GlobalResponses.SelectMany(static response => response.Messages)
            .Concat(SegmentResponses.SelectMany(static response => response.Messages));
}
