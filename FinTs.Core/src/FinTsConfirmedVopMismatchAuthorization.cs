/*
 * Records a user's decision to go ahead after a payee-name mismatch. Confirm checks the displayed
 * fingerprint, checks that the bank parameters allow this, and checks that the displayed
 * evaluation awaits a user decision with NoMatch or CloseMatch and a single result. It also checks
 * that the result's IBAN is the creditor IBAN. It then stores the fingerprint, result code, IBAN
 * and different name. Matches later compares a current evaluation against these, so a changed
 * response no longer matches.
 */
using FinTs.Protocol;

namespace FinTs.Core;

public sealed class FinTsConfirmedVopMismatchAuthorization
{
    private FinTsConfirmedVopMismatchAuthorization(
        string paymentFingerprint,
        FinTsVopResultCode resultCode,
        string creditorIban,
        string differentName)
    {
        PaymentFingerprint = paymentFingerprint;
        ResultCode = resultCode;
        CreditorIban = creditorIban;
        DifferentName = differentName;
    }

    public string PaymentFingerprint { get; }

    public FinTsVopResultCode ResultCode { get; }

    public string CreditorIban { get; }

    public string DifferentName { get; }

    public static FinTsConfirmedVopMismatchAuthorization Confirm(
        FinTsFrozenPaymentEnvelope payment,
        FinTsVopResponseEvaluation displayedEvaluation,
        string displayedPaymentFingerprint)
    {
        ArgumentNullException.ThrowIfNull(payment);
        ArgumentNullException.ThrowIfNull(displayedEvaluation);

        // Fingerprints are compared ordinally, so any difference in case fails.
        if (!string.Equals(
            payment.Fingerprint,
            displayedPaymentFingerprint,
            StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The displayed payment fingerprint does not match the frozen payment.");
        }

        if (!payment.SupportsAuthorizationAfterMismatch)
        {
            throw new InvalidOperationException(
                "The bank parameters do not permit authorization after a payee-name mismatch.");
        }

        // Any other state or result code, or a missing single result, throws.
        if (displayedEvaluation.State != FinTsVopResponseState.UserDecisionRequired
            || displayedEvaluation.OverallResultCode is not
                (FinTsVopResultCode.NoMatch or FinTsVopResultCode.CloseMatch)
            || displayedEvaluation.SingleResult is not { } displayedResult)
        {
            throw new InvalidOperationException(
                "The displayed VoP result is not a confirmable payee-name mismatch.");
        }

        if (!SameIban(displayedResult.Iban, payment.CreditorIban))
        {
            throw new InvalidOperationException(
                "The displayed VoP result belongs to another creditor IBAN.");
        }

        // Reading OverallResultCode.Value here is sound because the check above proved it is
        // NoMatch or CloseMatch.
        return new FinTsConfirmedVopMismatchAuthorization(
            payment.Fingerprint,
            displayedEvaluation.OverallResultCode.Value,
            displayedResult.Iban,
            displayedResult.DifferentName);
    }

    public bool Matches(
        FinTsFrozenPaymentEnvelope payment,
        FinTsVopResponseEvaluation currentEvaluation)
    {
        // Every stored value must still hold: fingerprint, state, result code, IBAN ignoring
        // spaces and case, and the different name compared exactly with case.
        return string.Equals(
                PaymentFingerprint,
                payment.Fingerprint,
                StringComparison.Ordinal)
            && currentEvaluation.State == FinTsVopResponseState.UserDecisionRequired
            && currentEvaluation.OverallResultCode == ResultCode
            && currentEvaluation.SingleResult is { } currentResult
            && SameIban(CreditorIban, currentResult.Iban)
            && string.Equals(
                DifferentName,
                currentResult.DifferentName,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Both IBANs are normalized first, so "de12 34" and "DE1234" count as the same.
    /// </summary>
    private static bool SameIban(string first, string second)
    {
        return string.Equals(
            NormalizeIban(first),
            NormalizeIban(second),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Removes all whitespace, then upper-cases with invariant culture rules.
    /// </summary>
    private static string NormalizeIban(string value)
    {
        return new string(value.Where(character => !char.IsWhiteSpace(character)).ToArray())
            .ToUpperInvariant();
    }
}
