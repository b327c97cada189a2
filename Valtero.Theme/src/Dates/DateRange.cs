/*
 * Implements a two-date range picker whose dates can be typed into plain text inputs, entered
 * through segmented inputs, or chosen in a multi-month calendar shown in a flyout. StartDate and
 * EndDate are the shared state: child inputs push into them through FromFields, and SetRange or
 * outside property changes push back into the children. The _syncing flag keeps these two
 * directions from triggering each other. Every path ends in Evaluate, which recomputes validity,
 * the message and SelectedRange, then raises ValueChanged.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Valtero.Theme.Dates;

/// <summary>
/// A null Start or End marks that side as open. Evaluate only builds one when the range is valid
/// and at least one end is set.
/// </summary>
public sealed record DateRangeValue(DateOnly? Start, DateOnly? End);

public sealed class DateRangeInput : UserControl
{
    public static readonly StyledProperty<DateOnly?> StartDateProperty = Avalonia.AvaloniaProperty.Register<DateRangeInput, DateOnly?>(nameof(StartDate), defaultBindingMode: BindingMode.TwoWay);
    public static readonly StyledProperty<DateOnly?> EndDateProperty = Avalonia.AvaloniaProperty.Register<DateRangeInput, DateOnly?>(nameof(EndDate), defaultBindingMode: BindingMode.TwoWay);
    public static readonly StyledProperty<bool> AllowOpenRangeProperty = Avalonia.AvaloniaProperty.Register<DateRangeInput, bool>(nameof(AllowOpenRange));
    public static readonly StyledProperty<bool> IsRequiredProperty = Avalonia.AvaloniaProperty.Register<DateRangeInput, bool>(nameof(IsRequired));
    public static readonly StyledProperty<bool> UseSegmentedInputProperty = Avalonia.AvaloniaProperty.Register<DateRangeInput, bool>(nameof(UseSegmentedInput));
    public static readonly StyledProperty<DateOnly?> MinimumDateProperty = Avalonia.AvaloniaProperty.Register<DateRangeInput, DateOnly?>(nameof(MinimumDate));
    public static readonly StyledProperty<DateOnly?> MaximumDateProperty = Avalonia.AvaloniaProperty.Register<DateRangeInput, DateOnly?>(nameof(MaximumDate));
    public static readonly DirectProperty<DateRangeInput, DateRangeValue> SelectedRangeProperty = Avalonia.AvaloniaProperty.RegisterDirect<DateRangeInput, DateRangeValue>(nameof(SelectedRange), x => x.SelectedRange);
    public static readonly DirectProperty<DateRangeInput, bool> IsValidProperty = Avalonia.AvaloniaProperty.RegisterDirect<DateRangeInput, bool>(nameof(IsValid), x => x.IsValid);
    public static readonly DirectProperty<DateRangeInput, string> ValidationMessageProperty = Avalonia.AvaloniaProperty.RegisterDirect<DateRangeInput, string>(nameof(ValidationMessage), x => x.ValidationMessage);

    private string _validationMessage = "";
    private DateRangeValue? _selectedRange;
    private bool _isValid = true;
    /// <summary>
    /// Re-entrancy guard. While it is true, FromFields returns at once and OnPropertyChanged
    /// ignores changes, so copying values between the properties and the child inputs cannot loop.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Stays false until the first Validate call. Until then Evaluate shows the range description
    /// instead of error text, so a form does not start out showing errors.
    /// </summary>
    private bool _showErrors;
    private readonly DateInput _start;
    private readonly DateInput _end;
    private readonly SegmentedDateInput _segmentStart;
    private readonly SegmentedDateInput _segmentEnd;
    private readonly Grid _textFields;
    private readonly Grid _segmentFields;
    private readonly TextBlock _message;
    private readonly Button _open;
    private readonly MultiMonthRangeCalendar _calendar;
    private readonly Flyout _flyout;
    private readonly Button _apply;

    public DateRangeInput()
    {
        _start = new DateInput { Label = "Von", Name = "RangeStart" };
        _end = new DateInput { Label = "Bis einschließlich", Name = "RangeEnd" };
        _segmentStart = new SegmentedDateInput { Label = "Von", Name = "SegmentRangeStart" };
        _segmentEnd = new SegmentedDateInput { Label = "Bis einschließlich", Name = "SegmentRangeEnd" };
        _message = DateUi.Note();
        _open = DateUi.Button("Zeitraum im Kalender wählen", "OpenRangeCalendar");
        _calendar = new MultiMonthRangeCalendar();
        _apply = DateUi.Button("Übernehmen", "ApplyCalendarRange");
        _textFields = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 16 };
        _textFields.Children.Add(_start);
        _textFields.Children.Add(_end);
        Grid.SetColumn(_end, 1);
        _segmentFields = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 16, IsVisible = false };
        _segmentFields.Children.Add(_segmentStart);
        _segmentFields.Children.Add(_segmentEnd);
        Grid.SetColumn(_segmentEnd, 1);
        Content = new StackPanel { Spacing = 10, Children = { _textFields, _segmentFields, _open, _message } };
        var cancel = DateUi.Button("Abbrechen", "CancelCalendarRange");
        StackPanel popupContent = new() { Spacing = 12 };
        popupContent.Children.Add(_calendar);
        popupContent.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { _apply, cancel } });
        _flyout = new Flyout { Content = popupContent, Placement = PlacementMode.BottomEdgeAlignedLeft };
        _flyout.FlyoutPresenterClasses.Add("valtero-range-popup");
        _flyout.Closed += (_, _) => _open.Focus();
        _open.Click += (_, _) => OpenCalendar();
        cancel.Click += (_, _) => _flyout.Hide();
        // Apply is only enabled once the calendar reports a complete selection.
        _calendar.SelectionChanged += (_, _) => _apply.IsEnabled = _calendar.IsComplete;
        _apply.Click += (_, _) =>
        {
            // SetRange puts the range into both input sets. Validate then sets _showErrors, so any
            // problem with the picked range is shown at once.
            if (_calendar.SelectedRange is not { } selected) return;
            SetRange(selected.Start, selected.End);
            _flyout.Hide();
            Validate();
        };
        _start.ValueChanged += (_, _) => FromFields();
        _end.ValueChanged += (_, _) => FromFields();
        // The segmented inputs only feed back while they are the active set. The text inputs
        // always call FromFields, which itself reads only from the active set.
        _segmentStart.ValueChanged += (_, _) => { if (UseSegmentedInput) FromFields(); };
        _segmentEnd.ValueChanged += (_, _) => { if (UseSegmentedInput) FromFields(); };
        DetachedFromVisualTree += (_, _) => _flyout.Hide();
        // Pushes the initial minimum and maximum into the children and runs a first Evaluate, so
        // IsValid and the message are set before first display.
        Refresh();
    }

    public DateOnly? StartDate { get => GetValue(StartDateProperty); set => SetValue(StartDateProperty, value); }
    public DateOnly? EndDate { get => GetValue(EndDateProperty); set => SetValue(EndDateProperty, value); }
    public bool AllowOpenRange { get => GetValue(AllowOpenRangeProperty); set => SetValue(AllowOpenRangeProperty, value); }
    public bool IsRequired { get => GetValue(IsRequiredProperty); set => SetValue(IsRequiredProperty, value); }
    public bool UseSegmentedInput { get => GetValue(UseSegmentedInputProperty); set => SetValue(UseSegmentedInputProperty, value); }
    public DateOnly? MinimumDate { get => GetValue(MinimumDateProperty); set => SetValue(MinimumDateProperty, value); }
    public DateOnly? MaximumDate { get => GetValue(MaximumDateProperty); set => SetValue(MaximumDateProperty, value); }
    public DateRangeValue? SelectedRange => _selectedRange;
    public bool IsValid => _isValid;
    public string? ValidationMessage => _validationMessage;
    public event EventHandler? ValueChanged;

    /// <summary>
    /// The properties and all four child inputs are set under _syncing so none of these assignments
    /// echo back. Refresh then re-reads the active inputs through FromFields and re-evaluates.
    /// </summary>
    public void SetRange(DateOnly? start, DateOnly? end)
    {
        _syncing = true;
        SetCurrentValue(StartDateProperty, start);
        SetCurrentValue(EndDateProperty, end);
        _start.SelectedDate = start;
        _end.SelectedDate = end;
        _segmentStart.SelectedDate = start;
        _segmentEnd.SelectedDate = end;
        _start.Text = DateRules.Format(start);
        _end.Text = DateRules.Format(end);
        _syncing = false;
        Refresh();
    }

    public bool Validate()
    {
        _showErrors = true;
        // Only the visible set of inputs is validated, matching the set that Evaluate checks
        // first.
        if (UseSegmentedInput) { _segmentStart.Validate(); _segmentEnd.Validate(); }
        else { _start.Validate(); _end.Validate(); }
        Evaluate();
        return IsValid;
    }

    public void OpenCalendar()
    {
        // The short-circuit order means a disabled control never opens. An enabled one refuses
        // only when both bounds are set and the minimum lies after the maximum, since no day could
        // then be picked.
        if (!IsEffectivelyEnabled || MinimumDate is { } min && MaximumDate is { } max && min > max) return;
        _calendar.BeginSelection(StartDate, EndDate, MinimumDate, MaximumDate);
        _apply.IsEnabled = _calendar.IsComplete;
        _flyout.ShowAt(_open);
    }

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        // The null check covers property changes raised before the constructor has created the
        // child inputs.
        if (_start is null || _syncing) return;
        if (change.Property == StartDateProperty || change.Property == EndDateProperty)
        {
            _syncing = true;
            // Only the input pair for the changed end is updated. FromFields then rebuilds both
            // properties from the active inputs.
            if (change.Property == StartDateProperty) { _start.Text = DateRules.Format(StartDate); _segmentStart.SelectedDate = StartDate; }
            else { _end.Text = DateRules.Format(EndDate); _segmentEnd.SelectedDate = EndDate; }
            _syncing = false;
            FromFields();
        }
        if (change.Property == AllowOpenRangeProperty || change.Property == IsRequiredProperty) Evaluate();
        // Swapping modes copies the current dates into both input sets, so the newly shown inputs
        // start with the same range.
        if (change.Property == UseSegmentedInputProperty) { _textFields.IsVisible = !UseSegmentedInput; _segmentFields.IsVisible = UseSegmentedInput; SetRange(StartDate, EndDate); }
        if (change.Property == MinimumDateProperty || change.Property == MaximumDateProperty)
        {
            // Null-conditional because this can run before the constructor has assigned the
            // flyout. An open calendar would still show the old bounds, so it is closed.
            _flyout?.Hide();
            Refresh();
        }
    }

    private void Refresh()
    {
        _syncing = true;
        // Bound changes made by the children raise their ValueChanged. _syncing makes those
        // FromFields calls no-ops, leaving a single FromFields at the end.
        _start.MinimumDate = _end.MinimumDate = MinimumDate;
        _start.MaximumDate = _end.MaximumDate = MaximumDate;
        _segmentStart.MinimumDate = _segmentEnd.MinimumDate = MinimumDate;
        _segmentStart.MaximumDate = _segmentEnd.MaximumDate = MaximumDate;
        _syncing = false;
        FromFields();
    }

    private void FromFields()
    {
        if (_syncing) return;
        _syncing = true;
        // The active input set is the only source of truth, so values typed into the hidden set
        // are ignored.
        SetCurrentValue(StartDateProperty, UseSegmentedInput ? _segmentStart.SelectedDate : _start.SelectedDate);
        SetCurrentValue(EndDateProperty, UseSegmentedInput ? _segmentEnd.SelectedDate : _end.SelectedDate);
        _syncing = false;
        Evaluate();
    }

    private void Evaluate()
    {
        var message = "";
        // Checks run in priority order and only the first failure is reported. For example, with
        // AllowOpenRange false, a start set and no end, the third check fires. A start three days
        // after the end passes the first three checks and fails the fourth.
        if (UseSegmentedInput ? !_segmentStart.IsValid || !_segmentEnd.IsValid : !_start.IsValid || !_end.IsValid) message = "Bitte die Datumsfelder prüfen.";
        else if (IsRequired && StartDate is null && EndDate is null) message = "Bitte einen Zeitraum auswählen.";
        else if (!AllowOpenRange && (StartDate is null) != (EndDate is null)) message = "Bitte Anfang und Ende eingeben.";
        else if (StartDate is { } min && EndDate is { } max && min > max) message = "Der Anfang darf nicht nach dem Ende liegen.";
        // IsValid must be updated before the next two lines, which read it through the property.
        // SetAndRaise only raises notifications when a value actually changes.
        SetAndRaise(IsValidProperty, ref _isValid, message.Length == 0);
        SetAndRaise(ValidationMessageProperty, ref _validationMessage, message);
        SetAndRaise(SelectedRangeProperty, ref _selectedRange, IsValid && (StartDate is not null || EndDate is not null) ? new DateRangeValue(StartDate, EndDate) : null);
        // Once Validate has run, an invalid state shows its error. Otherwise the note shows
        // DateRules.Describe of the current SelectedRange, which is null while invalid or empty.
        DateUi.Message(_message, !IsValid && _showErrors ? message : DateRules.Describe(SelectedRange), !IsValid && _showErrors);
        // Raised on every evaluation, even when nothing changed, so handlers must tolerate
        // repeated calls.
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }
}
