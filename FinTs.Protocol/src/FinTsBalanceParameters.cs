namespace FinTs.Protocol;

/// <summary>
/// A decoded HISALS bank parameter segment (versions 5 through 8).
/// </summary>
public sealed record FinTsBalanceParameters
{
    /// <summary>
    /// Gets the decoded segment number.
    /// </summary>
    public int SegmentNumber { get; }

    /// <summary>
    /// Gets the decoded segment version.
    /// </summary>
    public int SegmentVersion { get; }

    /// <summary>
    /// Gets the maximum orders accepted in one message.
    /// </summary>
    public int MaximumOrdersPerMessage { get; }

    /// <summary>
    /// Gets the minimum required signatures.
    /// </summary>
    public int MinimumSignatures { get; }

    /// <summary>
    /// Gets the optional security class.
    /// </summary>
    public int? SecurityClass { get; }

    /// <summary>
    /// Gets the optional HISALS v8 maximum-entry support capability.
    /// </summary>
    public bool? SupportsMaximumEntries { get; }

    /// <summary>
    /// Initializes a decoded HISALS parameter capability.
    /// </summary>
    /// <param name="segmentNumber">The positive segment number.</param>
    /// <param name="segmentVersion">The wire segment version.</param>
    /// <param name="maximumOrdersPerMessage">The maximum number of orders.</param>
    /// <param name="minimumSignatures">The zero-through-three minimum signature capability.</param>
    /// <param name="securityClass">The security class present in v6 through v8.</param>
    /// <param name="supportsMaximumEntries">The HISALS v8 maximum-entry support flag.</param>
    public FinTsBalanceParameters(
        int segmentNumber,
        int segmentVersion,
        int maximumOrdersPerMessage,
        int minimumSignatures,
        int? securityClass,
        bool? supportsMaximumEntries = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);

        if (segmentVersion is < 5 or > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(segmentVersion));
        }

        // The maximum order count is kept between 1 and 999; a value of zero is rejected.
        if (maximumOrdersPerMessage is < 1 or > 999)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumOrdersPerMessage));
        }

        // The minimum signature count is kept between 0 and 3; zero is accepted.
        if (minimumSignatures is < 0 or > 3)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumSignatures));
        }

        // The security class is checked for range only when present; v5 requires its absence and
        // v6 through v8 require its presence.
        if (securityClass is not null and (< 0 or > 4))
        {
            throw new ArgumentOutOfRangeException(nameof(securityClass));
        }

        // Version and optional fields are tied together so that Encode always writes exactly the
        // field count Decode requires for that version.
        if (segmentVersion == 5 && securityClass is not null)
        {
            throw new ArgumentException("HISALS v5 does not contain a security class.", nameof(securityClass));
        }

        if (segmentVersion >= 6 && securityClass is null)
        {
            throw new ArgumentException("HISALS v6 through v8 require a security class.", nameof(securityClass));
        }

        // v8 must have the flag and v5–v7 must not, so Encode can rely on the version alone to
        // decide whether to write it.
        if (segmentVersion == 8 && supportsMaximumEntries is null)
        {
            throw new ArgumentException(
                "HISALS v8 requires the balance-specific parameters.",
                nameof(supportsMaximumEntries));
        }

        if (segmentVersion < 8 && supportsMaximumEntries is not null)
        {
            throw new ArgumentException(
                "HISALS v5 through v7 do not contain balance-specific parameters.",
                nameof(supportsMaximumEntries));
        }

        SegmentNumber = segmentNumber;
        SegmentVersion = segmentVersion;
        MaximumOrdersPerMessage = maximumOrdersPerMessage;
        MinimumSignatures = minimumSignatures;
        SecurityClass = securityClass;
        SupportsMaximumEntries = supportsMaximumEntries;
    }
}

/// <summary>
/// Encodes and decodes the FinTS HISALS bank parameter segment.
/// </summary>
public static class FinTsBalanceParametersCodec
{
    private static readonly SegmentCode Code = new("HISALS");

    /// <summary>
    /// Encodes a HISALS parameter declaration (versions 5 through 8).
    /// </summary>
    /// <param name="value">The capability descriptor.</param>
    /// <returns>An encoded HISALS segment.</returns>
    public static FinTsEncodedSegment Encode(FinTsBalanceParameters value)
    {
        ArgumentNullException.ThrowIfNull(value);

        var builder = new FinTsSegmentBuilder(
            new SegmentHeader(Code, value.SegmentNumber, value.SegmentVersion))
            .AddField(FinTsWireValue.Number(value.MaximumOrdersPerMessage))
            .AddField(FinTsWireValue.Number(value.MinimumSignatures));

        // Only v6 through v8 carry a security class (the constructor enforces this), so skipping
        // the field for v5 gives the two-field layout that the decoder expects.
        if (value.SecurityClass is not null)
        {
            builder.AddField(FinTsWireValue.Number(value.SecurityClass.Value));
        }

        // The flag is the fourth field in v8, so it must be added after the security class.
        if (value.SegmentVersion == 8)
        {
            // Safe to dereference because the constructor rejects a v8 value without this flag.
            builder.AddField(FinTsMt940StatementParametersCodec.ToYesNo(value.SupportsMaximumEntries!.Value));
        }

        return builder.Build();
    }

    /// <summary>
    /// Decodes a HISALS parameter segment (versions 5 through 8).
    /// </summary>
    /// <param name="segment">The parsed segment.</param>
    /// <returns>The decoded HISALS capability.</returns>
    /// <exception cref="FinTsSyntaxException">Raised when the exact version layout is malformed.</exception>
    public static FinTsBalanceParameters Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        // Field counts per version: v5 carries orders and signatures (2), v6–v7 add the security
        // class (3), v8 adds the maximum-entries flag (4).
        int expectedFieldCount = segment.Header.Version switch
        {
            5 => 2,
            8 => 4,
            _ => 3
        };

        // The version range is checked in the same condition because the switch above falls back
        // to 3 for any version, so an unsupported version would otherwise be accepted with a
        // three-field layout.
        if (segment.Header.Code != Code
            || segment.Header.Version is < 5 or > 8
            || segment.Fields.Count != expectedFieldCount)
        {
            throw new FinTsSyntaxException(
                $"HISALS v{segment.Header.Version} must contain exactly {expectedFieldCount} fields",
                segment.Offset);
        }

        // Decoding feeds the constructor, so the constructor's cross-field rules apply to decoded
        // segments as well; the per-field ranges here match the constructor's ranges.
        return new FinTsBalanceParameters(
            segment.Header.Number,
            segment.Header.Version,
            FinTsMt940StatementParametersCodec.ReadInteger(
                segment.Fields[0].Elements.Single(),
                "HISALS maximum orders",
                minimum: 1,
                maximum: 999),
            FinTsMt940StatementParametersCodec.ReadInteger(
                segment.Fields[1].Elements.Single(),
                "HISALS minimum signatures",
                minimum: 0,
                maximum: 3),
            segment.Header.Version == 5
                ? null
                : FinTsMt940StatementParametersCodec.ReadInteger(
                    segment.Fields[2].Elements.Single(),
                    "HISALS security class",
                    minimum: 0,
                    maximum: 4),
            segment.Header.Version != 8
                ? null
                : FinTsMt940StatementParametersCodec.ReadYesNo(
                    segment.Fields[3].Elements.Single(),
                    "HISALS maximum-entries support"));
    }
}
