/*
 * Decides whether the first decoupled status request (HKTAN process S) may be built for a frozen
 * payment after Verification of Payee (VoP) evaluation, and returns an outcome with a reason.
 * Checks run in a fixed order: a decoupled TAN method, the evaluated VoP next action, a process-4
 * challenge, the bank's waiting time and then manual confirmation. Only after all of them pass is
 * the request built by an SCA session. Every outcome carries the payment fingerprint, and an
 * InvalidOperationException from the session becomes Blocked.
 */
using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>
/// Nach Übermittlung des VoP-HKTAN-Prozesses 4 ist nur noch dessen entkoppelter Statusabfrageprozess
/// bankseitig zulässig. Diese Klasse bereitet aus der geprüften VoP-Entscheidung und der zugehörigen
/// HITAN-Prozess-4-Challenge die erste <c>HKTAN</c>-Prozess-<c>S</c>-Statusabfrage vor.
/// </summary>
public static class FinTsVopDecoupledStatusPreparer
{
    /// <summary>
    /// Bereitet die erste Statusabfrage erst nach einer von der Bank bestätigten VoP-Challenge vor.
    /// Die frühestmögliche Zeit ergibt sich aus der Challenge und ihrem Empfangszeitpunkt.
    /// </summary>
    public static FinTsVopDecoupledStatusPreparation PrepareFirstStatusRequest(
        FinTsFrozenPaymentEnvelope payment,
        FinTsVopReturnCodeEvaluation control,
        FinTsTanResponse? challenge,
        FinTsTanMethodCapability tanMethod,
        DateTimeOffset challengeReceivedAt,
        DateTimeOffset now,
        bool userConfirmedBankingApp,
        int segmentNumber = 3)
    {
        ArgumentNullException.ThrowIfNull(payment);
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(tanMethod);
        // A segment number of zero or below throws before any other check, so it is rejected even
        // for non-decoupled methods.
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);

        if (!tanMethod.IsDecoupled)
        {
            return Result(FinTsVopDecoupledStatusPreparationStatus.NotApplicable, payment, null, null,
                "Das ausgewählte TAN-Verfahren ist nicht entkoppelt.");
        }

        // Every next action other than SubmitTanResponseOnly blocks; only the resubmission case
        // gets its own reason.
        if (control.NextAction != FinTsVopNextAction.SubmitTanResponseOnly)
        {
            return Result(FinTsVopDecoupledStatusPreparationStatus.Blocked, payment, null, null,
                control.NextAction == FinTsVopNextAction.ResubmitPaymentWithVopAuthorizationAndNewChallenge
                    ? "Zuerst müssen HKVPA, der gebundene Zahlungsauftrag und ein neuer HKTAN-Prozess 4 übermittelt werden; Prozess S ist erst nach der neuen HITAN-Antwort zulässig."
                    : "Der ausgewertete VoP-Zustand erlaubt noch keine entkoppelte HKTAN-Statusabfrage.");
        }

        // This pattern rejects both a null challenge and a challenge from any process other than
        // Step4.
        if (challenge is not { Process: FinTsTanProcess.Step4 })
        {
            return Result(FinTsVopDecoupledStatusPreparationStatus.Blocked, payment, null, null,
                "Für HKTAN-Prozess S fehlt die zugehörige HITAN-Prozess-4-Challenge.");
        }

        // Die SCA-Sitzung übernimmt die Challenge und liefert den frühestmöglichen Zeitpunkt der Statusabfrage.
        try
        {
            var session = new FinTsScaSession(tanMethod);
            session.ApplyChallenge(challenge, challengeReceivedAt);

            var earliestRequestAt = session.NextStatusRequestAt;
            // A null earliest time means no wait; with earliest 10:00:05 and now 10:00:03 the
            // result is AwaitingEarliestRequest, while now equal to earliest proceeds.
            if (earliestRequestAt is { } earliest && now < earliest)
            {
                return Result(FinTsVopDecoupledStatusPreparationStatus.AwaitingEarliestRequest, payment,
                    earliest, null,
                    "Die von der Bank vorgegebene Wartezeit vor der ersten Statusabfrage ist noch nicht abgelaufen.");
            }

            var parameters = tanMethod.DecoupledParameters!;
            // Automatic requests count as disallowed when the flag is false or null; if manual
            // confirmation is not explicitly allowed, the code falls through to
            // PrepareStatusRequest, which still receives the confirmation flag.
            if (parameters.AutomaticStatusRequestsAllowed != true && parameters.ManualConfirmationAllowed == true && !userConfirmedBankingApp)
            {
                return Result(FinTsVopDecoupledStatusPreparationStatus.ManualConfirmationRequired, payment,
                    earliestRequestAt, null,
                    "Die Bank erlaubt keine automatische Statusabfrage; der Benutzer muss die Freigabe in der Banking-App zuerst ausdrücklich bestätigen.");
            }

            var request = session.PrepareStatusRequest(segmentNumber, now, userConfirmedBankingApp);
            return Result(FinTsVopDecoupledStatusPreparationStatus.Prepared, payment,
                earliestRequestAt, request,
                "Ein gebundener HKTAN-Prozess-S-Statusauftrag wurde lokal vorbereitet.");
        }
        catch (InvalidOperationException ex)
        {
            // Fehler bleiben fail-closed: Es entsteht kein HKTAN-Prozess-S-Auftrag.
            return Result(FinTsVopDecoupledStatusPreparationStatus.Blocked, payment, null, null, ex.Message);
        }
    }

    /// <summary>
    /// The request is encoded only when present, so EncodedStatusRequest is null exactly when
    /// StatusRequest is null.
    /// </summary>
    private static FinTsVopDecoupledStatusPreparation Result(
        FinTsVopDecoupledStatusPreparationStatus status,
        FinTsFrozenPaymentEnvelope payment,
        DateTimeOffset? earliestRequestAt,
        FinTsTanRequest? request,
        string reason) => new(
            status,
            payment.Fingerprint,
            earliestRequestAt,
            request,
            request is null ? null : FinTsTanRequestCodec.Encode(request),
            reason);
}

/// <summary>Ergebnistyp der entkoppelten VoP-Statusabfrage.</summary>
public sealed record FinTsVopDecoupledStatusPreparation(
    FinTsVopDecoupledStatusPreparationStatus Status,
    string PaymentFingerprint,
    DateTimeOffset? EarliestRequestAt,
    FinTsTanRequest? StatusRequest,
    FinTsEncodedSegment? EncodedStatusRequest,
    string Reason)
{
    public bool IsPrepared => Status == FinTsVopDecoupledStatusPreparationStatus.Prepared;
}

/// <summary>Bankseitige Statusabfrage ist noch nicht, erst manuell oder bereits vorbereitet zulässig.</summary>
public enum FinTsVopDecoupledStatusPreparationStatus
{
    /// <summary>
    /// NotApplicable is the zero value and therefore the enum's default.
    /// </summary>
    NotApplicable = 0,
    Blocked,
    AwaitingEarliestRequest,
    ManualConfirmationRequired,
    Prepared,
}
