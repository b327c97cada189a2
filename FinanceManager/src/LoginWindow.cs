/*
 * Lets a person create a local user or sign in as the stored one, and reports each outcome to its
 * owner through events instead of acting on it. UpdateMode reads the stored user and switches
 * labels, buttons and panels between register and sign-in mode; it runs in the constructor and
 * again when creating a user fails. TryLogin checks the input, then prepares or creates a user, or
 * authenticates and can save the password in the platform keychain. A separate button signs in
 * with that saved password, and the password boxes are emptied after success and when the window
 * closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Microsoft.Data.Sqlite;
using System;
using System.IO;

namespace Finance.Manager;

public partial class LoginWindow : Window
{
    private readonly LocalAuthenticationService _authentication;
    private readonly string _workspaceName;
    private readonly WorkspaceInfo _workspace;
    private LocalUser _user;
    private LocalLoginCredentials _savedLogin;
    /// <summary>
    /// True whenever no user was read, which includes every case without an authentication service.
    /// </summary>
    private bool _register;
    public event EventHandler<string> LoginSucceeded;
    /// <summary>
    /// Raised instead of LoginSucceeded when there is no authentication service, handing the
    /// prepared user to the owner.
    /// </summary>
    internal event EventHandler<PreparedLocalUser> UserPrepared;
    internal event EventHandler NewWorkspaceRequested;
    internal event EventHandler<string> ExistingWorkspaceRequested;
    internal event EventHandler BackToLoginRequested;

    internal LoginWindow(LocalAuthenticationService authentication, string workspaceName = null,
        bool canReturnToLogin = false, WorkspaceInfo workspace = null)
    {
        _authentication = authentication;
        _workspaceName = workspaceName;
        _workspace = workspace;
        InitializeComponent();
        UpdateMode();
        BackToLoginButton.IsVisible = canReturnToLogin;
        // Registration starts at the empty name box; sign-in starts at the password because
        // UpdateMode prefills the name.
        Opened += (_, _) => (_register ? UserNameBox : PasswordBox).Focus();
        Closed += (_, _) => ClearPasswords();
    }

    private void UpdateMode()
    {
        _user = _authentication?.ReadUser();
        _register = _user is null;
        // A saved login exists only when both a workspace and an existing user are known, so the
        // remember checkbox and keychain button stay hidden otherwise.
        _savedLogin = _workspace is not null && _user is not null
            ? LocalLoginCredentials.ForCurrentPlatform(_workspace, _user)
            : null;
        RememberLocalPassword.IsVisible = _savedLogin is not null;
        RefreshSavedLoginButton();
        if (_user is { } user) UserNameBox.Text = user.Name;
        LoginButton.Content = _register ? "Weiter" : "Anmelden";
        LoginHeading.Text = _register ? "Lokalen Benutzer anlegen" : "Lokal anmelden";
        // Without a service this is the first setup step; otherwise the text depends on whether a
        // user must be created or the workspace is shown.
        LoginHelpText.Text = _authentication is null
            ? "Schritt 1 von 2 · Danach richtest du deinen Arbeitsbereich ein."
            : _register ? "Lege einen lokalen Benutzer für diesen Arbeitsbereich an."
            : $"Arbeitsbereich: {_workspaceName}";
        ConfirmPasswordPanel.IsVisible = _register;
        NewWorkspaceButton.IsVisible = _authentication is not null;
    }

    private void NewWorkspace_OnClick(object sender, RoutedEventArgs e)
        => NewWorkspaceRequested?.Invoke(this, EventArgs.Empty);

    private void BackToLogin_OnClick(object sender, RoutedEventArgs e)
        => BackToLoginRequested?.Invoke(this, EventArgs.Empty);

    private async void OpenExisting_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Vorhandenen Arbeitsbereich auswählen",
                AllowMultiple = false
            });
            // A cancelled picker returns no folders, and a folder without a local path is ignored,
            // so nothing is raised in either case.
            if (folders.Count == 1 && folders[0].TryGetLocalPath() is { } path)
                ExistingWorkspaceRequested?.Invoke(this, path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ShowError(exception.Message);
        }
    }

    private void Login_OnClick(object sender, RoutedEventArgs e) => TryLogin();

    private void LoginWindow_OnKeyDown(object sender, KeyEventArgs e)
    {
        // Enter submits only when a text box raised it; marking it handled stops further
        // processing of the same key.
        if (e.Key != Key.Enter || e.Source is not TextBox) return;
        TryLogin();
        e.Handled = true;
    }

    private void TryLogin()
    {
        LoginErrorText.IsVisible = false;
        // The name is trimmed but the password is kept exactly as typed.
        var userName = UserNameBox.Text?.Trim() ?? "";
        var password = PasswordBox.Text ?? "";
        try
        {
            string userId;
            if (_register)
            {
                // The name must be 1 to 80 characters after trimming and the password 12 to 256;
                // an 11-character or 300-character password gets the same message.
                if (userName.Length is < 1 or > 80 || password.Length is < 12 or > 256)
                {
                    ShowError("Bitte gib einen Benutzernamen und ein Passwort mit mindestens 12 Zeichen ein.");
                    return;
                }
                if (!string.Equals(password, ConfirmPasswordBox.Text, StringComparison.Ordinal))
                {
                    ShowError("Die Passwörter stimmen nicht überein.");
                    return;
                }
                var user = LocalAuthenticationService.PrepareUser(userName, password);
                // Cleared as soon as the user is prepared, so the later return paths also leave
                // the boxes empty.
                ClearPasswords();
                if (_authentication is null) { UserPrepared?.Invoke(this, user); return; }
                if (!_authentication.TryCreateUser(user))
                {
                    // Another user now exists, so rereading switches the window into sign-in mode
                    // with that name filled in.
                    UpdateMode();
                    ShowError("Für diesen Arbeitsbereich wurde bereits ein Benutzer angelegt. Bitte melde dich an.");
                    return;
                }
                // A new user's id is its name, while sign-in takes the id returned by
                // Authenticate.
                userId = user.Name;
            }
            else
            {
                userId = _authentication?.Authenticate(userName, password);
                if (userId is null)
                {
                    ShowError("Benutzername oder Passwort ist nicht korrekt.");
                    return;
                }
                // Saving happens before LoginSucceeded; if it fails, the login stops and the
                // password stays in the box so the user can untick saving and retry.
                if (RememberLocalPassword.IsChecked == true && _savedLogin is not null)
                {
                    try { _savedLogin.Save(password); }
                    catch (InvalidOperationException)
                    {
                        ShowError("Das Passwort konnte nicht im Schlüsselbund gespeichert werden. Deaktiviere das Speichern, um dich anzumelden.");
                        return;
                    }
                }
                ClearPasswords();
            }
            LoginSucceeded?.Invoke(this, userId);
        }
        catch (SqliteException)
        {
            ShowError("Der Arbeitsbereich ist gerade nicht verfügbar. Bitte versuche es erneut.");
        }
    }

    private void RefreshSavedLoginButton()
    {
        try
        {
            // Reading the saved state can throw, which is treated the same as having no saved
            // password.
            KeychainLoginButton.IsVisible = _savedLogin?.HasSavedPassword == true;
        }
        catch (InvalidOperationException)
        {
            KeychainLoginButton.IsVisible = false;
        }
    }

    private void KeychainLogin_OnClick(object sender, RoutedEventArgs e)
    {
        if (_savedLogin is null || _user is null || _authentication is null) return;
        char[] password = null;
        try
        {
            password = _savedLogin.Load();
            // A missing password and a rejected password both refresh the button, which may hide
            // it, and ask for manual sign-in.
            if (password is null || _authentication.Authenticate(_user.Name, password) is not { } userId)
            {
                RefreshSavedLoginButton();
                ShowError("Das gespeicherte Passwort ist nicht verfügbar oder nicht mehr gültig. Melde dich mit deinem aktuellen Passwort an.");
                return;
            }
            ClearPasswords();
            LoginSucceeded?.Invoke(this, userId);
        }
        catch (Exception exception) when (exception is InvalidOperationException or SqliteException)
        {
            ShowError("Die Anmeldung mit dem Schlüsselbund ist gerade nicht möglich. Verwende dein lokales Passwort.");
        }
        finally
        {
            // Zeroes the loaded characters on every path, including exceptions.
            if (password is not null) Array.Clear(password);
        }
    }

    private void ClearPasswords()
    {
        PasswordBox.Text = "";
        ConfirmPasswordBox.Text = "";
    }

    /// <summary>
    /// The message stays visible until the next TryLogin hides it at its start.
    /// </summary>
    internal void ShowError(string message)
    {
        LoginErrorText.Text = message;
        LoginErrorText.IsVisible = true;
    }
}
