/*
 * Drives the desktop app's window flow: startup opens a login window for the last active
 * workspace, or a registration window that shows any load problem. Registration leads to workspace
 * setup, and a successful login or setup leads to the main window. Logout or lock returns to a
 * fresh login window for the same workspace. Window changes go through the shared desktop
 * lifetime, and the settings and logout menu items are switched on at sign-in and off again on
 * return to login.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Linq;
using System.Reflection;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;

namespace Finance.Manager;

public class App : Application
{
    /// <summary>
    /// Set only when the app runs under a classic desktop lifetime; until then every window switch
    /// is skipped.
    /// </summary>
    private IClassicDesktopStyleApplicationLifetime? _desktop;
    /// <summary>
    /// Non-null only while a user is signed in; settings, update check, logout and lock all depend
    /// on it.
    /// </summary>
    private MainWindow? _mainWindow;
    /// <summary>
    /// The workspace most recently loaded, opened or signed into, used to rebuild the login window
    /// after registration or logout.
    /// </summary>
    private WorkspaceInfo? _activeWorkspace;
    private readonly WorkspaceManager _workspaceManager;

    public App() : this(new WorkspaceManager())
    {
    }

    /// <summary>
    /// Lets a caller supply the workspace manager; the public constructor passes a new one.
    /// </summary>
    internal App(WorkspaceManager workspaceManager)
    {
        _workspaceManager = workspaceManager;
    }

    /// <summary>
    /// Fetched by position, so reordering the application's native menu changes which item this
    /// returns or makes the cast fail.
    /// </summary>
    private NativeMenuItem SettingsMenuItem =>
        (NativeMenuItem)NativeMenu.GetMenu(this).Items[1];

    private NativeMenuItem LogoutMenuItem => (NativeMenuItem)NativeMenu.GetMenu(this).Items[3];

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Runs once at startup so that LiveCharts defaults are set before any chart is created.
        LiveCharts.Configure(settings => settings.UseDefaults());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _desktop = desktop;

            if (_workspaceManager.TryLoadActive(out var workspace, out var workspaceProblem) && workspace is not null)
            {
                _activeWorkspace = workspace;
                // A workspace is loaded but not yet unlocked, so the user must first log in to it.
                desktop.MainWindow = CreateLoginWindow(workspace);
            }
            else
            {
                var window = CreateRegistrationWindow();
                // A failed load with no message just shows the plain registration window.
                if (!string.IsNullOrWhiteSpace(workspaceProblem))
                {
                    window.ShowError(workspaceProblem);
                }

                desktop.MainWindow = window;
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    private LoginWindow CreateRegistrationWindow()
    {
        // The third argument is true only when a workspace is already known, the same check the
        // back-to-login handler makes before it acts.
        var registration = new LoginWindow(
            null,
            null,
            _activeWorkspace is not null,
            null);
        registration.UserPrepared += (_, user) =>
        {
            var setup = new WorkspaceSetupWindow(_workspaceManager, user);
            setup.WorkspaceReady += (_, workspace) => SignIn(setup, user.Name, workspace);
            // Builds a fresh registration window instead of reusing the one already closed.
            setup.ReturnToRegistrationRequested += (_, _) => ShowWindow(setup, CreateRegistrationWindow());
            ShowWindow(registration, setup);
        };
        registration.BackToLoginRequested += (_, _) =>
        {
            if (_activeWorkspace is not null)
            {
                ShowWindow(registration, CreateLoginWindow(_activeWorkspace));
            }
        };
        registration.ExistingWorkspaceRequested += (_, path) => OpenWorkspace(registration, path);
        return registration;
    }

    private LoginWindow CreateLoginWindow(WorkspaceInfo workspace)
    {
        // Trimming first keeps a trailing separator from producing an empty name, so
        // "/data/finance/" becomes "finance". If the name is still empty, as for a filesystem
        // root, the full path is shown.
        var workspaceDisplayName = System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(workspace.RootPath));
        var window = new LoginWindow(
            new LocalAuthenticationService(workspace),
            string.IsNullOrEmpty(workspaceDisplayName) ? workspace.RootPath : workspaceDisplayName,
            false,
            workspace);
        window.LoginSucceeded += (_, displayName) => SignIn(window, displayName, workspace);
        window.NewWorkspaceRequested += (_, _) => ShowWindow(window, CreateRegistrationWindow());
        window.ExistingWorkspaceRequested += (_, path) => OpenWorkspace(window, path);
        return window;
    }

    private void OpenWorkspace(LoginWindow current, string path)
    {
        try
        {
            // The active workspace is replaced only after opening it and building its login window
            // both succeed. If either throws, the current window stays and shows the error.
            var workspace = _workspaceManager.OpenExisting(path);
            var login = CreateLoginWindow(workspace);
            _activeWorkspace = workspace;
            ShowWindow(current, login);
        }
        catch (Exception ex) when (ex is
                                       System.IO.IOException
                                       or UnauthorizedAccessException
                                       or InvalidOperationException
                                       or Microsoft.Data.Sqlite.SqliteException)
        {
            // Only the listed exception types are caught here; any other exception propagates to
            // the caller.
            current.ShowError(ex.Message);
        }
    }

    private void SignIn(Window previous, string displayName, WorkspaceInfo workspace)
    {
        _activeWorkspace = workspace;
        _mainWindow = new MainWindow(displayName, _workspaceManager, workspace);
        SettingsMenuItem.IsEnabled = true;
        LogoutMenuItem.IsVisible = true;
        ShowWindow(previous, _mainWindow);
    }

    private void ShowWindow(Window previous, Window next)
    {
        if (_desktop is null)
            return;

        // The next window becomes main and is shown before the previous one closes, so an open
        // main window always exists during the switch.
        _desktop.MainWindow = next;
        next.Show();
        previous.Close();
    }

    private void About_OnClick(object? sender, EventArgs e)
    {
        var assembly = typeof(App).Assembly;
        // Keeps only the part before the first "+", so "1.2.0+abc123" shows as "1.2.0".
        var version = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            .Split('+', 2)[0] ?? "unbekannt";
        var buildIdentifier = assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "BuildIdentifier")
            ?.Value ?? "unbekannt";
        ShowInformation(
            "Über IXBAN",
            "IXBAN",
            $"Meine Finanzen. Maximal geschützt.\n\nGrundversion {version}\nBuildkennung {buildIdentifier}");
    }

    private void Settings_OnClick(object? sender, EventArgs e)
    {
        if (_mainWindow is null)
            return;

        _mainWindow.OpenGeneralSettings();
        ActivateMainWindow();
    }

    private void CheckForUpdates_OnClick(object? sender, EventArgs e)
    {
        if (_mainWindow is not null)
        {
            // The returned task is discarded, so the click handler returns without waiting for the
            // update check.
            _ = _mainWindow.OpenUpdateSettingsAsync();
            ActivateMainWindow();
            return;
        }

        ShowInformation(
            "Nach Update suchen",
            "Updateprüfung",
            "Melde dich an, um nach Updates zu suchen.");
    }

    private void Logout_OnClick(object? sender, EventArgs e)
    {
        ReturnToLogin();
    }

    private void Quit_OnClick(object? sender, EventArgs e)
    {
        _desktop?.Shutdown();
    }

    public void LockApplication()
    {
        // Does nothing unless a user is signed in and a workspace is active.
        ReturnToLogin();
    }

    private void ReturnToLogin()
    {
        if (_desktop is null || _mainWindow is null)
            return;

        var previous = _mainWindow;
        // With no active workspace, nothing changes and the main window stays open.
        if (_activeWorkspace is null)
            return;
        var login = CreateLoginWindow(_activeWorkspace);
        _mainWindow = null;
        // Reverses what SignIn enabled, so the menu matches the signed-out state.
        SettingsMenuItem.IsEnabled = false;
        LogoutMenuItem.IsVisible = false;
        _desktop.MainWindow = login;
        login.Show();
        previous.Close();
    }

    private void ActivateMainWindow()
    {
        if (_mainWindow is null)
            return;

        if (!_mainWindow.IsVisible)
        {
            _mainWindow.Show();
        }

        // Restores a minimized window before activating it.
        _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }

    private void ShowInformation(string title, string heading, string message)
    {
        var window = new InformationWindow(title, heading, message);
        // Opens as a dialog over the main window, or over the current login window, and opens on
        // its own only when no window exists.
        var owner = _mainWindow ?? _desktop?.MainWindow;
        if (owner is not null)
        {
            window.ShowDialog(owner);
        }
        else
        {
            window.Show();
        }
    }
}
