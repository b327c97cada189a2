/*
 * Maps a return message to and from one data element group laid out as code, reference, text, then
 * parameters.
 */
namespace FinTs.Protocol;

internal static class FinTsReturnMessageCodec
{
    public static FinTsWireValue[] Encode(FinTsReturnMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        var values = new List<FinTsWireValue>
        {
            FinTsWireValue.Text(message.Code),
            message.Reference is null ? FinTsWireValue.Empty : FinTsWireValue.Text(message.Reference),
            FinTsWireValue.Text(message.Text)
        };
        values.AddRange(message.Parameters.Select(FinTsWireValue.Text));
        return values.ToArray();
    }

    public static FinTsReturnMessage Decode(FinTsDataElementGroup field)
    {
        // Three fixed elements plus at most ten parameters give the 3–13 range.
        if (field.Elements.Count is < 3 or > 13)
        {
            throw new FinTsSyntaxException("A return message must contain code, reference, text and at most ten parameters", field.Offset);
        }

        var code = field.Elements[0].DecodeText();
        // An empty reference element decodes to null, mirroring Encode, which writes an empty
        // value for a null reference.
        var reference = field.Elements[1].IsEmpty ? null : field.Elements[1].DecodeText();
        var text = field.Elements[2].DecodeText();
        var parameters = field.Elements.Skip(3).Select(element => element.DecodeText()).ToArray();
        // Constructor failures are rethrown as FinTsSyntaxException at the group's offset, so
        // callers see one error type for malformed input.
        try
        {
            return new FinTsReturnMessage(code, reference, text, parameters);
        }
        catch (ArgumentException exception)
        {
            throw new FinTsSyntaxException($"Invalid return message: {exception.Message}", field.Offset);
        }
    }
}
