namespace FinTs.Protocol;

/// <summary>
/// Numeric identifier of a German credit or financial institution used in account-data addressing.
/// The exact three-digit country code is part of the identifier's value.
/// </summary>
public sealed record FinTsBankIdentifier
{
    /// <summary>Creates a bank identifier without interpreting its semantic bank-code format.</summary>
    public FinTsBankIdentifier(string countryCode, string? bankCode)
    {
        ArgumentNullException.ThrowIfNull(countryCode);
        // Exactly three ASCII digits are required. Leading zeros are kept as given because the
        // code is stored as text, not as a number.
        if (countryCode.Length != 3 || countryCode.Any(static character => !char.IsAsciiDigit(character))) throw new ArgumentException("The numeric country code must contain exactly three digits.", nameof(countryCode));
        // The bank code is optional and limited to 30 characters. It is not parsed or padded.
        FinTsValueValidation.RequireOptionalText(bankCode, 30, nameof(bankCode));
        CountryCode = countryCode;
        BankCode = bankCode;
    }

    /// <summary>Exactly three ASCII decimal digits exactly as advertised by the bank.</summary>
    public string CountryCode { get; }

    /// <summary>Optional verbatim bank code; encoders emit the exact decimal sequence and do not normalize or pad it.</summary>
    public string? BankCode { get; }
}

/// <summary>
/// Typed content of a HIBPA v3 bank parameter response segment.
/// </summary>
public sealed record FinTsBankParameters
{
    /// <summary>Segment version represented by this typed interface.</summary>
    public const int SegmentVersion = 3;

    /// <summary>Creates a typed HIBPA v3 bank-parameter response segment.</summary>
    /// <param name="segmentNumber">Segment number from the HIBPA header.</param>
    /// <param name="parameterVersion">Three-digit bank-parameter version.</param>
    /// <param name="bankIdentifier">Bank identifier with three-digit country code.</param>
    /// <param name="bankName">Bank/institution name; at most 60 characters.</param>
    /// <param name="businessTransactionTypeCount">Three-digit advertised business-transaction type count.</param>
    /// <param name="supportedLanguages">Distinct dialog-language choices; one through nine are required.</param>
    /// <param name="supportedProtocolVersions">Distinct three-digit protocol versions; one through nine are required.</param>
    /// <param name="maximumMessageSize">Optional maximum message size of at most four digits.</param>
    /// <param name="minimumTimeoutSeconds">Optional minimum timeout of at most four digits.</param>
    /// <param name="maximumTimeoutSeconds">Optional maximum timeout of at most four digits.</param>
    public FinTsBankParameters(int segmentNumber, int parameterVersion, FinTsBankIdentifier bankIdentifier,
        string bankName, int businessTransactionTypeCount, IEnumerable<FinTsDialogLanguage> supportedLanguages,
        IEnumerable<int> supportedProtocolVersions, int? maximumMessageSize = null,
        int? minimumTimeoutSeconds = null, int? maximumTimeoutSeconds = null)
    {
        // Segment numbers start at one.
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);
        ValidateThreeDigitNumber(parameterVersion, nameof(parameterVersion));
        ArgumentNullException.ThrowIfNull(bankIdentifier);
        FinTsValueValidation.RequireText(bankName, 60, nameof(bankName));
        ValidateThreeDigitNumber(businessTransactionTypeCount, nameof(businessTransactionTypeCount));
        ArgumentNullException.ThrowIfNull(supportedLanguages);
        // Duplicates are removed before counting, so repeated entries do not push the count past
        // nine. The first-seen order is kept.
        var languages = supportedLanguages.Distinct().ToArray();
        // The enum is backed by an int, so a cast can carry any number. Values outside German
        // through French are rejected here.
        if (languages.Length is < 1 or > 9 ||
            languages.Any(static language => language is < FinTsDialogLanguage.German or > FinTsDialogLanguage.French))
        {
            throw new ArgumentException("HIBPA must advertise from one through nine supported languages.", nameof(supportedLanguages));
        }
        ArgumentNullException.ThrowIfNull(supportedProtocolVersions);
        // Duplicates are removed and the rest sorted ascending, so the input 300, 220, 300 is
        // stored as 220, 300.
        var protocolVersions = supportedProtocolVersions.Distinct().Order().ToArray();
        // The count is checked after duplicates are removed. Zero and four-digit values are
        // rejected.
        if (protocolVersions.Length is < 1 or > 9 ||
            protocolVersions.Any(static version => version is < 1 or > 999))
        {
            throw new ArgumentException("HIBPA must advertise from one through nine three-digit protocol versions.", nameof(supportedProtocolVersions));
        }
        // No ordering between the minimum and maximum timeout is enforced. Each is checked only
        // against its own range.
        ValidateOptionalFourDigitNumber(maximumMessageSize, nameof(maximumMessageSize));
        ValidateOptionalFourDigitNumber(minimumTimeoutSeconds, nameof(minimumTimeoutSeconds));
        ValidateOptionalFourDigitNumber(maximumTimeoutSeconds, nameof(maximumTimeoutSeconds));

        SegmentNumber = segmentNumber;
        ParameterVersion = parameterVersion;
        BankIdentifier = bankIdentifier;
        BankName = bankName;
        BusinessTransactionTypeCount = businessTransactionTypeCount;
        // The arrays built above are stored, not the caller's enumerables. Later changes to the
        // caller's source do not affect this record.
        SupportedLanguages = languages;
        SupportedProtocolVersions = protocolVersions;
        MaximumMessageSize = maximumMessageSize;
        MinimumTimeoutSeconds = minimumTimeoutSeconds;
        MaximumTimeoutSeconds = maximumTimeoutSeconds;
    }

    /// <summary>Segment number from the HIBPA header.</summary>
    public int SegmentNumber { get; }

    /// <summary>Bank-parameter version.</summary>
    public int ParameterVersion { get; }

    /// <summary>Bank identifier exactly as advertised.</summary>
    public FinTsBankIdentifier BankIdentifier { get; }

    /// <summary>Bank name.</summary>
    public string BankName { get; }

    /// <summary>Business-transaction type count.</summary>
    public int BusinessTransactionTypeCount { get; }

    /// <summary>Distinct dialog languages.</summary>
    public IReadOnlyList<FinTsDialogLanguage> SupportedLanguages { get; }

    /// <summary>Distinct three-digit protocol versions in ascending order.</summary>
    public IReadOnlyList<int> SupportedProtocolVersions { get; }

    /// <summary>Maximum message size.</summary>
    public int? MaximumMessageSize { get; }

    /// <summary>Minimum timeout.</summary>
    public int? MinimumTimeoutSeconds { get; }

    /// <summary>Maximum timeout.</summary>
    public int? MaximumTimeoutSeconds { get; }

    private static void ValidateThreeDigitNumber(int value, string parameterName)
    {
        // Zero is accepted; the upper bound 999 is the largest three-digit value.
        if (value is < 0 or > 999) throw new ArgumentOutOfRangeException(parameterName);
    }

    private static void ValidateOptionalFourDigitNumber(int? value, string parameterName)
    {
        // A null value passes because relational patterns never match null. Zero through 9999 is
        // the accepted range.
        if (value is < 0 or > 9999) throw new ArgumentOutOfRangeException(parameterName);
    }
}
