/*
 * Holds the values that identify and time-stamp a PIN/TAN security context: country and bank code,
 * user and system IDs, security function, signature ID, control reference, date, time and profile
 * version. The constructor passes each text with its maximum length to
 * FinTsValueValidation.RequireText and checks the numbers before assigning anything, so an
 * instance exists only with accepted values.
 */
namespace FinTs.Protocol;

public sealed record FinTsPinTanSecurityContext
{
    public FinTsPinTanSecurityContext(
        string countryCode,
        string bankCode,
        string userId,
        string systemId,
        string securityFunction,
        long signatureId,
        string securityControlReference,
        DateOnly date,
        TimeOnly time,
        int profileVersion = 2)
    {
        FinTsValueValidation.RequireText(countryCode, 3, nameof(countryCode));
        FinTsValueValidation.RequireText(bankCode, 30, nameof(bankCode));
        FinTsValueValidation.RequireText(userId, 30, nameof(userId));
        FinTsValueValidation.RequireText(systemId, 30, nameof(systemId));
        FinTsValueValidation.RequireText(securityFunction, 3, nameof(securityFunction));
        FinTsValueValidation.RequireText(securityControlReference, 14, nameof(securityControlReference));
        // Zero is allowed; only a negative signature ID throws.
        ArgumentOutOfRangeException.ThrowIfNegative(signatureId);
        // Only versions 1 and 2 are accepted, with 2 as the default; 0 or 3 throws
        // ArgumentOutOfRangeException naming profileVersion.
        if (profileVersion is < 1 or > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(profileVersion));
        }
        CountryCode = countryCode;
        BankCode = bankCode;
        UserId = userId;
        SystemId = systemId;
        SecurityFunction = securityFunction;
        SignatureId = signatureId;
        SecurityControlReference = securityControlReference;
        Date = date;
        Time = time;
        ProfileVersion = profileVersion;
    }

    public string CountryCode { get; }
    public string BankCode { get; }
    public string UserId { get; }
    public string SystemId { get; }
    public string SecurityFunction { get; }
    public long SignatureId { get; }
    public string SecurityControlReference { get; }
    public DateOnly Date { get; }
    public TimeOnly Time { get; }
    public int ProfileVersion { get; }
}
