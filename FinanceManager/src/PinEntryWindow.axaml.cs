/*
 * Collects a bank PIN in a window that names the bank and the chosen TAN method, then closes with
 * the PIN characters and a save flag, or with null on cancel. A separate formatter turns the
 * bank's HIPINS login parameters into one readable customer line and one key=value technical line,
 * and copes with missing values.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using FinTs.Protocol;

namespace Finance.Manager;

public sealed partial class PinEntryWindow : Window
{
    public PinEntryWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the named controls exist before their text is
    /// set.
    /// </summary>
    public PinEntryWindow(
        string bankName,
        string tanMethodName,
        string securityFunction,
        bool secureStorageAvailable,
        string operationTitle = "Saldo bei der Bank abrufen")
        : this()
    {
        Title = operationTitle;
        OperationTitleText.Text = operationTitle;
        BankText.Text = $"{bankName} verlangt für die Verbindung Ihre PIN.";
        TanMethodText.Text =
            $"Ausgewähltes Freigabeverfahren: {tanMethodName} · Verfahren {securityFunction}";
        ContinueButton.Content = $"Mit {tanMethodName} fortfahren";
        // Without secure storage the save option is hidden and unchecked, so the result reports
        // false; otherwise it starts checked.
        SavePinCheckBox.IsVisible = secureStorageAvailable;
        SavePinCheckBox.IsChecked = secureStorageAvailable;
        if (!secureStorageAvailable)
        {
            PinStorageHelpText.Text =
                "Die PIN wird nur für diesen Abruf verwendet und niemals in SQLite gespeichert.";
        }

        Opened += (_, _) => PinBox.Focus();
    }

    private void Continue_OnClick(object? sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only PIN leaves the window open and returns nothing.
        if (string.IsNullOrWhiteSpace(PinBox.Text))
        {
            return;
        }

        // The PIN is handed over as a character array, and the box is cleared before closing;
        // IsChecked is nullable, so only an explicit true counts.
        var pinCharacters = PinBox.Text.ToCharArray();
        PinBox.Text = string.Empty;
        Close(new PinEntryResult(pinCharacters, SavePinCheckBox.IsChecked == true));
    }

    private void Cancel_OnClick(object? sender, RoutedEventArgs e)
    {
        PinBox.Text = string.Empty;
        // Null is the cancel result; the box is emptied first, as on continue.
        Close(null);
    }
}

internal sealed record PinTanLoginHintDisplay(string CustomerText, string TechnicalText);

internal static class PinTanLoginHintFormatter
{
    public static PinTanLoginHintDisplay Create(
        FinTsPinTanParameters? parameters)
    {
        // Without parameters both lines are fixed, and the technical line reports present=false.
        if (parameters is null)
        {
            return new(
                "Die Bank hat kein HIPINS-Segment mit Anmeldehinweisen geliefert.",
                "APP HIPINS login-hints; present=false");
        }

        var userIdHint = Display(parameters.UserIdHint);
        var customerIdHint = Display(parameters.CustomerIdHint);
        var pinLength = FormatRange(parameters.MinimumPinLength, parameters.MaximumPinLength);
        var tanLength = parameters.MaximumTanLength?
            .ToString(System.Globalization.CultureInfo.InvariantCulture)
            ?? "nicht angegeben";
        return new(
            $"Bankangaben aus HIPINS: Benutzerkennung „{userIdHint}“ · Kunden-ID „{
                customerIdHint}“ · PIN-Länge {pinLength} · maximale TAN-Länge {
                tanLength}",
            $"APP HIPINS login-hints; present=true; user-id-hint=\"{Safe(
                parameters.UserIdHint)}\"; customer-id-hint=\"{Safe(
                    parameters.CustomerIdHint)}\"; minimum-pin-length={Number(
                        parameters.MinimumPinLength)}; maximum-pin-length={Number(
                            parameters.MaximumPinLength)}; maximum-tan-length={Number(
                                parameters.MaximumTanLength)}");
    }

    private static string Display(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "nicht angegeben" : value.Trim();

    /// <summary>
    /// Trims the value, turns double quotes into single quotes and line breaks into spaces so it
    /// stays inside its quoted key=value field; blank input gives an empty string.
    /// </summary>
    private static string Safe(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim().Replace('"', '\'').Replace('\r', ' ').Replace('\n', ' ');

    /// <summary>
    /// Technical numbers use invariant culture and show unknown when absent, unlike the display
    /// range.
    /// </summary>
    private static string Number(int? value) =>
        value?.ToString(System.Globalization.CultureInfo.InvariantCulture)
        ?? "unknown";

    /// <summary>
    /// Equal bounds collapse to one number, so 5 and 5 gives 5 while 5 and 8 gives 5–8; a single
    /// bound becomes ab or bis, and no bounds give the missing-value text.
    /// </summary>
    private static string FormatRange(int? minimum, int? maximum) =>
        (minimum, maximum) switch
        {
            ({ } left, { } right) when left == right => left.ToString(System.Globalization.CultureInfo.CurrentCulture),
            ({ } left, { } right) => $"{left.ToString(System.Globalization.CultureInfo.CurrentCulture)}–{right.ToString(System.Globalization.CultureInfo.CurrentCulture)}",
            ({ } left, _) => $"ab {left.ToString(System.Globalization.CultureInfo.CurrentCulture)}",
            (_, { } right) => $"bis {right.ToString(System.Globalization.CultureInfo.CurrentCulture)}",
            _ => "nicht angegeben"
        };
}
