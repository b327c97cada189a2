namespace FinTs.Protocol;

/// <summary>
/// Allowed characters of a TAN.
/// </summary>
public enum FinTsTanFormat
{
    /// <summary>
    /// Digits only.
    /// </summary>
    Numeric = 1,

    /// <summary>
    /// Letters and digits.
    /// </summary>
    Alphanumeric = 2
}
