/*
 * Shows a bank's strong-authentication prompt, either as TAN entry or as an app confirmation
 * (decoupled), and reports the outcome through Close: the entered TAN, an empty string to request
 * a decoupled status check, or null for cancel or timeout. The constructor sets the texts, which
 * controls are visible and the optional challenge image, and it works out the deadlines for a
 * customer-side timeout and for an automatic decoupled check. One one-second timer serves both
 * deadlines. It refreshes their countdown texts and closes the window when a deadline is reached.
 * Closing stops the timer and releases any displayed bitmap.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Finance.Manager;

/// <summary>
/// Zeigt den FinTS-Auftrag zur Bankfreigabe, nimmt optional die TAN entgegen und
/// zeigt die von der Bank gelieferte Antwort an.
/// </summary>
public sealed partial class BankScaWindow : Window
{
    /// <summary>
    /// Set once in the constructor; decides whether Continue returns the typed TAN or an empty
    /// string.
    /// </summary>
    private readonly bool _decoupled;
    private DispatcherTimer? _timeoutTimer;
    private DateTimeOffset? _timeoutAt;
    /// <summary>
    /// Only set for automatic decoupled checks, and cleared once the check fires, so it triggers at
    /// most one close.
    /// </summary>
    private DateTimeOffset? _automaticCheckAt;

    /// <summary>Indicates whether a payload in a supported raster image format could be displayed.</summary>
    public bool ChallengeImageDisplayed { get; private set; }

    /// <summary>Indicates whether the exposed customer-side timeout closed the prompt.</summary>
    public bool WasTimedOut { get; private set; }

    /// <summary>
    /// Loads the XAML layout; the configuring constructor chains here so the named controls exist
    /// before it touches them.
    /// </summary>
    public BankScaWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Configures the dialog for one of the method-specific decoupled or TAN prompts.
    /// </summary>
    /// <param name="method">Method selected by the customer.</param>
    /// <param name="decoupled">Whether decoupled confirmation is required.</param>
    /// <param name="nextStatusAt">Earliest bank-controlled retry time of the decoupled status check.</param>
    /// <param name="bankInstruction">Optional additional instruction supplied by the credit institution.</param>
    /// <param name="challengeImage">Optional bank-supplied challenge visualization.</param>
    /// <param name="interactionTimeout">Optional customer-side prompt timeout.</param>
    /// <param name="heading">Optional dialog heading.</param>
    /// <param name="automaticDecoupledCheck">Whether confirmed decoupled status checks run without a button.</param>
    /// <param name="decoupledPollInterval">Minimum delay before the automatic status check.</param>
    public BankScaWindow(
        TanMethodOption method,
        bool decoupled,
        DateTimeOffset? nextStatusAt,
        string? bankInstruction = null,
        ReadOnlyMemory<byte>? challengeImage = null,
        TimeSpan? interactionTimeout = null,
        string? heading = null,
        bool automaticDecoupledCheck = false,
        TimeSpan? decoupledPollInterval = null)
        : this()
    {
        _decoupled = decoupled;

        if (!string.IsNullOrWhiteSpace(heading))
            HeadingText.Text = heading;

        MethodText.Text = $"{method.Title} · Verfahren {method.SecurityFunction}";
        TanPanel.IsVisible = !decoupled;
        // Three decoupled wordings: automatic check, manual check with no bank retry time, or
        // manual check showing the bank's earliest retry time.
        InstructionText.Text = decoupled
            ? automaticDecoupledCheck
                ? "Bitte bestätigen Sie den Auftrag in Ihrer Banking-App. Die Freigabe wird anschließend automatisch geprüft."
                : nextStatusAt is null
                    ? "Bitte bestätigen Sie die Anmeldung in Ihrer Banking-App und wählen Sie anschließend „Freigabe prüfen“."
                    : $"Bitte bestätigen Sie die Anmeldung in Ihrer Banking-App. Die nächste Statusprüfung ist ab {nextStatusAt.Value:HH:mm:ss} möglich."
            : "Erzeugen beziehungsweise empfangen Sie die TAN mit dem ausgewählten Verfahren und geben Sie sie hier ein.";
        BankInstructionText.Text = bankInstruction?.Trim() ?? string.Empty;
        BankInstructionBorder.IsVisible = !string.IsNullOrWhiteSpace(bankInstruction);
        ShowChallengeImage(challengeImage);
        ContinueButton.Content = decoupled ? "Freigabe prüfen" : "TAN senden";

        if (decoupled && automaticDecoupledCheck)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // A missing or non-positive interval falls back to 10 seconds. The check then runs at
            // the later of now plus delay and the bank's retry time. With an interval of 5 s at
            // 12:00:00, a bank time of 12:00:20 wins; a bank time of 12:00:03 gives 12:00:05.
            TimeSpan delay = decoupledPollInterval ?? TimeSpan.FromSeconds(10);
            if (delay <= TimeSpan.Zero)
                delay = TimeSpan.FromSeconds(10);
            DateTimeOffset earliest = now + delay;
            _automaticCheckAt = nextStatusAt is { } bankEarliest && bankEarliest > earliest
                ? bankEarliest
                : earliest;
            AutomaticCheckText.IsVisible = true;
            // With the button hidden, the timer or Cancel are the only ways to leave the dialog.
            ContinueButton.IsVisible = false;
        }

        if (interactionTimeout is { } timeout && timeout > TimeSpan.Zero)
        {
            _timeoutAt = DateTimeOffset.UtcNow + timeout;
            TimeoutText.IsVisible = true;
        }

        // The timer exists only when there is a deadline; the first text update shows the
        // countdowns before the first tick.
        if (_timeoutAt is not null || _automaticCheckAt is not null)
        {
            UpdateTimedStatusText();
            _timeoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timeoutTimer.Tick += TimeoutTimer_OnTick;
            _timeoutTimer.Start();
        }

        // Stops any pending tick from acting on a window that has already closed.
        Closed += (_, _) => _timeoutTimer?.Stop();
    }

    private void TimeoutTimer_OnTick(object? sender, EventArgs e)
    {
        if (_timeoutAt is null && _automaticCheckAt is null)
            return;

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The timeout is checked before the automatic check, so it wins when both fall due on the
        // same tick. It returns null like Cancel, and WasTimedOut tells the two apart.
        if (_timeoutAt is not null && now >= _timeoutAt.Value)
        {
            WasTimedOut = true;
            _timeoutTimer?.Stop();
            TanBox.Text = string.Empty;
            Close(null);
            return;
        }

        if (_automaticCheckAt is not null && now >= _automaticCheckAt.Value)
        {
            _automaticCheckAt = null;
            _timeoutTimer?.Stop();
            // Returns the same empty string that pressing "Freigabe prüfen" would return.
            Close(string.Empty);
            return;
        }

        UpdateTimedStatusText();
    }

    private void UpdateTimedStatusText()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (_automaticCheckAt is { } automaticCheckAt)
        {
            // Ceiling shows 0.2 s left as 1 rather than 0; Max clamps overdue values to 0.
            int seconds = Math.Max(0, (int)Math.Ceiling((automaticCheckAt - now).TotalSeconds));
            AutomaticCheckText.Text =
                $"Nächste automatische Statusprüfung in {seconds} Sekunde(n).";
        }

        if (_timeoutAt is { } timeoutAt)
        {
            int seconds = Math.Max(0, (int)Math.Ceiling((timeoutAt - now).TotalSeconds));
            // Formats as minutes:seconds, e.g. 125 seconds becomes "02:05".
            TimeoutText.Text =
                $"Dieses Fenster schließt sich aus Sicherheitsgründen in {seconds / 60:00}:{seconds % 60:00}.";
        }
    }

    private void ShowChallengeImage(ReadOnlyMemory<byte>? challengeImage)
    {
        // A null result means no usable raster payload; the hint appears only if some bytes were
        // supplied at all.
        byte[]? payload = FinTsChallengeImage.ExtractRasterPayload(challengeImage);
        if (payload is null)
        {
            ChallengeImageUnavailableText.IsVisible =
                challengeImage is { Length: > 0 };
            return;
        }

        try
        {
            using var stream = new MemoryStream(payload, writable: false);
            var bitmap = new Bitmap(stream);
            ChallengeImageControl.Source = bitmap;
            ChallengeImageBorder.IsVisible = true;
            ChallengeImageDisplayed = true;
            // Detaches the image from the control before disposing the bitmap when the window
            // closes.
            Closed += (_, _) =>
            {
                ChallengeImageControl.Source = null;
                bitmap.Dispose();
            };
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            // A payload that fails to decode shows the hint instead of throwing, and
            // ChallengeImageDisplayed stays false.
            ChallengeImageUnavailableText.IsVisible = true;
        }
    }

    private void Continue_OnClick(object? sender, RoutedEventArgs e)
    {
        // In TAN mode an empty or blank entry leaves the window open.
        if (!_decoupled && string.IsNullOrWhiteSpace(TanBox.Text))
            return;

        string value = _decoupled ? string.Empty : TanBox.Text!;
        TanBox.Text = string.Empty;
        Close(value);
    }

    private void Cancel_OnClick(object? sender, RoutedEventArgs e)
    {
        // Clears the typed TAN before closing with null.
        TanBox.Text = string.Empty;
        Close(null);
    }
}
