/*
 * Creates a confirmation only when the fingerprint the user was shown equals the frozen payment's
 * fingerprint. Later it checks payments against that stored fingerprint. The private constructor
 * makes Confirm the only way to create one.
 */
namespace FinTs.Core;

public sealed class FinTsConfirmedPaymentAuthorization
{
    private FinTsConfirmedPaymentAuthorization(string paymentFingerprint)
    {
        PaymentFingerprint = paymentFingerprint;
    }

    public string PaymentFingerprint { get; }

    public static FinTsConfirmedPaymentAuthorization Confirm(
        FinTsFrozenPaymentEnvelope payment,
        string displayedPaymentFingerprint)
    {
        ArgumentNullException.ThrowIfNull(payment);

        // A blank or whitespace displayed fingerprint throws, as does one that differs from the
        // frozen payment's in any character, including case.
        if (string.IsNullOrWhiteSpace(displayedPaymentFingerprint)
            || !string.Equals(
                payment.Fingerprint,
                displayedPaymentFingerprint,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The displayed payment fingerprint does not match the frozen payment.");
        }

        return new FinTsConfirmedPaymentAuthorization(payment.Fingerprint);
    }

    public bool Matches(FinTsFrozenPaymentEnvelope payment)
    {
        // A null payment returns false rather than throwing.
        return payment is not null
            && string.Equals(
                PaymentFingerprint,
                payment.Fingerprint,
                StringComparison.Ordinal);
    }
}
