using Avalonia.Controls;
using Avalonia.Media;

namespace Finance.Manager;

/// <summary>
/// Shows in a bank card how the PIN of an access is supplied: from the system keychain, or asked
/// for at the next bank call.
/// </summary>
internal sealed class PinCacheModeControl : TextBlock
{
    public PinCacheModeControl(bool pinStored)
    {
        Text = pinStored ? "PIN im Schlüsselbund" : "PIN wird abgefragt";
        FontSize = 13;
        TextWrapping = TextWrapping.NoWrap;
        Foreground = UiTheme.BrushOf(UiTheme.Palette.MutedText);
    }

    protected override Type StyleKeyOverride => typeof(TextBlock);
}
