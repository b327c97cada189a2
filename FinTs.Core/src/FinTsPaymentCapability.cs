using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>Public payment capability available to applications after analysing bank and kernel evidence.</summary>
public sealed record FinTsPaymentCapability(
    FinTsPaymentOperationType Operation,
    SegmentCode RequestCode,
    FinTsBankPaymentAvailability BankAvailability,
    FinTsKernelPaymentSupport KernelSupport,
    IReadOnlyList<int> AdvertisedSegmentVersions,
    int? SelectedSegmentVersion,
    IReadOnlyList<string> SupportedPainFormats,
    string? PreferredPainFormat,
    FinTsPinTanRequirement PinTanRequirement,
    int? MinimumLeadTimeDays,
    int? MaximumLeadTimeDays,
    FinTsVopCapability Vop,
    IReadOnlyList<FinTsCapabilityEvidence> Evidence)
{
    /// <summary>
    /// Optional init-only value, left null unless set in an object initializer.
    /// </summary>
    public string? PreferredPainDescriptor { get; init; }

    /// <summary>Gets a value indicating whether local preparation is sufficiently evidenced.</summary>
    public bool CanPrepare =>
        BankAvailability == FinTsBankPaymentAvailability.Available
        && KernelSupport is FinTsKernelPaymentSupport.PreparationSupported or FinTsKernelPaymentSupport.LiveExecutionSupported;

    /// <summary>Gets a value indicating whether real dispatch is currently allowed.</summary>
    public bool CanExecuteLive =>
        BankAvailability == FinTsBankPaymentAvailability.Available
        && KernelSupport == FinTsKernelPaymentSupport.LiveExecutionSupported;
}
