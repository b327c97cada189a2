/*
 * Holds a HISYN response. Only two values are checked: the segment number must be at least one and
 * the system ID may have at most 30 characters. The version, message number and signature IDs are
 * stored as given.
 */
namespace FinTs.Protocol;

/// <summary>HISYN: the system ID, last message number or signature IDs the institute returns for a synchronisation.</summary>
public sealed record FinTsSynchronizationResponse
{
    public FinTsSynchronizationResponse(
        int segmentNumber,
        int segmentVersion,
        string? systemId = null,
        int? lastMessageNumber = null,
        long? signatureId = null,
        long? secondSignatureId = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);
        FinTsValueValidation.RequireOptionalText(systemId, 30, nameof(systemId));
        SegmentNumber = segmentNumber;
        // The version is kept as decoded rather than fixed by a constant.
        SegmentVersion = segmentVersion;
        SystemId = systemId;
        LastMessageNumber = lastMessageNumber;
        SignatureId = signatureId;
        SecondSignatureId = secondSignatureId;
    }

    public int SegmentNumber { get; }
    public int SegmentVersion { get; }
    public string? SystemId { get; }
    public int? LastMessageNumber { get; }
    public long? SignatureId { get; }
    public long? SecondSignatureId { get; }
}
