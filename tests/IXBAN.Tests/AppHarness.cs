using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Finance.Manager;

namespace IXBAN.Tests;

/// <summary>
/// A temporary settings file and workspace folder for driving the program's own windows headless
/// ([AvaloniaFact]); everything is deleted on dispose.
/// </summary>
public sealed class AppHarness : IDisposable
{
    public AppHarness()
    {
        Directory.CreateDirectory(Root);
        Manager = new WorkspaceManager(Path.Combine(Root, "settings.json"));
    }

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "ixban-test-" + Guid.NewGuid().ToString("N"));

    public WorkspaceManager Manager { get; }

    /// <summary>Creates an empty workspace folder under the root and sets it up as the program does.</summary>
    public WorkspaceInfo CreateWorkspace(string name = "workspace")
    {
        var path = Path.Combine(Root, name);
        Directory.CreateDirectory(path);
        return Manager.CreateNew(path);
    }

    /// <summary>Opens the main window on a new workspace, as App does after a login.</summary>
    public Finance.Manager.MainWindow OpenMainWindow(string displayName = "Erika Muster")
    {
        var window = new Finance.Manager.MainWindow(displayName, Manager, CreateWorkspace());
        window.Show();
        return window;
    }

    public static T Find<T>(Window window, string name) where T : Control
        => window.FindControl<T>(name) ?? throw new InvalidOperationException("No control " + name);

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Lets the UI thread run the program's async work until the condition holds.</summary>
    public static async Task WaitUntil(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("Condition not met in time");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
