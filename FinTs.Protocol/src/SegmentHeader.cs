namespace FinTs.Protocol;

/// <summary>
/// Common field 1 of a FinTS segment.
/// </summary>
public readonly record struct SegmentHeader
{
    /// <summary>
    /// Creates a segment header.
    /// </summary>
    public SegmentHeader(SegmentCode code, int number, int version, int? reference = null)
    {
        // Number, version and an optional reference all must lie from 1 through 999.
        ArgumentOutOfRangeException.ThrowIfLessThan(number, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(number, 999);
        ArgumentOutOfRangeException.ThrowIfLessThan(version, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(version, 999);
        // A missing reference is allowed and skips the range check.
        if (reference is { } referenceValue)
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(referenceValue, 1);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(referenceValue, 999);
        }

        Code = code;
        Number = number;
        Version = version;
        Reference = reference;
    }

    /// <summary>
    /// Gets the segment code.
    /// </summary>
    public SegmentCode Code { get; }

    /// <summary>
    /// Gets the one-based number within the message.
    /// </summary>
    public int Number { get; }

    /// <summary>
    /// Gets the segment version.
    /// </summary>
    public int Version { get; }

    /// <summary>
    /// Gets the optional backwards reference to another segment number.
    /// </summary>
    public int? Reference { get; }

    public static SegmentHeader Parse(ReadOnlySpan<char> value)
    {
        // With room for four ranges, a fifth field is folded into the fourth range, where the
        // integer parse then rejects it.
        Span<Range> ranges = stackalloc Range[4];
        var count = value.Split(ranges, ':');
        // "HNHBK:1:3" has three fields and no reference; "HIRMS:2:2:1" has four, the last being
        // the reference.
        if (count is < 3 or > 4)
            throw new FormatException("A FinTS segment header must have three or four fields.");

        // The code field is checked by SegmentCode, which throws ArgumentException rather than
        // FormatException.
        var code = new SegmentCode(value[ranges[0]].ToString());
        var number = ParseBoundedInteger(value[ranges[1]], "segment number");
        var version = ParseBoundedInteger(value[ranges[2]], "segment version");
        var reference = count == 4
            ? ParseBoundedInteger(value[ranges[3]], "segment reference")
            : (int?)null;

        return new SegmentHeader(code, number, version, reference);
    }

    private static int ParseBoundedInteger(ReadOnlySpan<char> value, string fieldName)
    {
        // int.TryParse uses the current culture, and a non-numeric or out-of-range field throws
        // FormatException.
        if (!int.TryParse(value, out var parsed) || parsed is < 1 or > 999)
        {
            throw new FormatException($"The {fieldName} must be an integer from 1 through 999.");
        }

        return parsed;
    }
}
