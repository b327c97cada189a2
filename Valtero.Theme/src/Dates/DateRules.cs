/*
 * Converts between DateOnly values and German dd.MM.yyyy text, and builds date ranges. TryParse
 * first normalises typed input: bare digits get dots, and a two-digit year gets the prefix 20. It
 * then runs an exact parse with the German culture. InsertSeparators adds dots while the user
 * types and shifts the selection along with them. Resolve turns a named period into whole months,
 * first day to last, and Describe renders such a range as German text using Format for each end.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Valtero.Theme.Dates
{
    public static partial class DateRules
    {
        /// <summary>
        /// Also used by the calendar control for month names and day labels, so its texts follow
        /// the same culture.
        /// </summary>
        public static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

        // Accepts "dd.MM.yyyy" as well as plain "ddMMyyyy"/"ddMMyy";
        // a two-digit year becomes 20yy.
        [GeneratedRegex(@"^[0-9]{1,2}\.[0-9]{1,2}\.([0-9]{2}|[0-9]{4})$")]
        private static partial Regex DatePattern();

        /// <summary>
        /// A null date yields an empty string rather than null, so the result can be concatenated
        /// or shown directly.
        /// </summary>
        public static string Format(DateOnly? date) =>
            date?.ToString("dd.MM.yyyy", German) ?? string.Empty;

        /// <summary>
        /// The regex only checks the d.M.y shape of digits and dots. TryParseExact then rejects
        /// impossible days such as 31.02. On failure date is left at default.
        /// </summary>
        public static bool TryParse(string? text, out DateOnly date)
        {
            date = default;
            string value = text?.Trim() ?? string.Empty;

            // Example: "010224" becomes "0102.24" and then "01.02.24". The dot at 4 goes in first
            // so that index 2 still points into the original digits.
            if ((value.Length is 6 or 8) && value.All(c => c >= '0' && c <= '9'))
                value = value.Insert(4, ".").Insert(2, ".");

            if (!DatePattern().IsMatch(value))
                return false;

            // Continuing the example, the last dot is at 5 and two digits follow it, so "20" is
            // inserted and "01.02.2024" parses as 1 February 2024.
            int lastDot = value.LastIndexOf('.');
            if (value.Length - lastDot - 1 == 2)
                value = value.Insert(lastDot + 1, "20");

            // The format uses single d and M, so both "1.2.2024" and "01.02.2024" are accepted.
            return DateOnly.TryParseExact(value, "d.M.yyyy", German,
                                          DateTimeStyles.None, out date);
        }

        // Call while the field is being typed: while dots are missing, sets them
        // after the day (2 digits) and the month (2 characters) once enough digits
        // are entered; every existing dot remains exactly where the user put it.
        // Raw field input, not validation.
        internal static string InsertSeparators(string text, ref int selectionStart,
                                                ref int selectionEnd)
        {
            // Any character other than digits and dots leaves the text and selection untouched.
            if (text.Any(c => c != '.' && (c < '0' || c > '9')))
                return text;

            int first = text.IndexOf('.');
            int length;
            // Example: "1203" has no dot, so one goes in at index 2, giving "12.03". A caret at 4
            // moves to 5 so it stays after the same digit.
            if (first < 0)
            {
                length = text.Length;
                if (length is >= 2 and <= 8)
                {
                    text = text.Insert(2, ".");
                    if (selectionStart >= 2) selectionStart++;
                    if (selectionEnd >= 2) selectionEnd++;
                    first = 2;
                }
            }

            // This runs only when the first dot follows one or two day digits and no second dot
            // exists yet. The month dot goes two characters after the first. Continuing the
            // example, two characters follow the dot at 2, so a dot is added at 5, giving
            // "12.03.".
            if (first is 1 or 2 && text.IndexOf('.', first + 1) < 0)
            {
                length = text.Length - first - 1;
                if (length is >= 2 and <= 6)
                {
                    int position = first + 3;
                    text = text.Insert(position, ".");
                    if (selectionStart >= position) selectionStart++;
                    if (selectionEnd >= position) selectionEnd++;
                }
            }
            return text;
        }

        /// <summary>
        /// Open ranges get their own wording, one for a missing start and one for a missing end.
        /// Only a range with both ends shows both dates.
        /// </summary>
        public static string Describe(DateRangeValue? value) => value switch
        {
            null or { Start: null, End: null } => "Kein Zeitraum ausgewählt",
            { Start: null, End: not null } => "Bis einschließlich " + Format(value.End),
            { End: null } => "Ab " + Format(value.Start),
            _ => Format(value.Start) + " – " + Format(value.End) + " · beide Tage eingeschlossen"
        };

        /// <summary>
        /// Month, Quarter and Year read the year, month and quarter arguments; the relative periods
        /// read only reference. An invalid year or month makes the DateOnly constructor throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static DateRangeValue Resolve(DatePeriod period, DateOnly reference,
                                             int year, int month, int quarter)
        {
            DateOnly start;
            int span;
            switch (period)
            {
                case DatePeriod.ThisMonth: start = new DateOnly(reference.Year, reference.Month, 1); span = 1; break;
                case DatePeriod.LastMonth: start = new DateOnly(reference.Year, reference.Month, 1).AddMonths(-1); span = 1; break;
                // (Month - 1) / 3 * 3 + 1 gives the quarter's first month: for August, 7 / 3 * 3 +
                // 1 = 7, so July.
                case DatePeriod.ThisQuarter: start = new DateOnly(reference.Year, (reference.Month - 1) / 3 * 3 + 1, 1); span = 3; break;
                case DatePeriod.LastQuarter: start = new DateOnly(reference.Year, (reference.Month - 1) / 3 * 3 + 1, 1).AddMonths(-3); span = 3; break;
                case DatePeriod.ThisYear: start = new DateOnly(reference.Year, 1, 1); span = 12; break;
                case DatePeriod.LastYear: start = new DateOnly(reference.Year - 1, 1, 1); span = 12; break;
                case DatePeriod.Month: start = new DateOnly(year, month, 1); span = 1; break;
                case DatePeriod.Quarter:
                    if (quarter is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(quarter));
                    start = new DateOnly(year, (quarter - 1) * 3 + 1, 1); span = 3; break;
                case DatePeriod.Year: start = new DateOnly(year, 1, 1); span = 12; break;
                default: throw new ArgumentOutOfRangeException(nameof(period));
            }
            // end is the first day of the span's last month, and the range closes on that month's
            // last day. Example: ThisQuarter in August gives 1 July to 30 September.
            var end = start.AddMonths(span - 1);
            return new DateRangeValue(start,
                new DateOnly(end.Year, end.Month, DateTime.DaysInMonth(end.Year, end.Month)));
        }
    }
}
