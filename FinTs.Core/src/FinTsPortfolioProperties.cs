namespace FinTs.Core;

using FinTs.Protocol;

/// <summary>
/// Capabilities advertised by the bank for securities portfolio retrieval.
/// </summary>
/// <param name="SegmentVersion">The negotiated HKWPD segment version.</param>
/// <param name="MaximumOrdersPerMessage">The largest accepted order count from HIWPDS.</param>
/// <param name="MinimumSignatures">The required signer count advertised by the bank.</param>
/// <param name="SecurityClass">The bank's numeric securities product-class indicator.</param>
/// <param name="SupportsMaximumEntries">Whether the HKWPD parameter maximum_number_entries is accepted.</param>
/// <param name="SupportsCurrencySelection">Whether the HKWPD parameter currency is accepted.</param>
/// <param name="SupportsPriceQualitySelection">Whether the HKWPD parameter quality_of_prices is accepted.</param>
public sealed record FinTsPortfolioRetrievalCapability(
    int SegmentVersion,
    int MaximumOrdersPerMessage,
    int MinimumSignatures,
    int? SecurityClass,
    bool SupportsMaximumEntries,
    bool SupportsCurrencySelection,
    bool SupportsPriceQualitySelection);

/// <summary>
/// Retained header and wire encoding of a parsed segment.
/// </summary>
public sealed class FinTsRawSegmentSnapshot
{
    /// <summary>
    /// Header and bytes are captured at construction, so later changes to the parsed segment do not
    /// alter the snapshot.
    /// </summary>
    internal FinTsRawSegmentSnapshot(FinTsParsedSegment segment)
    {
        Header = segment.Header;
        // ToArray copies the wire encoding into an array owned by this snapshot, so the retained
        // bytes cannot be changed through the source segment.
        WireBytes = segment.ToWireBytes().ToArray();
    }

    /// <summary>
    /// Gets the original parsed segment header.
    /// </summary>
    public SegmentHeader Header { get; }

    /// <summary>
    /// Gets the FinTS wire encoding of the retained segment.
    /// </summary>
    public ReadOnlyMemory<byte> WireBytes { get; }
}
