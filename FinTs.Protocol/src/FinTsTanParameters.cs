namespace FinTs.Protocol;

/// <summary>HITANS v6/v7 global TAN parameters.</summary>
public sealed record FinTsTanParameters
{
    /// <param name="segmentNumber">Segment number.</param>
    /// <param name="segmentVersion">Segment version, 6 or 7.</param>
    /// <param name="maximumOrdersPerMessage">Maximum orders with individual TANs.</param>
    /// <param name="minimumSignatures">Minimum number of signatures.</param>
    /// <param name="securityClass">Security class, 0 through 4.</param>
    /// <param name="supportsOneStepMethod">Whether one-step submission is supported.</param>
    /// <param name="supportsMultipleMethods">Whether several HKTAN versions may be requested in one message.</param>
    /// <param name="orderHashMode">TAN order-data hash mode.</param>
    /// <param name="methods">One or more supported TAN methods.</param>
    public FinTsTanParameters(
        int segmentNumber,
        int segmentVersion,
        int maximumOrdersPerMessage,
        int minimumSignatures,
        int securityClass,
        bool supportsOneStepMethod,
        bool supportsMultipleMethods,
        FinTsTanOrderHashMode orderHashMode,
        IEnumerable<FinTsTanMethodParameters> methods)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);
        // Only versions 6 and 7 are accepted, so every method's SegmentVersion must also be 6 or 7
        // to pass the per-method check below.
        if (segmentVersion is < 6 or > 7) throw new ArgumentOutOfRangeException(nameof(segmentVersion));
        FinTsMt940StatementParameters.ValidateCommon(maximumOrdersPerMessage, minimumSignatures, securityClass, 0);
        if (!Enum.IsDefined(orderHashMode)) throw new ArgumentOutOfRangeException(nameof(orderHashMode));
        ArgumentNullException.ThrowIfNull(methods);
        // The sequence is materialized once, so a lazy source is enumerated only one time and the
        // stored list cannot change afterwards.
        var values = methods.ToArray();
        // One through 98 methods; an empty list is rejected rather than treated as "no TAN".
        if (values.Length is < 1 or > 98)
            throw new ArgumentException("HITANS must contain from one through 98 TAN methods.", nameof(methods));
        // A version 6 segment cannot carry version 7 methods or the reverse, because the encoder
        // writes the decoupled elements only for version 7 methods.
        if (values.Any(method => method.SegmentVersion != segmentVersion))
            throw new ArgumentException("Every TAN method must match the HITANS segment version.", nameof(methods));
        // Security functions are compared ordinally, so codes that differ only in case count as
        // distinct.
        if (values.Select(method => method.SecurityFunction).Distinct(StringComparer.Ordinal).Count() != values.Length)
            throw new ArgumentException("HITANS cannot contain duplicate security functions.", nameof(methods));

        SegmentNumber = segmentNumber;
        SegmentVersion = segmentVersion;
        MaximumOrdersPerMessage = maximumOrdersPerMessage;
        MinimumSignatures = minimumSignatures;
        SecurityClass = securityClass;
        SupportsOneStepMethod = supportsOneStepMethod;
        SupportsMultipleMethods = supportsMultipleMethods;
        OrderHashMode = orderHashMode;
        Methods = values;
    }

    /// <summary>Segment number.</summary>
    public int SegmentNumber { get; }

    /// <summary>Segment version.</summary>
    public int SegmentVersion { get; }

    /// <summary>Number of orders with individual TANs allowed per message.</summary>
    public int MaximumOrdersPerMessage { get; }

    /// <summary>Minimum number of required signatures.</summary>
    public int MinimumSignatures { get; }

    /// <summary>Requested security class.</summary>
    public int SecurityClass { get; }

    /// <summary>Whether one-step TAN submission is supported.</summary>
    public bool SupportsOneStepMethod { get; }

    /// <summary>Whether multiple HKTAN versions may be used in a message.</summary>
    public bool SupportsMultipleMethods { get; }

    /// <summary>TAN order-data hash mode.</summary>
    public FinTsTanOrderHashMode OrderHashMode { get; }

    /// <summary>Available TAN methods.</summary>
    public IReadOnlyList<FinTsTanMethodParameters> Methods { get; }
}
