/*
 * Shared fixtures for the Core tests. Message turns wire text into a decoded reply by reading
 * frames and elements and wrapping them in a synthetic header and trailer. Draft, Context and
 * Capability feed FinTsSepaCreditTransferPreparer, and Payment freezes the prepared result for
 * tests that need a ready payment.
 */
using System.Text;
using FinTs.Core;
using FinTs.Protocol;

namespace IXBAN.Tests.Core;

/// <summary>Builds decoded bank replies from wire text and a frozen payment for the Core tests.</summary>
internal static class CoreTestData
{
    /// <summary>
    /// The debtor and creditor IBANs are fixed so that tests can compare them against parsed
    /// output.
    /// </summary>
    public const string DebtorIban = "DE89370400440532013000";
    public const string CreditorIban = "DE02120300000000202051";

    /// <summary>Binary element "@n@text" (Latin-1 length).</summary>
    public static string Bin(string text) => $"@{Encoding.Latin1.GetByteCount(text)}@{text}";

    /// <summary>A reply with the given body segments, e.g. "HIRMG:2:2+0010::ok'".</summary>
    public static FinTsDecodedMessage Message(string body, int messageNumber = 1, string dialogId = "D1")
    {
        // Body segments are decoded as-is, while the header and trailer are invented here rather
        // than read from the wire.
        var segments = FinTsFrameReader.Read(Encoding.Latin1.GetBytes(body)).Select(FinTsElementReader.Read).ToArray();
        return new FinTsDecodedMessage(
            new FinTsMessageHeader(1, 100, 300, dialogId, messageNumber),
            segments,
            new FinTsMessageTrailer(segments.Length + 2, messageNumber));
    }

    public static FinTsSepaCreditTransferDraft Draft(decimal amount = 12.5m, string? purpose = "Miete Januar") =>
        new(DebtorIban, "COBADEFFXXX", "Erika Mustermann", "Max Mustermann", CreditorIban, amount, "EUR", purpose);

    /// <summary>
    /// The message, payment and end-to-end IDs are fixed, so tests can find "MSG-1", "PMT-1" and
    /// "E2E-1" in the generated XML.
    /// </summary>
    public static FinTsSepaCreditTransferDocumentContext Context { get; } =
        new("MSG-1", "PMT-1", "E2E-1", new DateTimeOffset(2024, 1, 31, 10, 0, 0, TimeSpan.FromHours(1)));

    /// <summary>
    /// The capability advertises HKCCS version 1 with pain.001.001.09 and verification of payee;
    /// only the mismatch-authorization flag varies.
    /// </summary>
    public static FinTsPaymentCapability Capability(bool mismatchAuthorization = true) => new(
        FinTsPaymentOperationType.CreditTransfer,
        new SegmentCode("HKCCS"),
        FinTsBankPaymentAvailability.Available,
        FinTsKernelPaymentSupport.PreparationSupported,
        [1],
        1,
        ["pain.001.001.09"],
        "pain.001.001.09",
        FinTsPinTanRequirement.PinAndTan,
        null,
        null,
        new FinTsVopCapability(true, mismatchAuthorization, false, ["pain.002.001.10"], [])
        {
            CheckParameters = new FinTsVopCheckParameters(1, 1, 1, 0, 1, false, "V", false, false,
                "pain.002.001.10", [new SegmentCode("HKCCS")])
        },
        []);

    public static FinTsFrozenPaymentEnvelope Payment(bool mismatchAuthorization = true)
    {
        var result = FinTsSepaCreditTransferPreparer.Prepare(Draft(), Capability(mismatchAuthorization),
            new DateOnly(2024, 1, 31), Context);
        // Asserting here makes a broken fixture fail at its source instead of inside the test that
        // uses it.
        Assert.True(result.IsPrepared);
        return FinTsFrozenPaymentEnvelope.Freeze(result.Preparation, Context);
    }
}
