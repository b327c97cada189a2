using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Finance.Manager;

/// <summary>
/// Draws the round avatar of a group: the first letter of its title on a colour taken from its key,
/// so one key keeps its colour across runs.
/// </summary>
internal static class AvatarRenderer
{
    private static readonly Color[] Colors =
    [
        Color.Parse("#C51A19"), Color.Parse("#1F6FB2"), Color.Parse("#2E7D32"),
        Color.Parse("#8E44AD"), Color.Parse("#B26A00"), Color.Parse("#00796B")
    ];

    public static void SetGroupIdentity(Image image, string title, string key)
    {
        var initial = string.IsNullOrWhiteSpace(title) ? "?" : title.Trim()[..1].ToUpperInvariant();
        var text = new FormattedText(initial, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 11, Brushes.White);
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing
        {
            Brush = new SolidColorBrush(Colors[key.Sum(character => character) % Colors.Length]),
            Geometry = new EllipseGeometry(new Rect(0, 0, 20, 20))
        });
        drawing.Children.Add(new GeometryDrawing
        {
            Brush = Brushes.White,
            Geometry = text.BuildGeometry(new Point((20 - text.Width) / 2, (20 - text.Height) / 2))
        });
        image.Source = new DrawingImage(drawing);
    }
}
