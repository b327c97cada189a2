/*
 * Builds the ordered steps for a local SEPA credit-transfer order and exposes which step comes
 * next. Create adds an optional payee-verification step, then an optional TAN step, and always
 * ends with a Submission step marked Blocked. Only the first preparation step added is Pending,
 * and each later step is Blocked.
 */
namespace FinTs.Core;

public sealed record FinTsLocalPaymentStep(
    FinTsLocalPaymentStepType Type,
    FinTsLocalPaymentStepStatus Status,
    string Reason);

public sealed record FinTsLocalPaymentWorkflow(
    string OrderId,
    DateTimeOffset CreatedAt,
    FinTsLocalPaymentWorkflowState State,
    IReadOnlyList<FinTsLocalPaymentStep> Steps)
{
    /// <summary>
    /// Is false for every workflow produced by Create, because Create always adds the Submission
    /// step as Blocked.
    /// </summary>
    public bool CanSubmit => Steps.Any(static step =>
        step.Type == FinTsLocalPaymentStepType.Submission
        && step.Status == FinTsLocalPaymentStepStatus.Pending);

    /// <summary>
    /// Returns null when no step is Pending; for example, with no VoP and no TAN the only step is a
    /// Blocked Submission.
    /// </summary>
    public FinTsLocalPaymentStep? NextPendingStep =>
        Steps.FirstOrDefault(static step => step.Status == FinTsLocalPaymentStepStatus.Pending);
}

public static class FinTsLocalPaymentWorkflowPlanner
{
    public static FinTsLocalPaymentWorkflow Create(
        FinTsSepaCreditTransferPreparation preparation,
        string orderId,
        DateTimeOffset createdAt)
    {
        ArgumentNullException.ThrowIfNull(preparation);
        ArgumentException.ThrowIfNullOrWhiteSpace(orderId);
        // Together with the whitespace check, this limits the ID to 1 to 35 UTF-16 characters. An
        // ID made only of whitespace fails earlier with ThrowIfNullOrWhiteSpace.
        if (orderId.Length > 35 || orderId.Any(char.IsControl))
        {
            throw new ArgumentException(
                "A local payment order ID must contain 1 to 35 characters without control characters.",
                nameof(orderId));
        }

        var steps = new List<FinTsLocalPaymentStep>();
        var hasPendingPreparation = false;

        if (preparation.Vop.IsApplicable)
        {
            steps.Add(new FinTsLocalPaymentStep(
                FinTsLocalPaymentStepType.VerificationOfPayee,
                FinTsLocalPaymentStepStatus.Pending,
                "Die Bank verlangt vor der Zahlungsfreigabe eine Empfängerüberprüfung (VoP)."));
            hasPendingPreparation = true;
        }

        // With both VoP and PinAndTan, the steps are VoP Pending, TAN Blocked and Submission
        // Blocked. With only PinAndTan, TAN is Pending.
        if (preparation.PinTanRequirement == FinTsPinTanRequirement.PinAndTan)
        {
            steps.Add(new FinTsLocalPaymentStep(
                FinTsLocalPaymentStepType.TanAuthorization,
                hasPendingPreparation
                    ? FinTsLocalPaymentStepStatus.Blocked
                    : FinTsLocalPaymentStepStatus.Pending,
                hasPendingPreparation
                    ? "Die TAN-Freigabe bleibt bis zum realen VoP-Ergebnis gesperrt."
                    : "Die Bank meldet den Zahlungsauftrag als TAN-pflichtig."));
            hasPendingPreparation = true;
        }

        // Only the reason text depends on the earlier steps; the status is Blocked in every case.
        steps.Add(new FinTsLocalPaymentStep(
            FinTsLocalPaymentStepType.Submission,
            FinTsLocalPaymentStepStatus.Blocked,
            hasPendingPreparation
                ? "Der Versand bleibt bis zum Abschluss aller vorgeschalteten Bankschritte gesperrt."
                : "Der Live-Versand ist im Kernel noch nicht freigeschaltet."));

        return new FinTsLocalPaymentWorkflow(
            orderId,
            createdAt,
            FinTsLocalPaymentWorkflowState.Prepared,
            steps);
    }
}
