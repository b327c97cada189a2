namespace FinTs.Protocol;

/// <summary>
/// Describes a transaction limit contributed to HITANS version 7.
/// </summary>
public sealed record FinTsTransactionLimit
{
    /// <summary>
    /// Initializes a transaction limit.
    /// </summary>
    /// <param name="type">The contributed transaction type.</param>
    /// <param name="amountValue">An optional decimal amount with comma as the decimal separator.</param>
    /// <param name="currency">A three-letter ISO currency code when an amount is present.</param>
    /// <param name="days">An optional time frame from zero through 999 days.</param>
    public FinTsTransactionLimit(
        FinTsLimitType type,
        string? amountValue = null,
        string? currency = null,
        int? days = null)
    {
        // An undefined enum value cast from an integer is rejected here rather than reaching the
        // wire.
        if (!Enum.IsDefined(type))
        {
            throw new ArgumentOutOfRangeException(nameof(type));
        }

        ValidateAmount(amountValue, currency);
        // A null time frame is allowed. Only values outside 0 through 999 are rejected.
        if (days is < 0 or > 999)
        {
            throw new ArgumentOutOfRangeException(nameof(days));
        }

        Type = type;
        AmountValue = amountValue;
        Currency = currency;
        Days = days;
    }

    /// <summary>
    /// Gets the contributed transaction type.
    /// </summary>
    public FinTsLimitType Type { get; }

    /// <summary>
    /// Gets the optional decimal amount.
    /// </summary>
    public string? AmountValue { get; }

    /// <summary>
    /// Gets the optional three-letter currency code.
    /// </summary>
    public string? Currency { get; }

    /// <summary>
    /// Gets the optional time frame in days.
    /// </summary>
    public int? Days { get; }

    internal static void ValidateAmount(string? amountValue, string? currency)
    {
        // Amount and currency travel as a pair. Supplying just one of them throws.
        if ((amountValue is null) != (currency is null))
        {
            throw new ArgumentException(
                "Amount value and currency must either both be present or both be absent.");
        }

        // Only the length (at most 15) and non-blank content are checked here, not the decimal
        // format.
        FinTsValueValidation.RequireOptionalText(amountValue, 15, nameof(amountValue));
        // Currency is checked for exactly three characters, each from A to Z. "eur" and "EU" both
        // fail.
        if (currency is not null &&
            (currency.Length != 3 || currency.Any(static character => !char.IsAsciiLetterUpper(character))))
        {
            throw new ArgumentException(
                "A currency must contain three uppercase ASCII letters.",
                nameof(currency));
        }
    }
}
