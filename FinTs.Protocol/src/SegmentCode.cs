namespace FinTs.Protocol;

/// <summary>
/// Five- or six-letter FinTS segment code.
/// </summary>
public readonly record struct SegmentCode
{
    /// <summary>
    /// Creates a validated segment code.
    /// </summary>
    public SegmentCode(string value)
    {
        // Null, empty or whitespace input throws before the length and letter checks run.
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // Each character must be an ASCII letter from 'A' through 'Z', so lowercase letters,
        // digits and non-ASCII letters are all rejected.
        if (value.Length is < 5 or > 6 ||
            value.Any(character => character is < 'A' or > 'Z'))
        {
            throw new ArgumentException(
                "A FinTS segment code must contain five or six uppercase ASCII letters.",
                nameof(value));
        }

        Value = value;
    }

    /// <summary>
    /// Gets the code.
    /// </summary>
    public string Value { get; }

    /// <inheritdoc />
    public override string ToString() => Value;
}
