namespace FinTs.Protocol;

/// <summary>
/// Language of a FinTS dialog.
/// </summary>
public enum FinTsDialogLanguage
{
    /// <summary>
    /// Institute default language.
    /// </summary>
    Default = 0,

    /// <summary>
    /// German.
    /// </summary>
    German = 1,

    /// <summary>
    /// English.
    /// </summary>
    English = 2,

    /// <summary>
    /// French.
    /// </summary>
    French = 3
}
