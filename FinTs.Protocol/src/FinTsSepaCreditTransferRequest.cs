namespace FinTs.Protocol;

/// <summary>
/// A SEPA single credit transfer (HKCCS) carrying an account, the SEPA descriptor and the pain.001
/// document. RequestCode defaults to HKCCS; an instant payment sets HKIPZ, which has the same shape.
/// </summary>
public sealed record FinTsSepaCreditTransferRequest
{
    public FinTsSepaCreditTransferRequest(
        int segmentNumber,
        int segmentVersion,
        FinTsBalanceAccountReference account,
        string sepaDescriptor,
        ReadOnlyMemory<byte> painDocument)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentVersion, 1);
        ArgumentNullException.ThrowIfNull(account);
        FinTsValueValidation.RequireText(sepaDescriptor, 256, nameof(sepaDescriptor));
        if (painDocument.IsEmpty)
            throw new ArgumentException("A SEPA credit transfer requires a pain document.", nameof(painDocument));

        SegmentNumber = segmentNumber;
        SegmentVersion = segmentVersion;
        Account = account;
        SepaDescriptor = sepaDescriptor;
        PainDocument = painDocument;
    }

    public SegmentCode RequestCode { get; init; } = new("HKCCS");
    public int SegmentNumber { get; }
    public int SegmentVersion { get; }
    public FinTsBalanceAccountReference Account { get; }
    public string SepaDescriptor { get; }
    public ReadOnlyMemory<byte> PainDocument { get; }
}
