/*
 * Sorts the body segments of a decoded FinTS initialization response into four groups: HIRMG
 * global responses, HIRMS segment responses, parameter segments and headers of all other segments.
 * It then picks a status. Any error message in the decoded responses means Rejected. Otherwise,
 * the parameter segments are parsed. The result is Incomplete when there is no global response or
 * when bank or user parameters are missing. It is Succeeded only when none of these apply.
 */
using FinTs.Protocol;

namespace FinTs.Core;

public static class FinTsInitializationResponseEvaluator
{
    private static readonly SegmentCode GlobalResponseCode = new("HIRMG");
    private static readonly SegmentCode SegmentResponseCode = new("HIRMS");

    public static FinTsInitializationEvaluation Evaluate(FinTsDecodedMessage response)
    {
        ArgumentNullException.ThrowIfNull(response);

        var globalResponses = response.Body
            .Where(static segment => segment.Header.Code == GlobalResponseCode)
            .Select(FinTsGlobalResponseCodec.Decode)
            .ToArray();
        var segmentResponses = response.Body
            .Where(static segment => segment.Header.Code == SegmentResponseCode)
            .Select(FinTsSegmentResponseCodec.Decode)
            .ToArray();
        var parameterSegments = response.Body
            .Where(static segment => FinTsParameterSegmentClassifier.IsParameterSegment(segment.Header.Code))
            .ToArray();
        // Holds each segment that matches none of the three filters above; only its header is
        // kept.
        var unclassifiedSegments = response.Body
            .Where(static segment => segment.Header.Code != GlobalResponseCode
                                     && segment.Header.Code != SegmentResponseCode
                                     && !FinTsParameterSegmentClassifier.IsParameterSegment(segment.Header.Code))
            .Select(static segment => segment.Header)
            .ToArray();

        var allMessages = globalResponses.SelectMany(static item => item.Messages)
            .Concat(segmentResponses.SelectMany(static item => item.Messages));
        // Checked before parameter parsing, so an error outranks missing data, and a Rejected
        // result always has null Parameters even if parameter segments were present.
        if (allMessages.Any(static message => message.IsError))
        {
            return new FinTsInitializationEvaluation(
                FinTsInitializationEvaluationStatus.Rejected,
                globalResponses,
                segmentResponses,
                Parameters: null,
                unclassifiedSegments);
        }

        var parameters = FinTsParameterDataParser.Parse(parameterSegments);
        // A response with bank and user parameters but no HIRMG segment still counts as
        // Incomplete, and Parameters then carries whatever was parsed.
        if (globalResponses.Length == 0 || parameters.BankParameters is null || parameters.UserParameters is null)
        {
            return new FinTsInitializationEvaluation(
                FinTsInitializationEvaluationStatus.Incomplete,
                globalResponses,
                segmentResponses,
                parameters,
                unclassifiedSegments);
        }

        return new FinTsInitializationEvaluation(
            FinTsInitializationEvaluationStatus.Succeeded,
            globalResponses,
            segmentResponses,
            parameters,
            unclassifiedSegments);
    }
}
