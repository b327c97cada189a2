namespace FinTs.Protocol;

/// <summary>
/// Hash algorithm for the order hash of a TAN process.
/// </summary>
public enum FinTsTanOrderHashMode
{
    /// <summary>
    /// No order hash.
    /// </summary>
    Unsupported,

    /// <summary>
    /// RIPEMD-160.
    /// </summary>
    Ripemd160,

    /// <summary>
    /// SHA-1.
    /// </summary>
    Sha1
}
