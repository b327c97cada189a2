/*
 * Shows a small window that, once opened, downloads a Windows installer for a given version,
 * launches it and closes. RunWindowsUpdateAsync stages the download in a fresh folder, checks the
 * canRestart callback, moves the installer into a shared cache folder and starts it through the
 * shell, while progress reports reach the bar through ApplyProgress. During the run, the button
 * and any close attempt only request cancellation. The window closes itself once setup starts or
 * the run is cancelled, and otherwise stays open showing the error.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Finance.Manager;

internal sealed class UpdateInstallWindow : Window
{
    private readonly Version _version;
    private readonly Func<bool> _canRestart;
    private readonly TextBlock _status;
    private readonly TextBlock _percent;
    private readonly ProgressBar _progress;
    private readonly Button _dismiss;
    /// <summary>
    /// Holds the running download's cancel action; it is null before and after a run, so late
    /// clicks and close requests do nothing.
    /// </summary>
    private Action? _cancel;
    /// <summary>
    /// Set once the run has ended; until then OnClosing vetoes every close.
    /// </summary>
    private bool _finished;

    internal UpdateInstallWindow(Version version, Func<bool> canRestart)
    {
        _version = version;
        _canRestart = canRestart;
        Title = "IXBAN Update";
        Width = 470;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _status = new TextBlock
        {
            Text = "Update wird vorbereitet …",
            TextWrapping = TextWrapping.Wrap
        };
        _percent = new TextBlock { IsVisible = false };
        _progress = new ProgressBar { Maximum = 100, Height = 8, IsIndeterminate = true };
        _dismiss = new Button
        {
            Content = "Abbrechen",
            HorizontalAlignment = HorizontalAlignment.Right
        };
        AutomationProperties.SetName(_progress, "Updatefortschritt");
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        var status = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12d };
        status.Children.Add(_status);
        Grid.SetColumn(_percent, 1);
        status.Children.Add(_percent);
        _dismiss.Classes.Add("valtero");
        _dismiss.Click += Dismiss_OnClick;
        Content = new StackPanel
        {
            Margin = new Thickness(28),
            Spacing = 12,
            Children =
            {
                new Image
                {
                    Source = (IImage?)Application.Current!.FindResource("IXBAN.Wordmark"),
                    Width = 126,
                    HorizontalAlignment = HorizontalAlignment.Left
                },
                new TextBlock { Text = $"IXBAN {version} wird installiert", Classes = { "section-title" } },
                status,
                _progress,
                new TextBlock
                {
                    Text = "IXBAN startet nach der Installation automatisch neu.",
                    Classes = { "help-text" },
                    TextWrapping = TextWrapping.Wrap
                },
                _dismiss
            }
        };
        Opened += Run_OnOpened;
    }

    private void Dismiss_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_finished)
        {
            Close(false);
            return;
        }
        _cancel?.Invoke();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (_finished) return;
        // The cancellation makes the run end, and Finish then closes the window itself.
        e.Cancel = true;
        _cancel?.Invoke();
    }

    private async void Run_OnOpened(object? sender, EventArgs e)
    {
        await RunWindowsUpdateAsync();
    }

    private async Task RunWindowsUpdateAsync()
    {
        using var cancellation = new CancellationTokenSource();
        _cancel = cancellation.Cancel;
        string? staging = null;
        bool handedOff = false;
        bool cancelled = false;
        try
        {
            Uri? endpoint = WindowsUpdateCatalog.CurrentEndpoint
                ?? throw new InvalidOperationException("Öffne IXBAN aus dem installierten Programmordner.");
            // Trimming the trailing separator makes GetParent return the folder above the
            // application folder, so for a base directory X\app\ the cache becomes X\Update.
            DirectoryInfo parent = Directory.GetParent(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))!;
            string cache = Path.Combine(parent.FullName, "Update");
            staging = Path.Combine(cache, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            var temporary = Path.Combine(staging, "IXBAN-Update.exe");

            _status.Text = "Das Windows-Update wird heruntergeladen …";
            // Progress<int> posts each report to the context it was created on, here the UI
            // thread, so ApplyProgress can update controls.
            IProgress<int> progress = new Progress<int>(percent => ApplyProgress($"progress {percent}"));
            await WindowsUpdateCatalog.DownloadAsync(
                endpoint,
                _version,
                temporary,
                progress.Report,
                cancellation.Token);
            // The callback is checked only after the download, and the cancellation check right
            // after it stops a cancel that arrived at the very end of the download.
            if (!_canRestart()) throw new InvalidOperationException("Eine Bankoperation läuft noch. Starte das Update nach deren Abschluss.");
            cancellation.Token.ThrowIfCancellationRequested();
            // Writing this alternate data stream marks the file as downloaded from the Internet
            // zone, as Windows does for browser downloads.
            File.WriteAllText(temporary + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n");
            var setup = Path.Combine(cache, "IXBAN-Update.exe");
            // The installer leaves the staging folder before launch, because the finally block
            // deletes that folder.
            File.Move(temporary, setup, true);

            _status.Text = "Das Windows-Setup wird geöffnet …";
            using Process process = Process.Start(new ProcessStartInfo
            {
                FileName = setup,
                Arguments = WindowsUpdateCatalog.UpdatePidArgument,
                UseShellExecute = true,
                WorkingDirectory = cache
            }) ?? throw new InvalidOperationException("Das Windows-Setup konnte nicht gestartet werden.");
            handedOff = true;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only a cancellation of this run's own token counts as a user cancel.
            cancelled = true;
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // 1223 is the Win32 code for an operation cancelled by the user, as when the elevation
            // prompt for the setup is declined.
            cancelled = true;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException
            or InvalidOperationException or Win32Exception or HttpRequestException or JsonException)
        {
            // Access errors get a fixed message about the install folder; every other listed error
            // shows its own message.
            _status.Text = exception is UnauthorizedAccessException
                ? "Der Installationsordner ist nicht beschreibbar."
                : exception.Message;
        }
        finally
        {
            if (staging is not null)
            {
                try { Directory.Delete(staging, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            _cancel = null;
            // Set before Finish so that its Close call is not vetoed by OnClosing.
            _finished = true;
        }
        Finish(handedOff, cancelled);
    }

    private void Finish(bool handedOff, bool cancelled)
    {
        // A started setup closes with result true and a cancel with false; a failure keeps the
        // window open with progress hidden and the button relabelled to close it.
        if (handedOff || cancelled)
        {
            Close(handedOff);
            return;
        }
        _progress.IsVisible = false;
        _percent.IsVisible = false;
        _dismiss.Content = "Schließen";
    }

    private void ApplyProgress(string line)
    {
        // Status lines put the bar back to indeterminate; progress lines whose value does not
        // parse or lies outside 0 to 100 are ignored.
        if (line.StartsWith("status ", StringComparison.Ordinal))
        {
            _status.Text = line[7..];
            _progress.IsIndeterminate = true;
            _percent.IsVisible = false;
            return;
        }
        if (line.StartsWith("progress ", StringComparison.Ordinal) &&
            int.TryParse(line.AsSpan(9), out int percent) &&
            percent is >= 0 and <= 100)
        {
            _progress.IsIndeterminate = false;
            // Math.Max keeps the bar from moving backwards: reports of 40 then 35 leave both the
            // bar and the label at 40 %.
            _progress.Value = Math.Max(_progress.Value, percent);
            _percent.Text = $"{_progress.Value:0} %";
            _percent.IsVisible = true;
        }
    }
}
