namespace FinTs.Protocol;

/// <summary>
/// Static definition for a FinTS segment code and version.
/// </summary>
public sealed class SegmentDefinition
{
    /// <summary>
    /// Creates a segment definition.
    /// </summary>
    public SegmentDefinition(
        SegmentCode code,
        string name,
        SegmentDirection direction,
        SegmentRole role,
        IEnumerable<int> versions,
        SegmentCode? relatedRequest = null,
        SegmentCode? relatedResponse = null,
        SegmentCode? relatedParameters = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(versions);

        // Duplicates are removed and the rest sorted before validation, so Versions holds no
        // repeats and is always ascending.
        var orderedVersions = versions.Distinct().Order().ToArray();
        // An empty list and any zero or negative version are rejected, so a definition always
        // supports at least one version.
        if (orderedVersions.Length == 0 || orderedVersions.Any(version => version <= 0))
            throw new ArgumentException("At least one positive segment version is required.", nameof(versions));

        Code = code;
        Name = name;
        Direction = direction;
        Role = role;
        // The sorted array is kept, so later changes to the caller's sequence do not affect this
        // definition.
        Versions = orderedVersions;
        RelatedRequest = relatedRequest;
        RelatedResponse = relatedResponse;
        RelatedParameters = relatedParameters;
    }

    /// <summary>
    /// Gets the segment code.
    /// </summary>
    public SegmentCode Code { get; }

    /// <summary>
    /// Gets the segment name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the allowed message direction.
    /// </summary>
    public SegmentDirection Direction { get; }

    /// <summary>
    /// Gets the protocol role.
    /// </summary>
    public SegmentRole Role { get; }

    /// <summary>
    /// Gets the supported versions in ascending order.
    /// </summary>
    public IReadOnlyList<int> Versions { get; }

    /// <summary>
    /// Gets the request segment code associated with a response segment.
    /// </summary>
    public SegmentCode? RelatedRequest { get; }

    /// <summary>
    /// Gets the response segment code associated with a request segment.
    /// </summary>
    public SegmentCode? RelatedResponse { get; }

    /// <summary>
    /// Gets the parameter segment code associated with an action segment.
    /// </summary>
    public SegmentCode? RelatedParameters { get; }

    /// <summary>
    /// Determines whether a version is defined for this segment.
    /// </summary>
    public bool SupportsVersion(int version) => Versions.Contains(version);
}
