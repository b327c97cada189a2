namespace FinTs.Protocol;

/// <summary>
/// Class of a return message.
/// </summary>
public enum FinTsReturnMessageClass
{
    /// <summary>
    /// Success message.
    /// </summary>
    Success,

    /// <summary>
    /// Information message.
    /// </summary>
    Information,

    /// <summary>
    /// Warning message.
    /// </summary>
    Warning,

    /// <summary>
    /// Error message.
    /// </summary>
    Error,

    /// <summary>
    /// Unknown class.
    /// </summary>
    Unknown
}
