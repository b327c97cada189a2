namespace FinTs.Protocol;

/// <summary>
/// Kind of a limit.
/// </summary>
public enum FinTsLimitType
{
    /// <summary>
    /// Limit per order.
    /// </summary>
    PerOrder,

    /// <summary>
    /// Daily limit.
    /// </summary>
    Daily,

    /// <summary>
    /// Weekly limit.
    /// </summary>
    Weekly,

    /// <summary>
    /// Monthly limit.
    /// </summary>
    Monthly,

    /// <summary>
    /// Time-limited limit.
    /// </summary>
    TimeLimited
}
