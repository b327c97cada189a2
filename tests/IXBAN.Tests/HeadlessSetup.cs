using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(IXBAN.Tests.HeadlessSetup))]
// One application and dispatcher for all tests: the charts post their throttled updates from
// pool threads, and one arriving between two isolated tests would leave the next without a
// working dispatcher.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace IXBAN.Tests;

/// <summary>Headless Avalonia for [AvaloniaFact] tests, running the program's own App (its theme, styles and resources).</summary>
public static class HeadlessSetup
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Finance.Manager.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
