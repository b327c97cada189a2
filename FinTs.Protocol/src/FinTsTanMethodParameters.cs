namespace FinTs.Protocol;

/// <summary>
/// Describes one TAN method from a HITANS segment.
/// </summary>
public sealed record FinTsTanMethodParameters
{
    /// <summary>
    /// Initialises a strictly validated TAN method description.
    /// </summary>
    public FinTsTanMethodParameters(
        int segmentVersion,
        string securityFunction,
        int processVariant,
        string technicalId,
        string? dkMethodName,
        string? dkMethodVersion,
        string displayName,
        int? maximumTanLength,
        FinTsTanFormat? tanFormat,
        string inputInfo,
        int maximumInputLength,
        bool supportsMultipleTan,
        string tanTimeDialogCode,
        bool supportsCancellation,
        FinTsAccountRequirement smsAccountRequirement,
        FinTsAccountRequirement orderAccountRequirement,
        bool requiresChallengeClass,
        bool challengeStructured,
        string initializationMode,
        string tanMediumRequirement,
        bool requiresHhducResponse,
        int? activeTanMediaCount,
        FinTsDecoupledParameters? decoupledParameters = null)
    {
        // Only HITANS versions 6 and 7 are described; the version decides which later rules apply.
        if (segmentVersion is < 6 or > 7)
        {
            throw new ArgumentOutOfRangeException(nameof(segmentVersion));
        }

        FinTsValueValidation.RequireText(securityFunction, 3, nameof(securityFunction));
        if (processVariant is < 1 or > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(processVariant));
        }

        FinTsValueValidation.RequireText(technicalId, 35, nameof(technicalId));
        FinTsValueValidation.RequireOptionalText(dkMethodName, 32, nameof(dkMethodName));
        FinTsValueValidation.RequireOptionalText(dkMethodVersion, 10, nameof(dkMethodVersion));
        FinTsValueValidation.RequireText(displayName, 30, nameof(displayName));

        // TAN length and format travel as a pair: both present or both absent. In version 7 both
        // absent marks a decoupled method, as IsDecoupled reads it.
        if ((maximumTanLength is null) != (tanFormat is null))
        {
            throw new ArgumentException(
                "TAN length and TAN format must either both be present or both be absent.");
        }

        // Version 6 has no decoupled form, so the pair is required there.
        if (segmentVersion == 6 && maximumTanLength is null)
        {
            throw new ArgumentException("HITANS v6 requires TAN length and TAN format.");
        }

        // A null length passes this pattern, so the range 0 to 99 is only checked when a length is
        // given.
        if (maximumTanLength is < 0 or > 99)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumTanLength));
        }

        // Enum.IsDefined rejects numeric values cast to the enum that have no named member.
        if (tanFormat is not null && !Enum.IsDefined(tanFormat.Value))
        {
            throw new ArgumentOutOfRangeException(nameof(tanFormat));
        }

        FinTsValueValidation.RequireText(inputInfo, 30, nameof(inputInfo));
        if (maximumInputLength is < 0 or > 9999)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumInputLength));
        }

        // Single-character codes are only checked for presence and length here, not against a
        // fixed set of values.
        ValidateCode(tanTimeDialogCode, nameof(tanTimeDialogCode));
        ValidateAccountRequirement(
            smsAccountRequirement,
            allowOptional: true,
            nameof(smsAccountRequirement));
        // Order signing may not use Optional; only the SMS account requirement allows it.
        ValidateAccountRequirement(
            orderAccountRequirement,
            allowOptional: false,
            nameof(orderAccountRequirement));
        ValidateInitializationMode(initializationMode);
        ValidateCode(tanMediumRequirement, nameof(tanMediumRequirement));
        // Null passes; when supplied the count must be a single digit, 0 to 9.
        if (activeTanMediaCount is < 0 or > 9)
        {
            throw new ArgumentOutOfRangeException(nameof(activeTanMediaCount));
        }

        // Decoupled polling parameters exist only in version 7; in version 7 they may still be
        // null.
        if (segmentVersion == 6 && decoupledParameters is not null)
        {
            throw new ArgumentException(
                "HITANS v6 does not contain decoupled polling parameters.",
                nameof(decoupledParameters));
        }

        SegmentVersion = segmentVersion;
        SecurityFunction = securityFunction;
        ProcessVariant = processVariant;
        TechnicalId = technicalId;
        DkMethodName = dkMethodName;
        DkMethodVersion = dkMethodVersion;
        DisplayName = displayName;
        MaximumTanLength = maximumTanLength;
        TanFormat = tanFormat;
        InputInfo = inputInfo;
        MaximumInputLength = maximumInputLength;
        SupportsMultipleTan = supportsMultipleTan;
        TanTimeDialogCode = tanTimeDialogCode;
        SupportsCancellation = supportsCancellation;
        SmsAccountRequirement = smsAccountRequirement;
        OrderAccountRequirement = orderAccountRequirement;
        RequiresChallengeClass = requiresChallengeClass;
        ChallengeStructured = challengeStructured;
        InitializationMode = initializationMode;
        TanMediumRequirement = tanMediumRequirement;
        RequiresHhducResponse = requiresHhducResponse;
        ActiveTanMediaCount = activeTanMediaCount;
        DecoupledParameters = decoupledParameters;
    }

    /// <summary>
    /// Gets the HITANS segment version.
    /// </summary>
    public int SegmentVersion { get; }

    /// <summary>
    /// Gets the security function code.
    /// </summary>
    public string SecurityFunction { get; }

    /// <summary>
    /// Gets process variant 1 or 2.
    /// </summary>
    public int ProcessVariant { get; }

    /// <summary>
    /// Gets the method's technical identifier.
    /// </summary>
    public string TechnicalId { get; }

    /// <summary>
    /// Gets the FinTS reference process identifier.
    /// </summary>
    public string? DkMethodName { get; }

    /// <summary>
    /// Gets the FinTS reference process version.
    /// </summary>
    public string? DkMethodVersion { get; }

    /// <summary>
    /// Gets the method display name.
    /// </summary>
    public string DisplayName { get; }

    /// <summary>
    /// Gets the maximum TAN length when supplied.
    /// </summary>
    public int? MaximumTanLength { get; }

    /// <summary>
    /// Gets the TAN format when supplied.
    /// </summary>
    public FinTsTanFormat? TanFormat { get; }

    /// <summary>
    /// Gets the customer-facing TAN input description.
    /// </summary>
    public string InputInfo { get; }

    /// <summary>
    /// Gets the maximum concatenated order input length.
    /// </summary>
    public int MaximumInputLength { get; }

    /// <summary>
    /// Gets whether several TANs may cover an order or inbox.
    /// </summary>
    public bool SupportsMultipleTan { get; }

    /// <summary>
    /// Gets the TAN time/dialog-association code.
    /// </summary>
    public string TanTimeDialogCode { get; }

    /// <summary>
    /// Gets whether cancellation via HKTAN process 4 is supported.
    /// </summary>
    public bool SupportsCancellation { get; }

    /// <summary>
    /// Gets the account requirement for SMS, BIN, or account challenges.
    /// </summary>
    public FinTsAccountRequirement SmsAccountRequirement { get; }

    /// <summary>
    /// Gets the account requirement for order signing.
    /// </summary>
    public FinTsAccountRequirement OrderAccountRequirement { get; }

    /// <summary>
    /// Gets whether order TAN creation requires the HHD challenge class.
    /// </summary>
    public bool RequiresChallengeClass { get; }

    /// <summary>
    /// Gets whether the challenge supports structured data.
    /// </summary>
    public bool ChallengeStructured { get; }

    /// <summary>
    /// Gets the initialisation mode code.
    /// </summary>
    public string InitializationMode { get; }

    /// <summary>
    /// Gets the TAN-medium requirement code.
    /// </summary>
    public string TanMediumRequirement { get; }

    /// <summary>
    /// Gets whether clearing HHDUC must be returned with the next dialogue message.
    /// </summary>
    public bool RequiresHhducResponse { get; }

    /// <summary>
    /// Gets the number of active TAN media, or null when not supplied.
    /// </summary>
    public int? ActiveTanMediaCount { get; }

    /// <summary>
    /// Gets decoupled polling parameters for HITANS v7.
    /// </summary>
    public FinTsDecoupledParameters? DecoupledParameters { get; }

    /// <summary>
    /// Gets whether this v7 method is decoupled.
    /// </summary>
    public bool IsDecoupled
        => SegmentVersion is 7 && MaximumTanLength is null && TanFormat is null;

    /// <summary>
    /// Codes are text of length at most one, enforced through the shared text validation.
    /// </summary>
    private static void ValidateCode(string value, string parameterName)
        => FinTsValueValidation.RequireText(value, 1, parameterName);

    private static void ValidateInitializationMode(string initializationMode)
    {
        // The mode is compared as exact two-character text, so "0" or " 01" are rejected.
        if (initializationMode is not ("00" or "01" or "02"))
        {
            throw new ArgumentOutOfRangeException(
                nameof(initializationMode),
                "The FinTS TAN initialization mode must be 00, 01, or 02.");
        }
    }

    private static void ValidateAccountRequirement(
        FinTsAccountRequirement value,
        bool allowOptional,
        string parameterName)
    {
        // Rejects undefined numeric values as well as Optional when it is not allowed.
        if (!Enum.IsDefined(value) ||
            (!allowOptional && value == FinTsAccountRequirement.Optional))
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
