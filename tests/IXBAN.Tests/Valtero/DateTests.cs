/*
 * Exercises the Valtero date controls headlessly: DateRules.TryParse on German day-month-year
 * text, DateRangeInput validation, typed entry into DateInput and SegmentedDateInput, and
 * PeriodSelector turning a chosen period into a range. Expected dates are written as ISO strings
 * and converted by one shared helper, so a null in the inline data stands for an absent bound or a
 * rejected parse.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Valtero.Theme.Dates;

namespace IXBAN.Tests.Valtero;

public class DateTests
{
    /// <summary>
    /// Invariant culture keeps the ISO expectations independent of the machine's culture, and a
    /// null string yields a null date so rows can leave a bound empty.
    /// </summary>
    private static DateOnly? Date(string? text) => text is null ? null : DateOnly.Parse(text, CultureInfo.InvariantCulture);

    [Theory]
    [InlineData("1.3.2024", "2024-03-01")]
    [InlineData("01.03.24", "2024-03-01")]
    [InlineData("010324", "2024-03-01")]
    [InlineData("29022024", "2024-02-29")]
    [InlineData(" 31.12.1999 ", "1999-12-31")]
    [InlineData("31.02.2024", null)]
    [InlineData("1.3.202", null)]
    [InlineData("0103202", null)]
    [InlineData("1-3-2024", null)]
    public void TryParse_ReadsGermanDates(string text, string? expected)
    {
        bool parsed = DateRules.TryParse(text, out var date);

        // A null expectation means the text must be rejected, as with 31.02.2024 (no such day), a
        // three-digit year or hyphen separators.
        Assert.Equal(expected is not null, parsed);
        if (parsed) Assert.Equal(Date(expected), date);
    }

    [AvaloniaTheory]
    [InlineData("2024-03-10", "2024-03-01", false, false, false, "Der Anfang darf nicht nach dem Ende liegen.")]
    [InlineData("2024-03-10", "2024-03-01", false, false, true, "Der Anfang darf nicht nach dem Ende liegen.")]
    [InlineData("2024-03-01", null, false, false, false, "Bitte Anfang und Ende eingeben.")]
    [InlineData("2024-03-01", null, true, false, false, "")]
    [InlineData(null, null, false, true, false, "Bitte einen Zeitraum auswählen.")]
    [InlineData(null, null, false, false, false, "")]
    [InlineData("2024-03-01", "2024-03-01", false, true, true, "")]
    [InlineData("2023-12-31", "2024-03-01", false, false, false, "Bitte die Datumsfelder prüfen.")]
    public void DateRangeInput_ValidatesRange(string? start, string? end, bool allowOpen, bool required, bool segmented, string message)
    {
        // MinimumDate 2024-01-01 is what makes the 2023-12-31 row fail with the field-check
        // message.
        var input = new DateRangeInput { AllowOpenRange = allowOpen, IsRequired = required, UseSegmentedInput = segmented, MinimumDate = new DateOnly(2024, 1, 1) };

        input.SetRange(Date(start), Date(end));

        Assert.Equal(message.Length == 0, input.Validate());
        Assert.Equal(message, input.ValidationMessage);
        // A range is expected only when validation passes and at least one bound is given: with an
        // open range allowed, (2024-03-01, null) becomes a range with an empty end, while two
        // nulls stay a null range.
        Assert.Equal(message.Length == 0 && (start ?? end) is not null ? new DateRangeValue(Date(start), Date(end)) : null, input.SelectedRange);
    }

    [AvaloniaFact]
    public void DateInputs_TakeTypedDigits()
    {
        var text = new DateInput();
        var segmented = new SegmentedDateInput();
        var window = new Window { Content = new StackPanel { Children = { text, segmented } } };
        window.Show();

        // KeyTextInput reaches the focused element, so the TextBox inside the DateInput template
        // is focused first.
        text.GetVisualDescendants().OfType<TextBox>().Single().Focus();
        // The first dot is typed behind the one put in automatically, the second one is put in.
        foreach (var key in "01.032024")
        {
            window.KeyTextInput(key.ToString());
            Dispatcher.UIThread.RunJobs();
        }
        // The app restyles the dividers through this nesting.
        var button = Assert.IsType<Button>(Assert.IsType<StackPanel>(segmented.Content).Children.OfType<Button>().First());
        Assert.Equal(2, Assert.IsType<Grid>(button.Content).Children.OfType<Border>().Count());
        button.Focus();
        window.KeyTextInput("1.3.24");

        Assert.Equal(("01.03.2024", new DateOnly(2024, 3, 1)), (text.Text, text.SelectedDate));
        Assert.Equal(new DateOnly(2024, 3, 1), segmented.SelectedDate);
    }

    [AvaloniaTheory]
    [InlineData(8, 3, "2024-07-01", "2024-09-30")]
    [InlineData(7, 2, "2024-02-01", "2024-02-29")]
    public void PeriodSelector_ResolvesChosenPeriod(int choice, int monthOrQuarter, string start, string end)
    {
        // Quarter is capped at 4 so one number serves both rows: index 8 reads quarter 3 (July to
        // September), index 7 reads month 2, which ends on the 29th in the leap year 2024.
        var selector = new PeriodSelector { Year = 2024, Month = monthOrQuarter, Quarter = Math.Min(monthOrQuarter, 4) };

        selector.GetLogicalDescendants().OfType<ComboBox>().Single(combo => combo.Name == "PeriodChoice").SelectedIndex = choice;

        Assert.Equal(new DateRangeValue(Date(start), Date(end)), selector.SelectedRange);
    }
}
