/*
 * A three-month calendar where a range is picked with two clicks: the first sets the start, and a
 * later or equal day sets the end. BeginSelection loads a range with bounds, SelectDay and the
 * arrow keys change it, and MoveMonth pages the view. BuildMonths recreates every day button for
 * the three shown months and records them in _days. PaintSelection then reads _days with StartDate
 * and EndDate to shade cells and write the status line. Days outside MinimumDate and MaximumDate
 * are disabled and ignored.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Valtero.Theme.Dates
{
    public sealed class MultiMonthRangeCalendar : UserControl
    {
        private readonly StackPanel _months = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 20 };
        private readonly TextBlock _status = DateUi.Note();
        private readonly Button _previous = DateUi.Button("‹", "PreviousRangeMonth");
        private readonly Button _next = DateUi.Button("›", "NextRangeMonth");
        /// <summary>
        /// First day of the leftmost shown month; the other two months follow it.
        /// </summary>
        private DateOnly _displayMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);
        /// <summary>
        /// Refilled by every BuildMonths call, so its entries refer only to the buttons currently
        /// shown.
        /// </summary>
        private readonly List<(DateOnly Date, Button Button, Border Cell)> _days = new();

        public DateOnly? StartDate { get; private set; }
        public DateOnly? EndDate { get; private set; }
        public DateOnly? MinimumDate { get; private set; }
        public DateOnly? MaximumDate { get; private set; }
        /// <summary>
        /// A start alone, or an end before the start, counts as incomplete, and SelectedRange is
        /// then null.
        /// </summary>
        public bool IsComplete => StartDate is not null && EndDate is not null && StartDate <= EndDate;
        public DateRangeValue? SelectedRange => IsComplete ? new DateRangeValue(StartDate, EndDate) : null;
        public DateOnly DisplayMonth => _displayMonth;
        public event EventHandler? SelectionChanged;

        public MultiMonthRangeCalendar()
        {
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                        Children =
                        {
                            _previous,
                            new TextBlock
                            {
                                Text = "Zeitraum auswählen",
                                FontSize = 17,
                                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                                VerticalAlignment = VerticalAlignment.Center,
                                [Grid.ColumnProperty] = 1,
                                HorizontalAlignment = HorizontalAlignment.Center
                            },
                            _next
                        }
                    },
                    _months,
                    _status
                }
            };
            // _previous stays in column 0 by default, so only _next needs moving.
            Grid.SetColumn(_next, 2);
            _previous.Click += (_, _) => MoveMonth(-1);
            _next.Click += (_, _) => MoveMonth(1);
            AutomationProperties.SetName(_previous, "Einen Monat zurück");
            AutomationProperties.SetName(_next, "Einen Monat weiter");
            // The initial view shows the current month and the two after it, with nothing
            // selected.
            BuildMonths();
        }

        /// <summary>
        /// A start outside the bounds is dropped. The end is dropped when there is no start, or it
        /// lies outside the bounds or before the start. The view opens on the month of start, else
        /// end, else today, moved into the bounds. SelectionChanged fires even if nothing changed.
        /// </summary>
        public void BeginSelection(DateOnly? start, DateOnly? end, DateOnly? minimum = null, DateOnly? maximum = null)
        {
            MinimumDate = minimum;
            MaximumDate = maximum;
            StartDate = start is { } first && Allowed(first) ? first : null;
            EndDate = StartDate is null || end is not { } last || !Allowed(last) || last < StartDate
                ? null : end;
            var month = start ?? end ?? DateOnly.FromDateTime(DateTime.Today);
            if (minimum is { } minimumMonth && month < minimumMonth) month = minimumMonth;
            if (maximum is { } maximumMonth && month > maximumMonth) month = maximumMonth;
            _displayMonth = ClampMonth(month);
            BuildMonths();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Ignored while the control is disabled or the day is out of bounds. A day starts a new
        /// range when none is started, a range is complete, or it lies before the start; otherwise
        /// it becomes the end. Example: with the start on the 10th, the 5th becomes the new start,
        /// while the 10th again gives a one-day range.
        /// </summary>
        public void SelectDay(DateOnly date)
        {
            if (!IsEffectivelyEnabled || !Allowed(date)) return;
            if (StartDate is null || EndDate is not null || date < StartDate)
            {
                StartDate = date;
                EndDate = null;
            }
            else
            {
                EndDate = date;
            }
            PaintSelection();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public void MoveMonth(int delta)
        {
            // Months are counted from January of year 1. The upper clamp 119_985 maps to October
            // 9999, the last month whose two following months still exist.
            long months = (_displayMonth.Year - 1L) * 12 + _displayMonth.Month - 1 + delta;
            months = Math.Clamp(months, 0, 119_985);
            var target = new DateOnly((int)(months / 12) + 1, (int)(months % 12) + 1, 1);
            // No rebuild when the clamp leaves the view where it was.
            if (target == _displayMonth) return;
            _displayMonth = target;
            BuildMonths();
        }

        /// <summary>
        /// Keyboard moves use this too, so a target in November or December 9999 shows in an
        /// October-to-December view.
        /// </summary>
        private static DateOnly ClampMonth(DateOnly date) => date.Year == 9999 && date.Month > 10
            ? new DateOnly(9999, 10, 1) : new(date.Year, date.Month, 1);

        private bool Allowed(DateOnly date) => (MinimumDate is null || date >= MinimumDate)
            && (MaximumDate is null || date <= MaximumDate);

        private void BuildMonths()
        {
            _months.Children.Clear();
            _days.Clear();
            // The paging buttons are disabled at the same limits MoveMonth clamps to.
            _previous.IsEnabled = _displayMonth > DateOnly.MinValue;
            _next.IsEnabled = _displayMonth < new DateOnly(9999, 10, 1);
            for (int index = 0; index < 3; index++)
            {
                var month = _displayMonth.AddMonths(index);
                // Rows hold the title, the weekday names, then six week rows. Six suffice because
                // at most 6 leading blanks plus 31 days fill 37 cells.
                var panel = new Grid { Width = 238, RowDefinitions = new RowDefinitions("36,28,38,38,38,38,38,38"), ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,*,*") };
                var title = new TextBlock
                {
                    Text = month.ToString("MMMM yyyy", DateRules.German),
                    FontSize = 16,
                    FontWeight = Avalonia.Media.FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                panel.Children.Add(title);
                Grid.SetColumnSpan(title, 7);
                string[] names = { "Mo", "Di", "Mi", "Do", "Fr", "Sa", "So" };
                for (int column = 0; column < 7; column++)
                {
                    var header = new TextBlock
                    {
                        Text = names[column],
                        FontSize = 12,
                        Foreground = Brushes.SlateGray,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    panel.Children.Add(header);
                    Grid.SetRow(header, 1);
                    Grid.SetColumn(header, column);
                }
                // Columns run Monday to Sunday, so Sunday (0) maps to 6 and Monday to 0. Example:
                // a month starting on Wednesday has offset 2, and day 6 lands at index 7, so row
                // 3, column 0.
                int offset = ((int)month.DayOfWeek + 6) % 7;
                for (int day = 1; day <= DateTime.DaysInMonth(month.Year, month.Month); day++)
                {
                    var date = new DateOnly(month.Year, month.Month, day);
                    var button = new Button
                    {
                        Name = "RangeDay_" + date.ToString("yyyyMMdd"),
                        Content = day.ToString(), Width = 34, Height = 34,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        IsEnabled = Allowed(date),
                        DataContext = date,
                        Classes = { "valtero-date-cell" }
                    };
                    AutomationProperties.SetName(button, date.ToString("dddd, dd. MMMM yyyy", DateRules.German));
                    // date is declared inside the loop, so each handler captures its own day.
                    button.Click += (_, _) => SelectDay(date);
                    button.KeyDown += (_, e) =>
                    {
                        var movement = e.Key switch { Key.Left => -1, Key.Right => 1, Key.Up => -7,
                                                      Key.Down => 7, _ => 0 };
                        if (movement == 0) return;
                        // Left and right step one day, up and down one week. Steps past either end
                        // of DateOnly, or onto a disallowed day, are swallowed and focus stays
                        // put.
                        long target = date.DayNumber + movement;
                        if (target < 0 || target > DateOnly.MaxValue.DayNumber) { e.Handled = true; return; }
                        var destination = DateOnly.FromDayNumber((int)target);
                        if (!Allowed(destination)) { e.Handled = true; return; }
                        // An off-screen destination rebuilds the view starting at its month; Left
                        // from the first shown day puts the previous month leftmost. The lookup
                        // below then finds the new button because _days was refilled.
                        if (!_days.Any(x => x.Date == destination))
                        {
                            _displayMonth = ClampMonth(destination);
                            BuildMonths();
                        }
                        _days.First(x => x.Date == destination).Button.Focus();
                        // Marked handled so the arrow key is not processed further after focus has
                        // moved.
                        e.Handled = true;
                    };
                    var cell = new Border { Height = 34, VerticalAlignment = VerticalAlignment.Center, Child = button };
                    panel.Children.Add(cell);
                    Grid.SetRow(cell, 2 + (offset + day - 1) / 7);
                    Grid.SetColumn(cell, (offset + day - 1) % 7);
                    _days.Add((date, button, cell));
                }
                _months.Children.Add(panel);
            }
            PaintSelection();
        }

        private void PaintSelection()
        {
            foreach (var day in _days)
            {
                // endpoint holds for a start even before an end is chosen. The fill appears only
                // once the range is complete, and it includes both ends.
                bool endpoint = day.Date == StartDate || day.Date == EndDate;
                bool inside = IsComplete && StartDate is { } start && EndDate is { } end
                    && day.Date >= start && day.Date <= end;
                day.Cell.Background = inside ? new SolidColorBrush(Color.Parse("#DCE7FF")) : Brushes.Transparent;
                // 17 is half the 34-high cell: a start rounds on the left, an end on the right,
                // and a one-day range becomes a circle.
                day.Cell.CornerRadius = day.Date == StartDate && day.Date == EndDate ? new CornerRadius(17)
                    : day.Date == StartDate ? new CornerRadius(17, 0, 0, 17)
                    : day.Date == EndDate ? new CornerRadius(0, 17, 17, 0)
                    : default;
                day.Button.Classes.Set("endpoint", endpoint);
                AutomationProperties.SetHelpText(day.Button, endpoint ? "Grenze des ausgewählten Zeitraums"
                    : inside ? "Im ausgewählten Zeitraum" : "Datum auswählen");
            }
            // Shows the described range when complete, a prompt for the end when only a start
            // exists, and a prompt for the start otherwise.
            _status.Text = IsComplete ? DateRules.Describe(SelectedRange)
                : StartDate is not null ? $"Anfang: {DateRules.Format(StartDate)} · Jetzt das Ende wählen. Ein früherer Tag setzt einen neuen Anfang."
                : "Zuerst den Anfang, danach das Ende wählen.";
        }
    }
}
