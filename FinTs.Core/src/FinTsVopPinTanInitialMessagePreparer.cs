using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>
/// Bildet einen bereits gesicherten Zahlungsauftrag in die erste Businesssegmentgruppe einer
/// PIN/TAN-Dialognachricht ab.
/// </summary>
/// <remarks>
/// Die Segmentnummern sind deterministisch, nachrichtenlokal und beginnen bei 3.
/// </remarks>
/// <param name="PaymentFingerprint">Fingerprint des gesicherten Zahlungsauftrags.</param>
/// <param name="VopRequest">HKVPA ohne endgültige Abfolge- oder Nachweisangaben.</param>
/// <param name="PaymentRequest">Byte-exakt gebundener Zahlungsauftrag.</param>
/// <param name="TanRequest">HKTAN-Prozess 4 für den Zahlungsauftragssegmentcode.</param>
/// <param name="BusinessSegments">Serialisierte Abschnitte in sicherheitskritischer Reihenfolge.</param>
public sealed record FinTsVopPinTanInitialMessagePreparation(
    string PaymentFingerprint,
    FinTsVopCheckRequest VopRequest,
    FinTsSepaCreditTransferRequest PaymentRequest,
    FinTsTanRequest TanRequest,
    IReadOnlyList<FinTsEncodedSegment> BusinessSegments);

/// <summary>
/// Erzeugt die HKVPA-/Zahlungsauftrags-/HKTAN-Gruppe einer FinTS-PIN/TAN-Erstnachricht.
/// </summary>
public static class FinTsVopPinTanInitialMessagePreparer
{
    /// <summary>
    /// Builds the first group: HKVPA check at 3, payment at 4, process 4 HKTAN at 5. The order is
    /// part of the contract described for BusinessSegments.
    /// </summary>
    public static FinTsVopPinTanInitialMessagePreparation Prepare(
        FinTsFrozenPaymentEnvelope payment,
        int hitansVersion)
    {
        const int firstLocalBusinessSegmentNumber = 3;
        ArgumentNullException.ThrowIfNull(payment);
        // Only HITANS versions 6 and 7 are accepted; anything else throws before any segment is
        // built.
        if (hitansVersion is < 6 or > 7)
        {
            throw new ArgumentOutOfRangeException(
                nameof(hitansVersion),
                "The local VoP PIN/TAN plan supports HITANS v6 or v7.");
        }

        // The check request lists only the envelope's status report descriptor, so the bank
        // answers for that format alone.
        FinTsVopCheckRequest vopRequest = new(
            segmentNumber: firstLocalBusinessSegmentNumber,
            supportedPaymentStatusReportDescriptors: [payment.StatusReportDescriptor]);

        FinTsSepaCreditTransferRequest paymentRequest = payment.CreatePaymentRequest(
            firstLocalBusinessSegmentNumber + 1);

        // The order segment code is the payment's request code, which ties the TAN challenge to
        // the payment segment in the same message.
        FinTsTanRequest tanRequest = new(
            segmentNumber: firstLocalBusinessSegmentNumber + 2,
            segmentVersion: hitansVersion,
            process: FinTsTanProcess.Step4,
            orderSegmentCode: payment.RequestCode);

        FinTsEncodedSegment[] segments =
        [
            FinTsVopCheckRequestCodec.Encode(vopRequest),
            FinTsSepaCreditTransferRequestCodec.Encode(paymentRequest),
            FinTsTanRequestCodec.Encode(tanRequest)
        ];

        return new FinTsVopPinTanInitialMessagePreparation(
            payment.Fingerprint,
            vopRequest,
            paymentRequest,
            tanRequest,
            segments);
    }
}
