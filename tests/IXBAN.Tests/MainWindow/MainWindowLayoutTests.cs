/*
 * Opens the real MainWindow headlessly on a freshly created workspace and drives it by raising
 * Click events on named buttons. Visibility of the named page controls is checked after each
 * click, and each test gets its own temporary root that Dispose deletes. The page and button names
 * must match the control names in the window's markup.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Finance.Manager;

namespace IXBAN.Tests.MainWindowLayout;

/// <summary>
/// The main window built from MainWindow.axaml on a new workspace: each sidebar button and each
/// settings category shows its own page and only that one.
/// </summary>
public sealed class MainWindowLayoutTests : IDisposable
{
    /// <summary>
    /// The order of this list is the order in which the sidebar buttons are clicked.
    /// </summary>
    private static readonly string[] Pages =
    [
        "AccountCreationPage", "AccountsOverviewPage", "TransactionsPage", "TransactionsView2Page",
        "IncomeExpenseReportPage", "SepaTransferPage", "PaymentBasketPage", "PaymentOrdersPage",
        "ContactsPage", "FinTsProtocolPage"
    ];

    private static readonly string[] SettingsPages =
    [
        "GeneralSettingsPage", "ProfileSettingsPage", "AppearanceSettingsPage", "WorkspaceSettingsPage",
        "UserManagementSettingsPage"
    ];

    /// <summary>
    /// A new GUID per test class instance keeps the workspaces of separate tests apart.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ixban-layout-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    private Finance.Manager.MainWindow OpenWindow()
    {
        // The workspace folder is created first, then the settings file and workspace are created
        // under the same temporary root.
        Directory.CreateDirectory(Path.Combine(_root, "workspace"));
        var manager = new WorkspaceManager(Path.Combine(_root, "settings.json"));
        var workspace = manager.CreateNew(Path.Combine(_root, "workspace"));
        var window = new Finance.Manager.MainWindow("Demo Benutzer", manager, workspace);
        window.Show();
        return window;
    }

    /// <summary>
    /// Raising ClickEvent directly skips pointer input and layout hit testing.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void Every_sidebar_button_shows_its_page_only()
    {
        var window = OpenWindow();
        for (var index = 0; index < Pages.Length; index++)
        {
            var page = Pages[index];
            // Most button names come from replacing "Page", so "ContactsPage" gives
            // "ContactsNavigationButton", while the two pages listed explicitly use other button
            // names.
            var navigation = page switch
            {
                "FinTsProtocolPage" => "ProtocolNavigationButton",
                "PaymentBasketPage" => "PaymentBasketNavigationButton",
                _ => page.Replace("Page", "NavigationButton")
            };
            var button = window.FindControl<Button>(navigation)!;
            Click(button);

            Assert.True(window.FindControl<Control>("AppShell")!.IsVisible);
            // Exactly one page may be visible, namely the one just selected.
            Assert.Equal([page], Pages.Where(name => window.FindControl<Control>(name)!.IsVisible));
            Assert.True(button.Classes.Contains("selected"), navigation);
        }
        window.Close();
    }

    [AvaloniaFact]
    public void Settings_categories_show_their_page_and_back_returns_to_the_app()
    {
        var window = OpenWindow();
        Click(window.FindControl<Button>("UserButton")!);
        // The user menu's items are looked up through the Border's StackPanel, and the settings
        // entry is found by its button text.
        var userMenu = (StackPanel)window.FindControl<Border>("UserMenuPanel")!.Child!;
        Click(userMenu.Children.OfType<Button>().Single(button => Equals(button.Content, "Einstellungen")));
        Assert.True(window.FindControl<Control>("SettingsShell")!.IsVisible);
        Assert.False(window.FindControl<Control>("AppShell")!.IsVisible);

        var categories = new[] { "GeneralSettingsButton", "ProfileSettingsButton", "AppearanceSettingsButton", "WorkspaceSettingsButton", "UserManagementSettingsButton" };
        for (var index = 0; index < categories.Length; index++)
        {
            Click(window.FindControl<Button>(categories[index])!);
            // categories and SettingsPages are parallel arrays, so index i of one belongs to index
            // i of the other.
            Assert.Equal([SettingsPages[index]], SettingsPages.Where(name => window.FindControl<Control>(name)!.IsVisible));
        }

        // This relies on the settings menu being the first child of the SettingsShell grid and on
        // its first button leading back to the app.
        var settingsMenu = (StackPanel)((Border)window.FindControl<Grid>("SettingsShell")!.Children[0]).Child!;
        Click(settingsMenu.Children.OfType<Button>().First());
        Assert.True(window.FindControl<Control>("AppShell")!.IsVisible);
        Assert.False(window.FindControl<Control>("SettingsShell")!.IsVisible);
        window.Close();
    }
}
