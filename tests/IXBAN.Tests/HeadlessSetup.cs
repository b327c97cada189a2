using Avalonia;
using Avalonia.Headless;
using Valtero.Theme;

[assembly: AvaloniaTestApplication(typeof(IXBAN.Tests.HeadlessSetup))]

namespace IXBAN.Tests;

/// <summary>Headless Avalonia for [AvaloniaFact] tests, with the Valtero theme loaded.</summary>
public static class HeadlessSetup
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApplication>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private sealed class TestApplication : Application
    {
        public override void Initialize() => Styles.Add(new ValteroTheme());
    }
}
