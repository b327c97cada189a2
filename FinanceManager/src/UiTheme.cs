using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Finance.Manager;

/// <summary>
/// Small building blocks for views that are put together in code; colours come from the theme
/// resources in App.axaml.
/// </summary>
internal static class UiTheme
{
    /// <summary>
    /// Resource keys of the theme colours.
    /// </summary>
    public static class Palette
    {
        public const string Accent = "Valtero.Accent";
        public const string MutedText = "Valtero.Muted";
        public const string BackgroundControl = "Valtero.Canvas";
        public const string BackgroundSecondary = "Valtero.SurfaceSubtle";
        public const string BorderSecondary = "Valtero.BorderSubtle";
    }

    /// <summary>
    /// Brush of a theme colour; a key the application does not hold gives a transparent brush.
    /// </summary>
    public static IBrush BrushOf(string key)
    {
        Application.Current!.TryGetResource(key, Application.Current.ActualThemeVariant, out var value);
        return value switch
        {
            IBrush brush => brush,
            Color color => new SolidColorBrush(color),
            _ => Brushes.Transparent
        };
    }

    /// <summary>
    /// Wrapping text, in the given theme colour when one is named.
    /// </summary>
    public static TextBlock CreateText(string text, string? foreground = null, double fontSize = 14)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (foreground is not null)
            block.Foreground = BrushOf(foreground);
        return block;
    }

    public static StackPanel CreateStack(double spacing, params Control[] children)
    {
        var stack = new StackPanel { Spacing = spacing };
        stack.Children.AddRange(children);
        return stack;
    }

    /// <summary>
    /// A short muted line such as the codes of an access, followed by the given gap.
    /// </summary>
    public static TextBlock CreateCompactMetric(string text, double spacing)
    {
        var block = CreateText(text, Palette.MutedText, 13);
        block.Margin = new Thickness(0, 0, 0, spacing);
        return block;
    }

    /// <summary>
    /// Button showing an image from the app's assets; the label is its tooltip and accessible name.
    /// </summary>
    public static Button CreateIconButton(string icon, string label)
    {
        var button = new Button
        {
            Content = new Image
            {
                Source = new Bitmap(AssetLoader.Open(new Uri($"avares://FinanceManager/Assets/{icon}"))),
                Width = 16,
                Height = 16
            },
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(button, label);
        AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>
    /// Marks a glyph button as destructive: no background, accent-red glyph.
    /// </summary>
    public static void ApplyDestructiveGlyphButton(Button button)
    {
        button.Background = Brushes.Transparent;
        button.Foreground = BrushOf(Palette.Accent);
    }
}

/// <summary>
/// Gaps between elements of views built in code.
/// </summary>
internal static class AppSpacing
{
    public const double Small = 4;
    public const double Medium = 8;
}
