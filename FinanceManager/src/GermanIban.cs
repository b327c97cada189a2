/*
 * Normalises, formats, builds and checks German IBANs. Compact strips input down to at most 22
 * uppercase letters and digits, and FormatInput and TryGetBankCode work on that compacted form.
 * Create and TryGetBankCode share the same mod-97 check-digit arithmetic.
 */
namespace Finance.Manager;

public static class GermanIban
{
    public const int CompactLength = 22;
    public const int FormattedLength = 27;

    public static string Compact(string input) => new(
        (input ?? string.Empty).Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant).Take(CompactLength).ToArray());

    public static string FormatInput(string input)
    {
        var compact = Compact(input);
        // Splits into groups of four, with a shorter last group: 22 characters give (22+3)/4 = 6
        // groups joined by 5 spaces, which is FormattedLength 27. Empty input gives an empty
        // string.
        return string.Join(' ', Enumerable.Range(0, (compact.Length + 3) / 4)
            .Select(index => compact.Substring(
                index * 4, Math.Min(4, compact.Length - index * 4))));
    }

    public static string Create(string bankCode, string accountNumber)
    {
        var blz = new string(bankCode.Where(char.IsAsciiDigit).ToArray());
        var account = new string(accountNumber.Where(char.IsAsciiDigit).ToArray());
        if (blz.Length != 8)
            throw new ArgumentException("Die BLZ muss genau 8 Ziffern enthalten.", nameof(bankCode));
        if (account.Length is < 1 or > 10)
            throw new ArgumentException("Die Kontonummer muss 1 bis 10 Ziffern enthalten.",
                nameof(accountNumber));
        account = account.PadLeft(10, '0');
        var bban = blz + account;
        int modulo = 0;
        // 131400 puts DE as the digits 13 and 14 plus 00 after the BBAN; 98 minus the remainder
        // yields check digits from 02 to 98.
        foreach (var digit in bban + "131400") modulo = (modulo * 10 + digit - '0') % 97;
        var check = 98 - modulo;
        return $"DE{check:00}{bban}";
    }

    public static bool TryGetBankCode(string input, out string bankCode, out string error)
    {
        bankCode = string.Empty;
        error = string.Empty;
        var compact = Compact(input);
        if (compact.Length != CompactLength || !compact.StartsWith("DE", StringComparison.Ordinal))
        {
            error = "Bitte eine vollständige deutsche IBAN mit 22 Stellen eingeben.";
            return false;
        }
        if (!compact[2..].All(char.IsAsciiDigit))
        {
            error = "Die deutsche IBAN enthält ungültige Zeichen.";
            return false;
        }
        int modulo = 0;
        // Repeats Create's remainder with the real check digits in place of 00: the BBAN digits,
        // then 1, 3, 1, 4 for DE, then the two check digits. A valid IBAN leaves 1.
        foreach (var digit in compact[4..]) modulo = (modulo * 10 + digit - '0') % 97;
        modulo = (modulo * 10 + 1) % 97;
        modulo = (modulo * 10 + 3) % 97;
        modulo = (modulo * 10 + 1) % 97;
        modulo = (modulo * 10 + 4) % 97;
        modulo = (modulo * 10 + compact[2] - '0') % 97;
        modulo = (modulo * 10 + compact[3] - '0') % 97;
        if (modulo != 1)
        {
            error = "Die Prüfsumme der IBAN ist nicht gültig.";
            return false;
        }
        bankCode = compact.Substring(4, 8);
        return true;
    }
}
