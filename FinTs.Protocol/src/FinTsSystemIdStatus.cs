namespace FinTs.Protocol;

/// <summary>
/// Whether a system ID is required.
/// </summary>
public enum FinTsSystemIdStatus
{
    /// <summary>
    /// No system ID is required.
    /// </summary>
    NotRequired,

    /// <summary>
    /// A system ID is required.
    /// </summary>
    Required
}
