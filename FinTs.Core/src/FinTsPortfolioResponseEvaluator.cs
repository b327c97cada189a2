/*
 * Classifies a decrypted HKWPD response as one portfolio evaluation status. Return messages from
 * the HIRMG and HIRMS segments are collected first, and an error, then an SCA continuation code,
 * then code 3010 each end the evaluation before any MT535 data is parsed. Otherwise each HIWPD
 * segment is decoded and its MT535 data parsed into a summary. A 3040 message then decides between
 * partial and incomplete results.
 */
using System.Linq;
using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>
/// Evaluates and decodes a decrypted portfolio retrieval response.
/// </summary>
public static class FinTsPortfolioResponseEvaluator
{
    private const string NoEntriesReturnCode = "3010";

    /// <summary>
    /// Evaluates global and segment acknowledgements together with any returned MT535 data.
    /// </summary>
    /// <param name="response">The decrypted HNHBK response for an HKWPD request.</param>
    /// <returns>A structured portfolio evaluation.</returns>
    public static FinTsPortfolioEvaluation Evaluate(FinTsDecodedMessage response)
    {
        ArgumentNullException.ThrowIfNull(response);
        // Global and segment acknowledgements go through different codecs but end up in one flat
        // list, so the checks below cannot tell which segment a code came from.
        var messages = response.Body
            .Where(segment => segment.Header.Code.Value is "HIRMG" or "HIRMS")
            .SelectMany(segment => segment.Header.Code.Value == "HIRMG"
                ? FinTsGlobalResponseCodec.Decode(segment).Messages
                : FinTsSegmentResponseCodec.Decode(segment).Messages)
            .ToArray();
        // An error takes precedence over SCA codes, so a response containing both is Rejected.
        if (messages.Any(item => item.IsError))
            return new FinTsPortfolioEvaluation(
                FinTsPortfolioEvaluationStatus.Rejected,
                [],
                messages,
                null);
        if (FinTsScaReturnCodeClassifier.RequiresContinuation(messages))
            return new FinTsPortfolioEvaluation(
                FinTsPortfolioEvaluationStatus.StrongCustomerAuthenticationRequired,
                [],
                messages,
                null);
        // A 3010 message yields Empty without decoding any HIWPD segments that may also be
        // present.
        if (messages.Any(item => item.Code == NoEntriesReturnCode))
            return new FinTsPortfolioEvaluation(
                FinTsPortfolioEvaluationStatus.Empty,
                [],
                messages,
                null);

        FinTsPortfolioSummary[] summaries;
        try
        {
            summaries = response.Body
                .Where(segment => segment.Header.Code.Value == "HIWPD")
                .Select(FinTsPortfolioResponseCodec.Decode)
                .Select(item => FinTsMt535Parser.Parse(item.Mt535Data))
                .ToArray();
        }
        catch (InvalidDataException exception)
        {
            // Only InvalidDataException is rewrapped here; other exception types propagate
            // unchanged.
            throw new FinTsSyntaxException(
                $"Invalid MT535 portfolio response: {exception.Message}",
                response.Header.SegmentNumber);
        }

        var moreDataMessage = messages.FirstOrDefault(item => item.Code == "3040");
        // The first non-blank parameter becomes the continuation reference; for example,
        // parameters "" and "ABC" yield "ABC".
        var moreDataReference = moreDataMessage?.Parameters
            .FirstOrDefault(parameter => !string.IsNullOrWhiteSpace(parameter));
        // The summaries decoded so far are kept even though no reference allows fetching the rest.
        if (moreDataMessage is not null && moreDataReference is null)
            return new FinTsPortfolioEvaluation(
                FinTsPortfolioEvaluationStatus.Incomplete,
                summaries,
                messages,
                null);
        if (moreDataReference is not null)
            return new FinTsPortfolioEvaluation(
                FinTsPortfolioEvaluationStatus.Partial,
                summaries,
                messages,
                moreDataReference);
        if (summaries.Length > 0)
            return new FinTsPortfolioEvaluation(
                FinTsPortfolioEvaluationStatus.Succeeded,
                summaries,
                messages,
                null);
        // Reached when there is no 3040 message and no HIWPD segment; only code 3010 produces
        // Empty.
        return new FinTsPortfolioEvaluation(
            FinTsPortfolioEvaluationStatus.Incomplete,
            [],
            messages,
            null);
    }
}
