/*
 * Turns the already evaluated VoP return code state into the business segments of a local
 * follow-up message, or into a status that needs no segments. Prepare picks a builder from
 * control.NextAction. The Require helpers check the authorization and the TAN challenge and throw
 * InvalidOperationException on any mismatch. Prepare catches that exception and returns a Blocked
 * result instead. Every result carries the payment fingerprint. Segments are numbered per message
 * from 3 in the order HKVPA, payment order, HKTAN.
 */
using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>
/// Bildet eine bereits statisch geprüfte VoP-/TAN-Antwort in eine lokale Folgenachricht
/// mit deterministischen Segmentnummern ab.
/// </summary>
/// <remarks>
/// Der Vorbereiter sendet keine Nachrichten und ist nicht an eine bestimmte Institutsumgebung
/// gebunden. Er verändert den gesicherten Zahlungsauftrag nicht und vergibt für die lokal
/// zusammengestellten Abschnitte deterministische Segmentnummern ab 3. Senden, Challenge/TAN-Eingabe,
/// Statuspolling und Nachrichtensignatur bleiben bewusst getrennte Stufen. Die Payloads enthalten
/// keine TAN.
/// </remarks>
public static class FinTsVopPinTanFollowUpMessagePreparer
{
    /// <summary>
    /// Only payment, control and tanMethod are mandatory. authorization and challenge are nullable
    /// because each is read only in the branches that need it; a branch that needs a missing one
    /// ends up Blocked rather than throwing.
    /// </summary>
    public static FinTsVopPinTanFollowUpMessagePreparation Prepare(
        FinTsFrozenPaymentEnvelope payment,
        FinTsVopReturnCodeEvaluation control,
        FinTsVopContinuationPreparation? authorization,
        FinTsTanResponse? challenge,
        FinTsTanMethodCapability tanMethod)
    {
        ArgumentNullException.ThrowIfNull(payment);
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(tanMethod);

        // Any InvalidOperationException raised while a switch arm runs becomes a Blocked result
        // carrying the exception message. The null checks above sit outside the try, so a null
        // payment, control or tanMethod still throws to the caller.
        try
        {
            // Arguments are evaluated left to right. In the first arm, if both the authorization
            // and the challenge are unusable, the Blocked reason reports the authorization
            // problem. For SubmitTanResponseOnly, a decoupled method only gets a status and no
            // segments, while other methods get a single HKTAN process 2 and no HKVPA. Any
            // NextAction value not listed here is Blocked.
            return control.NextAction switch
            {
                FinTsVopNextAction.SubmitVopAuthorizationAndTan => PrepareSegments(
                    payment,
                    RequireAuthorization(payment, authorization),
                    RequireTanRequest(challenge, tanMethod),
                    "HKVPA und HKTAN-Prozess 2 wurden lokal als Folgenachricht zusammengestellt."),
                FinTsVopNextAction.SubmitTanResponseOnly => tanMethod.IsDecoupled
                    ? PrepareDecoupledStatus(payment, challenge, tanMethod)
                    : PrepareSegments(
                        payment,
                        null,
                        RequireTanRequest(challenge, tanMethod),
                        "Nach Rückmeldung 3091 enthält die lokale Folgenachricht ausschließlich HKTAN-Prozess 2."),
                FinTsVopNextAction.SubmitVopAuthorization => PrepareScaExemptExecution(
                    payment,
                    RequireAuthorization(payment, authorization),
                    tanMethod,
                    "Nach Rückmeldung 3076 enthält die Folgenachricht HKVPA, den unverändert gebundenen Zahlungsauftrag und HKTAN-Prozess 4; eine TAN-Eingabe entfällt."),
                FinTsVopNextAction.ResubmitPaymentWithVopAuthorizationAndNewChallenge => PrepareResubmission(
                    payment,
                    RequireAuthorization(payment, authorization),
                    tanMethod),
                FinTsVopNextAction.AwaitBankCompletion => new FinTsVopPinTanFollowUpMessagePreparation(
                    FinTsVopPinTanFollowUpStatus.NoBusinessSegmentsRequired,
                    payment.Fingerprint,
                    null,
                    null,
                    null,
                    [],
                    "3091 und 3076 machen sowohl HKVPA als auch eine HKTAN-Antwort entbehrlich."),
                _ => Blocked(payment, "Der ausgewertete VoP-Zustand erlaubt keine lokale Autorisierungsfolgenachricht.")
            };
        }
        catch (InvalidOperationException exception)
        {
            // The fingerprint is kept even on failure, so the caller can still match the result to
            // its payment.
            return Blocked(payment, exception.Message);
        }
    }

    /// <summary>
    /// Returns the prepared HKVPA only if the continuation reached AuthorizationPrepared, actually
    /// holds a request, and belongs to this exact payment. The fingerprints must be equal under
    /// case-sensitive ordinal comparison.
    /// </summary>
    private static FinTsVopAuthorizationRequest RequireAuthorization(
        FinTsFrozenPaymentEnvelope payment,
        FinTsVopContinuationPreparation? authorization)
    {
        // The property pattern also rejects a null authorization, so the fingerprint comparison
        // below never dereferences null.
        if (authorization is
            {
                Status: FinTsVopContinuationStatus.AuthorizationPrepared,
                AuthorizationRequest: { } request
            } &&
            string.Equals(
                authorization.PaymentFingerprint,
                payment.Fingerprint,
                StringComparison.Ordinal))
        {
            return request;
        }

        throw new InvalidOperationException(
            "Die lokale Folgenachricht benötigt ein zum Zahlungsauftrag gebundenes HKVPA.");
    }

    /// <summary>
    /// Builds the process 2 answer to an earlier HITAN process 4 challenge. The challenge must use
    /// the same segment version as the selected TAN method and must carry a non-blank order
    /// reference. For example, a version 7 challenge against HitansVersion 6 throws and the result
    /// is Blocked.
    /// </summary>
    private static FinTsTanRequest RequireTanRequest(
        FinTsTanResponse? challenge,
        FinTsTanMethodCapability tanMethod)
    {
        // Decoupled methods are refused here. Prepare routes them to PrepareDecoupledStatus before
        // this check is reached, but the first switch arm can still hit it.
        if (tanMethod.IsDecoupled)
        {
            throw new InvalidOperationException(
                "Ein entkoppeltes TAN-Verfahren benötigt einen eigenen HKTAN-Statusablauf und keine Prozess-2-Antwort.");
        }

        if (challenge is null ||
            challenge.SegmentVersion != tanMethod.HitansVersion ||
            challenge.Process != FinTsTanProcess.Step4 ||
            string.IsNullOrWhiteSpace(challenge.OrderReference))
        {
            throw new InvalidOperationException(
                "Für HKTAN-Prozess 2 fehlt eine passende HITAN-Prozess-4-Challenge mit Auftragsreferenz.");
        }

        // The segment number 1 is a placeholder. PrepareSegments rebuilds the request with its
        // real position in the message.
        return new FinTsTanRequest(
            segmentNumber: 1,
            segmentVersion: tanMethod.HitansVersion,
            process: FinTsTanProcess.Step2,
            orderReference: challenge.OrderReference,
            notLastTan: false);
    }

    /// <summary>
    /// Applies the same challenge checks as RequireTanRequest but produces no segments. It only
    /// reports that release has to be polled separately, and it fails with its own message when the
    /// checks do not pass.
    /// </summary>
    private static FinTsVopPinTanFollowUpMessagePreparation PrepareDecoupledStatus(
        FinTsFrozenPaymentEnvelope payment,
        FinTsTanResponse? challenge,
        FinTsTanMethodCapability tanMethod)
    {
        if (challenge is null ||
            challenge.SegmentVersion != tanMethod.HitansVersion ||
            challenge.Process != FinTsTanProcess.Step4 ||
            string.IsNullOrWhiteSpace(challenge.OrderReference))
        {
            throw new InvalidOperationException(
                "Für den entkoppelten Statusablauf fehlt eine passende HITAN-Prozess-4-Challenge mit Auftragsreferenz.");
        }

        return new FinTsVopPinTanFollowUpMessagePreparation(
            FinTsVopPinTanFollowUpStatus.AwaitingDecoupledStatus,
            payment.Fingerprint,
            null,
            null,
            null,
            [],
            "Nach Rückmeldung 3091 wird bei diesem entkoppelten TAN-Verfahren keine Prozess-2-Antwort erzeugt; die Freigabe wird über HKTAN-Prozess S abgefragt.");
    }

    /// <summary>
    /// Numbers the optional segments consecutively from 3. With both an authorization and a TAN
    /// request, HKVPA gets 3 and HKTAN gets 4. With only a TAN request, as after 3091, HKTAN gets
    /// 3. The capacity of 2 matches the at most two segments added here.
    /// </summary>
    private static FinTsVopPinTanFollowUpMessagePreparation PrepareSegments(
        FinTsFrozenPaymentEnvelope payment,
        FinTsVopAuthorizationRequest? authorization,
        FinTsTanRequest? tanRequest,
        string reason)
    {
        const int firstLocalDialogSegmentNumber = 3;
        int segmentNumber = firstLocalDialogSegmentNumber;
        List<FinTsEncodedSegment> segments = new(capacity: 2);

        FinTsVopAuthorizationRequest? preparedAuthorization = null;
        FinTsTanRequest? preparedTanRequest = null;
        if (authorization is not null)
        {
            // The post-increment gives HKVPA the current number and moves the counter on for a
            // following HKTAN.
            preparedAuthorization = new FinTsVopAuthorizationRequest(
                segmentNumber++,
                authorization.VopId);
            segments.Add(FinTsVopAuthorizationRequestCodec.Encode(preparedAuthorization));
        }

        if (tanRequest is not null)
        {
            // Rebuilds the request field by field, so the only value that differs from the
            // incoming request is the segment number.
            preparedTanRequest = new FinTsTanRequest(
                segmentNumber: segmentNumber,
                segmentVersion: tanRequest.SegmentVersion,
                process: tanRequest.Process,
                orderSegmentCode: tanRequest.OrderSegmentCode,
                orderHash: tanRequest.OrderHash,
                orderReference: tanRequest.OrderReference,
                notLastTan: tanRequest.NotLastTan,
                cancellation: tanRequest.Cancellation,
                challengeClass: tanRequest.ChallengeClass,
                challengeClassParameters: tanRequest.ChallengeClassParameters,
                tanMediumName: tanRequest.TanMediumName);
            segments.Add(FinTsTanRequestCodec.Encode(preparedTanRequest));
        }

        // The payment slot stays null because this path does not resend the payment order.
        return new FinTsVopPinTanFollowUpMessagePreparation(
            FinTsVopPinTanFollowUpStatus.Prepared,
            payment.Fingerprint,
            preparedAuthorization,
            null,
            preparedTanRequest,
            segments,
            reason);
    }

    /// <summary>
    /// Resends the frozen payment with HKVPA and a fresh HKTAN process 4, so the bank can issue a
    /// new challenge. The numbers are fixed: HKVPA is 3, the payment order is 4 and HKTAN is 5. The
    /// array order matches them.
    /// </summary>
    private static FinTsVopPinTanFollowUpMessagePreparation PrepareResubmission(
        FinTsFrozenPaymentEnvelope payment,
        FinTsVopAuthorizationRequest authorization,
        FinTsTanMethodCapability tanMethod)
    {
        const int firstLocalDialogSegmentNumber = 3;
        FinTsVopAuthorizationRequest preparedAuthorization = new(
            firstLocalDialogSegmentNumber,
            authorization.VopId);
        // The payment request is created from the frozen envelope at position 4, directly after
        // HKVPA.
        FinTsSepaCreditTransferRequest preparedPayment = payment.CreatePaymentRequest(
            firstLocalDialogSegmentNumber + 1);
        // The HKTAN references the payment by its segment code, which ties the new challenge to
        // that order.
        FinTsTanRequest preparedTanRequest = new FinTsTanRequest(
            segmentNumber: firstLocalDialogSegmentNumber + 2,
            segmentVersion: tanMethod.HitansVersion,
            process: FinTsTanProcess.Step4,
            orderSegmentCode: payment.RequestCode);

        FinTsEncodedSegment[] segments =
        [
            FinTsVopAuthorizationRequestCodec.Encode(preparedAuthorization),
            FinTsSepaCreditTransferRequestCodec.Encode(preparedPayment),
            FinTsTanRequestCodec.Encode(preparedTanRequest)
        ];

        return new FinTsVopPinTanFollowUpMessagePreparation(
            FinTsVopPinTanFollowUpStatus.Prepared,
            payment.Fingerprint,
            preparedAuthorization,
            preparedPayment,
            preparedTanRequest,
            segments,
            $"HKVPA, der unveränderte {payment.RequestCode} und ein neuer HKTAN-Challengeauftrag wurden lokal zusammengestellt.");
    }

    /// <summary>
    /// Builds exactly the same three segments with the same numbers 3, 4 and 5 as
    /// PrepareResubmission. It differs only in taking its reason from the caller.
    /// </summary>
    private static FinTsVopPinTanFollowUpMessagePreparation PrepareScaExemptExecution(
        FinTsFrozenPaymentEnvelope payment,
        FinTsVopAuthorizationRequest authorization,
        FinTsTanMethodCapability tanMethod,
        string reason)
    {
        const int firstLocalDialogSegmentNumber = 3;
        FinTsVopAuthorizationRequest preparedAuthorization = new(
            firstLocalDialogSegmentNumber,
            authorization.VopId);
        FinTsSepaCreditTransferRequest preparedPayment = payment.CreatePaymentRequest(
            firstLocalDialogSegmentNumber + 1);
        FinTsTanRequest preparedTanRequest = new FinTsTanRequest(
            segmentNumber: firstLocalDialogSegmentNumber + 2,
            segmentVersion: tanMethod.HitansVersion,
            process: FinTsTanProcess.Step4,
            orderSegmentCode: payment.RequestCode);

        FinTsEncodedSegment[] segments =
        [
            FinTsVopAuthorizationRequestCodec.Encode(preparedAuthorization),
            FinTsSepaCreditTransferRequestCodec.Encode(preparedPayment),
            FinTsTanRequestCodec.Encode(preparedTanRequest)
        ];

        return new FinTsVopPinTanFollowUpMessagePreparation(
            FinTsVopPinTanFollowUpStatus.Prepared,
            payment.Fingerprint,
            preparedAuthorization,
            preparedPayment,
            preparedTanRequest,
            segments,
            reason);
    }

    /// <summary>
    /// A blocked result has no request objects and an empty segment list, so a caller that sends
    /// BusinessSegments has nothing to transmit.
    /// </summary>
    private static FinTsVopPinTanFollowUpMessagePreparation Blocked(
        FinTsFrozenPaymentEnvelope payment,
        string reason)
    {
        return new FinTsVopPinTanFollowUpMessagePreparation(
            FinTsVopPinTanFollowUpStatus.Blocked,
            payment.Fingerprint,
            null,
            null,
            null,
            [],
            reason);
    }
}
