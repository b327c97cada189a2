/*
 * Immutable HKVVB processing-preparation values, validated in the constructor so every instance
 * can be encoded without further checks; the segment version is fixed at 3 and shared with the
 * codec.
 */
namespace FinTs.Protocol;

public sealed record FinTsProcessingPreparation
{
    public const int SegmentVersion = 3;

    public FinTsProcessingPreparation(
        int segmentNumber,
        int bankParameterVersion,
        int userParameterVersion,
        FinTsDialogLanguage language,
        string productId,
        string productVersion)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(bankParameterVersion);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(bankParameterVersion, 999);
        ArgumentOutOfRangeException.ThrowIfNegative(userParameterVersion);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(userParameterVersion, 999);
        // Enum.IsDefined rejects integers cast to the enum that match no declared member, which
        // matters because the codec builds the language by casting a decoded number.
        if (!Enum.IsDefined(language))
        {
            throw new ArgumentOutOfRangeException(nameof(language));
        }

        // The product ID may be at most 25 characters and the product version at most 5.
        FinTsValueValidation.RequireText(productId, 25, nameof(productId));
        FinTsValueValidation.RequireText(productVersion, 5, nameof(productVersion));
        SegmentNumber = segmentNumber;
        BankParameterVersion = bankParameterVersion;
        UserParameterVersion = userParameterVersion;
        Language = language;
        ProductId = productId;
        ProductVersion = productVersion;
    }

    public int SegmentNumber { get; }
    public int BankParameterVersion { get; }
    public int UserParameterVersion { get; }
    public FinTsDialogLanguage Language { get; }
    public string ProductId { get; }
    public string ProductVersion { get; }
}
