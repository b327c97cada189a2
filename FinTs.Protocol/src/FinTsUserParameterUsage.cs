namespace FinTs.Protocol;

/// <summary>
/// Whether the user parameter data are conclusive.
/// </summary>
public enum FinTsUserParameterUsage
{
    /// <summary>
    /// Conclusive user parameter data.
    /// </summary>
    Conclusive,

    /// <summary>
    /// Inconclusive user parameter data.
    /// </summary>
    Inconclusive
}
