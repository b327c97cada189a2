/*
 * Factory helpers that give the date controls a shared look and accessibility setup. Buttons carry
 * their text as the automation name, and notes and messages share a small slate-gray style.
 * Prepare resets a Calendar before it shows a month within optional bounds.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Valtero.Theme.Dates
{
    internal static class DateUi
    {
        public static Button Button(string text, string name) => new()
        {
            Name = name,
            Content = text,
            HorizontalAlignment = HorizontalAlignment.Left,
            Classes = { "valtero" },
            [AutomationProperties.NameProperty] = text
        };

        public static TextBlock Note() => new()
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.SlateGray
        };

        /// <summary>
        /// Empty or null text hides the block. error switches to the error brush; otherwise the
        /// note colour is restored.
        /// </summary>
        public static void Message(TextBlock block, string text, bool error)
        {
            block.Text = text;
            block.IsVisible = !string.IsNullOrEmpty(text);
            block.Foreground = error ? new SolidColorBrush(Color.Parse("#AE253B"))
                                     : Brushes.SlateGray;
        }

        public static Calendar Calendar(CalendarSelectionMode mode) => new()
        {
            Name = "DateCalendar",
            SelectionMode = mode,
            FirstDayOfWeek = DayOfWeek.Monday,
            AllowTapRangeSelection = true,
            IsTodayHighlighted = false
        };

        /// <summary>
        /// Selection and display bounds are cleared first, so old bounds play no part while the new
        /// display date is set. That date is already clamped into the new bounds: with no selection
        /// and today after maximum, maximum's month is shown.
        /// </summary>
        public static void Prepare(Calendar calendar, DateOnly? selected, DateOnly? minimum,
                                   DateOnly? maximum)
        {
            calendar.SelectedDates.Clear();
            calendar.DisplayDateStart = null;
            calendar.DisplayDateEnd = null;

            var date = selected ?? DateOnly.FromDateTime(DateTime.Today);
            if (minimum is { } min && date < min) date = min;
            if (maximum is { } max && date > max) date = max;

            calendar.DisplayDate = date.ToDateTime(TimeOnly.MinValue);
            calendar.DisplayDateStart = minimum?.ToDateTime(TimeOnly.MinValue);
            calendar.DisplayDateEnd = maximum?.ToDateTime(TimeOnly.MinValue);
            calendar.DisplayMode = CalendarMode.Month;
        }
    }
}
