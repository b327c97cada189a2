namespace FinTs.Protocol;

/// <summary>
/// Language of a FinTS dialog.
/// </summary>
public enum FinTsDialogLanguage
{
    /// <summary>
    /// Institute default language.
    /// </summary>
    Default,

    /// <summary>
    /// German.
    /// </summary>
    German,

    /// <summary>
    /// English.
    /// </summary>
    English,

    /// <summary>
    /// French.
    /// </summary>
    French
}
