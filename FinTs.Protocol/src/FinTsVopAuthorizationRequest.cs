namespace FinTs.Protocol;

/// <summary>
/// Represents an HKVPA authorization with a VoP identifier received in a TAN-required response.
/// </summary>
/// <param name="SegmentNumber">The segment number.</param>
/// <param name="VopId">The VoP identifier returned in the earlier VoP-positive response.</param>
public sealed record FinTsVopAuthorizationRequest
{
    /// <summary>The supported HKVPA version.</summary>
    public const int SegmentVersion = 1;

    private readonly int _segmentNumber;
    private readonly ReadOnlyMemory<byte> _vopId;

    /// <summary>
    /// Initializes an HKVPA VoP identifier authorization.
    /// </summary>
    /// <param name="segmentNumber">The segment number.</param>
    /// <param name="vopId">The VoP identifier returned earlier.</param>
    public FinTsVopAuthorizationRequest(int segmentNumber, ReadOnlyMemory<byte> vopId)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);
        // The segment number is limited to 1 through 999.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(segmentNumber, 999);
        // The identifier must be 1 through 1024 bytes long.
        if (vopId.IsEmpty || vopId.Length > 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(vopId));
        }

        _segmentNumber = segmentNumber;
        // The constructor takes a copy, so later changes to the caller's buffer cannot alter the
        // stored identifier.
        _vopId = new ReadOnlyMemory<byte>(vopId.ToArray());
    }

    /// <summary>
    /// Gets the segment number.
    /// </summary>
    public int SegmentNumber => _segmentNumber;

    /// <summary>
    /// Gets the VoP identifier.
    /// </summary>
    public ReadOnlyMemory<byte> VopId => _vopId;
}
