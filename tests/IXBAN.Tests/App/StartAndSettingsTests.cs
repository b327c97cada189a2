/*
 * Drives the desktop app headlessly through its real App object. Each test uses reflection to swap
 * in the app's private workspace manager and application lifetime, both backed by a temporary
 * folder, and then raises OnFrameworkInitializationCompleted. From there it clicks buttons, types
 * into named boxes and reads back texts and stored workspace state. Folder pickers are replaced
 * per window by a DispatchProxy that answers with a fixed path. Environment variables are recorded
 * on their first change so they can be restored. Dispose undoes every reflected swap and resets
 * two native menu items, because the App and its menu outlive each test. A second class checks
 * both update catalogs against one canned JSON reply from a loopback HttpListener.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Finance.Manager;
using static IXBAN.Tests.AppHarness;
using FmApp = Finance.Manager.App;

namespace IXBAN.Tests.App;

/// <summary>The program's App, its lifetime and environment are shared state: these tests run alone.</summary>
[CollectionDefinition(nameof(StartAndSettingsTests), DisableParallelization = true)]
public sealed class StartAndSettingsCollection;

/// <summary>
/// Start, login, workspaces and settings, driven through the program's own App with its
/// settings pointed at a temporary folder, its windows and their buttons; folder pickers answer with a set folder.
/// </summary>
[Collection(nameof(StartAndSettingsTests))]
public sealed class StartAndSettingsTests : IDisposable
{
    /// <summary>
    /// Used both to register users in WorkspaceWithUser and to log in, so helpers and tests agree
    /// on it; it passes the length rule that rejects the five-character password in the first test.
    /// </summary>
    private const string Password = "Sicheres-Passwort-2024";
    /// <summary>
    /// Reflection handles to the App's private workspace manager and to the Application base
    /// class's private lifetime; the ! only silences nullability, so a missing field shows up as a
    /// NullReferenceException at first use.
    /// </summary>
    private static readonly FieldInfo ManagerField = typeof(FmApp).GetField("_workspaceManager", BindingFlags.NonPublic | BindingFlags.Instance)!;
    private static readonly FieldInfo LifetimeField = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
    private readonly AppHarness _harness = new();
    /// <summary>
    /// OnExplicitShutdown means only an explicit Shutdown call ends this lifetime, so closing or
    /// replacing windows during a test never does.
    /// </summary>
    private readonly ClassicDesktopStyleApplicationLifetime _lifetime = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
    /// <summary>
    /// The App instance of the headless test session is reused by every test; its mutable state is
    /// captured here and reset in Dispose.
    /// </summary>
    private readonly FmApp _app = (FmApp)Application.Current!;
    /// <summary>
    /// Read in the constructor, before any Start swaps in the harness manager, so Dispose can put
    /// the session's own manager back.
    /// </summary>
    private readonly object _originalManager;
    /// <summary>
    /// Values of changed environment variables from before the test, keyed by name; a null entry
    /// means the variable was unset, and setting it to null on restore deletes it again.
    /// </summary>
    private readonly Dictionary<string, string?> _environment = [];

    public StartAndSettingsTests() => _originalManager = ManagerField.GetValue(_app)!;

    public void Dispose()
    {
        // Windows and the lifetime are torn down first, then the App's private fields are reset so
        // the next test starts from an App without windows, lifetime or workspace.
        _lifetime.MainWindow?.Close();
        (_lifetime as IDisposable)?.Dispose();
        ManagerField.SetValue(_app, _originalManager);
        // Nulls the App's private desktop, main-window and active-workspace fields so nothing from
        // this test's windows or workspace is visible to the next one.
        foreach (var field in new[] { "_desktop", "_mainWindow", "_activeWorkspace" })
            typeof(FmApp).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(_app, null);
        LifetimeField.SetValue(_app, null);
        // The native menu belongs to the App rather than to a window, so its settings and logout
        // items are put back to the state Lock_and_logout asserts after logging out.
        MenuItem("Einstellungen").IsEnabled = false;
        MenuItem("Abmelden").IsVisible = false;
        // Restores each variable SetEnvironment touched, such as PATH and XDG_DATA_HOME, to its
        // value from before the test.
        foreach (var (name, value) in _environment)
            Environment.SetEnvironmentVariable(name, value);
        // Disposed last, after the manager swap is undone, since the harness supplies the folder
        // and manager used by everything above.
        _harness.Dispose();
    }

    /// <summary>Starts the App on the test settings as Program.Main does and returns its first window, shown.</summary>
    private Window Start()
    {
        // Both fields are set before OnFrameworkInitializationCompleted runs, so the call sees the
        // test settings and this test's lifetime; afterwards the lifetime's MainWindow is the
        // window the App chose, which the tests here find to be a LoginWindow both with and
        // without a prepared workspace.
        ManagerField.SetValue(_app, _harness.Manager);
        LifetimeField.SetValue(_app, _lifetime);
        _app.OnFrameworkInitializationCompleted();
        // The ! assumes the App set a main window; showing it lets tests click and read its
        // controls.
        _lifetime.MainWindow!.Show();
        return _lifetime.MainWindow;
    }

    /// <summary>
    /// Creates a workspace in a new subfolder of the test root, with one user holding Password,
    /// through the same manager the App is later given; PrepareUser's result is forced non-null, so
    /// a rejected name or password fails here.
    /// </summary>
    private WorkspaceInfo WorkspaceWithUser(string name, string user = "Erika Muster")
    {
        var path = Directory.CreateDirectory(Path.Combine(_harness.Root, name)).FullName;
        return _harness.Manager.CreateNew(path, LocalAuthenticationService.PrepareUser(user, Password)!);
    }

    /// <summary>
    /// Returns the full path of a subfolder of the test root; CreateDirectory leaves an existing
    /// folder as it is, so repeating a name reuses it.
    /// </summary>
    private string EmptyFolder(string name) => Directory.CreateDirectory(Path.Combine(_harness.Root, name)).FullName;

    /// <summary>Puts the keychain stand-in on PATH with its file under the test folder.</summary>
    private void UseKeychainStandIn()
    {
        // Walks up from the test binary folder until one contains stubs/keychain/security; if none
        // does, Parent eventually returns null and the next FullName access throws.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "stubs", "keychain", "security")))
            directory = directory.Parent!;
        // The stub folder is put first on PATH so a command named security resolves there before
        // any other, and XDG_DATA_HOME points at a folder inside the test root.
        SetEnvironment("PATH", Path.Combine(directory.FullName, "stubs", "keychain") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        SetEnvironment("XDG_DATA_HOME", Path.Combine(_harness.Root, "data"));
    }

    private void SetEnvironment(string name, string value)
    {
        // TryAdd keeps only the first original value, so changing the same variable twice still
        // restores its pre-test value, not the intermediate one.
        _environment.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>
    /// Single throws if the App's native menu has no item with this header, or more than one.
    /// </summary>
    private NativeMenuItem MenuItem(string header)
        => NativeMenu.GetMenu(_app)!.Items.OfType<NativeMenuItem>().Single(item => item.Header == header);

    /// <summary>
    /// Raises the item's Clicked event through Avalonia's exporter bridge interface, as a platform
    /// menu exporter would on a real click.
    /// </summary>
    private void ClickMenu(string header) => ((INativeMenuItemExporterEventsImplBridge)MenuItem(header)).RaiseClicked();

    private static void Type(Window window, string box, string text) => Find<TextBox>(window, box).Text = text;

    /// <summary>
    /// Matches only buttons whose content equals this string, so buttons with a panel as content
    /// are never found; First takes the earliest in logical order.
    /// </summary>
    private static Button ButtonIn(Window window, string content)
        => window.GetLogicalDescendants().OfType<Button>().First(button => Equals(button.Content, content));

    /// <summary>
    /// Joins all TextBlock texts of the window, one per line, so a test can check that a phrase
    /// appears anywhere in it.
    /// </summary>
    private static string Texts(Window window)
        => string.Join("\n", window.GetLogicalDescendants().OfType<TextBlock>().Select(block => block.Text));

    /// <summary>
    /// Only the password is typed, so the login window must already show the user name; the
    /// assertion fails unless logging in made a MainWindow the lifetime's main window.
    /// </summary>
    private Finance.Manager.MainWindow LogIn(Window login)
    {
        Type(login, "PasswordBox", Password);
        Click(Find<Button>(login, "LoginButton"));
        return Assert.IsType<Finance.Manager.MainWindow>(_lifetime.MainWindow);
    }

    /// <summary>
    /// The user menu is opened first because its entries are the buttons inside UserMenuPanel's
    /// StackPanel; Single fails if the label is missing or repeated.
    /// </summary>
    private static void OpenUserMenuItem(Window window, string content)
    {
        Click(Find<Button>(window, "UserButton"));
        Click(((StackPanel)Find<Border>(window, "UserMenuPanel").Child!).Children.OfType<Button>().Single(button => Equals(button.Content, content)));
    }

    /// <summary>Lets the window's folder picker answer with the given folder.</summary>
    private static void PickFolder(TopLevel window, string path)
        => typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(window, FolderPicker.Create<IStorageProvider>(path));

    [AvaloniaFact]
    public async Task First_start_registers_a_user_creates_a_workspace_and_opens_the_main_window()
    {
        // With empty test settings the App starts on the registration form; a five-character
        // password is rejected and the same window stays the main window.
        var registration = Assert.IsType<LoginWindow>(Start());
        Type(registration, "UserNameBox", "Erika Muster");
        Type(registration, "PasswordBox", "kurz1");
        Type(registration, "ConfirmPasswordBox", "kurz1");
        Click(Find<Button>(registration, "LoginButton"));
        Assert.Contains("mindestens 12 Zeichen", Find<TextBlock>(registration, "LoginErrorText").Text);
        Assert.Same(registration, _lifetime.MainWindow);

        Type(registration, "PasswordBox", Password);
        Type(registration, "ConfirmPasswordBox", Password);
        Click(Find<Button>(registration, "LoginButton"));
        // Matching valid passwords move on to workspace setup, whose suggested default path is
        // absolute.
        var setup = Assert.IsType<WorkspaceSetupWindow>(_lifetime.MainWindow);
        Assert.True(Path.IsPathRooted(Find<TextBlock>(setup, "DefaultPathText").Text));
        // The picker answers with an empty folder; the workspace is created from it
        // asynchronously, hence the wait for the main window.
        var folder = EmptyFolder("neu");
        PickFolder(setup, folder);
        Click(ButtonIn(setup, "Anderen leeren Ordner wählen"));
        await WaitUntil(() => _lifetime.MainWindow is Finance.Manager.MainWindow);

        Assert.Equal("Erika Muster", Find<TextBlock>(_lifetime.MainWindow!, "UserNameText").Text);
        // The active workspace in the test settings now points at the picked folder, and its
        // stored user authenticates with the password given at registration.
        Assert.True(_harness.Manager.TryLoadActive(out var workspace, out _));
        Assert.Equal(folder, workspace.RootPath);
        Assert.Equal("Erika Muster", new LocalAuthenticationService(workspace).Authenticate("Erika Muster", Password));
    }

    [AvaloniaFact]
    public void Later_start_refuses_a_wrong_password_and_signs_in_with_the_right_one()
    {
        // With one workspace and its user, the App starts on a login form that already shows that
        // user's name.
        WorkspaceWithUser("ws");
        var login = Assert.IsType<LoginWindow>(Start());
        Assert.Equal("Erika Muster", Find<TextBox>(login, "UserNameBox").Text);
        Type(login, "PasswordBox", "Falsches-Passwort-99");
        Click(Find<Button>(login, "LoginButton"));
        // A wrong password yields one message for a wrong name or password, and the login window
        // stays the main window.
        Assert.Equal("Benutzername oder Passwort ist nicht korrekt.", Find<TextBlock>(login, "LoginErrorText").Text);
        Assert.Same(login, _lifetime.MainWindow);

        Assert.Equal("Erika Muster", Find<TextBlock>(LogIn(login), "UserNameText").Text);
    }

    [AvaloniaFact]
    public async Task Login_window_opens_an_existing_workspace_and_sets_up_a_new_one()
    {
        var other = WorkspaceWithUser("andere", "Max Muster");
        WorkspaceWithUser("ws");
        var login = Start();

        // An empty folder lacks the database file, so opening it shows an error naming the
        // expected relative path and keeps the login window.
        PickFolder(login, EmptyFolder("leer"));
        Click(Find<Button>(login, "OpenExistingButton"));
        await WaitUntil(() => Find<TextBlock>(login, "LoginErrorText").IsVisible);
        Assert.Equal("Die Datei db/finance-manager.db wurde nicht gefunden.", Find<TextBlock>(login, "LoginErrorText").Text);

        // Opening the other workspace replaces the login window with a new one for it, showing its
        // folder name and its user.
        PickFolder(login, other.RootPath);
        Click(Find<Button>(login, "OpenExistingButton"));
        await WaitUntil(() => _lifetime.MainWindow != login);
        login = _lifetime.MainWindow!;
        Assert.Equal("Arbeitsbereich: andere", Find<TextBlock>(login, "LoginHelpText").Text);
        Assert.Equal("Max Muster", Find<TextBox>(login, "UserNameBox").Text);

        // A new workspace starts with registration, which offers a way back to login, then the
        // setup window; the folder picked there becomes the active workspace.
        Click(Find<Button>(login, "NewWorkspaceButton"));
        var registration = Assert.IsType<LoginWindow>(_lifetime.MainWindow);
        Assert.True(Find<Button>(registration, "BackToLoginButton").IsVisible);
        Type(registration, "UserNameBox", "Eva Neu");
        Type(registration, "PasswordBox", Password);
        Type(registration, "ConfirmPasswordBox", Password);
        Click(Find<Button>(registration, "LoginButton"));
        var setup = Assert.IsType<WorkspaceSetupWindow>(_lifetime.MainWindow);
        PickFolder(setup, EmptyFolder("dritter"));
        Click(ButtonIn(setup, "Anderen leeren Ordner wählen"));
        await WaitUntil(() => _lifetime.MainWindow is Finance.Manager.MainWindow);
        Assert.True(_harness.Manager.TryLoadActive(out var active, out _));
        Assert.Equal("dritter", Path.GetFileName(active.RootPath));
    }

    [AvaloniaFact]
    public void Saved_login_through_the_keychain_stand_in()
    {
        // Set before the workspace exists and the App starts, so every keychain call in this test
        // resolves to the stub.
        UseKeychainStandIn();
        WorkspaceWithUser("ws");
        var login = Start();
        // With no saved password the keychain login button is hidden; ticking the remember box
        // while logging in stores the password.
        Assert.False(Find<Button>(login, "KeychainLoginButton").IsVisible);
        Find<CheckBox>(login, "RememberLocalPassword").IsChecked = true;
        LogIn(login);

        // Locking brings up a new login window, which now offers keychain login, and using it
        // reaches the main window without typing the password.
        _app.LockApplication();
        login = _lifetime.MainWindow!;
        Assert.True(Find<Button>(login, "KeychainLoginButton").IsVisible);
        Click(Find<Button>(login, "KeychainLoginButton"));
        Assert.IsType<Finance.Manager.MainWindow>(_lifetime.MainWindow);
    }

    [AvaloniaFact]
    public void Lock_and_logout_return_to_the_login_window()
    {
        WorkspaceWithUser("ws");
        var main = LogIn(Start());
        // After login the native logout item is visible.
        Assert.True(MenuItem("Abmelden").IsVisible);

        // Locking from the user menu hides the main window and makes a login window the main
        // window.
        OpenUserMenuItem(main, "Sperren");
        Assert.IsType<LoginWindow>(_lifetime.MainWindow);
        Assert.False(main.IsVisible);

        LogIn(_lifetime.MainWindow!);
        // Logging out through the native menu also resets the menu, with logout hidden and
        // settings disabled, the same state Dispose restores.
        ClickMenu("Abmelden");
        Assert.IsType<LoginWindow>(_lifetime.MainWindow);
        Assert.False(MenuItem("Abmelden").IsVisible);
        Assert.False(MenuItem("Einstellungen").IsEnabled);
    }

    [AvaloniaFact]
    public void Changes_the_password_and_removes_the_saved_one()
    {
        UseKeychainStandIn();
        var workspace = WorkspaceWithUser("ws");
        var authentication = new LocalAuthenticationService(workspace);
        // A password is saved in the keychain before the window opens, and the main window is
        // built directly for the workspace, bypassing Start and login.
        var saved = LocalLoginCredentials.ForCurrentPlatform(workspace, authentication.ReadUser()!)!;
        saved.Save(Password);
        var main = new Finance.Manager.MainWindow("Erika Muster", _harness.Manager, workspace);
        main.Show();
        OpenUserMenuItem(main, "Profil");
        Assert.Equal("Passwort im Schlüsselbund gespeichert.", Find<TextBlock>(main, "LocalKeychainStatusText").Text);

        // The first attempt has a wrong current password and a short new one but reports only the
        // length, so length is checked first; the second reports the wrong current password; the
        // third succeeds.
        Click(ButtonIn(main, "Passwort ändern"));
        Type(main, "CurrentLocalPasswordBox", "Falsches-Passwort-99");
        Type(main, "NewLocalPasswordBox", "kurz1");
        Type(main, "ConfirmLocalPasswordBox", "kurz1");
        Click(ButtonIn(main, "Passwort speichern"));
        Assert.Equal("Das neue Passwort muss 12 bis 256 Zeichen lang sein.", Find<TextBlock>(main, "PasswordChangeStatusText").Text);
        Type(main, "NewLocalPasswordBox", "Neues-Passwort-2025");
        Type(main, "ConfirmLocalPasswordBox", "Neues-Passwort-2025");
        Click(ButtonIn(main, "Passwort speichern"));
        Assert.Equal("Das aktuelle Passwort ist nicht korrekt. Prüfe deine Eingabe.", Find<TextBlock>(main, "PasswordChangeStatusText").Text);
        Type(main, "CurrentLocalPasswordBox", Password);
        Click(ButtonIn(main, "Passwort speichern"));
        Assert.Equal("Das Passwort wurde geändert.", Find<TextBlock>(main, "PasswordChangeStatusText").Text);
        // After the change, authentication accepts only the new password, and the saved keychain
        // copy holds the new one too.
        Assert.Null(authentication.Authenticate("Erika Muster", Password));
        Assert.Equal("Erika Muster", authentication.Authenticate("Erika Muster", "Neues-Passwort-2025"));
        Assert.Equal("Neues-Passwort-2025", new string(saved.Load()));

        // Removing the saved password updates the status text and disables the button, since
        // nothing is left to remove.
        Click(Find<Button>(main, "RemoveSavedPasswordButton"));
        Assert.False(saved.HasSavedPassword);
        Assert.Equal("Kein Passwort im Schlüsselbund gespeichert.", Find<TextBlock>(main, "LocalKeychainStatusText").Text);
        Assert.False(Find<Button>(main, "RemoveSavedPasswordButton").IsEnabled);
        main.Close();
    }

    [AvaloniaFact]
    public void General_settings_remember_simulation_and_update_check_and_say_there_is_no_update_channel()
    {
        WorkspaceWithUser("ws");
        var login = Start();
        // Before login the update item only opens an information window owned by the login window.
        ClickMenu("Nach Update suchen");
        Assert.Contains("Melde dich an, um nach Updates zu suchen.", Texts(login.OwnedWindows.OfType<InformationWindow>().Single()));
        var main = LogIn(login);
        // After login the same item opens the general settings page; with no version service
        // configured, the manual check button is disabled.
        ClickMenu("Nach Update suchen");
        Assert.True(Find<Control>(main, "GeneralSettingsPage").IsVisible);
        Assert.Equal("Für diesen Build ist kein Versionsdienst eingerichtet.", Find<TextBlock>(main, "UpdateCheckStatusText").Text);
        Assert.False(Find<Button>(main, "CheckForUpdatesButton").IsEnabled);

        // Turning simulation off hides the simulation bank options; the update toggle is written
        // to the test settings at once, as the manager shows.
        Find<ToggleSwitch>(main, "SimulationEnabledToggle").IsChecked = false;
        Assert.False(Find<Control>(main, "SimulationBankOptionPanel").IsVisible);
        Find<ToggleSwitch>(main, "AutomaticUpdateCheckToggle").IsChecked = true;
        Assert.True(_harness.Manager.LoadAutomaticUpdateCheckEnabled());
        Find<ToggleSwitch>(main, "AutomaticUpdateCheckToggle").IsChecked = false;
        Assert.Equal("Die automatische Updateprüfung ist ausgeschaltet.", Find<TextBlock>(main, "UpdateCheckStatusText").Text);

        // Locking and logging in again build a new main window, which reads both toggles back as
        // off.
        _app.LockApplication();
        main = LogIn(_lifetime.MainWindow!);
        Assert.False(Find<ToggleSwitch>(main, "SimulationEnabledToggle").IsChecked);
        Assert.False(Find<ToggleSwitch>(main, "AutomaticUpdateCheckToggle").IsChecked);
    }

    [AvaloniaFact]
    public async Task Workspace_settings_show_the_workspace_and_new_open_copy_take_effect_after_restart()
    {
        // The harness opens the main window directly; its workspace folder is named workspace.
        var main = _harness.OpenMainWindow();
        var current = Find<TextBlock>(main, "CurrentWorkspaceText").Text!;
        OpenUserMenuItem(main, "Einstellungen");
        Click(Find<Button>(main, "WorkspaceSettingsButton"));
        Assert.Equal("workspace", Find<TextBlock>(main, "WorkspaceNameText").Text);
        Assert.Equal(Path.Combine(current, "db", "finance-manager.db"), Find<TextBlock>(main, "WorkspaceDatabaseText").Text);

        // Each action stores the picked folder as the active workspace but leaves the running
        // window on the current one; the last entry reopens the current folder, so the settings
        // end where they began.
        foreach (var (button, folder) in new[]
                 {
                     ("Arbeitsbereich kopieren", EmptyFolder("kopie")),
                     ("Neuen Arbeitsbereich anlegen", EmptyFolder("neu")),
                     ("Arbeitsbereich öffnen", current)
                 })
        {
            PickFolder(main, folder);
            Click(ButtonIn(main, button));
            // The trailing line break makes the match exact, so a longer path that merely starts
            // with this folder's path does not count.
            await WaitUntil(() => Find<TextBlock>(main, "WorkspaceChangeStatusText").Text?.Contains("Neuer Pfad: " + folder + "\n") == true);
            Assert.True(_harness.Manager.TryLoadActive(out var active, out _));
            Assert.Equal(folder, active.RootPath);
            Assert.Equal(current, Find<TextBlock>(main, "CurrentWorkspaceText").Text);
        }

        // The copy action wrote a database file into the copy folder.
        Assert.True(File.Exists(Path.Combine(_harness.Root, "kopie", "db", "finance-manager.db")));
        Assert.Contains("nach einem Neustart", Find<TextBlock>(main, "WorkspaceChangeStatusText").Text);
        main.Close();
    }

    [AvaloniaFact]
    public void Profile_appearance_and_user_management_pages_show_the_user()
    {
        WorkspaceWithUser("ws");
        var main = LogIn(Start());
        OpenUserMenuItem(main, "Profil");
        Assert.True(Find<Control>(main, "ProfileSettingsPage").IsVisible);
        // The initials take the first letter of each of the user name's two words.
        Assert.Equal("EM", Find<TextBlock>(main, "ProfileInitialsText").Text);
        Assert.Equal("Benutzername: Erika Muster", Find<TextBlock>(main, "ProfileUserNameText").Text);
        Assert.True(Find<Control>(main, "LocalSecuritySection").IsVisible);

        // Appearance and user management pages each become visible when chosen, the latter listing
        // the single local user.
        Click(Find<Button>(main, "AppearanceSettingsButton"));
        Assert.True(Find<Control>(main, "AppearanceSettingsPage").IsVisible);
        Assert.Contains("helle Erscheinungsbild", Texts(main));

        OpenUserMenuItem(main, "Benutzerverwaltung");
        Assert.True(Find<Control>(main, "UserManagementSettingsPage").IsVisible);
        Assert.Equal("Erika Muster", Find<TextBlock>(main, "ManagedUserNameText").Text);
        Assert.Equal("Lokales Profil · Benutzername: Erika Muster", Find<TextBlock>(main, "ManagedUserDetailsText").Text);
    }

    [AvaloniaFact]
    public void About_from_the_native_menu_and_help_in_the_app()
    {
        WorkspaceWithUser("ws");
        var main = LogIn(Start());
        // The about window is owned by the main window, and its text includes the base version
        // taken from the update catalog's installed version.
        ClickMenu("Über IXBAN");
        var about = main.OwnedWindows.OfType<InformationWindow>().Single();
        Assert.Equal("Über IXBAN", about.Title);
        Assert.Contains("Grundversion " + MacUpdateCatalog.InstalledVersion, Texts(about));
        // Closed before help opens, so OwnedWindows again holds just one InformationWindow for
        // Single.
        about.Close();

        OpenUserMenuItem(main, "Hilfe");
        var help = main.OwnedWindows.OfType<InformationWindow>().Single();
        Assert.Equal("IXBAN · Hilfe", help.Title);
        Assert.Contains("lokalen Benutzer", Texts(help));
    }

    /// <summary>Answers the folder picker with one folder (the proxy serves as provider and as that folder).</summary>
    public class FolderPicker : DispatchProxy
    {
        /// <summary>
        /// Empty until Create sets it.
        /// </summary>
        private string _path = "";

        /// <summary>
        /// DispatchProxy.Create builds a runtime type implementing T whose calls all go to Invoke;
        /// the cast through object reaches the FolderPicker base so the path can be stored.
        /// </summary>
        public static T Create<T>(string path) where T : class
        {
            var proxy = Create<T, FolderPicker>();
            ((FolderPicker)(object)proxy)._path = path;
            return proxy;
        }

        /// <summary>
        /// Members are answered by name: the picker returns one folder proxy for the same path,
        /// that folder reports the path as a file Uri and its last segment as its name, and any
        /// other member throws NotSupportedException.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>([Create<IStorageFolder>(_path)]),
            "get_Path" => new Uri(_path),
            "get_Name" => Path.GetFileName(_path),
            "Dispose" => null,
            _ => throw new NotSupportedException(method.Name)
        };
    }
}

/// <summary>The update catalogs' check against an update server on 127.0.0.1.</summary>
public sealed class UpdateCatalogTests
{
    /// <summary>
    /// For both platforms, against an installed 1.0.0: a newer release returns its version, an
    /// equal one returns null, and a version with a leading-zero part is rejected although
    /// Version.Parse would accept it.
    /// </summary>
    [Theory]
    [InlineData("macos", "2.4.1", "2.4.1")]
    [InlineData("macos", "1.0.0", null)]
    [InlineData("macos", "2.04.1", "ungültig")]
    [InlineData("windows", "2.4.1", "2.4.1")]
    [InlineData("windows", "1.0.0", null)]
    [InlineData("windows", "2.04.1", "ungültig")]
    public async Task Update_catalog_check_reads_the_release_from_the_update_server(string system, string version, string? expected)
    {
        // Binding port 0 lets the operating system choose a free loopback port, which is read and
        // released so HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The bodies differ in architecture, download path and size; the hash is 64 repeated hex
        // digits, the length of a SHA-256 hex string.
        var body = system == "macos"
            ? $$"""{"schemaVersion":1,"version":"{{version}}","architecture":"arm64","downloadUrl":"/releases/BELTAFEN-{{version}}-macos-arm64.zip","sha256":"{{new string('a', 64)}}","sizeBytes":1024}"""
            : $$"""{"schemaVersion":1,"version":"{{version}}","architecture":"x64","downloadUrl":"/downloads/BELTAFEN-Setup-{{version}}-windows-x64.exe","sha256":"{{new string('b', 64)}}","sizeBytes":2048}""";
        // Serves exactly one request and returns the path and query it was asked for, so the test
        // can check which URL each catalog requested.
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
            return context.Request.Url!.PathAndQuery;
        });

        // The ten-second timeout keeps a check that gets no answer from blocking the test run.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var installed = new Version(1, 0, 0);
        Task<Version?> check = system == "macos"
            ? MacUpdateCatalog.CheckAsync(client, new Uri($"http://127.0.0.1:{port}/v1/releases/macos?arch=arm64"), installed, CancellationToken.None)
            : WindowsUpdateCatalog.CheckAsync(client, new Uri($"http://127.0.0.1:{port}/downloads/windows-x64.json"), installed, CancellationToken.None);
        // For the invalid case the awaited task must fault with InvalidDataException; otherwise
        // its result is compared.
        if (expected == "ungültig")
            await Assert.ThrowsAsync<InvalidDataException>(() => check);
        else
            Assert.Equal(expected is null ? null : Version.Parse(expected), await check);
        // Awaiting the server task last confirms that exactly one request arrived and that each
        // catalog requested its given URL unchanged.
        Assert.Equal(system == "macos" ? "/v1/releases/macos?arch=arm64" : "/downloads/windows-x64.json", await serve);
    }
}
