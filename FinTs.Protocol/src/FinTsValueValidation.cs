/*
 * Argument checks for text. RequireText rejects null, empty, whitespace-only and overlong strings.
 * RequireOptionalText allows null and otherwise applies the same checks.
 */
namespace FinTs.Protocol;

internal static class FinTsValueValidation
{
    public static void RequireText(string value, int maximumLength, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        if (value.Length > maximumLength)
        {
            throw new ArgumentException(
                $"The value cannot exceed {maximumLength} characters.",
                parameterName);
        }
    }

    public static void RequireOptionalText(string? value, int maximumLength, string parameterName)
    {
        if (value is null)
        {
            return;
        }

        RequireText(value, maximumLength, parameterName);
    }
}
