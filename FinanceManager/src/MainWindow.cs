/*
 * Handles the later steps of a SEPA payment in the main window: it continues a photoTAN or pushTAN
 * authorization through a modal BankScaWindow, reloads account turnover to judge an instant
 * payment, and fills the completion screen. In both TAN continuations, every bank call is followed
 * by PersistReservedPaymentProfileAsync, so the stored profile's next signature id is never saved
 * below the reserved value. Order progress is recorded through UpdateSepaAuthorizationOrderAsync
 * or UpdateActivePaymentOrderAsync. The latter keys on _activeSepaPaymentOrderId, where 0 means
 * there is no order and the update is skipped. When the user cancels or a dialog times out, the
 * order is marked OutcomeUnknown rather than failed, because closing the client dialog does not
 * revoke a bank order.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using FinTs.Client;
using FinTs.Core;
using FinTs.Protocol;

namespace Finance.Manager;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows the bank's challenge text and image in a non-decoupled dialog with a three-minute
    /// limit, then either cancels the continuation or submits the entered TAN once. The busy panel
    /// is only touched when basketOrderId is null; with a basket order id, it is left as the caller
    /// set it. Both outcomes persist the profile against reservedProfile before returning the bank
    /// result.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> ContinueSepaPhotoTanAsync(
        FinTsKnownAccessProbe probe,
        FinTsKnownAccessProbeResult initialResult,
        FinTsTanContinuation continuation,
        char[] pin,
        SepaPreparedPayment payment,
        TanMethodOption method,
        FinTsBankAccessProfile reservedProfile,
        long? basketOrderId = null)
    {
        // Hides the busy panel before the modal opens, so it does not stay over the window while
        // the user reads the challenge.
        if (!basketOrderId.HasValue)
            SetSepaPaymentBusy(false, null);

        var dialog = new BankScaWindow(
            method,
            decoupled: false,
            nextStatusAt: null,
            bankInstruction: continuation.ChallengeText,
            challengeImage: continuation.ChallengeImage,
            interactionTimeout: TimeSpan.FromMinutes(3),
            heading: $"Zahlung mit {method.Title} freigeben",
            automaticDecoupledCheck: false,
            decoupledPollInterval: null);
        // A null result means the dialog closed without a TAN, whether the user cancelled or the
        // limit ran out. WasTimedOut tells these two cases apart in the journal message below.
        var tan = await dialog.ShowDialog<string?>(this);
        if (tan is null)
        {
            // The bank's cancellation result is persisted and then returned to the caller as the
            // final outcome of this continuation.
            var cancelled = await probe.CancelTanContinuationAsync(continuation, pin);
            await PersistReservedPaymentProfileAsync(
                cancelled.BankAccessProfile,
                reservedProfile,
                payment.Source.Access.TanMethod);
            var userAddedMessage = dialog.WasTimedOut
                ? "Das photoTAN-Zeitlimit ist abgelaufen. Der Clientdialog wurde ohne TAN geschlossen; ein Bankauftrag ist dadurch nicht widerrufen."
                : "Die photoTAN-Fortsetzung wurde abgebrochen. Ein Bankauftrag ist dadurch nicht widerrufen.";
            await UpdateSepaAuthorizationOrderAsync(basketOrderId, PaymentOrderState.OutcomeUnknown, userAddedMessage);
            return cancelled;
        }

        // The TAN is copied into a char array so that the copy can be wiped in the finally block.
        // The returned string itself is immutable and cannot be wiped.
        var chars = tan.ToCharArray();
        try
        {
            if (!basketOrderId.HasValue)
                SetSepaPaymentBusy(true, "Die gebundene TAN wird einmalig übermittelt …");
            // No cancellation token is passed, so once the submission starts it runs to completion
            // or failure from here.
            var localResult = await probe.CompleteTanContinuationAsync(
                continuation,
                pin,
                chars,
                CancellationToken.None);
            await PersistReservedPaymentProfileAsync(
                localResult.BankAccessProfile,
                reservedProfile,
                payment.Source.Access.TanMethod);
            return localResult;
        }
        finally
        {
            // Runs whether the completion succeeds or throws, so the TAN copy never outlives this
            // method.
            ClearSecret(chars);
        }
    }

    /// <summary>
    /// Runs rounds of decoupled confirmation. In each round the app dialog polls automatically
    /// every ten seconds, the code waits until the bank's allowed status time, asks for the status
    /// once, and persists the profile. It returns as soon as the bank stops sending a further
    /// continuation. If the round count or the two-minute budget runs out first, it cancels with
    /// the latest continuation and marks the order OutcomeUnknown.
    /// </summary>
    private async Task<FinTsKnownAccessProbeResult> ContinueSepaPushTanAsync(
        FinTsKnownAccessProbe probe,
        FinTsKnownAccessProbeResult initialResult,
        FinTsVopDecoupledContinuation continuation,
        char[] pin,
        SepaPreparedPayment payment,
        TanMethodOption method,
        FinTsBankAccessProfile reservedProfile,
        long? basketOrderId = null)
    {
        const int LocalStatusLimit = 12;

        // Clamps the bank's allowed number of status requests to between 1 and 12, and uses 12
        // when the bank gives none. Examples: 30 becomes 12, 0 becomes 1, 5 stays 5, null becomes
        // 12.
        var localStatusLimit = Math.Min(Math.Max(1, continuation.MaximumStatusRequests ?? LocalStatusLimit), LocalStatusLimit);
        var startedAt = DateTimeOffset.UtcNow;
        FinTsKnownAccessProbeResult currentResult = initialResult;
        var current = continuation;
        for (var statusRequest = 0; statusRequest < localStatusLimit; statusRequest++)
        {
            // The two-minute budget is only checked at the start of a round, so a round that
            // begins just before the limit still runs to its end. Breaking here falls through to
            // the cancellation after the loop.
            if (DateTimeOffset.UtcNow - startedAt >= TimeSpan.FromMinutes(2))
                break;

            if (!basketOrderId.HasValue)
                SetSepaPaymentBusy(false, null);
            var dialog = new BankScaWindow(
                method,
                decoupled: true,
                nextStatusAt: current.NextStatusRequestAt,
                bankInstruction: current.ChallengeText,
                challengeImage: null,
                interactionTimeout: TimeSpan.FromMinutes(2),
                heading: "Zahlung in der Banking-App freigeben",
                automaticDecoupledCheck: true,
                decoupledPollInterval: TimeSpan.FromSeconds(10));
            // Any non-null value is taken as permission to query the status. Its content is not
            // used.
            var dialogConfirmation = await dialog.ShowDialog<string?>(this);
            if (dialogConfirmation is null)
            {
                var cancelled = await probe.CancelDecoupledVopAuthorizationAsync(
                    current,
                    pin);
                await PersistReservedPaymentProfileAsync(
                    cancelled.BankAccessProfile,
                    reservedProfile,
                    payment.Source.Access.TanMethod);
                await UpdateSepaAuthorizationOrderAsync(
                    basketOrderId,
                    PaymentOrderState.OutcomeUnknown,
                    dialog.WasTimedOut
                        ? "Das pushTAN-Zeitlimit ist abgelaufen. Der Clientdialog wurde beendet; ein Bankauftrag ist dadurch nicht widerrufen."
                        : "Der pushTAN-Dialog wurde beendet. Ein Bankauftrag ist dadurch nicht widerrufen.");
                return cancelled;
            }

            // A missing NextStatusRequestAt gives a zero wait, so the status is queried at once.
            // Example: if the next allowed time is 5.3 seconds away, the delay below is 5300 ms.
            var wait = (current.NextStatusRequestAt ?? DateTimeOffset.UtcNow) - DateTimeOffset.UtcNow;
            // Task.Delay counts whole milliseconds and can end just before the bank's time, so it
            // waits again until that time has really passed.
            while (wait > TimeSpan.Zero)
            {
                if (!basketOrderId.HasValue)
                    SetSepaPaymentBusy(
                        true,
                        $"Warte bis zur erlaubten Statusabfrage ({current.NextStatusRequestAt?.ToLocalTime():HH:mm:ss}) …");
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Ceiling(wait.TotalMilliseconds)));
                // The null-forgiving access relies on the loop being entered only when
                // NextStatusRequestAt had a value, because a null value gave a zero wait above.
                wait = current.NextStatusRequestAt!.Value - DateTimeOffset.UtcNow;
            }

            if (!basketOrderId.HasValue)
                SetSepaPaymentBusy(true, "Der gebundene pushTAN-Status wird einmalig abgefragt …");
            // Passes the current time so the probe can check it against the bank's allowed request
            // time. userConfirmedStatusRequest is always true here because the dialog was
            // confirmed.
            currentResult = await probe.ContinueDecoupledVopAuthorizationAsync(
                current,
                pin,
                userConfirmedStatusRequest: true,
                now: DateTimeOffset.UtcNow);
            await PersistReservedPaymentProfileAsync(
                currentResult.BankAccessProfile,
                reservedProfile,
                payment.Source.Access.TanMethod);

            // No further decoupled continuation means the bank has finished this authorization,
            // successfully or not, and the caller judges the result.
            if (currentResult.VopDecoupledContinuation is not { } nextContinuation)
                return currentResult;

            current = nextContinuation;
            // The order stays AwaitingAuthorization between rounds, and the next round shows the
            // dialog again with the new continuation's text and time.
            await UpdateSepaAuthorizationOrderAsync(
                basketOrderId,
                PaymentOrderState.AwaitingAuthorization,
                "Die Bank meldet die pushTAN-Freigabe weiterhin als ausstehend.");
        }

        // Reached only after the round count or time budget is used up. It cancels with the most
        // recent continuation, not the initial one.
        var timedOutResult = await probe.CancelDecoupledVopAuthorizationAsync(current, pin);
        await PersistReservedPaymentProfileAsync(
            timedOutResult.BankAccessProfile,
            reservedProfile,
            payment.Source.Access.TanMethod);
        await UpdateSepaAuthorizationOrderAsync(
            basketOrderId,
            PaymentOrderState.OutcomeUnknown,
            "Zeit- oder Abfragelimit erreicht. Der Clientdialog wurde beendet; ein Bankauftrag ist dadurch nicht widerrufen.");
        return timedOutResult;
    }

    /// <summary>
    /// Reloads the stored profile for this access and checks that the stored TAN method is still
    /// offered and supported. It then saves a signature reservation, fetches statements starting
    /// one day before the processing date, and completes any SCA the bank asks for. Transactions
    /// are stored only when the statement check completed.
    /// </summary>
    private async Task RefreshInstantPaymentTurnoverAsync(
        SepaPreparedPayment payment,
        char[] pin)
    {
        var access = payment.Source.Access;
        var storageIdentity = new FinTsBankAccessIdentity(
            access.Endpoint,
            access.BankCode,
            access.UserId,
            access.CustomerId);
        // Each missing prerequisite throws before any request is sent, so a failed check leaves no
        // reservation saved.
        var baseProfile = await _dataStore.TryLoadBankAccessProfileAsync(storageIdentity)
            ?? throw new InvalidOperationException("Der gespeicherte FinTS-Zustand wurde nicht gefunden.");
        var capability = FinTsCapabilityProfileBuilder.Build(
            baseProfile.Parameters
                ?? throw new InvalidOperationException("Der Bankzugang enthält keine Bankparameter."));
        // Matches the security function by exact, case-sensitive comparison with the stored TAN
        // method.
        var methodCapability = capability.TanMethods.FirstOrDefault(item =>
            string.Equals(item.SecurityFunction, access.TanMethod, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("Das gespeicherte TAN-Verfahren wird von der Bank nicht mehr angeboten.");
        var methodOption = TanMethodOption.FromCapability(methodCapability)
            ?? throw new InvalidOperationException("Das gespeicherte TAN-Verfahren wird von dieser Version nicht unterstützt.");
        var accountIndex = ResolveKernelAccountIndex(capability, payment.Source.Account);
        var profileForRequest = baseProfile;
        // The signature reservation is saved and logged as committed before any request leaves the
        // client. The request below uses profileForRequest as loaded.
        await _dataStore.SaveProfileAsync(
            ReserveSignature(profileForRequest, access.TanMethod));
        LogProtocol("APP persistence-checkpoint; state=instant-turnover-signature-reserved; committed=true");

        // An infinite timeout switches off HttpClient's own time limit, so any limit must come
        // from the transport. The client is disposed when the method exits, including by
        // exception.
        using var httpClient = new System.Net.Http.HttpClient
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        var transport = CreateTransport(httpClient);
        var probe = CreateKnownAccessProbe(transport);
        var options = CreateOptions(access, access.TanMethod);
        // Queries statements from one day before the payment's processing date for the account
        // index resolved above.
        var result = await probe.RunStatementsFromAsync(
            options,
            profileForRequest,
            pin,
            accountIndex,
            payment.ProcessingDate.AddDays(-1));
        // Saves the profile returned by the first request before SCA runs, so that state is stored
        // even if the SCA step throws.
        await _dataStore.SaveProfileAsync(result.BankAccessProfile);
        result = await ContinueKnownAccessScaAsync(
            probe,
            result,
            pin,
            methodOption);
        await _dataStore.SaveProfileAsync(result.BankAccessProfile);
        // Only Succeeded and NoEntries count as a completed check. Any other status throws, and the
        // stored transactions are left as they were rather than being replaced by a partial
        // result.
        if (result.StatementStatus is not (
            FinTsCamtStatementEvaluationStatus.Succeeded
            or FinTsCamtStatementEvaluationStatus.NoEntries))
            throw new InvalidOperationException("Die Bank hat die Umsatzprüfung nicht abgeschlossen.");

        // Null statement lists or transaction lists count as empty. A NoEntries result therefore
        // stores an empty set, which with replacePending removes every stored pending entry.
        var transactions = (result.Statements ?? [])
            .SelectMany(statement => statement.Transactions ?? [])
            .ToArray();
        // replacePending drops the stored pending entries first, so a pending entry the bank no
        // longer reports disappears.
        await _dataStore.SaveTransactionsAsync(
            payment.Source.Account.Id,
            transactions,
            DateTimeOffset.Now,
            replacePending: true);
    }

    /// <summary>
    /// Maps a turnover match to a journal state, a title, a message and a positive flag. When
    /// timedOut is set, every status except Ambiguous and BookedDebit gives a positive
    /// AwaitingBankStatus that names the institution. For example, timedOut with PendingDebit gives
    /// AwaitingBankStatus, not DebitPending, while timedOut with BookedDebit still gives Debited.
    /// </summary>
    private static PaymentOutcomeAssessment AssessInstantPaymentTurnover(
        InstantPaymentTurnoverMatch match,
        string institutionName,
        bool timedOut)
    {
        if (timedOut && match.Status is not (
            InstantPaymentTurnoverMatchStatus.Ambiguous or
            InstantPaymentTurnoverMatchStatus.BookedDebit))
        {
            return new PaymentOutcomeAssessment(
                PaymentOrderState.AwaitingBankStatus,
                "Echtzeitüberweisung beauftragt – Geldausgang noch in Prüfung",
                $"Die FinTS-Schnittstelle von {institutionName} hat innerhalb einer Minute weder einen abschließenden Ausführungsstatus noch eine gebuchte Belastung geliefert. Eine Vormerkung kann bereits vorliegen. Der Auftrag bleibt geschützt gespeichert; bitte nicht erneut senden.",
                IsPositive: true);
        }

        // The default arm covers statuses not listed, such as no match found. It reports the order
        // as accepted without a visible debit. Ambiguous and Unavailable set IsPositive
        // to false.
        return match.Status switch
        {
            InstantPaymentTurnoverMatchStatus.PendingDebit =>
                new PaymentOutcomeAssessment(
                    PaymentOrderState.DebitPending,
                    "Echtzeitüberweisung beauftragt",
                    "Die Bank hat den Auftrag angenommen und die Belastung auf Ihrem Konto vorgemerkt. Die endgültige Buchung kann noch ausstehen. Bitte nicht erneut senden.",
                    IsPositive: true),
            InstantPaymentTurnoverMatchStatus.BookedDebit =>
                new PaymentOutcomeAssessment(
                    PaymentOrderState.Debited,
                    "Betrag vom Konto abgebucht",
                    "Der Betrag wurde von Ihrem Konto abgebucht. Bei erfolgreicher Ausführung der Echtzeitüberweisung wird er dem Empfänger in der Regel innerhalb weniger Sekunden gutgeschrieben.",
                    IsPositive: true),
            InstantPaymentTurnoverMatchStatus.Ambiguous =>
                new PaymentOutcomeAssessment(
                    PaymentOrderState.AwaitingBankStatus,
                    "Umsatz nicht eindeutig zugeordnet",
                    "Es wurden mehrere passende Umsätze gefunden. Der Echtzeitstatus bleibt offen. Bitte nicht erneut senden.",
                    IsPositive: false),
            InstantPaymentTurnoverMatchStatus.Unavailable =>
                new PaymentOutcomeAssessment(
                    PaymentOrderState.AwaitingBankStatus,
                    "Umsatzprüfung nicht abgeschlossen",
                    "Die automatische Umsatzprüfung konnte nicht abgeschlossen werden. Bitte die Umsätze später erneut prüfen und den Auftrag nicht erneut senden.",
                    IsPositive: false),
            _ => new PaymentOutcomeAssessment(
                    PaymentOrderState.AwaitingBankStatus,
                    "Echtzeitüberweisung beauftragt",
                    "Die Bank hat den Auftrag angenommen. Es ist noch kein eindeutig passender Geldausgang sichtbar. Bitte nicht erneut senden.",
                    IsPositive: true),
        };
    }

    /// <summary>
    /// Shows or hides the busy panel and sets its text, with null clearing it. The release button
    /// is enabled only when the window is not busy, no payment is running, and the confirmation box
    /// is checked. The confirmation box is locked while busy.
    /// </summary>
    private void SetSepaPaymentBusy(bool busy, string? message)
    {
        SepaPaymentBusyPanel.IsVisible = busy;
        SepaPaymentBusyText.Text = message ?? string.Empty;
        // IsChecked is a nullable bool; comparing with true treats the indeterminate null state as
        // unchecked.
        SepaLiveReleaseButton.IsEnabled =
            !busy
            && !_sepaPaymentRunning
            && SepaPaymentConfirmationBox.IsChecked == true;
        SepaReviewBack_OnBusyChanged(busy);
    }

    private void SepaReviewBack_OnBusyChanged(bool busy)
    {
        SepaPaymentConfirmationBox.IsEnabled = !busy;
    }

    /// <summary>
    /// Does nothing when _activeSepaPaymentOrderId is 0. Otherwise it writes the state, summary and
    /// optional bank reference to the store and logs the new state in readable form.
    /// </summary>
    private async Task UpdateActivePaymentOrderAsync(
        PaymentOrderState state,
        string? summary,
        string? bankReference = null)
    {
        if (_activeSepaPaymentOrderId == 0)
            return;

        await _dataStore.UpdatePaymentOrderAsync(
            _activeSepaPaymentOrderId,
            state,
            summary,
            bankReference);
        LogLocalSepaTest("Auftragsjournal: " + FormatPaymentOrderState(state));
    }

    /// <summary>
    /// Local audit state.  A failure to enrich the submitted
    /// order must never repeat or obscure submission of the credit transfer.
    /// </summary>
    private async Task TryUpdateActivePaymentOrderAsync(
        PaymentOrderState state,
        string summary)
    {
        try
        {
            await UpdateActivePaymentOrderAsync(state, summary);
        }
        catch (Exception ex)
        {
            // Catches every exception from the journal update and logs only its type name, so the
            // payment flow continues and nothing is sent again.
            LogProtocol(
                "APP payment-journal-update-failed; type=" + ex.GetType().Name +
                "; automatic-resubmission=false");
        }
    }

    private static bool TryGetUnconfirmedVopMismatch(
        FinTsKnownAccessProbeResult result,
        out FinTsVopResponseEvaluation? evaluation)
    {
        // The evaluation from a polling response takes precedence over the one from the bank's
        // first response.
        evaluation = result.VopPollingResponse?.VopEvaluation
            ?? result.VopBankResponse?.VopEvaluation;

        // This is true only for a close match or no match awaiting the user's decision where
        // nothing has been authorized yet. That means no authorization request was sent and no TAN
        // or decoupled continuation is pending. Only then is it possible to return to the form.
        return evaluation is
        {
            State: FinTsVopResponseState.UserDecisionRequired,
            OverallResultCode:
                FinTsVopResultCode.CloseMatch or FinTsVopResultCode.NoMatch,
        } &&
            !result.VopAuthorizationRequestSent &&
            result.TanContinuation is null &&
            result.VopDecoupledContinuation is null;
    }

    /// <summary>
    /// Skipped when there is no active order or no evaluation. A null overall result code is stored
    /// as "NotPossible", together with the differing name from the single result and the user's
    /// decision.
    /// </summary>
    private async Task PersistActiveVopEvaluationAsync(
        FinTsVopResponseEvaluation? evaluation,
        string decision)
    {
        if (_activeSepaPaymentOrderId == 0 || evaluation is null)
            return;

        await _dataStore.UpdatePaymentOrderVopAsync(
            _activeSepaPaymentOrderId,
            evaluation.OverallResultCode?.ToString() ?? "NotPossible",
            evaluation.SingleResult?.DifferentName,
            decision,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Records the payee-verification result and the user's decision, marks the order Deferred, and
    /// puts a suggested name into the creditor field. It then resets the workflow to the entry form
    /// with the other payment data kept and shows the message in amber.
    /// </summary>
    private async Task ReturnSepaMismatchToFormAsync(
        string? suggestedName,
        string message,
        string decision,
        string vopResult)
    {
        // A blank or whitespace-only suggested name is stored as null rather than as an empty
        // name.
        var cleanName = string.IsNullOrWhiteSpace(suggestedName) ? null : suggestedName;
        if (_activeSepaPaymentOrderId != 0)
        {
            await _dataStore.UpdatePaymentOrderVopAsync(
                _activeSepaPaymentOrderId,
                vopResult,
                cleanName,
                decision,
                DateTimeOffset.UtcNow);
        }

        await UpdateActivePaymentOrderAsync(
            PaymentOrderState.Deferred,
            "Der Zahlungsauftrag wurde nach der Empfängerprüfung nicht freigegeben und zur Prüfung zurückgestellt.");

        if (!string.IsNullOrWhiteSpace(suggestedName))
            SepaCreditorNameBox.Text = suggestedName;

        // These resets must come after both journal writes above. UpdateActivePaymentOrderAsync
        // reads _activeSepaPaymentOrderId and would skip its update if the id were already 0.
        _preparedSepaPayment = null;
        _activeSepaPaymentOrderId = 0;
        SepaPaymentConfirmationBox.IsChecked = false;

        SepaReviewPanel.IsVisible = false;
        SepaProcessingPanel.IsVisible = false;
        SepaCompletionPanel.IsVisible = false;
        SepaEntryPanel.IsVisible = true;
        SetSepaPaymentBusy(false, null);
        SetSepaWorkflowStage(1);
        SetSepaFormStatus(message, Brushes.DarkGoldenrod);
        LogLocalSepaTest("Empfängerabweichung angezeigt – Zahlungsdaten zur Korrektur erhalten");
    }

    /// <summary>
    /// Saves the bank-returned profile, but first raises its next signature id to the reserved
    /// value if the bank result is lower. The TAN selection is kept, falling back to tanMethod when
    /// none is set, completion follows the Registered state, and SCA success is recorded as false.
    /// Example: returned 7 with reserved 9 saves 9; returned 10 saves the profile unchanged.
    /// </summary>
    private async Task PersistReservedPaymentProfileAsync(
        FinTsBankAccessProfile profile,
        FinTsBankAccessProfile reservedProfile,
        string tanMethod)
    {
        var advancedProfile = profile.NextSignatureId < reservedProfile.NextSignatureId
            ? profile.ApplyInitialization(
                parameterUpdate: null,
                selectedTanSecurityFunction: profile.SelectedTanSecurityFunction ?? tanMethod,
                nextSignatureId: reservedProfile.NextSignatureId,
                completed: profile.RegistrationState == FinTsBankAccessRegistrationState.Registered,
                strongCustomerAuthenticationSucceeded: false,
                receivedAt: DateTimeOffset.UtcNow)
            : profile;
        await _dataStore.SaveProfileAsync(advancedProfile);
    }

    private void LogPaymentOutcome(
        FinTsKnownAccessProbeResult result,
        SegmentCode requestCode,
        PaymentOutcomeAssessment assessment,
        (long Id, string OrderNumber)? order = null)
    {
        // Logs only flags, never amounts or identifiers. The type is instant when the request
        // segment code is HKIPZ and standard otherwise; the log also records whether an order id
        // came back, whether the status request was sent, and the journal state.
        LogProtocol(
            "APP payment-post-submit; " +
            $"type={(requestCode.Value == "HKIPZ" ? "instant" : "standard")}; " +
            $"state={result.VopAuthorizationState}; " +
            $"order-id-present={(result.InstantPaymentOrderId is not null).ToString().ToLowerInvariant()}; " +
            $"HKIPS-sent={result.InstantPaymentStatusRequestSent.ToString().ToLowerInvariant()}; " +
            $"journal-state={assessment.State}; " +
            "automatic-resubmission=false",
            order);
    }

    /// <summary>
    /// Switches to the completion panel at workflow stage 4 and fills it from the assessment.
    /// Payment details come from the real prepared payment, or else from the simulated one. The
    /// icon is a green check when the outcome is positive, a red cross for Failed or Expired, and
    /// an amber exclamation mark otherwise.
    /// </summary>
    private void ShowSepaCompletion(
        PaymentOutcomeAssessment assessment,
        string endToEndId,
        string? bankReference,
        string? bankStatusDetails = null)
    {
        SepaEntryPanel.IsVisible = false;
        SepaReviewPanel.IsVisible = false;
        SepaProcessingPanel.IsVisible = false;
        SepaCompletionPanel.IsVisible = true;
        SetSepaPaymentBusy(false, null);
        SetSepaWorkflowStage(4);

        SepaCompletionIconText.Text = assessment.IsPositive
            ? "✓"
            : assessment.State is PaymentOrderState.Failed or PaymentOrderState.Expired
                ? "✕"
                : "!";
        SepaCompletionIconText.Foreground = assessment.IsPositive
            ? Brushes.SeaGreen
            : assessment.State is PaymentOrderState.Failed or PaymentOrderState.Expired
                ? Brushes.Firebrick
                : Brushes.DarkGoldenrod;
        // Special case: a NotSubmitted state whose status details contain "9311" followed by two
        // spaces. In that case the title and message below are replaced with a notice that the
        // bank's PIN/TAN system was unavailable and the order was not sent.
        var instantOrderWasNotSubmitted =
            assessment.State == PaymentOrderState.NotSubmitted
            && (bankStatusDetails?.Contains("9311  ", StringComparison.Ordinal) ?? false);
        SepaCompletionTitleText.Text = instantOrderWasNotSubmitted
            ? $"PIN/TAN-System der {_preparedSepaPayment?.Source.Access.InstitutionName ?? _preparedSimulatedSepaPayment?.Source.Access.InstitutionName ?? "Bank"} nicht verfügbar"
            : assessment.Title;
        SepaCompletionMessageText.Text = instantOrderWasNotSubmitted
            ? $"Deshalb konnte die Authentifizierung nicht abgeschlossen und der Bankdialog nicht geöffnet werden. Der Zahlungsauftrag wurde nicht gesendet."
            : assessment.Message;
        var completionTransfer = _preparedSepaPayment?.Transfer
            ?? _preparedSimulatedSepaPayment?.Transfer;
        SepaCompletionRecipientText.Text = completionTransfer?.CreditorName
            ?? "Empfänger nicht verfügbar";
        SepaCompletionAmountText.Text = completionTransfer is { } transfer
            ? $"{transfer.Amount:N2} {transfer.Currency}"
            : "—";
        // The order number is FM- followed by the id padded to eight digits, so id 42 shows as
        // FM-00000042. Id 0 shows as not available.
        SepaCompletionOrderNumberText.Text = _activeSepaPaymentOrderId > 0
            ? $"FM-{_activeSepaPaymentOrderId:D8}"
            : "Nicht verfügbar";
        SepaCompletionEndToEndText.Text = endToEndId;
        SepaCompletionBankReferenceText.Text = bankReference ?? "Nicht geliefert";
        var simulated = _preparedSimulatedSepaPayment is not null;
        // When a simulated payment is present, the status text says the simulation finished,
        // whatever the assessment's state.
        SepaCompletionBankStatusText.Text = simulated
            ? "Simulation abgeschlossen"
            : FormatPaymentOrderState(assessment.State);
        SepaCompletionTimestampText.Text = DateTimeOffset.Now.ToString(
            "dd.MM.yyyy · HH:mm 'Uhr'",
            CultureInfo.CurrentCulture);
        SepaCompletionReleaseText.Text = _sepaAuthorizationDisplay;
        // Blank bank status details fall back to the assessment message.
        SepaCompletionStatusText.Text = string.IsNullOrWhiteSpace(bankStatusDetails)
            ? assessment.Message
            : bankStatusDetails;
        SepaCompletionReferenceText.Text =
            $"FM-Auftragsnummer: {(_activeSepaPaymentOrderId > 0
                ? $"FM-{_activeSepaPaymentOrderId:D8}"
                : "nicht verfügbar")}\n" +
            $"End-to-End-ID: {endToEndId}\n" +
            $"Bankreferenz: {bankReference ?? "nicht geliefert"}\n" +
            $"Lokaler Status: {(simulated ? "Simulation abgeschlossen" : FormatPaymentOrderState(assessment.State))}";
        // Lays the panel out again for the current width of the workflow layout.
        ApplySepaResponsiveLayout(SepaWorkflowLayout.Bounds.Width);
    }

    /// <summary>
    /// Shows a non-positive OutcomeUnknown result, which gets the amber exclamation mark because it
    /// is neither Failed nor Expired. It passes along the bank status details already stored in
    /// _sepaBankStatusDetails.
    /// </summary>
    private void ShowSepaUnclearCompletion(string message, string endToEndId)
    {
        ShowSepaCompletion(
            new PaymentOutcomeAssessment(
                PaymentOrderState.OutcomeUnknown,
                "Ausgang der Überweisung unklar",
                message,
                IsPositive: false),
            endToEndId,
            bankReference: null,
            bankStatusDetails: _sepaBankStatusDetails);
    }
}
