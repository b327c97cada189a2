/*
 * Two Avalonia dialogs for managing a stored bank account. AccountManagementWindow offers three
 * actions, each rendered as a card whose button closes the window with an AccountManagementAction
 * value that becomes the dialog result. PermanentAccountRemovalWindow lists what deletion removes
 * according to an AccountRemovalImpact and returns true only after the user types a confirmation
 * token derived from the account's IBAN or account number. Both windows keep a fixed width, grow
 * with their content's height and center on their owner, so they are meant to be opened as owned
 * dialogs.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Finance.Manager;

/// <summary>
/// Chooser dialog whose result is the AccountManagementAction of the clicked card, or no value when
/// cancelled.
/// </summary>
public sealed class AccountManagementWindow : Window
{
    public AccountManagementWindow(
        StoredBankAccess access,
        StoredAccount account)
    {
        Title = "Konto verwalten";
        Width = 680;
        MinWidth = 600;
        // Width stays fixed at 680 while the height follows the stacked cards, so wrapped
        // explanations lengthen the window instead of widening it.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var content = new StackPanel { Spacing = 16 };

        content.Children.Add(new TextBlock
        {
            Text = "Konto verwalten",
            FontSize = 26,
            FontWeight = FontWeight.SemiBold
        });

        content.Children.Add(new TextBlock
        {
            Text = $"{account.Name} · {account.Identifier}\n{access.InstitutionName}",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse("#61708A"))
        });

        // Cards are added from least to most drastic; only the last one passes destructive: true
        // and gets red styling.
        content.Children.Add(CreateAction(
            "Konto archivieren",
            "Blendet das Konto in IXBAN aus. Umsätze, Aufträge und Protokolle bleiben erhalten.",
            "Archivieren",
            AccountManagementAction.Archive));

        content.Children.Add(CreateAction(
            "Bankverbindung trennen",
            "Beendet den FinTS-Zugang für alle Konten dieser Bankverbindung und entfernt die gespeicherte PIN. Bereits abgerufene Daten bleiben erhalten.",
            "Verbindung trennen",
            AccountManagementAction.DisconnectBankAccess));

        content.Children.Add(CreateAction(
            "Konto dauerhaft entfernen",
            "Löscht das Konto und seine lokal gespeicherten Umsätze. Das Bankkonto bei der Bank wird nicht geschlossen.",
            "Dauerhaft entfernen",
            AccountManagementAction.DeletePermanently,
            destructive: true));

        var cancelButton = new Button
        {
            Content = "Abbrechen",
            HorizontalAlignment = HorizontalAlignment.Right
        };
        cancelButton.Classes.Add("valtero");
        // Closes without passing an action, so the dialog result is the default value of whatever
        // result type the caller awaits.
        cancelButton.Click += (_, _) => Close();

        content.Children.Add(cancelButton);

        // With automatic vertical scrolling, content taller than the available screen height gets
        // a scroll bar instead of being clipped.
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = new Border
            {
                Padding = new Thickness(30),
                Background = Brushes.White,
                Child = content
            }
        };
    }

    /// <summary>
    /// Builds one action card: title and explanation in the left column, the action button in the
    /// right. The destructive flag switches both the button colors and the card's border and
    /// background to red tones.
    /// </summary>
    private Border CreateAction(
        string title,
        string explanation,
        string buttonText,
        AccountManagementAction action,
        bool destructive = false)
    {
        var button = new Button
        {
            Content = buttonText,
            MinWidth = 150,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        button.Classes.Add("valtero");

        if (destructive)
        {
            button.Background = new SolidColorBrush(Color.Parse("#B42318"));
            button.Foreground = Brushes.White;
        }

        // Each card's lambda captures its own action, so clicking closes the window and hands
        // exactly that value back as the dialog result.
        button.Click += (_, _) => Close(action);

        var text = new StackPanel { Spacing = 4 };
        text.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeight.SemiBold,
            FontSize = 17
        });
        text.Children.Add(new TextBlock
        {
            Text = explanation,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse("#61708A"))
        });

        // The star column takes the remaining width so the explanation wraps, while the Auto
        // column keeps the button at its natural width of at least 150.
        var layout = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"),
            ColumnSpacing = 18
        };
        layout.Children.Add(text);
        layout.Children.Add(button);
        // The text panel stays in column 0 by default; only the button has to be moved.
        Grid.SetColumn(button, 1);

        return new Border
        {
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.Parse(destructive ? "#FDA29B" : "#C8D3E3")),
            Background = new SolidColorBrush(Color.Parse(destructive ? "#FFF1F0" : "#FFFFFF")),
            Child = layout
        };
    }
}

/// <summary>
/// Confirmation dialog with a bool result: true after the typed token matches, false on cancel.
/// </summary>
public sealed class PermanentAccountRemovalWindow : Window
{
    private readonly TextBox _confirmation;
    private readonly Button _deleteButton;
    /// <summary>
    /// Either the last four letters or digits of the account reference, or the fallback word
    /// ENTFERNEN; it drives the input length, the watermark, the prompt text and the match check.
    /// </summary>
    private readonly string _expected;

    public PermanentAccountRemovalWindow(StoredBankAccess access, StoredAccount account, AccountRemovalImpact impact)
    {
        // The IBAN is preferred and the account number is used only when the IBAN is null.
        _expected = LastFour(account.Iban ?? account.AccountNumber);

        Title = "Konto dauerhaft entfernen";
        Width = 680;
        MinWidth = 600;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // MaxLength equals the token length (4, or 9 for ENTFERNEN), so nothing longer can be
        // typed.
        _confirmation = new TextBox
        {
            MaxLength = _expected.Length,
            Watermark = _expected.Length == 4 ? "Letzte vier Stellen" : "ENTFERNEN"
        };
        _confirmation.Classes.Add("valtero");

        // Stays disabled until the TextChanged handler finds a match, so true cannot be returned
        // before the token is entered.
        _deleteButton = new Button { Content = "Konto dauerhaft entfernen", IsEnabled = false };
        _deleteButton.Background = new SolidColorBrush(Color.Parse("#B42318"));
        _deleteButton.Foreground = Brushes.White;
        _deleteButton.Classes.Add("valtero");

        // Re-evaluated on every edit and compared case-insensitively, so typing ab12 enables the
        // button for an expected AB12; a null Text never matches.
        _confirmation.TextChanged += (_, _) =>
            _deleteButton.IsEnabled = string.Equals(_confirmation.Text?.Trim(), _expected, StringComparison.OrdinalIgnoreCase);

        _deleteButton.Click += (_, _) => Close(true);
        var cancel = new Button { Content = "Abbrechen" };
        cancel.Classes.Add("valtero");
        cancel.Click += (_, _) => Close(false);

        var impactPanel = new StackPanel { Spacing = 6 };
        impactPanel.Children.Add(new TextBlock { Text = "Dabei werden lokal gelöscht:", FontWeight = FontWeight.SemiBold });
        impactPanel.Children.Add(new TextBlock { Text = "• Kontoinformationen und gespeicherte Kontostände" });
        impactPanel.Children.Add(new TextBlock { Text = $"• {impact.TransactionCount:N0} zugehörige Umsatzbuchung(en)" });
        // Credentials and PIN are only listed when no other account uses this bank access, since
        // they are removed with its last account.
        if (!impact.HasOtherAccounts)
        {
            impactPanel.Children.Add(new TextBlock { Text = "• FinTS-Zugangsdaten und gespeicherte PIN dieser Bankverbindung" });
        }
        // N0 formats the count with the current culture's group separator and no decimals, e.g.
        // 1234 as 1.234 under German settings.
        impactPanel.Children.Add(new TextBlock
        {
            Text = $"{impact.PaymentOrderCount:N0} Zahlungsauftrag/-aufträge und die technischen Bankprotokolle bleiben als Nachweis erhalten.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(_deleteButton);

        Content = new Border
        {
            Padding = new Thickness(30),
            Background = Brushes.White,
            Child = new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Konto dauerhaft entfernen?",
                        FontSize = 26,
                        FontWeight = FontWeight.SemiBold
                    },
                    new TextBlock
                    {
                        Text = $"Sie entfernen {account.Name} · {account.Identifier} aus IXBAN.",
                        TextWrapping = TextWrapping.Wrap
                    },
                    new Border
                    {
                        Padding = new Thickness(16),
                        CornerRadius = new CornerRadius(10),
                        Background = new SolidColorBrush(Color.Parse("#FFF1F0")),
                        BorderBrush = new SolidColorBrush(Color.Parse("#FDA29B")),
                        BorderThickness = new Thickness(1),
                        Child = impactPanel
                    },
                    new TextBlock
                    {
                        Text = "Das Bankkonto bei Ihrer Bank wird dadurch weder gelöscht noch gekündigt. Diese Aktion kann nur über eine vorhandene Sicherung rückgängig gemacht werden.",
                        TextWrapping = TextWrapping.Wrap,
                        FontWeight = FontWeight.SemiBold
                    },
                    new TextBlock
                    {
                        Text = _expected.Length == 4
                            ? $"Geben Sie zur Bestätigung die letzten vier Stellen der IBAN ein: {_expected}"
                            : "Geben Sie zur Bestätigung ENTFERNEN ein:",
                        TextWrapping = TextWrapping.Wrap
                    },
                    _confirmation,
                    buttons
                }
            }
        };
    }

    /// <summary>
    /// Keeps only letters and digits, so spaces and separators in a formatted IBAN are ignored,
    /// then takes the last four characters.
    /// </summary>
    private static string LastFour(string value)
    {
        var digits = new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        // Example: DE89 3704 0044 0532 0130 00 becomes DE89370400440532013000 and yields 3000; a
        // null value or fewer than four characters yields ENTFERNEN.
        return digits.Length >= 4 ? digits[^4..] : "ENTFERNEN";
    }
}
