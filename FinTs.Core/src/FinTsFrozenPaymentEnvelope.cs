/*
 * Freezes a prepared SEPA payment into an immutable envelope whose identity is a SHA-256 hash of
 * the encoded payment request segment. Freeze checks the request code, version and VoP parameters.
 * It then confirms that the pain XML carries exactly the message, payment-information and
 * end-to-end identifiers from the context, and stores the UTF-8 pain bytes with their fingerprint.
 * Matches recomputes the fingerprint from a fresh preparation the same way and compares the two.
 * CreatePaymentRequest builds the request to send from a copy of the frozen bytes. Temporary byte
 * arrays used while hashing are zeroed when done.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>
/// Contains one fully specified payment instruction frozen for later submission.
/// </summary>
/// <remarks>
/// <para>
/// This value preserves the exact pain bytes and parameters of a prepared payment so the order has a stable identity.
/// </para>
/// <para>
/// The fingerprint covers the payment request code, version, account, SEPA descriptor, and pain bytes. It does not
/// cover the segment number.
/// </para>
/// </remarks>
public sealed class FinTsFrozenPaymentEnvelope
{
    /// <summary>
    /// Never handed out directly; GetPainDocumentCopy and CreatePaymentRequest return fresh copies,
    /// so callers cannot alter the frozen bytes.
    /// </summary>
    private readonly byte[] _painDocument;
    private readonly byte[] _fingerprint;

    private FinTsFrozenPaymentEnvelope(
        FinTsSepaCreditTransferPreparation preparation,
        FinTsSepaCreditTransferDocumentContext context,
        FinTsBalanceAccountReference account,
        byte[] painDocument,
        byte[] fingerprint)
    {
        RequestCode = preparation.RequestCode;
        SegmentVersion = preparation.SegmentVersion;
        SepaDescriptor = preparation.SepaDescriptor;
        // CheckParameters is non-null here because Freeze rejects preparations without it before
        // this constructor runs.
        StatusReportDescriptor = preparation.Vop.CheckParameters.PaymentStatusReportDescriptor;
        SupportsAuthorizationAfterMismatch = preparation.Vop.SupportsAuthorizationAfterMismatch;
        Account = account;
        DebtorIban = preparation.Transfer.DebtorIban;
        DebtorBic = preparation.Transfer.DebtorBic;
        CreditorIban = preparation.Transfer.CreditorIban;
        Amount = preparation.Transfer.Amount;
        Currency = preparation.Transfer.Currency;
        MessageId = context.MessageId;
        PaymentInformationId = context.PaymentInformationId;
        EndToEndId = context.EndToEndId;
        _painDocument = painDocument;
        _fingerprint = fingerprint;
    }

    public SegmentCode RequestCode { get; }
    public int SegmentVersion { get; }
    public string SepaDescriptor { get; }
    public string StatusReportDescriptor { get; }
    public bool SupportsAuthorizationAfterMismatch { get; }
    public FinTsBalanceAccountReference Account { get; }
    public string DebtorIban { get; }
    public string DebtorBic { get; }
    public string CreditorIban { get; }
    public decimal Amount { get; }
    public string Currency { get; }
    public string MessageId { get; }
    public string PaymentInformationId { get; }
    public string EndToEndId { get; }
    /// <summary>
    /// Uppercase hexadecimal of the 32-byte SHA-256 value, so always 64 characters.
    /// </summary>
    public string Fingerprint => Convert.ToHexString(_fingerprint);

    public ReadOnlyMemory<byte> GetPainDocumentCopy()
    {
        return _painDocument.ToArray();
    }

    public static FinTsFrozenPaymentEnvelope Freeze(
        FinTsSepaCreditTransferPreparation preparation,
        FinTsSepaCreditTransferDocumentContext context,
        FinTsLegacyAccountIdentifier? legacyAccount = null)
    {
        ArgumentNullException.ThrowIfNull(preparation);
        ArgumentNullException.ThrowIfNull(context);

        // Only these two codes pass, and either one must also be version 1.
        if (preparation.RequestCode.Value is not ("HKCCS" or "HKIPZ") || preparation.SegmentVersion != 1)
        {
            throw new ArgumentException(
                "Only a prepared HKCCS v1 or HKIPZ v1 payment can be frozen.",
                nameof(preparation));
        }

        if (!preparation.Vop.IsApplicable || preparation.Vop.CheckParameters is null)
        {
            throw new ArgumentException(
                "The payment has no applicable VoP parameters.",
                nameof(preparation));
        }

        ValidateDocumentIdentifiers(preparation, context);

        // The same UTF-8 bytes are stored and hashed, so the fingerprint describes exactly the
        // bytes later placed in the request.
        byte[] painDocument = Encoding.UTF8.GetBytes(preparation.Document.Xml);
        var account = new FinTsBalanceAccountReference(
            legacyAccount,
            preparation.Transfer.DebtorIban,
            preparation.Transfer.DebtorBic);
        byte[] fingerprint = ComputeFingerprint(
            preparation,
            account,
            painDocument);

        return new FinTsFrozenPaymentEnvelope(preparation, context, account, painDocument, fingerprint);
    }

    /// <summary>
    /// Verifies a payment preparation against this immutable payment identity.
    /// </summary>
    /// <remarks>
    /// The fingerprints are compared in constant time, and the temporary byte images are cleared afterwards.
    /// </remarks>
    public bool Matches(
        FinTsSepaCreditTransferPreparation preparation,
        FinTsSepaCreditTransferDocumentContext context,
        FinTsLegacyAccountIdentifier? legacyAccount = null)
    {
        ArgumentNullException.ThrowIfNull(preparation);
        ArgumentNullException.ThrowIfNull(context);

        // Uses the same steps as Freeze, so any change to the account, descriptor, code, version
        // or pain bytes makes the result false; context identifiers count only through the pain
        // bytes.
        byte[] painDocument = Encoding.UTF8.GetBytes(preparation.Document.Xml);
        try
        {
            var account = new FinTsBalanceAccountReference(
                legacyAccount,
                preparation.Transfer.DebtorIban,
                preparation.Transfer.DebtorBic);
            byte[] fingerprint = ComputeFingerprint(preparation, account, painDocument);
            try
            {
                return CryptographicOperations.FixedTimeEquals(_fingerprint, fingerprint);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(fingerprint);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(painDocument);
        }
    }

    /// <summary>
    /// Creates one immutable v1 request from an owned copy of the frozen pain bytes.
    /// </summary>
    public FinTsSepaCreditTransferRequest CreatePaymentRequest(int segmentNumber)
    {
        // Because the segment number lies outside the fingerprint, the same frozen payment can be
        // placed at any position in a message.
        return new(segmentNumber, SegmentVersion, Account, SepaDescriptor, _painDocument.ToArray())
        {
            RequestCode = RequestCode
        };
    }

    private static byte[] ComputeFingerprint(
        FinTsSepaCreditTransferPreparation preparation,
        FinTsBalanceAccountReference account,
        ReadOnlySpan<byte> painDocument)
    {
        // The request gets its own copy of the pain bytes, so that copy can be zeroed afterwards
        // without touching the caller's data.
        byte[] documentCopy = painDocument.ToArray();
        try
        {
            // Segment number 1 is fixed here, which keeps the fingerprint independent of where the
            // request is finally placed.
            var request = new FinTsSepaCreditTransferRequest(
                1,
                preparation.SegmentVersion,
                account,
                preparation.SepaDescriptor,
                documentCopy)
            {
                RequestCode = preparation.RequestCode
            };

            byte[] encoded = FinTsSepaCreditTransferRequestCodec.Encode(request).Bytes.ToArray();
            try
            {
                // Hashing the encoded segment covers the account, descriptor, code and version in
                // their wire form together with the pain bytes.
                return SHA256.HashData(encoded);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(encoded);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(documentCopy);
        }
    }

    private static void ValidateDocumentIdentifiers(
        FinTsSepaCreditTransferPreparation preparation,
        FinTsSepaCreditTransferDocumentContext context)
    {
        try
        {
            using var textReader = new StringReader(preparation.Document.Xml);
            // With DTD processing prohibited and no resolver, a DOCTYPE raises XmlException, which
            // is reported below as a malformed document.
            using var reader = XmlReader.Create(textReader, new()
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true
            });
            XDocument document = XDocument.Load(reader, LoadOptions.None);
            ValidateSingleIdentifier(document, "MsgId", context.MessageId);
            ValidateSingleIdentifier(document, "PmtInfId", context.PaymentInformationId);
            ValidateSingleIdentifier(document, "EndToEndId", context.EndToEndId);
        }
        catch (XmlException exception)
        {
            throw new ArgumentException(
                "The prepared pain document is malformed.",
                nameof(preparation),
                exception);
        }
    }

    private static void ValidateSingleIdentifier(
        XDocument xml,
        string localName,
        string expected)
    {
        // Matching by local name ignores namespaces, and Value joins all descendant text; two
        // EndToEndId elements, or none, fail even if one holds the expected value.
        string[] values = xml.Descendants()
            .Where(element => element.Name.LocalName == localName)
            .Select(element => element.Value)
            .ToArray();
        if (values.Length != 1 ||
            !string.Equals(values[0], expected, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"The prepared pain document does not match {localName}.");
        }
    }
}
