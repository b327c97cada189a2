using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Valtero.Theme;

/// <summary>
/// The Valtero look on top of Avalonia's Fluent theme: the Valtero.Error brush and the classes the
/// controls set (valtero, primary, quiet, valtero-range-popup, valtero-date-cell, endpoint, invalid).
/// </summary>
public class ValteroTheme : Styles
{
    public ValteroTheme() => AvaloniaXamlLoader.Load(this);
}
