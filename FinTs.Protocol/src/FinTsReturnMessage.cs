/*
 * A FinTS return message: a four-digit code, optional reference, text and up to ten parameters,
 * classified by the first digit of its code. Scope and the two segment numbers are init-only and
 * are not validated by the constructor.
 */
namespace FinTs.Protocol;

public sealed record FinTsReturnMessage
{
    public FinTsReturnMessage(string code, string? reference, string text, IEnumerable<string>? parameters = null)
    {
        ArgumentNullException.ThrowIfNull(code);
        // Exactly four ASCII digits, such as "3010"; other Unicode digits are rejected.
        if (code.Length != 4 || code.Any(character => !char.IsAsciiDigit(character)))
        {
            throw new ArgumentException("A FinTS return code must contain exactly four digits.", nameof(code));
        }

        FinTsValueValidation.RequireOptionalText(reference, 7, nameof(reference));
        FinTsValueValidation.RequireText(text, 80, nameof(text));
        // Parameters are copied into an array, and null becomes an empty list.
        var messageParameters = parameters?.ToArray() ?? [];
        if (messageParameters.Length > 10)
        {
            throw new ArgumentException("A return message can contain at most ten parameters.", nameof(parameters));
        }

        foreach (var parameter in messageParameters)
        {
            FinTsValueValidation.RequireText(parameter, 35, nameof(parameters));
        }

        Code = code;
        Reference = reference;
        Text = text;
        Parameters = messageParameters;
    }

    public string Code { get; }
    public string? Reference { get; }
    public string Text { get; }
    public IReadOnlyList<string> Parameters { get; }

    /// <summary>
    /// For example, "9050" maps to Error and "0020" to Success, while a leading 2, 4–8 maps to
    /// Unknown.
    /// </summary>
    public FinTsReturnMessageClass MessageClass => Code[0] switch
    {
        '0' => FinTsReturnMessageClass.Success,
        '1' => FinTsReturnMessageClass.Information,
        '3' => FinTsReturnMessageClass.Warning,
        '9' => FinTsReturnMessageClass.Error,
        _ => FinTsReturnMessageClass.Unknown
    };

    public bool IsError => MessageClass == FinTsReturnMessageClass.Error;
    public FinTsReturnMessageScope Scope { get; init; }
    public int? ResponseSegmentNumber { get; init; }
    public int? ReferencedSegmentNumber { get; init; }
}
