/*
 * Reduces bank message text to a stable form by masking IBANs, long identifiers and long numbers.
 * It then hashes that text together with bank code, operation and return code into a fingerprint.
 * StoredBankFeedback is a record holding one such message with its run, position, normalized text
 * and fingerprint.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using FinTs.Protocol;

namespace Finance.Manager;

public static partial class BankFeedbackFingerprint
{
    [GeneratedRegex(@"\b[A-Z]{2}\d{2}(?:[ ]?[A-Z0-9]){11,30}\b", RegexOptions.CultureInvariant)]
    private static partial Regex IbanPattern();

    [GeneratedRegex(@"\b[0-9A-F]{8}-[0-9A-F-]{27,}\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex IdentifierPattern();

    [GeneratedRegex(@"\b\d{5,}\b", RegexOptions.CultureInvariant)]
    private static partial Regex LongNumberPattern();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex WhitespacePattern();

    public static string Normalize(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // IBANs and identifiers are masked before long numbers, otherwise their digit runs would
        // become {number}. Lowercasing comes last because the IBAN pattern needs uppercase.
        // Example: "Auftrag  123456 abgelehnt" becomes "auftrag {number} abgelehnt".
        var normalized = IbanPattern().Replace(text, "{iban}");
        normalized = IdentifierPattern().Replace(normalized, "{id}");
        normalized = LongNumberPattern().Replace(normalized, "{number}");
        return WhitespacePattern().Replace(normalized, " ").Trim().ToLowerInvariant();
    }

    public static string Create(string bankCode, string operation, FinTsReturnMessage message)
    {
        // The unit separator keeps field boundaries apart, so shifting text between fields changes
        // the hash; the result is 64 lowercase hex characters.
        var material = string.Join('\u001f', [bankCode, operation, message.Code, Normalize(message.Text)]);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }
}

public sealed record StoredBankFeedback(
    long Id,
    string RunId,
    DateTimeOffset OccurredAt,
    FinTsReturnMessageScope Scope,
    int? ResponseSegmentNumber,
    int? ReferencedSegmentNumber,
    string Code,
    FinTsReturnMessageClass MessageClass,
    string? Reference,
    string Text,
    int ParameterCount,
    string NormalizedText,
    string Fingerprint);
