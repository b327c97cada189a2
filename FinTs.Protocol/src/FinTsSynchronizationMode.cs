namespace FinTs.Protocol;

/// <summary>
/// Mode of a dialog synchronization.
/// </summary>
public enum FinTsSynchronizationMode
{
    /// <summary>
    /// Request a new system ID.
    /// </summary>
    NewSystemId,

    /// <summary>
    /// Request the last message number.
    /// </summary>
    LastMessageNumber,

    /// <summary>
    /// Request the signature ID.
    /// </summary>
    SignatureId
}
