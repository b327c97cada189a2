using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Valtero.Theme.Dates;

/// <summary>
/// Label, limits, validation and calendar popup shared by DateInput and SegmentedDateInput.
/// Errors stay hidden until the first Validate, as in DateRangeInput.
/// </summary>
public abstract class DateInputBase : UserControl
{
    private readonly TextBlock _label = new() { FontSize = 13 };
    private readonly TextBlock _message = DateUi.Note();
    private readonly Calendar _calendar = DateUi.Calendar(CalendarSelectionMode.SingleDate);
    private readonly Flyout _flyout;
    private Control? _field;
    private DateOnly? _selectedDate, _minimumDate, _maximumDate;
    private bool _showErrors;

    protected DateInputBase()
    {
        _flyout = new Flyout { Content = _calendar, Placement = PlacementMode.BottomEdgeAlignedLeft };
        _calendar.SelectedDatesChanged += (_, _) =>
        {
            // Prepare clears the selection; that change carries no date and is ignored.
            if (_calendar.SelectedDate is not { } picked) return;
            _flyout.Hide();
            SelectedDate = DateOnly.FromDateTime(picked);
        };
        DetachedFromVisualTree += (_, _) => _flyout.Hide();
    }

    public string? Label
    {
        get => _label.Text;
        set { _label.Text = value; if (_field is not null) AutomationProperties.SetName(_field, value); }
    }

    /// <summary>The entered date; null while the field is empty or invalid.</summary>
    public DateOnly? SelectedDate { get => _selectedDate; set => Show(value); }
    public DateOnly? MinimumDate { get => _minimumDate; set { _minimumDate = value; Evaluate(); } }
    public DateOnly? MaximumDate { get => _maximumDate; set { _maximumDate = value; Evaluate(); } }
    public bool IsValid { get; private set; } = true;
    public event EventHandler? ValueChanged;

    public bool Validate()
    {
        _showErrors = true;
        Evaluate();
        return IsValid;
    }

    protected void Build(Control field, Control marked)
    {
        _field = marked;
        Content = new StackPanel { Spacing = 6, Children = { _label, field, _message } };
    }

    protected void OpenCalendar(Control anchor)
    {
        DateUi.Prepare(_calendar, SelectedDate, MinimumDate, MaximumDate);
        _flyout.ShowAt(anchor);
    }

    /// <summary>Writes the date into the field and evaluates it.</summary>
    protected abstract void Show(DateOnly? date);

    /// <summary>False for malformed input; an empty field gives true with a null date.</summary>
    protected abstract bool TryRead(out DateOnly? date);

    protected void Evaluate()
    {
        string message = "";
        if (!TryRead(out var date)) message = "Bitte ein gültiges Datum im Format TT.MM.JJJJ eingeben.";
        else if (date < MinimumDate) message = $"Das Datum darf nicht vor dem {DateRules.Format(MinimumDate)} liegen.";
        else if (date > MaximumDate) message = $"Das Datum darf nicht nach dem {DateRules.Format(MaximumDate)} liegen.";
        IsValid = message.Length == 0;
        _selectedDate = IsValid ? date : null;
        _field?.Classes.Set("invalid", _showErrors && !IsValid);
        DateUi.Message(_message, _showErrors ? message : "", true);
        // Raised on every evaluation, like DateRangeInput.ValueChanged.
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>A date typed as text (dots are added while typing) or picked in a calendar.</summary>
public sealed class DateInput : DateInputBase
{
    private readonly TextBox _box = new() { Classes = { "valtero" }, Watermark = "TT.MM.JJJJ" };
    private string _evaluated = "";

    public DateInput()
    {
        var open = DateUi.Button("Kalender", "OpenDateCalendar");
        open.Click += (_, _) => OpenCalendar(_box);
        // TextChanged arrives after the change is done; text set in code was evaluated already
        // and is skipped here.
        _box.TextChanged += (_, _) =>
        {
            string text = _box.Text ?? "";
            if (text == _evaluated) return;
            // A dot typed right behind one that was put in for the user counts as that dot.
            if (text.Length == _evaluated.Length + 1 && text.Replace("..", ".") == _evaluated)
            {
                int caret = Math.Min(_box.SelectionStart, _evaluated.Length);
                _box.Text = _evaluated;
                _box.SelectionStart = _box.SelectionEnd = caret;
                return;
            }
            // Dots are added only while the text grows, so a deleted dot is not put back at once.
            if (text.Length > _evaluated.Length)
            {
                int start = _box.SelectionStart, end = _box.SelectionEnd;
                string separated = DateRules.InsertSeparators(text, ref start, ref end);
                if (separated != text)
                {
                    _evaluated = text = separated;
                    _box.Text = separated;
                    _box.SelectionStart = start;
                    _box.SelectionEnd = end;
                }
            }
            _evaluated = text;
            Evaluate();
        };
        var field = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8, Children = { _box, open } };
        Grid.SetColumn(open, 1);
        Build(field, _box);
    }

    public string Text
    {
        get => _box.Text ?? "";
        set { _evaluated = value ?? ""; _box.Text = _evaluated; Evaluate(); }
    }

    protected override void Show(DateOnly? date) => Text = DateRules.Format(date);

    protected override bool TryRead(out DateOnly? date)
    {
        date = null;
        if (string.IsNullOrWhiteSpace(_box.Text)) return true;
        if (!DateRules.TryParse(_box.Text, out var parsed)) return false;
        date = parsed;
        return true;
    }
}

/// <summary>
/// A date shown as day, month and year segments in one button: digits fill the active segment
/// and move on when it is full, Backspace and the arrow keys move back, a click opens the calendar.
/// </summary>
public sealed class SegmentedDateInput : DateInputBase
{
    private static readonly string[] Placeholders = ["TT", "MM", "JJJJ"];
    private readonly string[] _parts = ["", "", ""];
    private readonly TextBlock[] _segments;
    private readonly Button _button;
    private int _active;

    public SegmentedDateInput()
    {
        _segments = Placeholders.Select(_ => new TextBlock { VerticalAlignment = VerticalAlignment.Center }).ToArray();
        // Content is Button > Grid with Border dividers between the segments; the app restyles
        // the dividers through that nesting.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto") };
        for (int index = 0; index < 3; index++)
        {
            grid.Children.Add(_segments[index]);
            Grid.SetColumn(_segments[index], index * 2);
            if (index == 2) break;
            var divider = new Border { Width = 1, Margin = new Thickness(8, 2), BorderThickness = new Thickness(1, 0, 0, 0), BorderBrush = Brushes.LightGray };
            grid.Children.Add(divider);
            Grid.SetColumn(divider, index * 2 + 1);
        }
        _button = new Button { Content = grid, Classes = { "valtero" }, HorizontalAlignment = HorizontalAlignment.Stretch };
        _button.Click += (_, _) => OpenCalendar(_button);
        _button.GotFocus += (_, _) => Paint();
        _button.LostFocus += (_, _) => Paint();
        _button.TextInput += (_, e) =>
        {
            foreach (char character in e.Text ?? "") Type(character);
            e.Handled = true;
        };
        _button.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Back)
            {
                // An empty segment passes the deletion to the one before it.
                if (_parts[_active].Length == 0 && _active > 0) _active--;
                if (_parts[_active].Length > 0) _parts[_active] = _parts[_active][..^1];
                Evaluate();
            }
            else if (e.Key is Key.Left or Key.Right) _active = Math.Clamp(_active + (e.Key == Key.Left ? -1 : 1), 0, 2);
            else return;
            Paint();
            e.Handled = true;
        };
        Build(_button, _button);
        Paint();
    }

    protected override void Show(DateOnly? date)
    {
        string[] parts = date is { } value
            ? [value.ToString("dd", DateRules.German), value.ToString("MM", DateRules.German), value.ToString("yyyy", DateRules.German)]
            : ["", "", ""];
        parts.CopyTo(_parts, 0);
        _active = 0;
        Paint();
        Evaluate();
    }

    protected override bool TryRead(out DateOnly? date)
    {
        date = null;
        if (_parts.All(part => part.Length == 0)) return true;
        if (!DateRules.TryParse(string.Join('.', _parts), out var parsed)) return false;
        date = parsed;
        return true;
    }

    private void Type(char character)
    {
        if (character is '.' or ',' or '/')
        {
            if (_parts[_active].Length > 0 && _active < 2) _active++;
        }
        else if (character is >= '0' and <= '9')
        {
            // A full segment starts over; filling it moves on to the next segment.
            if (_parts[_active].Length == Placeholders[_active].Length) _parts[_active] = "";
            _parts[_active] += character;
            if (_parts[_active].Length == Placeholders[_active].Length && _active < 2) _active++;
            Evaluate();
        }
        Paint();
    }

    private void Paint()
    {
        for (int index = 0; index < 3; index++)
        {
            bool empty = _parts[index].Length == 0;
            _segments[index].Text = empty ? Placeholders[index] : _parts[index];
            _segments[index].Opacity = empty ? 0.55 : 1;
            _segments[index].FontWeight = index == _active && _button.IsFocused ? FontWeight.SemiBold : FontWeight.Normal;
        }
    }
}
