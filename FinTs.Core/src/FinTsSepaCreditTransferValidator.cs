/*
 * Checks a SEPA credit transfer draft field by field and builds a normalized transfer only when no
 * error was recorded. Validate runs each field check in turn. Every helper gets the shared issue
 * list and appends errors to it instead of throwing, so one call reports all problems at once.
 * Each helper returns the cleaned value or null, and Validate only uses those values after
 * confirming that no error issue exists. A null draft is the only input that throws; everything
 * else is reported through the returned result.
 */
namespace FinTs.Core;


/// <summary>
/// Performs deterministic syntactic validation of a SEPA credit transfer.
/// </summary>
public static class FinTsSepaCreditTransferValidator
{
    /// <summary>
    /// Names are trimmed before this limit is compared, so leading and trailing whitespace does not
    /// count against it.
    /// </summary>
    private const int MaximumPartyNameLength = 70;
    /// <summary>
    /// This limit applies to the trimmed remittance text, and an empty or whitespace-only
    /// remittance is accepted as absent.
    /// </summary>
    private const int MaximumRemittanceLength = 140;

    /// <summary>The sentinel date used for immediate execution.</summary>
    public static DateOnly ImmediateExecutionDate { get; } = new(1999, 1, 1);

    private const decimal MaximumSepaAmount = 999999999.99M;

    /// <summary>Validates a SEPA draft relative to the caller's local processing date.</summary>
    /// <param name="draft">The payment request supplied by the consuming application.</param>
    /// <param name="processingDate">The caller-supplied current date used for execution-date checks.</param>
    public static FinTsSepaCreditTransferValidationResult Validate(
        FinTsSepaCreditTransferDraft draft,
        DateOnly processingDate)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // Every helper below appends to this list, so the order of the calls decides the order in
        // which issues appear.
        List<FinTsPaymentValidationIssue> issues = [];
        string? normalizedDebtorIban = NormalizeIban(draft.DebtorIban, "debtorIban", issues);
        string? normalizedCreditorIban = NormalizeIban(draft.CreditorIban, "creditorIban", issues);
        // A missing BIC is allowed and yields null with no issue; only a BIC that is present but
        // malformed adds an error.
        string? normalizedDebtorBic = NormalizeBic(draft.DebtorBic, issues);
        // An empty name adds a required-field error. A name that is too long or contains control
        // characters still returns a value, but its added error later blocks the result.
        string? normalizedDebtorName = NormalizeRequiredText(
            draft.DebtorName,
            "debtorName",
            MaximumPartyNameLength,
            issues);
        string? normalizedCreditorName = NormalizeRequiredText(
            draft.CreditorName,
            "creditorName",
            MaximumPartyNameLength,
            issues);
        string? normalizedRemittance = NormalizeOptionalText(
            draft.RemittanceInformation,
            "remittanceInformation",
            MaximumRemittanceLength,
            issues);
        string? normalizedCurrency = NormalizeCurrency(draft.Currency, issues);
        // The amount is only checked, not normalized, and draft.Amount is copied unchanged into
        // the result.
        ValidateAmount(draft.Amount, issues);

        // Only a missing date or one equal to processingDate passes. A date one day earlier gives
        // the past-date error, and one day later gives the scheduled-transfer error.
        if (draft.RequestedExecutionDate is { } requestedExecutionDate)
        {
            if (requestedExecutionDate < processingDate)
            {
                AddError(
                    issues,
                    "payment.execution-date-in-past",
                    "requestedExecutionDate",
                    "Der Ausführungstag darf nicht in der Vergangenheit liegen.");
            }
            else if (requestedExecutionDate > processingDate)
            {
                AddError(
                    issues,
                    "payment.scheduled-transfer-required",
                    "requestedExecutionDate",
                    "Ein zukünftiger Ausführungstag muss als Terminüberweisung verarbeitet werden.");
            }
        }

        // Every issue added in this class has Error severity, so any recorded issue suppresses the
        // normalized transfer.
        if (issues.Any(issue => issue.Severity == FinTsPaymentValidationSeverity.Error))
        {
            return new FinTsSepaCreditTransferValidationResult(null, issues);
        }

        // The null-forgiving operators hold because these helpers return null only after adding an
        // error, which the check above rules out. BIC and remittance may legitimately stay null.
        FinTsNormalizedSepaCreditTransfer normalized = new(
            normalizedDebtorIban!,
            normalizedDebtorBic,
            normalizedDebtorName!,
            normalizedCreditorName!,
            normalizedCreditorIban!,
            draft.Amount,
            normalizedCurrency!,
            normalizedRemittance,
            ImmediateExecutionDate);

        return new FinTsSepaCreditTransferValidationResult(normalized, issues);
    }

    private static string? NormalizeIban(
        string? value,
        string field,
        List<FinTsPaymentValidationIssue> issues)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            AddError(issues, "payment.iban-required", field, "Eine IBAN ist erforderlich.");
            return null;
        }

        // All whitespace is stripped, including inner spaces from grouped input, and the result is
        // upper-cased, so grouped or lower-case input is accepted.
        string normalized = new string(value.Where(character => !char.IsWhiteSpace(character)).ToArray())
            .ToUpperInvariant();
        // The length check runs first so that reading indexes 0 to 3 cannot go out of range. The
        // checksum runs last, only after every character is known to be an ASCII letter or digit.
        if (normalized.Length is < 15 or > 34
            || !char.IsAsciiLetterUpper(normalized[0])
            || !char.IsAsciiLetterUpper(normalized[1])
            || !char.IsAsciiDigit(normalized[2])
            || !char.IsAsciiDigit(normalized[3])
            || normalized.Any(character => !char.IsAsciiLetterOrDigit(character))
            || !HasValidIbanChecksum(normalized))
        {
            AddError(issues, "payment.iban-invalid", field, "Die IBAN ist syntaktisch oder anhand ihrer Prüfsumme ungültig.");
            return null;
        }

        return normalized;
    }

    /// <summary>
    /// Computes the ISO 13616 mod-97 remainder without a big integer. The rotating index reads the
    /// first four characters last, each letter expands to two digits (A=10 through Z=35), and the
    /// remainder stays below 97, so remainder*10+9 cannot overflow.
    /// </summary>
    private static bool HasValidIbanChecksum(string value)
    {
        int remainder = 0;
        for (int index = 0; index < value.Length; index++)
        {
            char character = value[(index + 4) % value.Length];
            if (char.IsAsciiDigit(character))
            {
                // For example, remainder 95 and digit 7 give (950+7)%97=84.
                remainder = ((remainder * 10) + (character - '0')) % 97;
                continue;
            }

            // For example, remainder 84 and letter B give numeric 11, then (840+1)%97=65 and
            // (650+1)%97=69, the same result as appending the digits 1 and 1.
            int numeric = character - 'A' + 10;
            remainder = ((remainder * 10) + (numeric / 10)) % 97;
            remainder = ((remainder * 10) + (numeric % 10)) % 97;
        }

        // A valid IBAN leaves remainder 1; any other value, including 0, fails.
        return remainder == 1;
    }

    private static string? NormalizeBic(
        string? value,
        List<FinTsPaymentValidationIssue> issues)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Uses the same whitespace stripping and upper-casing as the IBAN, so "abcd de ff xxx"
        // becomes "ABCDDEFFXXX".
        string normalized = new string(value.Where(character => !char.IsWhiteSpace(character)).ToArray())
            .ToUpperInvariant();
        // Positions 0 to 5 must be letters, and the remaining two or five characters may be
        // letters or digits. Any length other than 8 or 11 fails at once.
        bool valid = normalized.Length is 8 or 11
            && normalized.Take(4).All(char.IsAsciiLetterUpper)
            && normalized.Skip(4).Take(2).All(char.IsAsciiLetterUpper)
            && normalized.Skip(6).All(char.IsAsciiLetterOrDigit);
        if (!valid)
        {
            AddError(issues, "payment.bic-invalid", "debtorBic", "Die BIC muss aus 8 oder 11 zulässigen Zeichen bestehen.");
            return null;
        }

        return normalized;
    }

    private static string? NormalizeRequiredText(
        string? value,
        string field,
        int maximumLength,
        List<FinTsPaymentValidationIssue> issues)
    {
        // NormalizeOptionalText returns null only for null or whitespace input, so the required
        // error is added only in that case. A too-long value comes back with its own error
        // instead.
        string? normalized = NormalizeOptionalText(value, field, maximumLength, issues);
        if (normalized is null)
        {
            AddError(issues, "payment.text-required", field, "Dieses Feld ist erforderlich.");
        }

        return normalized;
    }

    private static string? NormalizeOptionalText(
        string? value,
        string field,
        int maximumLength,
        List<FinTsPaymentValidationIssue> issues)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Only the ends are trimmed, so inner line breaks remain and are caught by the
        // control-character check below.
        string normalized = value.Trim();
        // This check and the control-character check are independent, so one value can produce two
        // issues for the same field.
        if (normalized.Length > maximumLength)
        {
            AddError(
                issues,
                "payment.text-too-long",
                field,
                $"Das Feld darf höchstens {maximumLength} Zeichen enthalten.");
        }

        if (normalized.Any(char.IsControl))
        {
            AddError(issues, "payment.text-control-character", field, "Das Feld enthält unzulässige Steuerzeichen.");
        }

        return normalized;
    }

    private static string? NormalizeCurrency(
        string? value,
        List<FinTsPaymentValidationIssue> issues)
    {
        // Null input stays null and fails the ordinal comparison, so a missing currency is
        // reported like a wrong one, while " eur " passes as "EUR".
        string? normalized = value?.Trim().ToUpperInvariant();
        if (!string.Equals(normalized, "EUR", StringComparison.Ordinal))
        {
            AddError(issues, "payment.currency-not-sepa", "currency", "Eine SEPA-Einzelüberweisung muss auf EUR lauten.");
            return null;
        }

        return normalized;
    }

    private static void ValidateAmount(decimal value, List<FinTsPaymentValidationIssue> issues)
    {
        // Zero or a negative value returns early, so the fraction and maximum checks are not
        // reported for it.
        if (value <= 0M)
        {
            AddError(issues, "payment.amount-not-positive", "amount", "Der Betrag muss größer als null sein.");
            return;
        }

        // Any change from rounding means more than two decimals: 10.005 rounds to 10.00 and fails,
        // while 10.50 stays unchanged and passes. The rounding mode does not affect the outcome.
        if (decimal.Round(value, 2, MidpointRounding.ToEven) != value)
        {
            AddError(issues, "payment.amount-fraction-digits", "amount", "Der Betrag darf höchstens zwei Nachkommastellen enthalten.");
        }

        // This is checked independently of the fraction check, so a too-large amount with three
        // decimals yields both errors.
        if (value > MaximumSepaAmount)
        {
            AddError(issues, "payment.amount-too-large", "amount", "Der Betrag überschreitet den Höchstwert des unterstützten SEPA-Formats.");
        }
    }

    private static void AddError(
        List<FinTsPaymentValidationIssue> issues,
        string code,
        string? field,
        string message)
    {
        issues.Add(new FinTsPaymentValidationIssue(code, FinTsPaymentValidationSeverity.Error, field, message));
    }
}
