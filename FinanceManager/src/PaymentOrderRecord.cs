/*
 * Models one outgoing SEPA credit transfer as an immutable record and builds it in one of two
 * ways: from a frozen FinTS payment envelope plus its normalized transfer, or as a local
 * simulation with freshly generated identifiers. Both factories hash the same business fields,
 * normalized first, into a SHA-256 deduplication key, so entering an identical transfer twice for
 * the same connection and processing date gives an identical key. Both return records in Prepared
 * state with Id 0, no bank reference and no submission or completion time.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using FinTs.Core;
using FinTs.Protocol;

namespace Finance.Manager;

public sealed record PaymentOrderRecord(
    long Id,
    string ConnectionId,
    SegmentCode RequestCode,
    string Fingerprint,
    string DeduplicationKey,
    string MessageId,
    string PaymentInformationId,
    string EndToEndId,
    string DebtorIban,
    string CreditorName,
    string CreditorIban,
    decimal Amount,
    string Currency,
    string RemittanceInformation,
    DateOnly ProcessingDate,
    DateOnly RequestedExecutionDate,
    PaymentOrderState State,
    string? BankReference,
    string Summary,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? SubmittedAt,
    DateTimeOffset? CompletedAt,
    string? EnteredCreditorName = null,
    string? SentCreditorName = null,
    string? VopResult = null,
    string? VopSuggestedName = null,
    DateTimeOffset? VopCheckedAt = null,
    string? VopDecision = null)
{
    /// <summary>
    /// Pads Id to eight digits, so Id 42 gives "FM-00000042" and a record with Id 0 gives
    /// "FM-00000000"; ids with more digits print in full.
    /// </summary>
    public string OrderNumber => $"FM-{Id:D8}";

    /// <summary>
    /// True for every record from CreateSimulation and for any other record whose request code
    /// value is exactly "SIMUL".
    /// </summary>
    public bool IsSimulation => RequestCode.Value == "SIMUL";

    public static PaymentOrderRecord Create(
        string connectionId,
        FinTsFrozenPaymentEnvelope payment,
        FinTsNormalizedSepaCreditTransfer transfer,
        DateOnly processingDate,
        DateTimeOffset createdAt,
        string? enteredCreditorName = null)
    {
        // The amount is formatted invariantly with two decimals, so 12.5 and 12.50 hash alike, and
        // the currency is uppercased. Name and remittance text go through Normalize. A fixed
        // newline separator and an ISO date keep the input independent of the current culture.
        var deduplicationInput = string.Join(
            '\n',
            connectionId,
            transfer.DebtorIban,
            transfer.CreditorIban,
            Normalize(transfer.CreditorName),
            transfer.Amount.ToString("0.00", CultureInfo.InvariantCulture),
            transfer.Currency.ToUpperInvariant(),
            Normalize(transfer.RemittanceInformation),
            processingDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Uppercase hex of the SHA-256 digest over the UTF-8 bytes, always 64 characters.
        var deduplicationKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(deduplicationInput)));

        // Fingerprint and the message, payment and end-to-end ids come from the envelope as given.
        // A blank entered name falls back to the transfer's name. SentCreditorName keeps the name
        // actually placed in the transfer, so the two can be compared later.
        return new PaymentOrderRecord(
            Id: 0,
            ConnectionId: connectionId,
            RequestCode: payment.RequestCode,
            Fingerprint: payment.Fingerprint,
            DeduplicationKey: deduplicationKey,
            MessageId: payment.MessageId,
            PaymentInformationId: payment.PaymentInformationId,
            EndToEndId: payment.EndToEndId,
            DebtorIban: transfer.DebtorIban,
            CreditorName: transfer.CreditorName,
            CreditorIban: transfer.CreditorIban,
            Amount: transfer.Amount,
            Currency: transfer.Currency,
            RemittanceInformation: transfer.RemittanceInformation,
            ProcessingDate: processingDate,
            RequestedExecutionDate: transfer.RequestedExecutionDate,
            State: PaymentOrderState.Prepared,
            BankReference: null,
            Summary: "Vor dem ersten Bankkontakt lokal und unveränderlich gebunden.",
            CreatedAt: createdAt,
            UpdatedAt: createdAt,
            SubmittedAt: null,
            CompletedAt: null,
            EnteredCreditorName: string.IsNullOrWhiteSpace(enteredCreditorName)
                ? transfer.CreditorName
                : enteredCreditorName.Trim(),
            SentCreditorName: transfer.CreditorName);
    }

    public static PaymentOrderRecord CreateSimulation(
        string connectionId,
        FinTsNormalizedSepaCreditTransfer transfer,
        DateOnly processingDate,
        DateTimeOffset createdAt,
        string? enteredCreditorName = null)
    {
        // 32 uppercase hex characters, new on every call, so each simulation gets its own ids.
        var simulationId = Guid.NewGuid().ToString("N").ToUpperInvariant();
        // The leading "simulation" field makes this key differ from the key Create would produce
        // for the same transfer.
        var businessInput = string.Join(
            '\n',
            "simulation",
            connectionId,
            transfer.DebtorIban,
            transfer.CreditorIban,
            Normalize(transfer.CreditorName),
            transfer.Amount.ToString("0.00", CultureInfo.InvariantCulture),
            transfer.Currency.ToUpperInvariant(),
            Normalize(transfer.RemittanceInformation),
            processingDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        var deduplicationKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(businessInput)));
        // Appending the random id gives every simulation a distinct fingerprint, while the
        // deduplication key stays the same for repeated identical simulations.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(businessInput + "\n" + simulationId)));

        // The verification fields are filled at creation, marked as simulated and checked at
        // createdAt.
        return new PaymentOrderRecord(
            Id: 0,
            ConnectionId: connectionId,
            RequestCode: new SegmentCode("SIMUL"),
            Fingerprint: fingerprint,
            DeduplicationKey: deduplicationKey,
            MessageId: "SIM-MSG-" + simulationId,
            PaymentInformationId: "SIM-PMT-" + simulationId,
            EndToEndId: "SIM-E2E-" + simulationId,
            DebtorIban: transfer.DebtorIban,
            CreditorName: transfer.CreditorName,
            CreditorIban: transfer.CreditorIban,
            Amount: transfer.Amount,
            Currency: transfer.Currency,
            RemittanceInformation: transfer.RemittanceInformation,
            ProcessingDate: processingDate,
            RequestedExecutionDate: transfer.RequestedExecutionDate,
            State: PaymentOrderState.Prepared,
            BankReference: null,
            Summary: "Simulationsauftrag lokal vorbereitet; keine Bankübertragung.",
            CreatedAt: createdAt,
            UpdatedAt: createdAt,
            SubmittedAt: null,
            CompletedAt: null,
            EnteredCreditorName: string.IsNullOrWhiteSpace(enteredCreditorName)
                ? transfer.CreditorName
                : enteredCreditorName.Trim(),
            SentCreditorName: transfer.CreditorName,
            VopResult: "Simulation",
            VopSuggestedName: null,
            VopCheckedAt: createdAt,
            VopDecision: "Lokal simuliert");
    }

    /// <summary>
    /// Null becomes empty. Splitting with a null separator splits on any whitespace, and empty
    /// entries are dropped before rejoining with single spaces. For example, "  max\tmuster "
    /// becomes "MAX MUSTER".
    /// </summary>
    private static string Normalize(string value) =>
        string.Join(' ', (value ?? string.Empty).Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .ToUpperInvariant();
}
