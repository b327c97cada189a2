namespace Valtero.Theme.Dates;

/// <summary>
/// The order matches PeriodSelector's labels, whose index is cast to this enum.
/// </summary>
public enum DatePeriod
{
    None,
    ThisMonth,
    LastMonth,
    ThisQuarter,
    LastQuarter,
    ThisYear,
    LastYear,
    Month,
    Quarter,
    Year,
    Custom
}
