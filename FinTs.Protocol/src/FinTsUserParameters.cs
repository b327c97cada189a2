namespace FinTs.Protocol;

/// <summary>
/// Represents a HIUPA USER parameter segment.
/// </summary>
/// <param name="SegmentNumber">The segment number.</param>
/// <param name="SegmentVersion">The HIUPA segment version.</param>
/// <param name="UserId">The identifier of the user referenced by the response.</param>
/// <param name="ParameterVersion">The business-transaction parameter version.</param>
/// <param name="Usage">The applicability of the parameters.</param>
/// <param name="UserName">The optional name or second identification, absent before segment version 3.</param>
/// <param name="UserData">The optional client-defined data, absent before segment version 4.</param>
public sealed record FinTsUserParameters
{
    /// <summary>
    /// These fields are assigned only after every check has passed, so a constructed instance
    /// always satisfies the version rules below.
    /// </summary>
    private readonly int _segmentNumber;
    private readonly int _segmentVersion;
    private readonly string _userId;
    private readonly int _parameterVersion;
    private readonly FinTsUserParameterUsage _usage;
    private readonly string? _userName;
    private readonly string? _userData;

    /// <summary>
    /// Initializes user parameters.
    /// </summary>
    /// <param name="segmentNumber">The segment number.</param>
    /// <param name="segmentVersion">The HIUPA segment version.</param>
    /// <param name="userId">The identifier of the user referenced by the response.</param>
    /// <param name="parameterVersion">The business-transaction parameter version.</param>
    /// <param name="usage">The applicability of the parameters.</param>
    /// <param name="userName">The optional name or second identification, absent before segment version 3.</param>
    /// <param name="userData">The optional client-defined data, absent before segment version 4.</param>
    public FinTsUserParameters(
        int segmentNumber,
        int segmentVersion,
        string userId,
        int parameterVersion,
        FinTsUserParameterUsage usage,
        string? userName = null,
        string? userData = null)
    {
        // No upper bound is checked here for the segment number, only that it is at least 1.
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);
        // Only HIUPA versions 2 through 4 can be represented. The checks below tie optional fields
        // to these versions.
        if (segmentVersion is < 2 or > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(segmentVersion));
        }

        // A user ID must be non-blank and at most 30 characters.
        FinTsValueValidation.RequireText(userId, 30, nameof(userId));
        if (parameterVersion is < 0 or > 999)
        {
            throw new ArgumentOutOfRangeException(nameof(parameterVersion));
        }

        if (!Enum.IsDefined(usage))
        {
            throw new ArgumentOutOfRangeException(nameof(usage));
        }

        FinTsValueValidation.RequireOptionalText(userName, 35, nameof(userName));
        FinTsValueValidation.RequireOptionalText(userData, 2048, nameof(userData));
        // Version 2 carries neither optional field, and version 3 carries the user name only.
        // These rules match the field count limits that the codec enforces on decode.
        if (segmentVersion == 2 && (userName is not null || userData is not null))
        {
            throw new ArgumentException("HIUPA v2 cannot contain user name or user data.");
        }

        if (segmentVersion == 3 && userData is not null)
        {
            throw new ArgumentException("HIUPA v3 cannot contain user data.", nameof(userData));
        }

        _segmentNumber = segmentNumber;
        _segmentVersion = segmentVersion;
        _userId = userId;
        _parameterVersion = parameterVersion;
        _usage = usage;
        _userName = userName;
        _userData = userData;
    }

    /// <summary>
    /// Gets the segment number.
    /// </summary>
    public int SegmentNumber => _segmentNumber;

    /// <summary>
    /// Gets the HIUPA segment version.
    /// </summary>
    public int SegmentVersion => _segmentVersion;

    /// <summary>
    /// Gets the identifier of the user referenced by the response.
    /// </summary>
    public string UserId => _userId;

    /// <summary>
    /// Gets the business-transaction parameter version.
    /// </summary>
    public int ParameterVersion => _parameterVersion;

    /// <summary>
    /// Gets the applicability of the parameters.
    /// </summary>
    public FinTsUserParameterUsage Usage => _usage;

    /// <summary>
    /// Gets the optional name or second identification.
    /// </summary>
    public string? UserName => _userName;

    /// <summary>
    /// Gets the optional client-defined data.
    /// </summary>
    public string? UserData => _userData;
}
