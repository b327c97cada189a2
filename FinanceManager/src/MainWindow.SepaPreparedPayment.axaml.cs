/*
 * Declares record types nested in the main window: one for a day's transactions with its
 * closing-balance display, and two that bundle a prepared SEPA transfer. The transaction group
 * also turns a booking date into a relative label. The simulated variant carries the destination
 * account, a payment order record and an instant flag. The other variant carries the bank profile,
 * the payment and TAN method capabilities, the frozen payment envelope and the processing date.
 */
using System.Globalization;
using System.Net.Http.Headers;
using FinDS.Core;
using FinTs.Client;
using FinTs.Core;
using FinTs.Protocol;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Finance.Manager;

public partial class MainWindow : Window
{
    /// <summary>Buchungen eines Tages mit datumsbezogenem Kontostand am Tagesende.</summary>
    private sealed partial record TransactionDayGroup(
        string DateDisplay,
        string CountDisplay,
        string ChangeDisplay,
        IBrush ChangeBrush,
        string ClosingBalanceDisplay,
        bool HasClosingBalance,
        IReadOnlyList<TransactionListRow> Entries)
    {
        /// <summary>
        /// A null date gets the no-booking-date label. Today and yesterday get relative labels. Any
        /// other date is formatted as day, month and four-digit year, separated by dots.
        /// </summary>
        private static string FormatGroupDate(DateOnly? date)
        {
            if (date is null)
            {
                return "Ohne Buchungsdatum";
            }

            // Today is read from the local clock on every call, so labels follow the machine's
            // time zone and change at local midnight.
            var today = DateOnly.FromDateTime(DateTime.Now);
            if (date == today)
            {
                return "Heute";
            }

            if (date == today.AddDays(-1))
            {
                return "Gestern";
            }

            return date.Value.ToString("dd.MM.yyyy", CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// Holds together the resolved inputs needed to send one transfer, along with its processing
    /// date.
    /// </summary>
    private sealed record SepaPreparedPayment(
        SepaSourceAccountOption Source,
        FinTsBankAccessProfile Profile,
        FinTsPaymentCapability Capability,
        FinTsTanMethodCapability TanMethod,
        FinTsNormalizedSepaCreditTransfer Transfer,
        FinTsFrozenPaymentEnvelope Payment,
        DateOnly ProcessingDate);

    private sealed partial record SimulatedSepaPreparedPayment(
        SepaSourceAccountOption Source,
        SepaDestinationAccountOption Destination,
        FinTsNormalizedSepaCreditTransfer Transfer,
        PaymentOrderRecord Order,
        bool Instant);
}
