/*
 * A German-language period picker that turns a chosen period kind, plus year, month, quarter or a
 * custom range, into one validated date range. Styled properties hold the inputs. Refresh copies
 * them into the child controls and sets which fields are visible. Child control events write back
 * through SetCurrentValue. Evaluate then works out the range, the validity, the message and the
 * ValueChanged event. The _syncing flag stops the two directions from feeding each other while
 * either one is writing.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Valtero.Theme.Dates;

public sealed class PeriodSelector : UserControl
{
    /// <summary>
    /// Binds two-way by default, so a period chosen in the combo box flows back to a bound view
    /// model.
    /// </summary>
    public static readonly StyledProperty<DatePeriod> SelectedPeriodProperty = AvaloniaProperty.Register<PeriodSelector, DatePeriod>(nameof(SelectedPeriod), DatePeriod.None, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);
    public static readonly StyledProperty<DateOnly> ReferenceDateProperty = AvaloniaProperty.Register<PeriodSelector, DateOnly>(nameof(ReferenceDate));
    /// <summary>
    /// The validate callback makes the property system reject years outside 1–9999, so Year always
    /// holds a usable calendar year even when the text box does not.
    /// </summary>
    public static readonly StyledProperty<int> YearProperty = AvaloniaProperty.Register<PeriodSelector, int>(nameof(Year), 1, validate: x => x is >=1 and <=9999);
    public static readonly StyledProperty<int> MonthProperty = AvaloniaProperty.Register<PeriodSelector, int>(nameof(Month), 1, validate: x => x is >=1 and <=12);
    public static readonly StyledProperty<int> QuarterProperty = AvaloniaProperty.Register<PeriodSelector, int>(nameof(Quarter), 1, validate: x => x is >=1 and <=4);
    public static readonly StyledProperty<bool> IsRequiredProperty = AvaloniaProperty.Register<PeriodSelector, bool>(nameof(IsRequired));
    public static readonly StyledProperty<DateOnly?> MinimumDateProperty = AvaloniaProperty.Register<PeriodSelector, DateOnly?>(nameof(MinimumDate));
    public static readonly StyledProperty<DateOnly?> MaximumDateProperty = AvaloniaProperty.Register<PeriodSelector, DateOnly?>(nameof(MaximumDate));
    public static readonly DirectProperty<PeriodSelector, DateRangeValue?> SelectedRangeProperty = AvaloniaProperty.RegisterDirect<PeriodSelector, DateRangeValue?>(nameof(SelectedRange), x => x.SelectedRange);
    public static readonly DirectProperty<PeriodSelector, bool> IsValidProperty = AvaloniaProperty.RegisterDirect<PeriodSelector, bool>(nameof(IsValid), x => x.IsValid);
    public static readonly DirectProperty<PeriodSelector, string> ValidationMessageProperty = AvaloniaProperty.RegisterDirect<PeriodSelector, string>(nameof(ValidationMessage), x => x.ValidationMessage);
    /// <summary>
    /// The combo box index is cast straight to DatePeriod, so this order must match the enum's
    /// numeric values.
    /// </summary>
    private static readonly string[] Labels = ["Bitte auswählen", "Dieser Monat", "Letzter Monat", "Dieses Quartal", "Letztes Quartal", "Dieses Jahr", "Letztes Jahr", "Bestimmter Monat", "Bestimmtes Quartal", "Bestimmtes Jahr", "Benutzerdefiniert"];
    private readonly ComboBox _period, _month, _quarter;
    private readonly TextBox _year;
    private readonly DateRangeInput _custom;
    private readonly TextBlock _message;
    private readonly StackPanel _yearField, _monthField, _quarterField;
    /// <summary>
    /// _showErrors starts false, and only Validate sets it, so errors stay hidden until the first
    /// validation. _isValid starts true so the first Evaluate raises a change only if something is
    /// wrong.
    /// </summary>
    private bool _syncing, _showErrors, _isValid = true;
    private string _validationMessage = "";
    private DateRangeValue? _selectedRange;
    public event EventHandler? ValueChanged;
    public PeriodSelector()
    {
        _period = new ComboBox { Name = "PeriodChoice", ItemsSource = Labels, HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 42 };
        _year = new TextBox { Name = "PeriodYear", Classes = { "valtero" }, Watermark = "JJJJ", Width = 140 };
        // MonthNames has a thirteenth, empty entry for thirteen-month calendars, so only twelve
        // are taken. Index plus one gives the month number.
        _month = new ComboBox { Name = "PeriodMonth", ItemsSource = DateRules.German.DateTimeFormat.MonthNames.Take(12).ToArray(), Width = 180 };
        _quarter = new ComboBox { Name = "PeriodQuarter", ItemsSource = new[] { "1. Quartal", "2. Quartal", "3. Quartal", "4. Quartal" }, Width = 180 };
        _custom = new DateRangeInput { Name = "CustomPeriod", IsRequired = true };
        _message = DateUi.Note();
        _yearField = Field("Jahr", _year); _monthField = Field("Monat", _month); _quarterField = Field("Quartal", _quarter);
        Content = new StackPanel { Spacing = 12, Children = { Field("Periode", _period), new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 16, LineSpacing = 12, Children = { _monthField, _quarterField, _yearField } }, _custom, _message } };
        // Seeds the inputs from today with _syncing set so OnPropertyChanged skips Refresh here.
        // The quarter formula maps month 8 to (7/3)+1 = 3.
        _syncing = true; DateOnly today = DateOnly.FromDateTime(DateTime.Today); SetCurrentValue(ReferenceDateProperty, today); SetCurrentValue(YearProperty, today.Year); SetCurrentValue(MonthProperty, today.Month); SetCurrentValue(QuarterProperty, ((today.Month - 1) / 3) + 1); _syncing = false;
        _period.SelectionChanged += (_, _) => { if (!_syncing && _period.SelectedIndex >= 0) SetCurrentValue(SelectedPeriodProperty, (DatePeriod)_period.SelectedIndex); };
        // A valid year is stored under _syncing so the Year change does not trigger a Refresh that
        // rewrites the text being typed. Evaluate runs either way so an invalid entry updates the
        // message.
        _year.TextChanged += (_, _) => { if (!_syncing) { if (TryYear(out int y)) { _syncing = true; SetCurrentValue(YearProperty, y); _syncing = false; } Evaluate(); } };
        // Leaving the year box switches on error display from then on.
        _year.LostFocus += (_, _) => Validate();
        _month.SelectionChanged += (_, _) => { if (!_syncing && _month.SelectedIndex >= 0) SetCurrentValue(MonthProperty, _month.SelectedIndex + 1); };
        _quarter.SelectionChanged += (_, _) => { if (!_syncing && _quarter.SelectedIndex >= 0) SetCurrentValue(QuarterProperty, _quarter.SelectedIndex + 1); };
        _custom.ValueChanged += (_, _) => { if (!_syncing) Evaluate(); };
        Refresh();
    }
    public DatePeriod SelectedPeriod { get => GetValue(SelectedPeriodProperty); set => SetValue(SelectedPeriodProperty, value); }
    public DateOnly ReferenceDate { get => GetValue(ReferenceDateProperty); set => SetValue(ReferenceDateProperty, value); }
    public int Year { get => GetValue(YearProperty); set => SetValue(YearProperty, value); }
    public int Month { get => GetValue(MonthProperty); set => SetValue(MonthProperty, value); }
    public int Quarter { get => GetValue(QuarterProperty); set => SetValue(QuarterProperty, value); }
    public bool IsRequired { get => GetValue(IsRequiredProperty); set => SetValue(IsRequiredProperty, value); }
    public DateOnly? MinimumDate { get => GetValue(MinimumDateProperty); set => SetValue(MinimumDateProperty, value); }
    public DateOnly? MaximumDate { get => GetValue(MaximumDateProperty); set => SetValue(MaximumDateProperty, value); }
    public DateRangeValue? SelectedRange => _selectedRange;
    public bool IsValid => _isValid;
    public string ValidationMessage => _validationMessage;
    /// <summary>
    /// Evaluate is called explicitly because the period may already be Custom, in which case
    /// setting it raises no change and no Refresh.
    /// </summary>
    public void SetCustomRange(DateOnly? start, DateOnly? end) { _custom.SetRange(start, end); SetCurrentValue(SelectedPeriodProperty, DatePeriod.Custom); Evaluate(); }
    public bool Validate() { _showErrors = true; if (SelectedPeriod == DatePeriod.Custom) _custom.Validate(); Evaluate(); return IsValid; }
    /// <summary>
    /// The null check covers property changes raised before the constructor has built the child
    /// controls. The year text is rewritten only when the period or Year changes, so a half-typed
    /// year survives edits to month, quarter or limits.
    /// </summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) { base.OnPropertyChanged(change); if (_yearField is null || _syncing) return; if (change.Property == SelectedPeriodProperty || change.Property == YearProperty || change.Property == MonthProperty || change.Property == QuarterProperty || change.Property == ReferenceDateProperty || change.Property == IsRequiredProperty || change.Property == MinimumDateProperty || change.Property == MaximumDateProperty) Refresh(change.Property == SelectedPeriodProperty || change.Property == YearProperty); }
    /// <summary>
    /// All child updates run under _syncing so their selection events do not write values back into
    /// the properties being read.
    /// </summary>
    private void Refresh(bool updateYear = true) { _syncing = true; _period.SelectedIndex = (int)SelectedPeriod; if (updateYear) _year.Text = Year.ToString("D4", DateRules.German); _month.SelectedIndex = Month - 1; _quarter.SelectedIndex = Quarter - 1; _custom.MinimumDate = MinimumDate; _custom.MaximumDate = MaximumDate; _monthField.IsVisible = SelectedPeriod == DatePeriod.Month; _quarterField.IsVisible = SelectedPeriod == DatePeriod.Quarter; _yearField.IsVisible = SelectedPeriod is DatePeriod.Month or DatePeriod.Quarter or DatePeriod.Year; _custom.IsVisible = SelectedPeriod == DatePeriod.Custom; _syncing = false; Evaluate(); }
    private void Evaluate()
    {
        // The branches run in priority order and the first problem found wins. Inverted limits
        // beat a missing period, which beats an invalid custom range or year text.
        DateRangeValue? range = null; string message = "";
        if (MinimumDate is not null && MaximumDate is not null && MinimumDate > MaximumDate) message = "Ungültige Datumsgrenzen: Minimum liegt nach Maximum.";
        else if (SelectedPeriod == DatePeriod.None) { if (IsRequired) message = "Bitte eine Periode auswählen."; }
        else if (SelectedPeriod == DatePeriod.Custom) { range = _custom.SelectedRange; if (!_custom.IsValid) message = "Bitte den benutzerdefinierten Zeitraum prüfen."; }
        else if (_yearField.IsVisible && !TryYear(out _)) message = "Bitte ein vierstelliges Jahr von 0001 bis 9999 eingeben.";
        else try { range = DateRules.Resolve(SelectedPeriod, ReferenceDate, _yearField.IsVisible && TryYear(out int y) ? y : Year, Month, Quarter); }
        catch (ArgumentOutOfRangeException) { message = "Diese Periode liegt außerhalb der unterstützten Jahre 0001–9999."; }
        // The limit checks run only on an otherwise valid range. When both limits are broken, the
        // maximum message overwrites the minimum one.
        if (message.Length == 0 && range is not null)
        {
            if (MinimumDate is not null && range.Start < MinimumDate) message = $"Die Periode darf frühestens am {DateRules.Format(MinimumDate)} beginnen.";
            if (MaximumDate is not null && range.End > MaximumDate) message = $"Die Periode darf spätestens am {DateRules.Format(MaximumDate)} enden.";
        }
        // IsValid is set before SelectedRange reads it, so an invalid state always publishes a
        // null range.
        SetAndRaise(IsValidProperty, ref _isValid, message.Length == 0); SetAndRaise(ValidationMessageProperty, ref _validationMessage, message); SetAndRaise(SelectedRangeProperty, ref _selectedRange, IsValid ? range : null);
        _year.Classes.Set("invalid", _showErrors && _yearField.IsVisible && !TryYear(out _));
        // Custom mode leaves this note empty. Otherwise it shows the error once errors are
        // switched on, or else a description of the resolved range.
        DateUi.Message(_message, SelectedPeriod == DatePeriod.Custom ? "" : !IsValid && _showErrors ? message : DateRules.Describe(SelectedRange), !IsValid && _showErrors);
        // Raised on every evaluation, even when no value changed.
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Accepts exactly four ASCII digits after trimming, so " 2024 " gives 2024, while "24", "0000"
    /// and full-width digits fail.
    /// </summary>
    private bool TryYear(out int year) { string text=_year.Text?.Trim() ?? ""; year = 0; return text.Length == 4 && text.All(c=> c is >='0' and <='9') && int.TryParse(text, out year) && year is >=1 and <=9999; }
    /// <summary>
    /// The label also becomes the control's automation name, so screen readers announce the same
    /// text.
    /// </summary>
    private static StackPanel Field(string label, Control control) { AutomationProperties.SetName(control, label); return new StackPanel { Spacing = 6, Children = { new TextBlock { Text = label, FontSize = 13 }, control } }; }
}
