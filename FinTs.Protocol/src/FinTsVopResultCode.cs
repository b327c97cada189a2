namespace FinTs.Protocol;

/// <summary>
/// Result of a payee verification.
/// </summary>
public enum FinTsVopResultCode
{
    /// <summary>
    /// The payee matches.
    /// </summary>
    Match,

    /// <summary>
    /// The payee does not match.
    /// </summary>
    NoMatch,

    /// <summary>
    /// The payee matches closely.
    /// </summary>
    CloseMatch,

    /// <summary>
    /// Verification does not apply.
    /// </summary>
    NotApplicable,

    /// <summary>
    /// Verification is pending.
    /// </summary>
    Pending
}
