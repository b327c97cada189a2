/*
 * Turns a SEPA credit-transfer draft into a ready-to-send preparation, or into a list of reasons
 * why it cannot be sent. Prepare first runs the draft validator, then checks the bank capability
 * against the same issue list, so the caller gets every problem at once. If any issue is an error,
 * no preparation is built. Otherwise the pain format, segment version and descriptor are taken
 * from the capability, and the document generator builds the XML. Warnings are kept in the result
 * even when preparation succeeds.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace FinTs.Core;

public sealed record FinTsSepaCreditTransferValidationResult(
    FinTsNormalizedSepaCreditTransfer? Transfer,
    IReadOnlyList<FinTsPaymentValidationIssue> Issues)
{
    /// <summary>
    /// MemberNotNullWhen tells the compiler that Transfer is non-null once IsValid is true. Issues
    /// below error severity do not make the result invalid.
    /// </summary>
    [MemberNotNullWhen(true, nameof(Transfer))]
    public bool IsValid => Transfer is not null && Issues.All(
        static issue => issue.Severity != FinTsPaymentValidationSeverity.Error);
}

public sealed record FinTsSepaCreditTransferDocumentContext(
    string MessageId,
    string PaymentInformationId,
    string EndToEndId,
    DateTimeOffset CreationTime);

public sealed record FinTsSepaCreditTransferDocument(
    string PainFormat,
    string Xml);

public sealed record FinTsSepaCreditTransferPreparation(
    FinTsNormalizedSepaCreditTransfer Transfer,
    FinTs.Protocol.SegmentCode RequestCode,
    int SegmentVersion,
    string PainFormat,
    string SepaDescriptor,
    FinTsPinTanRequirement PinTanRequirement,
    FinTsVopCapability Vop,
    FinTsSepaCreditTransferDocument Document);

public sealed record FinTsSepaCreditTransferPreparationResult(
    FinTsSepaCreditTransferPreparation? Preparation,
    IReadOnlyList<FinTsPaymentValidationIssue> Issues)
{
    /// <summary>
    /// Same rule as IsValid: a prepared result may still carry warnings, but never an error.
    /// </summary>
    [MemberNotNullWhen(true, nameof(Preparation))]
    public bool IsPrepared => Preparation is not null && Issues.All(
        static issue => issue.Severity != FinTsPaymentValidationSeverity.Error);
}

public static class FinTsSepaCreditTransferPreparer
{
    public static FinTsSepaCreditTransferPreparationResult Prepare(
        FinTsSepaCreditTransferDraft draft,
        FinTsPaymentCapability capability,
        DateOnly processingDate,
        FinTsSepaCreditTransferDocumentContext documentContext)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(capability);
        ArgumentNullException.ThrowIfNull(documentContext);

        var validation = FinTsSepaCreditTransferValidator.Validate(draft, processingDate);
        var issues = validation.Issues.ToList();

        // Any operation other than these two is rejected, because the capability must describe a
        // single or instant transfer.
        if (capability.Operation
            is not FinTsPaymentOperationType.CreditTransfer
            and not FinTsPaymentOperationType.InstantPayment)
        {
            AddCapabilityError(
                issues,
                "payment.operation-mismatch",
                "Die Fähigkeit gehört weder zu einer SEPA-Einzel- noch zu einer Echtzeitüberweisung.");
        }

        if (capability.BankAvailability != FinTsBankPaymentAvailability.Available)
        {
            AddCapabilityError(
                issues,
                "payment.bank-capability-unavailable",
                $"Die Bank oder das Konto gibt {capability.RequestCode} nicht eindeutig frei.");
        }

        if (!capability.CanPrepare)
        {
            AddCapabilityError(
                issues,
                "payment.kernel-preparation-unsupported",
                "Der Kernel kann diese Segment- und pain-Version noch nicht vorbereiten.");
        }

        // This check is what lets the later lines use PreferredPainFormat and
        // SelectedSegmentVersion.Value without null handling.
        if (capability.SelectedSegmentVersion is null
            || capability.PreferredPainFormat is null)
        {
            AddCapabilityError(
                issues,
                "payment.protocol-selection-incomplete",
                "Segment- oder pain-Version konnte nicht sicher ausgewählt werden.");
        }

        // All checks run before this exit, so validator issues and capability issues are returned
        // together.
        if (issues.Any(static issue => issue.Severity == FinTsPaymentValidationSeverity.Error))
            return new FinTsSepaCreditTransferPreparationResult(null, issues);

        var transfer = validation.Transfer!;
        var painFormat = capability.PreferredPainFormat;
        // When the bank names no descriptor, one is derived from the format, e.g.
        // "pain.001.001.09" gives "urn:iso:std:iso:20022:tech:xsd:pain.001.001.09".
        var descriptor = capability.PreferredPainDescriptor
            ?? $"urn:iso:std:iso:20022:tech:xsd:{painFormat}";
        var segmentVersion = capability.SelectedSegmentVersion!.Value;
        // The last argument tells the generator whether to build an instant-payment document
        // instead of a plain credit transfer.
        var document = FinTsSepaCreditTransferDocumentGenerator.Generate(
            transfer,
            painFormat,
            documentContext,
            capability.Operation == FinTsPaymentOperationType.InstantPayment);

        return new FinTsSepaCreditTransferPreparationResult(
            new FinTsSepaCreditTransferPreparation(
                transfer,
                capability.RequestCode,
                segmentVersion,
                painFormat,
                descriptor,
                capability.PinTanRequirement,
                capability.Vop,
                document),
            issues);
    }

    /// <summary>
    /// Every capability problem gets error severity and the field "capability", so it always blocks
    /// preparation.
    /// </summary>
    private static void AddCapabilityError(
        List<FinTsPaymentValidationIssue> issues,
        string code,
        string message)
    {
        issues.Add(new FinTsPaymentValidationIssue(
            code,
            FinTsPaymentValidationSeverity.Error,
            "capability",
            message));
    }
}
