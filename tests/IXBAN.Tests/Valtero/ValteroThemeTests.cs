/*
 * Checks that ValteroTheme templates a shown TextBox, giving it visual children, and supplies a
 * brush under the Valtero.Error key.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.VisualTree;
using Valtero.Theme;

namespace IXBAN.Tests.Valtero;

public class ValteroThemeTests
{
    [AvaloniaFact]
    public void Theme_DrawsControlsAndHoldsErrorBrush()
    {
        var box = new TextBox();
        new Window { Content = box }.Show();

        Assert.NotEmpty(box.GetVisualChildren());
        Assert.True(new ValteroTheme().TryGetResource("Valtero.Error", null, out var error));
        Assert.IsAssignableFrom<IBrush>(error);
    }
}
