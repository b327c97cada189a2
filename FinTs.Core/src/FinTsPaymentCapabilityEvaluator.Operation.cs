/*
 * Assembles the payment capability of one operation of one account from several sources: the
 * bank's advertised segment versions, the account's permission, the versions and pain formats the
 * kernel supports, the lead times and the VoP parameters. The caller's diagnostics list is handed
 * to the availability and compatibility helpers, which may add to it. Three evidence entries
 * record, in German text, the advertised versions, the permission and the offered formats.
 */
using FinTs.Protocol;

namespace FinTs.Core;

public static partial class FinTsPaymentCapabilityEvaluator
{
    /// <summary>
    /// Combines, for one operation of one account, the BPD versions, the UPD permission, the
    /// kernel's versions and pain formats, the lead times and the VoP parameters. The preferred
    /// pain format is the first entry of PainPreference the bank offers.
    /// </summary>
    private static FinTsPaymentCapability EvaluateOperation(
        FinTsCapabilityProfile profile,
        FinTsAccountCapability account,
        OperationDefinition definition,
        IReadOnlyList<FinTsParsedSegment> segments,
        VopParameters vop,
        List<FinTsCapabilityDiagnostic> diagnostics)
    {
        var requestCode = new SegmentCode(definition.RequestCode);
        var advertisedVersions = profile.GetAdvertisedVersions(requestCode);
        var authorization = account.GetAuthorization(requestCode);
        var bankAvailability = DetermineBankAvailability(definition, advertisedVersions, authorization, diagnostics);
        // The highest version found in both the bank's advertisement and the kernel's list is
        // chosen. Bank availability is not an input here, so both are passed on to the
        // compatibility diagnostics.
        var selectedVersion = profile.SelectHighestMutualVersion(requestCode, definition.KernelVersions);
        var offerings = ReadPainOfferings(segments, definition.PainParameterCode);
        // An ordinal Distinct drops a format that several parameter segments offer. Each format
        // string then appears once, in first-seen order.
        var painFormats = offerings.Select(static offering => offering.Format).Distinct(StringComparer.Ordinal).ToArray();
        // Walks PainPreference in order and keeps the first offering whose format matches. For
        // example, with preference [A, B] and offerings [B, A], A wins. The result is null when
        // the bank offers no preferred format.
        var preferred = PainPreference
            .Select(format => offerings.FirstOrDefault(offering => offering.Format == format))
            .FirstOrDefault(static offering => offering is not null);
        AddKernelCompatibilityDiagnostics(definition, bankAvailability, selectedVersion, painFormats, preferred?.Format, diagnostics);
        var (minimumLeadTime, maximumLeadTime) = ReadLeadTime(segments, definition.ParameterCode);
        FinTsCapabilityEvidence[] evidence =
        [
            new(definition.ParameterCode, advertisedVersions.Count == 0
                ? $"{requestCode} ist nicht angekündigt."
                : $"{requestCode} ist in Version {string.Join(", ", advertisedVersions)} angekündigt."),
            new("HIUPD", $"UPD-Freigabe für {requestCode}: {authorization}."),
            new(definition.PainParameterCode, painFormats.Length == 0
                ? "Kein pain.001-Format angekündigt."
                : $"Angekündigte pain.001-Formate: {string.Join(", ", painFormats)}.")
        ];

        // PreferredPainDescriptor is set in the initializer from the same offering as the
        // preferred format, so the two always belong together.
        return new FinTsPaymentCapability(
            definition.Operation,
            requestCode,
            bankAvailability,
            DetermineKernelSupport(definition, selectedVersion, preferred?.Format),
            advertisedVersions,
            selectedVersion,
            painFormats,
            preferred?.Format,
            profile.GetPinTanRequirement(requestCode),
            minimumLeadTime,
            maximumLeadTime,
            CreateVopCapability(requestCode, vop),
            evidence)
        {
            PreferredPainDescriptor = preferred?.Descriptor
        };
    }
}
