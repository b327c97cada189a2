namespace FinTs.Protocol;

/// <summary>
/// Interface direction permitted for a segment definition.
/// </summary>
public enum SegmentDirection
{
    /// <summary>
    /// Customer system to institute or intermediary.
    /// </summary>
    CustomerToInstitute,

    /// <summary>
    /// Institute or intermediary to customer system.
    /// </summary>
    InstituteToCustomer,

    /// <summary>
    /// Defined for both interface directions.
    /// </summary>
    Bidirectional
}
