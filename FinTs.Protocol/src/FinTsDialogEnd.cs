namespace FinTs.Protocol;

/// <summary>Typed FinTS 3.0 synchronisation segment that closes a previously initialized dialog.</summary>
/// <remarks>
/// Official FinTS 3.0 SYN/HKEND version 1. HKEND intentionally has no message-number data element.
/// </remarks>
public sealed record FinTsDialogEnd
{
    public const int SegmentVersion = 1;

    /// <param name="segmentNumber">Positive request-local segment number.</param>
    /// <param name="dialogId">Exact valid dialog identifier returned by the institution.</param>
    public FinTsDialogEnd(int segmentNumber, string dialogId)
    {
        // Segment numbers start at 1; zero and negatives throw before any field is stored.
        System.ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);
        FinTsValueValidation.RequireText(dialogId, 30, nameof(dialogId));
        // "0" passes the text check but is not an assigned dialog ID, so it is rejected here
        // rather than sent in HKEND.
        if (dialogId == "0")
            throw new System.ArgumentException(
                "A dialog-end segment requires an assigned dialog ID.", nameof(dialogId));
        SegmentNumber = segmentNumber;
        DialogId = dialogId;
    }

    public int SegmentNumber { get; }
    public string DialogId { get; }
}
