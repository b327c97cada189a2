using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Controls;

namespace Finance.Manager;

public partial class MainWindow
{
    /// <summary>
    /// Installs the signed FinDS directory bundled with the app into the workspace's finds folder,
    /// unless a newer verified one is already there, and loads the active one into the bank search.
    /// </summary>
    private async Task LoadStoredBanksAsync()
    {
        try
        {
            var installation = await BundledFinDsInstaller.EnsureInstalledAsync(_workspace.FindsPath);
            _finDsDirectory = await FinDsDirectoryReader.LoadAsync(installation.ActivePath);
            FinDsStatusText.Text = "Bankverzeichnis geladen";
            FinDsStatusText.ClearValue(TextBlock.ForegroundProperty);
            FinDsMetadataText.Text =
                $"FinDS {_finDsDirectory.DirectoryVersion} · {_finDsDirectory.Records.Count:N0} Institute · " +
                $"Stand {_finDsDirectory.GeneratedAt:dd.MM.yyyy}";
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            _finDsDirectory = null;
            ShowFinDsError(exception.Message);
        }
    }
}
