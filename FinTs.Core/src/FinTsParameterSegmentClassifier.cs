/*
 * Decides whether a segment code belongs to initialization parameter data. It returns true for six
 * fixed codes or for any code that FinTsCapabilityProfileBuilder.TryMapParameterCode maps. Unlike
 * the parser, it ignores segment versions.
 */
using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>
/// Identifies parameter response segments.
/// </summary>
public static class FinTsParameterSegmentClassifier
{
    private static readonly SegmentCode BankParametersCode = new("HIBPA");
    /// <summary>
    /// HIKOM and HISHV count as parameter segments here, yet the parser has no branch for them, so
    /// they end up in its unknown list.
    /// </summary>
    private static readonly SegmentCode CommunicationParametersCode = new("HIKOM");
    private static readonly SegmentCode SecurityParametersCode = new("HISHV");
    private static readonly SegmentCode PinTanParametersCode = new("HIPINS");
    private static readonly SegmentCode UserParametersCode = new("HIUPA");
    private static readonly SegmentCode AccountInformationCode = new("HIUPD");

    /// <summary>
    /// Determines whether the segment belongs to the initialization parameter data family.
    /// </summary>
    public static bool IsParameterSegment(SegmentCode code) =>
        code == BankParametersCode ||
        code == CommunicationParametersCode ||
        code == SecurityParametersCode ||
        code == PinTanParametersCode ||
        code == UserParametersCode ||
        code == AccountInformationCode ||
        FinTsCapabilityProfileBuilder.TryMapParameterCode(code, out _);
}
