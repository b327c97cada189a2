/*
 * Starts the desktop app by configuring App with platform detection, Inter font, trace logging and
 * the default macOS menu items turned off, then runs the classic desktop lifetime.
 */
using Avalonia;
using System;

namespace Finance.Manager;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .With(new MacOSPlatformOptions
        {
            DisableDefaultApplicationMenuItems = true
        })
        .LogToTrace();
}
