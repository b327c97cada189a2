namespace FinTs.Protocol;

/// <summary>
/// Whether an account may or must be given.
/// </summary>
public enum FinTsAccountRequirement
{
    /// <summary>
    /// An account must not be given.
    /// </summary>
    Forbidden,

    /// <summary>
    /// An account may be given.
    /// </summary>
    Optional,

    /// <summary>
    /// An account must be given.
    /// </summary>
    Required
}
