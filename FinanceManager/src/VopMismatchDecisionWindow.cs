/*
 * Shows a modal dialog when a payee check returns a close match or no match, and closes it with a
 * VopMismatchDecision naming the action the user picked. The constructor checks the evaluation,
 * derives an optional bank name suggestion, and builds the whole control tree in code. That
 * suggestion decides both the extra detail row and the extra button. Each button handler closes
 * the window with one action, so the caller reads the choice from the dialog result. Proceeding
 * needs both the caller's permission flag and a ticked acknowledgement box.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using FinTs.Core;
using FinTs.Protocol;

namespace Finance.Manager;

/// <summary>
/// Blocking decision window for mismatching payee confirmations.
///
/// VoP does not tell whether only the name, only the IBAN, or both need to be
/// corrected. The application therefore offers an
/// explicit correction choice and never offers to proceed silently.
/// </summary>
public sealed class VopMismatchDecisionWindow : Window
{
    /// <summary>
    /// Trimmed name proposed by the bank, or null unless the result is a close match carrying a
    /// non-blank alternative name. It decides whether the suggestion row and button exist, and it
    /// is the value returned by the suggestion action.
    /// </summary>
    private readonly string? _suggestedName;
    /// <summary>
    /// Kept as a field so the checkbox handler can still toggle it after construction.
    /// </summary>
    private readonly Button _proceedButton;

    public VopMismatchDecisionWindow(
        FinTsVopResponseEvaluation evaluation,
        string enteredName,
        string creditorIban,
        bool canProceedDespiteMismatch)
    {
        // Only the two mismatch outcomes are accepted; any other result code throws before any
        // control is built.
        if (evaluation.OverallResultCode is not
            (FinTsVopResultCode.CloseMatch or FinTsVopResultCode.NoMatch))
        {
            throw new ArgumentException("A CloseMatch or NoMatch result is required.", nameof(evaluation));
        }

        // True for a close match; it selects the heading, the explanation text and the warning box
        // brushes below.
        bool partial = evaluation.OverallResultCode == FinTsVopResultCode.CloseMatch;
        // A suggestion in a no-match result is ignored even if present. The null-forgiving
        // operator is backed by the IsNullOrWhiteSpace check, which fails when SingleResult is
        // null.
        _suggestedName = partial && !string.IsNullOrWhiteSpace(evaluation.SingleResult?.DifferentName)
            ? evaluation.SingleResult.DifferentName!.Trim()
            : null;

        Title = "Empfängerprüfung";
        Width = 760;
        MinWidth = 640;
        // Adds room for the extra suggestion detail row. Height otherwise follows the content up
        // to MaxHeight, and the ScrollViewer below takes any overflow.
        MinHeight = _suggestedName is null ? 590 : 670;
        MaxHeight = 850;
        SizeToContent = SizeToContent.Height;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var warningAcknowledgement = new CheckBox
        {
            Content = "Ich habe die Warnung verstanden und möchte die Überweisung trotzdem ausführen."
        };

        _proceedButton = new Button
        {
            Content = "Trotz Abweichung fortfahren",
            IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        _proceedButton.Classes.Add("valtero");

        // Runs on every check change, so unticking the box disables the button again. When
        // canProceedDespiteMismatch is false, the button stays disabled whatever the box shows.
        warningAcknowledgement.IsCheckedChanged += (_, _) =>
            _proceedButton.IsEnabled = canProceedDespiteMismatch &&
                                       warningAcknowledgement.IsChecked == true;
        _proceedButton.Click += Proceed_OnClick;

        var actionRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10
        };

        var deferButton = CreateButton("Auftrag zurückstellen", Defer_OnClick);
        var correctButton = CreateButton("Daten korrigieren", Correct_OnClick);
        correctButton.Classes.Add("primary");

        actionRow.Children.Add(deferButton);
        // The suggestion button sits between the defer and correct buttons, and only when a
        // suggestion exists.
        if (_suggestedName is not null)
        {
            actionRow.Children.Add(CreateButton("Bankvorschlag übernehmen", Suggestion_OnClick));
        }
        actionRow.Children.Add(correctButton);

        var details = new StackPanel { Spacing = 8 };
        details.Children.Add(CreateDetail("Eingegebener Name", enteredName));
        details.Children.Add(CreateDetail("Empfänger-IBAN", FormatIban(creditorIban)));
        if (_suggestedName is not null)
        {
            details.Children.Add(CreateDetail("Namensvorschlag der Bank", _suggestedName));
        }

        var content = new StackPanel { Spacing = 18 };
        content.Children.Add(new TextBlock
        {
            Text = partial
                ? "Empfängername stimmt nur teilweise überein"
                : "Name und IBAN stimmen nicht überein",
            FontSize = 26,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });

        // Picks one of three texts: close match with a suggestion, close match without one, or no
        // match.
        content.Children.Add(new TextBlock
        {
            Text = partial
                ? (_suggestedName is null
                    ? "Der Name stimmt nur teilweise überein. Bitte korrigieren Sie die Empfängerdaten."
                    : "Der Name stimmt nur teilweise überein. Die Bank hat einen Namensvorschlag geliefert.")
                : "Name und IBAN stimmen nicht überein. Bitte korrigieren Sie die Empfängerdaten.",
            Foreground = new SolidColorBrush(Color.Parse("#61708A")),
            TextWrapping = TextWrapping.Wrap
        });

        content.Children.Add(new Border
        {
            Padding = new Avalonia.Thickness(16),
            CornerRadius = new Avalonia.CornerRadius(10),
            BorderThickness = new Avalonia.Thickness(1),
            BorderBrush = new SolidColorBrush(Color.Parse("#C8D3E3")),
            Child = details
        });

        content.Children.Add(new TextBlock
        {
            Text = "Die Bank meldet nur das Ergebnis des Vergleichs. " +
                   "Daraus lässt sich nicht sicher ableiten, ob der Name, die IBAN " +
                   "oder beides korrigiert werden muss.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse("#61708A"))
        });

        // The warning box is always shown. When proceeding is not allowed, it only explains that
        // the bank parameters forbid release, because the checkbox and proceed button are hidden
        // below.
        content.Children.Add(new Border
        {
            Padding = new Avalonia.Thickness(16),
            CornerRadius = new Avalonia.CornerRadius(10),
            Background = new SolidColorBrush(Color.Parse(partial ? "#FFF7E5" : "#FFF1F1")),
            BorderBrush = new SolidColorBrush(Color.Parse(partial ? "#E1A800" : "#C83D4B")),
            BorderThickness = new Avalonia.Thickness(1),
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Fortfahren auf eigene Verantwortung",
                        FontWeight = FontWeight.SemiBold
                    },
                    new TextBlock
                    {
                        Text = canProceedDespiteMismatch
                            ? "Wenn Sie fortfahren, kann das Geld auf einem Konto eingehen, das nicht dem angegebenen Empfänger gehört. Dies kann Auswirkungen auf Haftung und Erstattungsansprüche haben."
                            : "Die Bankparameter erlauben für diesen Auftrag keine Freigabe trotz Abweichung.",
                        TextWrapping = TextWrapping.Wrap
                    },
                    warningAcknowledgement,
                    _proceedButton
                }
            }
        });

        // Hidden as well as disabled, so the proceed option is not visible at all when the caller
        // does not allow it.
        warningAcknowledgement.IsVisible = canProceedDespiteMismatch;
        _proceedButton.IsVisible = canProceedDespiteMismatch;
        content.Children.Add(actionRow);

        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = new Border
            {
                Padding = new Avalonia.Thickness(30),
                Background = Brushes.White,
                Child = content
            }
        };
    }

    /// <summary>
    /// Every action button gets the same style class and its click handler here; callers add extra
    /// classes such as primary afterwards.
    /// </summary>
    private static Button CreateButton(string text, EventHandler<Avalonia.Interactivity.RoutedEventArgs> handler)
    {
        var button = new Button { Content = text };
        button.Classes.Add("valtero");
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// Places the label above the value, and the value wraps so long names or IBANs stay readable
    /// in the fixed-width window.
    /// </summary>
    private static StackPanel CreateDetail(string label, string value)
    {
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = new SolidColorBrush(Color.Parse("#61708A"))
        });
        panel.Children.Add(new TextBlock
        {
            Text = value,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        return panel;
    }

    private static string FormatIban(string iban)
    {
        // Removes all whitespace first, so input that is already grouped or has stray spaces is
        // regrouped the same way.
        string compact = new(iban.Where(character => !char.IsWhiteSpace(character)).ToArray());
        // Splits into blocks of four using a ceiling division. A 22-character IBAN gives (22+3)/4
        // = 6 groups, the last one Min(4, 22-20) = 2 characters long. Empty input yields zero
        // groups and an empty string.
        return string.Join(' ', Enumerable.Range(0, (compact.Length + 3) / 4)
            .Select(index => compact.Substring(index * 4, Math.Min(4, compact.Length - index * 4))));
    }

    /// <summary>
    /// Closes with the Correct action and no name attached.
    /// </summary>
    private void Correct_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close(new VopMismatchDecision(VopMismatchAction.Correct, null));
    }

    /// <summary>
    /// This is the only action that carries a name. Its button exists only when _suggestedName is
    /// non-null, so the value passed here is never null.
    /// </summary>
    private void Suggestion_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close(new VopMismatchDecision(VopMismatchAction.UseBankSuggestion, _suggestedName));
    }

    /// <summary>
    /// Reachable only through the proceed button, which is enabled only when the permission flag is
    /// set and the acknowledgement is ticked.
    /// </summary>
    private void Proceed_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close(new VopMismatchDecision(VopMismatchAction.ProceedDespiteMismatch, null));
    }

    /// <summary>
    /// Closes with the Defer action and, like Correct, with no name.
    /// </summary>
    private void Defer_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close(new VopMismatchDecision(VopMismatchAction.Defer, null));
    }
}
