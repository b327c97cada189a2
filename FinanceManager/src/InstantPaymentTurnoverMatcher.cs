/*
 * Decides whether an instant payment order shows up among the account's stored turnovers. Evaluate
 * normalizes the order's end-to-end ID, remittance text and creditor IBAN once. It then narrows
 * the transactions through successive filters on account, debit direction, non-reversal, amount,
 * currency, a date window, payment reference and partner IBAN. The number of surviving
 * transactions selects the result status, and a single match also reports whether its booking is
 * still pending.
 */
using FinTs.Core;

namespace Finance.Manager;

public sealed record InstantPaymentTurnoverMatch(
    InstantPaymentTurnoverMatchStatus Status,
    StoredTransaction? Transaction = null);

public static class InstantPaymentTurnoverMatcher
{
    public static InstantPaymentTurnoverMatch Evaluate(
        PaymentOrderRecord order,
        long sourceAccountId,
        IEnumerable<StoredTransaction> transactions)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(transactions);

        var endToEndId = NormalizeReference(order.EndToEndId);
        var remittance = Normalize(order.RemittanceInformation);
        var creditorIban = NormalizeIban(order.CreditorIban);

        var candidates = transactions
            .Where(transaction => transaction.AccountId == sourceAccountId)
            .Where(transaction => transaction.CreditDebitIndicator == FinTsCreditDebitIndicator.Debit)
            .Where(transaction => !transaction.IsReversal)
            .Where(transaction => transaction.Amount is { } amount
                && Math.Abs(amount) == Math.Abs(order.Amount))
            .Where(transaction => string.Equals(
                transaction.Currency,
                order.Currency,
                StringComparison.OrdinalIgnoreCase))
            .Where(transaction => IsDateCandidate(transaction, order.ProcessingDate))
            .Where(transaction => HasMatchingPaymentReference(transaction, endToEndId, remittance))
            .Where(transaction => IsCompatiblePartner(transaction, creditorIban))
            .ToArray();

        // No survivor gives NotFound, and more than one gives Ambiguous with no transaction
        // attached, because only a unique match is reported.
        if (candidates.Length == 0)
        {
            return new InstantPaymentTurnoverMatch(
                InstantPaymentTurnoverMatchStatus.NotFound);
        }

        if (candidates.Length != 1)
        {
            return new InstantPaymentTurnoverMatch(
                InstantPaymentTurnoverMatchStatus.Ambiguous);
        }

        var transaction = candidates[0];

        // Any booking status other than Pending is reported as BookedDebit.
        return transaction.Status == FinTsCamtBookingStatus.Pending
            ? new InstantPaymentTurnoverMatch(
                InstantPaymentTurnoverMatchStatus.PendingDebit,
                transaction)
            : new InstantPaymentTurnoverMatch(
                InstantPaymentTurnoverMatchStatus.BookedDebit,
                transaction);
    }

    private static bool HasMatchingPaymentReference(
        StoredTransaction transaction,
        string endToEndId,
        string remittance)
    {
        var camtEndToEndId = NormalizeReference(transaction.EndToEndId);

        // End-to-end IDs decide the match only when both sides have one. Otherwise the order's
        // remittance text must be non-empty and equal to the transaction's after normalization.
        if (endToEndId.Length > 0 && camtEndToEndId.Length > 0)
        {
            return string.Equals(
                camtEndToEndId,
                endToEndId,
                StringComparison.Ordinal);
        }

        return remittance.Length > 0
               && string.Equals(
                   Normalize(transaction.RemittanceInformation),
                   remittance,
                   StringComparison.Ordinal);
    }

    private static bool IsCompatiblePartner(
        StoredTransaction transaction,
        string creditorIban)
    {
        var partnerIban = NormalizeIban(transaction.PartnerIban);

        // A missing IBAN on either side does not exclude the transaction; only two present IBANs
        // that differ do.
        return partnerIban.Length == 0
               || creditorIban.Length == 0
               || string.Equals(
                   partnerIban,
                   creditorIban,
                   StringComparison.Ordinal);
    }

    private static bool IsDateCandidate(
        StoredTransaction transaction,
        DateOnly processingDate)
    {
        // Accepts effective dates from one day before to one day after the processing date,
        // inclusive, which is three days in all. A transaction without an effective date never
        // matches.
        return transaction.EffectiveDate is { } date
               && date >= processingDate.AddDays(-1)
               && date <= processingDate.AddDays(1);
    }

    private static string Normalize(string? value)
    {
        // Splitting with null separators breaks on any whitespace and drops empty pieces, so '  ab
        // cd ' becomes 'AB CD'.
        return string.Join(
                ' ',
                (value ?? string.Empty)
                .Trim()
                .Split(
                    (char[]?)null,
                    StringSplitOptions.RemoveEmptyEntries))
            .ToUpperInvariant();
    }

    private static string NormalizeReference(string? value)
    {
        var normalized = Normalize(value);

        // Placeholder values for a missing reference normalize to empty, so matching falls through
        // to the remittance comparison.
        return normalized is "NOTPROVIDED" or "NOT PROVIDED" or "—"
            ? string.Empty
            : normalized;
    }

    private static string NormalizeIban(string? value)
    {
        // Keeps only letters and digits, dropping spaces and punctuation, so 'de12 34-56' becomes
        // 'DE123456'.
        return new string((value ?? string.Empty)
                .Where(char.IsLetterOrDigit)
                .ToArray())
            .ToUpperInvariant();
    }
}
