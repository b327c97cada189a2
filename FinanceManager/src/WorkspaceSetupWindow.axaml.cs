/*
 * Lets a prepared local user choose where a new workspace is created, then passes the result to
 * listeners through WorkspaceReady. Both create buttons lead to CreateWorkspace, which calls
 * WorkspaceManager.CreateNew with the stored user. File, access, state and SQLite failures are
 * shown in StatusText instead of being thrown. Back only raises ReturnToRegistrationRequested and
 * leaves navigation to the subscriber.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Microsoft.Data.Sqlite;

namespace Finance.Manager;

public partial class WorkspaceSetupWindow : Window
{
    private readonly WorkspaceManager _workspaceManager;
    private readonly PreparedLocalUser _user;

    internal WorkspaceSetupWindow(WorkspaceManager workspaceManager, PreparedLocalUser user)
    {
        _workspaceManager = workspaceManager;
        _user = user;
        InitializeComponent();
        DefaultPathText.Text = WorkspaceManager.DefaultWorkspacePath;
    }

    internal event EventHandler<WorkspaceInfo>? WorkspaceReady;
    internal event EventHandler? ReturnToRegistrationRequested;

    private void CreateDefaultWorkspace_OnClick(object? sender, RoutedEventArgs e)
    {
        // The default folder may not exist yet, so it is created first; Directory.CreateDirectory
        // does nothing if the folder already exists.
        CreateWorkspace(WorkspaceManager.DefaultWorkspacePath, createDirectory: true);
    }

    private async void CreateWorkspace_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Leeren Ordner für den neuen Arbeitsbereich auswählen",
                AllowMultiple = false
            });
            // A cancelled picker returns no folders, and a folder with no local path gives null;
            // in both cases the method returns without a message.
            var selected = folders.Count == 1 ? folders[0].TryGetLocalPath() : null;
            if (selected is null) return;
            CreateWorkspace(selected);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ShowError(ex.Message);
        }
    }

    internal void CreateWorkspace(string path, bool createDirectory = false)
    {
        try
        {
            // Hides any earlier error before a retry, so an old message is not left on screen
            // after a success.
            StatusText.IsVisible = false;
            if (createDirectory)
                System.IO.Directory.CreateDirectory(path);
            // Subscribers are notified only after CreateNew returns; if it throws, no
            // WorkspaceReady event is raised.
            WorkspaceReady?.Invoke(this, _workspaceManager.CreateNew(path, _user));
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
            or InvalidOperationException or SqliteException)
        {
            ShowError(ex.Message);
        }
    }

    private void Back_OnClick(object? sender, RoutedEventArgs e)
    {
        ReturnToRegistrationRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ShowError(string message)
    {
        StatusText.Text = message;
        StatusText.IsVisible = true;
    }
}
