/*
 * Turns a TAN method capability into a titled option for display, or null for kinds not mapped
 * here. The description ends with the capability's display name and security function.
 */
using FinTs.Core;

namespace Finance.Manager;

public sealed record TanMethodOption(
    FinTsTanMethodCapability Capability,
    string Title,
    string Description)
{
    public string SecurityFunction => Capability.SecurityFunction;

    public static TanMethodOption? FromCapability(
        FinTsTanMethodCapability capability)
    {
        ArgumentNullException.ThrowIfNull(capability);

        // PushTan and Decoupled share the pushTAN label. Every other kind gets an empty title,
        // which the return below treats as unsupported.
        var (title, description) = capability.Kind switch
        {
            FinTsTanMethodKind.SmsTan =>
                ("SMS-TAN", "TAN per SMS empfangen und in IXBAN eingeben."),
            FinTsTanMethodKind.PhotoTan =>
                ("photoTAN", "Challenge mit der photoTAN-App scannen und TAN eingeben."),
            FinTsTanMethodKind.ChipTan =>
                ("TAN-Generator",
                 "TAN mit dem bereits eingerichteten Generator erzeugen und eingeben."),
            FinTsTanMethodKind.AppTan =>
                ("appTAN", "Auftrag in der Banking-App öffnen und die dort angezeigte TAN eingeben."),
            FinTsTanMethodKind.PushTan or FinTsTanMethodKind.Decoupled =>
                ("pushTAN", "Anmeldung in der Banking-App bestätigen."),
            _ => (string.Empty, string.Empty)
        };

        // An empty title yields null, so callers can filter unsupported methods out. Otherwise the
        // description gets " · ", the display name and the security function in parentheses
        // appended.
        return string.IsNullOrWhiteSpace(title)
            ? null
            : new TanMethodOption(
                capability,
                title,
                $"{description} · {capability.DisplayName} (Verfahren {capability.SecurityFunction})");
    }
}
