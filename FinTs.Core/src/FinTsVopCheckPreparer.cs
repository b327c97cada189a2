using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>
/// Prepares VoP-check material strictly from immutable dialog metadata and the frozen payment envelope.
/// This class performs no sending, polling, callback handling, or authorization side effect.
/// </summary>
public static class FinTsVopCheckPreparer
{
    private const string SupportedReportFormat = "pain.002.001.10";

    /// <summary>
    /// Prepares the initial HKVPP version 1 request from announced HIVPPS parameters and the frozen payment
    /// envelope. No payee, account, amount, currency, reference, booking date, or message profile is supplied by
    /// the caller. The result is local and creates no authorization or sending side effect.
    /// </summary>
    public static FinTsVopCheckPreparationResult PrepareInitial(FinTsSepaCreditTransferPreparation payment, int segmentNumber)
    {
        ArgumentNullException.ThrowIfNull(payment);
        // Segment numbers start at 1; zero or negative throws.
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);

        // A payment without announced VoP is reported as NotRequired, not as a failure.
        if (!payment.Vop.IsApplicable)
        {
            return new(FinTsVopCheckPreparationStatus.NotRequired, null,
                "Die Bank kündigt für diesen Zahlungsauftrag keine VoP-Prüfung an.");
        }

        var parameters = payment.Vop.CheckParameters;
        // HIVPPS parameters must exist and list this payment's request code; otherwise the check
        // is unsupported.
        if (parameters == null
            || !parameters.RequiredPaymentOrderCodes.Contains(payment.RequestCode))
        {
            return Unsupported($"Die erforderlichen HIVPPS-Parameter fehlen oder passen nicht zu {payment.RequestCode}.");
        }

        var announcedFormat = parameters.PaymentStatusReportDescriptor;
        // Overlong descriptors are rejected before normalising. Only pain.002.001.10 is accepted,
        // compared after normalising.
        if (announcedFormat.Length > 256
            || !string.Equals(NormalizePainDescriptor(announcedFormat), SupportedReportFormat, StringComparison.Ordinal))
        {
            return Unsupported($"Der angekündigte Payment Status Report wird noch nicht unterstützt: {announcedFormat}");
        }

        // The announced descriptor is sent as given, not in its normalised form.
        var request = new FinTsVopCheckRequest(
            segmentNumber,
            [announcedFormat]);
        return new(FinTsVopCheckPreparationStatus.PreparedOffline, request,
            "Initialer HKVPP-v1-Prüfauftrag wurde ausschließlich lokal vorbereitet.");
    }

    private static FinTsVopCheckPreparationResult Unsupported(string reason) =>
        new(FinTsVopCheckPreparationStatus.Unsupported, null, reason);

    /// <summary>
    /// Takes the text from the first "pain." on, drops a trailing ".xsd" and lowercases; e.g.
    /// "urn:iso:std:iso:20022:tech:xsd:pain.002.001.10.xsd" becomes "pain.002.001.10". Returns null
    /// without "pain.", which never equals the supported format.
    /// </summary>
    private static string? NormalizePainDescriptor(string value)
    {
        var painIndex = value.IndexOf("pain.", StringComparison.OrdinalIgnoreCase);
        if (painIndex < 0)
        {
            return null;
        }

        var descriptor = value[painIndex..];
        if (descriptor.EndsWith(".xsd", StringComparison.OrdinalIgnoreCase))
        {
            descriptor = descriptor[..^4];
        }

        return descriptor.ToLowerInvariant();
    }
}
