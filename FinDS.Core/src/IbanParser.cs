/*
 * Validates an IBAN against one country rule and splits its BBAN into bank, branch, account and
 * national check parts. Parse normalizes the input and then checks, in a fixed order, presence,
 * characters, country code, the rule's country, length, both rule patterns, the mod-97 checksum
 * and finally the rule's slice positions. It returns the first failure as an error code with a
 * German message. Bad rule data becomes InvalidRule instead of an exception.
 */
using System.Text;
using System.Text.RegularExpressions;
namespace FinDS.Core;
public enum IbanErrorCode {
    None = 0,
    Missing = 1,
    InvalidCharacters = 2,
    InvalidCountryCode = 3,
    UnknownCountry = 4,
    InvalidLength = 5,
    InvalidStructure = 6,
    InvalidChecksum = 7,
    InvalidRule = 8,
}
public sealed record IbanDetails(string Iban, string CountryCode, string CheckDigits, string Bban, string BankIdentifierScheme, string BankIdentifier, string BranchIdentifier, string AccountNumber, string NationalCheckDigits);
public sealed record IbanValidationResult(bool IsValid, IbanErrorCode ErrorCode, string Message, IbanDetails? Details) {
    public static IbanValidationResult Valid(IbanDetails details) =>
        new(true, IbanErrorCode.None, "Die IBAN ist gültig.", details);

    public static IbanValidationResult Invalid(IbanErrorCode code, string message) =>
        new(false, code, message, null);
}
public static class IbanParser {
    /// <summary>
    /// Removes whitespace anywhere in the string and upper-cases the rest invariantly, so " de89
    /// 3704 " becomes "DE893704". Null or all-whitespace input yields an empty string.
    /// </summary>
    public static string Normalize(string? value) {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        var builder = new StringBuilder(value.Length);
        foreach (var t in value) {
            if (char.IsWhiteSpace(t)) continue;
            builder.Append(char.ToUpperInvariant(t));
        }

        return builder.ToString();
    }

    public static IbanValidationResult Parse(string? input, IbanCountryRule rule) {
        ArgumentNullException.ThrowIfNull(rule);

        var iban = Normalize(input);
        if (iban.Length == 0)
            return IbanValidationResult.Invalid(IbanErrorCode.Missing, "Es wurde keine IBAN angegeben.");

        if (iban.Any(character => !char.IsAsciiLetterOrDigit(character)))
            return IbanValidationResult.Invalid(IbanErrorCode.InvalidCharacters, "Die IBAN enthält unzulässige Zeichen.");

        // The minimum length of four guards the two index reads here and the [4..] slice below.
        if (iban.Length < 4 || !char.IsAsciiLetterUpper(iban[0]) || !char.IsAsciiLetterUpper(iban[1]))
            return IbanValidationResult.Invalid(IbanErrorCode.InvalidCountryCode, "Der Ländercode der IBAN ist ungültig.");

        if (!string.Equals(iban[..2], rule.CountryCode, StringComparison.OrdinalIgnoreCase))
            return IbanValidationResult.Invalid(IbanErrorCode.UnknownCountry, "Die Länderregel passt nicht zum Ländercode der IBAN.");

        if (iban.Length != rule.IbanLength)
            return IbanValidationResult.Invalid(IbanErrorCode.InvalidLength, $"Für {rule.CountryCode} muss die IBAN {rule.IbanLength} Zeichen lang sein.");

        var bban = iban[4..];

        try {
            // Both patterns come from the rule. A malformed pattern makes Regex.IsMatch throw
            // ArgumentException, which the catch reports as InvalidRule rather than as a structure
            // error.
            var ibanFormatMatches = Regex.IsMatch(iban, rule.IbanPattern, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

            var bbanFormatMatches = Regex.IsMatch(bban, rule.BbanPattern, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

            if (!ibanFormatMatches || !bbanFormatMatches) return IbanValidationResult.Invalid(IbanErrorCode.InvalidStructure, "Die IBAN entspricht nicht dem länderspezifischen Aufbau.");
        } catch (ArgumentException) {
            return IbanValidationResult.Invalid(IbanErrorCode.InvalidRule, "Die hinterlegte Länderregel ist ungültig.");
        }

        if (!HasValidChecksum(iban))
            return IbanValidationResult.Invalid(IbanErrorCode.InvalidChecksum, "Die Prüfsumme der IBAN ist ungültig.");

        if (!TrySlice(bban, rule.BankIdentifierOffset, rule.BankIdentifierLength, out var bankIdentifier) || !TrySlice(bban, rule.AccountNumberOffset, rule.AccountNumberLength, out var accountNumber) || !TryOptionalSlice(bban, rule.BranchIdentifierOffset, rule.BranchIdentifierLength, out var branchIdentifier) || !TryOptionalSlice(bban, rule.NationalCheckDigitOffset, rule.NationalCheckDigitLength, out var nationalCheckDigits))
            return IbanValidationResult.Invalid(IbanErrorCode.InvalidRule, "Die Positionen der hinterlegten Länderregel sind ungültig.");

        var details = new IbanDetails(iban, iban[..2], iban.Substring(2, 2), bban, rule.BankIdentifierScheme, bankIdentifier, branchIdentifier, accountNumber, nationalCheckDigits);

        return IbanValidationResult.Valid(details);
    }

    /// <summary>
    /// Applies the mod-97 check: the first four characters move to the end, each letter stands for
    /// the two digits 10 to 35, and the resulting number must leave remainder 1.
    /// </summary>
    public static bool HasValidChecksum(string normalizedIban) {
        if (normalizedIban.Length < 4) return false;

        var remainder = 0;
        var rearranged = string.Concat(normalizedIban.AsSpan(4), normalizedIban.AsSpan(0, 4));

        foreach (var character in rearranged) {
            if (char.IsAsciiDigit(character)) {
                // Reducing modulo 97 after every step keeps the running value small, so an IBAN of
                // any length cannot overflow an int.
                remainder = (remainder * 10 + (character - '0')) % 97;

                continue;
            }

            if (!char.IsAsciiLetterUpper(character)) return false;

            var value = character - 'A' + 10;
            // A letter contributes two decimal digits, hence the multiplication by 100. For
            // example, remainder 3 followed by 'B' (11) gives 311 % 97 = 20.
            remainder = (remainder * 100 + value) % 97;
        }

        return remainder == 1;
    }

    /// <summary>
    /// Writing the bound as offset &gt; value.Length - length avoids overflowing offset + length.
    /// With an 18-character BBAN, offset 8 with length 10 passes, while length 11 fails.
    /// </summary>
    private static bool TrySlice(string value, int offset, int length, out string result) {
        if (offset < 0 || length <= 0 || offset > value.Length - length) {
            result = null!;

            return false;
        }

        result = value.Substring(offset, length);

        return true;
    }

    /// <summary>
    /// A part is absent only when both offset and length are null, which yields null. A rule with
    /// just one of the two set is inconsistent and fails.
    /// </summary>
    private static bool TryOptionalSlice(string value, int? offset, int? length, out string? result) {
        result = null;

        if (offset is null && length is null) return true;
        if (offset is null || length is null) return false;

        return TrySlice(value, offset.Value, length.Value, out result);
    }
}
