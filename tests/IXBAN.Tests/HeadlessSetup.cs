using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(IXBAN.Tests.HeadlessSetup))]

namespace IXBAN.Tests;

/// <summary>Headless Avalonia for [AvaloniaFact] tests, running the program's own App (its theme, styles and resources).</summary>
public static class HeadlessSetup
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Finance.Manager.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
