namespace FinTs.Protocol;

/// <summary>
/// Immutable lookup of known segment definitions by code and version.
/// </summary>
public sealed class SegmentRegistry
{
    private readonly IReadOnlyDictionary<SegmentCode, SegmentDefinition> definitions;

    /// <summary>
    /// Creates a registry.
    /// </summary>
    public SegmentRegistry(IEnumerable<SegmentDefinition> definitions)
    {
        ArgumentNullException.ThrowIfNull(definitions);

        // The input is materialized once so the duplicate check and the dictionary both see the
        // same definitions.
        var materialized = definitions.ToArray();
        // Codes must be unique regardless of version, because one definition carries all of its
        // versions.
        var duplicated = materialized
            .GroupBy(definition => definition.Code)
            .FirstOrDefault(group => group.Count() > 1);

        if (duplicated is not null)
        {
            throw new ArgumentException(
                $"Segment code {duplicated.Key} is registered more than once.",
                nameof(definitions));
        }

        this.definitions = materialized.ToDictionary(definition => definition.Code);
        // Definitions keeps the order in which they were passed in.
        Definitions = Array.AsReadOnly(materialized);
    }

    /// <summary>
    /// Gets all registered definitions.
    /// </summary>
    public IReadOnlyList<SegmentDefinition> Definitions { get; }

    /// <summary>
    /// Resolves a segment code independently of version.
    /// </summary>
    public SegmentDefinition? Find(SegmentCode code) => definitions.GetValueOrDefault(code);

    /// <summary>
    /// Resolves a code and version pair.
    /// </summary>
    public SegmentDefinition? Find(SegmentCode code, int version)
    {
        // Null is returned both for an unknown code and for a known code that lacks the requested
        // version.
        var definition = Find(code);
        return definition?.SupportsVersion(version) == true ? definition : null;
    }
}
