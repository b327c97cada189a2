using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>
/// One TAN method of one HITANS version as the kernel uses it; a method offered in two versions
/// gives two entries.
/// </summary>
public sealed record FinTsTanMethodCapability(
    int HitansVersion,
    string SecurityFunction,
    string TechnicalId,
    string DisplayName,
    bool IsDecoupled,
    string TanMediumRequirement,
    FinTsDecoupledParameters? DecoupledParameters,
    FinTsTanMethodKind Kind,
    string? DkMethodName,
    string? DkMethodVersion);

/// <summary>
/// Derives the kind of a TAN method from its decoupled flag and the names the bank gives it.
/// </summary>
public static class FinTsTanMethodKindClassifier
{
    /// <summary>
    /// A decoupled method is always Decoupled. Otherwise the DK name, technical ID and display name
    /// are searched, case-insensitively, in that order of kinds: SMS, photoTAN, QR-TAN, pushTAN,
    /// chipTAN, appTAN; e.g. "mobileTAN" gives SmsTan and "HHD1.4" gives ChipTan.
    /// </summary>
    public static FinTsTanMethodKind Classify(
        bool isDecoupled,
        string technicalId,
        string? dkMethodName,
        string displayName)
    {
        if (isDecoupled)
        {
            return FinTsTanMethodKind.Decoupled;
        }

        var text = string.Join(' ', dkMethodName, technicalId, displayName).ToLowerInvariant();
        bool Has(params string[] values) => values.Any(text.Contains);
        if (Has("sms", "mobiletan", "mtan")) return FinTsTanMethodKind.SmsTan;
        if (Has("photo")) return FinTsTanMethodKind.PhotoTan;
        if (Has("qr")) return FinTsTanMethodKind.QrTan;
        if (Has("push")) return FinTsTanMethodKind.PushTan;
        if (Has("chip", "hhd", "optic", "flicker", "usb")) return FinTsTanMethodKind.ChipTan;
        return Has("app") ? FinTsTanMethodKind.AppTan : FinTsTanMethodKind.Unknown;
    }
}
