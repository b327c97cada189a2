namespace FinTs.Protocol;

/// <summary>
/// Signals malformed FinTS wire data at a given offset.
/// </summary>
public sealed class FinTsSyntaxException : FormatException
{
    /// <summary>
    /// Initialises the exception with a message and the offending offset.
    /// </summary>
    public FinTsSyntaxException(string message, int offset)
        : base($"{message} (offset {offset}).")
    {
        // The offset is kept separately so callers can read it without parsing the message text.
        Offset = offset;
    }

    /// <summary>
    /// Gets the offset at which the error was detected.
    /// </summary>
    public int Offset { get; }
}
