namespace FinDS.Core;

public static class FinDsDirectoryStatuses
{
    public const string Inactive = "inactive";
    public const string Active = "active";
}

/// <summary>
/// BankCodeAndBic is 0 and is the default value of an uninitialized field.
/// </summary>
public enum FinDsDirectoryMappingKind
{
    BankCodeAndBic = 0,
    BankCodeOnly,
    NoUrl,
    Ambiguous,
}

public enum FinDsDirectoryCandidateStatus
{
    New = 0,
    Update,
    Current,
    Conflict,
    Removed,
}

/// <summary>
/// Hidden is 0 and is the default when no mode is set.
/// </summary>
public enum FinDsCustomerIdMode
{
    Hidden = 0,
    Collapsed,
    Required,
    SameAsUserId,
    // Names the app and the catalog use for the same modes: an optional field is shown collapsed.
    Optional = Collapsed,
    NotUsed = Hidden,
}
