/*
 * Declares the row and result records that MainWindow nests for its payment order, bank protocol
 * and bank feedback tables, plus the outcome of an instant payment check. Each list row keeps its
 * source record next to preformatted display strings, and typed sort keys for dates and amounts
 * sit beside the matching text.
 */
using System;
using FinTs.Core;

namespace Finance.Manager
{
    public partial class MainWindow
    {
        private sealed partial record SimulatedSepaPreparedPayment;

        /// <summary>
        /// TurnoverCheckAttempted defaults to false, so callers that never ran the turnover check
        /// can omit it.
        /// </summary>
        private sealed record InstantPaymentVerificationOutcome(
            InstantPaymentTurnoverMatch TurnoverMatch,
            FinTsVopDecoupledAuthorizationState? TerminalBankState,
            bool TimedOut,
            bool TurnoverCheckAttempted = false);

        private sealed record PaymentOrderListRow(
            PaymentOrderRecord Order,
            string OrderNumber,
            DateTimeOffset CreatedSort,
            string CreatedDisplay,
            string TypeDisplay,
            string RecipientDisplay,
            string PurposeDisplay,
            decimal AmountSort,
            string AmountDisplay,
            DateOnly ExecutionSort,
            string ExecutionDisplay,
            string VopDisplay,
            string StatusDisplay,
            DateTimeOffset UpdatedSort,
            string UpdatedDisplay)
        {
            /// <summary>
            /// Only Accepted, AwaitingBankStatus and DebitPending get fixed German labels. Any
            /// other state shows StatusDisplay unchanged, so an Accepted order shows "Von der Bank
            /// angenommen" whatever StatusDisplay holds.
            /// </summary>
            public string TableStatusDisplay => Order.State switch
            {
                PaymentOrderState.Accepted => "Von der Bank angenommen",
                PaymentOrderState.AwaitingBankStatus => "Bankstatus ausstehend",
                PaymentOrderState.DebitPending => "Belastung vorgemerkt",
                _ => StatusDisplay
            };
        }

        /// <summary>
        /// Run keeps the underlying protocol run reachable from the selected row, next to its
        /// display text.
        /// </summary>
        private sealed record BankProtocolListRow(
            BankProtocolRun Run,
            string StatusDisplay,
            DateTimeOffset StartedSort,
            string StartedDisplay,
            string BankDisplay,
            string OperationDisplay,
            string SummaryDisplay,
            string SupportId);

        private sealed partial record BankFeedbackPatternRow(
            string BankDisplay,
            string OperationDisplay,
            string Code,
            string NormalizedText,
            int OccurrenceCount,
            string PatternStateDisplay,
            string LastSeenDisplay,
            int SuccessfulRunsAfterPattern);
    }
}
