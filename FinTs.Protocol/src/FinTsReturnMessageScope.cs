namespace FinTs.Protocol;

/// <summary>
/// Scope of a return message.
/// </summary>
public enum FinTsReturnMessageScope
{
    /// <summary>
    /// Unknown scope.
    /// </summary>
    Unknown,

    /// <summary>
    /// Applies to the whole message.
    /// </summary>
    Global,

    /// <summary>
    /// Applies to one segment.
    /// </summary>
    Segment
}
