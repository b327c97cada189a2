/*
 * Validates and stores the PIN/TAN parameters carried in a HIPINS segment: message limits,
 * optional PIN and TAN lengths, optional user and customer ID hints, and one TAN rule per
 * transaction code. Every check runs in the constructor before any property is assigned, so an
 * instance exists only with accepted values. Decode in FinTsPinTanParametersCodec builds instances
 * through this constructor and turns its ArgumentException into a syntax error.
 */
namespace FinTs.Protocol;

public sealed record FinTsPinTanParameters
{
    public const int SegmentVersion = 1;

    public FinTsPinTanParameters(
        int segmentNumber,
        int maximumOrdersPerMessage,
        int minimumSignatures,
        int securityClass,
        int? minimumPinLength,
        int? maximumPinLength,
        int? maximumTanLength,
        string? userIdHint,
        string? customerIdHint,
        IEnumerable<FinTsPinTanTransactionRule> transactionRules)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);
        // Reuses the shared order, signature and security class checks from the MT940 parameters.
        FinTsMt940StatementParameters.ValidateCommon(maximumOrdersPerMessage, minimumSignatures, securityClass, 0);
        ValidateLength(minimumPinLength, nameof(minimumPinLength));
        ValidateLength(maximumPinLength, nameof(maximumPinLength));
        ValidateLength(maximumTanLength, nameof(maximumTanLength));
        // Lifted comparison on nullable ints is false when either side is null, so the check runs
        // only when both lengths are given, e.g. 8 and 6 throws.
        if (minimumPinLength > maximumPinLength)
        {
            throw new ArgumentException("The minimum PIN length cannot exceed the maximum PIN length.");
        }
        FinTsValueValidation.RequireOptionalText(userIdHint, 30, nameof(userIdHint));
        FinTsValueValidation.RequireOptionalText(customerIdHint, 30, nameof(customerIdHint));
        ArgumentNullException.ThrowIfNull(transactionRules);

        // Enumerates the rules once into an array, so the count and duplicate checks and the
        // stored list all see the same items.
        var rules = transactionRules.ToArray();
        if (rules.Length > 999)
        {
            throw new ArgumentException("HIPINS can contain at most 999 transaction rules.", nameof(transactionRules));
        }
        // Rules are compared only by request code, so two rules with the same code but different
        // TAN flags still count as duplicates.
        var distinctCount = rules.Select(static rule => rule.RequestCode).Distinct().Count();
        if (distinctCount != rules.Length)
        {
            throw new ArgumentException("HIPINS cannot contain duplicate transaction rules.", nameof(transactionRules));
        }

        SegmentNumber = segmentNumber;
        MaximumOrdersPerMessage = maximumOrdersPerMessage;
        MinimumSignatures = minimumSignatures;
        SecurityClass = securityClass;
        MinimumPinLength = minimumPinLength;
        MaximumPinLength = maximumPinLength;
        MaximumTanLength = maximumTanLength;
        UserIdHint = userIdHint;
        CustomerIdHint = customerIdHint;
        TransactionRules = rules;
    }

    public int SegmentNumber { get; }
    public int MaximumOrdersPerMessage { get; }
    public int MinimumSignatures { get; }
    public int SecurityClass { get; }
    public int? MinimumPinLength { get; }
    public int? MaximumPinLength { get; }
    public int? MaximumTanLength { get; }
    public string? UserIdHint { get; }
    public string? CustomerIdHint { get; }
    public IReadOnlyList<FinTsPinTanTransactionRule> TransactionRules { get; }

    private static void ValidateLength(int? value, string parameterName)
    {
        // A null value fails both patterns and passes, so absent lengths are allowed; set values
        // must lie in 0 to 99.
        if (value is < 0 or > 99)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
