/*
 * Builds a small fixed-size message dialog entirely in code. A badge, a heading, a wrapping
 * message and a close button are stacked vertically inside a padded white border. The caller
 * supplies the window title, the heading and the message text, and the window is positioned
 * centred on its owner.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Finance.Manager;

public sealed class InformationWindow : Window
{
    public InformationWindow(string title, string heading, string message)
    {
        Title = title;

        // Width and height equal the minimums and resizing is disabled, so the layout renders at
        // this one size. Long messages wrap, but there is no scrolling.
        Width = 440;
        Height = 290;

        MinWidth = 440;
        MinHeight = 290;

        CanResize = false;

        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var close = new Button
        {
            Content = "Schließen",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            MinWidth = 100
        };

        // These style classes let application styles target the button, which sets no colours of
        // its own.
        close.Classes.Add("valtero");
        close.Classes.Add("primary");

        close.Click += Close_OnClick;

        // The outer border gives the content its padding and an opaque background.
        var outer = new Border
        {
            Padding = new Thickness(32),
            Background = Brushes.White
        };

        var panel = new StackPanel
        {
            Spacing = 18
        };

        // A rounded square badge with fixed initials at the top left of the content.
        panel.Children.Add(new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(14),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            Background = new SolidColorBrush(Color.Parse("#2167D5")),
            Child = new TextBlock
            {
                Text = "FM",
                Foreground = Brushes.White,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            }
        });

        panel.Children.Add(new TextBlock
        {
            Text = heading,
            FontSize = 22,
            FontWeight = Avalonia.Media.FontWeight.SemiBold
        });

        panel.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = new SolidColorBrush(
                Color.Parse("#61708A"))
        });

        panel.Children.Add(close);

        outer.Child = panel;
        Content = outer;
    }

    private void Close_OnClick(
        object? sender,
        Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Closes the window without passing a dialog result.
        Close();
    }
}
