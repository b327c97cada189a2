/*
 * Records that carry a counterparty report: single bookings, monthly sums, per-counterparty groups
 * with derived figures, and one direction's overall total. Display properties format dates in the
 * current culture and amounts with two decimals followed by the currency code. TopFiveShare takes
 * the first five groups in list order, so Groups must already be sorted by amount for it to mean
 * the largest five.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Finance.Manager;

/// <summary>Eine einzelne Buchung innerhalb einer Gegenpartei.</summary>
public sealed record CounterpartyReportBooking(
    DateOnly Date,
    string Purpose,
    string AccountName,
    decimal Amount,
    string Currency)
{
    public string DateDisplay   => Date.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture);
    public string AmountDisplay => $"{Amount:N2} {Currency}";
}

/// <summary>Summe einer Gegenpartei in einem einzelnen Monat.</summary>
public sealed record CounterpartyReportMonth(
    DateOnly Month,
    decimal Amount,
    string Currency)
{
    public string MonthDisplay => Month.ToString("MMM yy", System.Globalization.CultureInfo.CurrentCulture);
}

/// <summary>Bündelt alle Buchungen einer Gegenpartei plus berechnete Kennzahlen.</summary>
public sealed record CounterpartyReportGroup(
    string Name,
    int BookingCount,
    decimal Amount,
    decimal Share,        // Anteil am Gesamttotal (0.0 - 1.0)
    string Currency,
    DateOnly LastBooking,
    string MainCategory,
    IReadOnlyList<CounterpartyReportMonth> Months,
    IReadOnlyList<CounterpartyReportBooking> Bookings)
{
    /// <summary>
    /// Returns 0 when there are no bookings to avoid dividing by zero; for example, 300 over 4
    /// bookings gives 75.
    /// </summary>
    public decimal    Average           => BookingCount == 0 ? 0 : Amount / BookingCount;
    public string     BookingCountDisplay => BookingCount == 1
        ? "1 Buchung"
        : $"{BookingCount:N0} Buchungen";
    public string     AmountDisplay     => $"{Amount:N2} {Currency}";
    public string     AverageDisplay    => $"{Average:N2} {Currency}";
    /// <summary>
    /// Share is a fraction, so 0.125 shows as 12.5 percent in the current culture's format.
    /// </summary>
    public string     ShareDisplay      => $"{Share:P1}";
    public string     LastBookingDisplay => LastBooking.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture);
}

/// <summary>Hauptergebnis des Reports fuer eine Richtung (Ausgaben ODER Einnahmen).</summary>
public sealed record CounterpartyReport(
    CounterpartyReportDirection Direction,
    string Currency,
    decimal Total,
    IReadOnlyList<CounterpartyReportGroup> Groups)
{
    /// <summary>
    /// Returns 0 when Total is zero instead of dividing; for example, first five summing to 900 of
    /// 1000 gives 0.9.
    /// </summary>
    public decimal TopFiveShare =>
        Total == 0
            ? 0
            : Groups.Take(5).Sum(group => group.Amount) / Total;
}
