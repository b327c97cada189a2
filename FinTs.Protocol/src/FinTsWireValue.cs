namespace FinTs.Protocol;

/// <summary>
/// One encoded FinTS data element.
/// </summary>
public sealed class FinTsWireValue
{
    /// <summary>
    /// The constructor is private, so every instance comes from one of the encoding factories or
    /// Empty.
    /// </summary>
    private FinTsWireValue(ReadOnlyMemory<byte> encoded) => Encoded = encoded;

    /// <summary>
    /// Gets the encoded bytes.
    /// </summary>
    public ReadOnlyMemory<byte> Encoded { get; }

    /// <summary>
    /// Creates an escaped text value.
    /// </summary>
    public static FinTsWireValue Text(string value) =>
        new(FinTsWireEncoding.EncodeText(value));

    /// <summary>
    /// Creates an escaped text value.
    /// </summary>
    public static FinTsWireValue Text(ReadOnlySpan<char> value) =>
        new(FinTsWireEncoding.EncodeText(value));

    /// <summary>
    /// Creates an unsigned decimal number value.
    /// </summary>
    public static FinTsWireValue Number(long value) =>
        new(FinTsWireEncoding.EncodeNumber(value));

    /// <summary>
    /// Creates a binary value.
    /// </summary>
    public static FinTsWireValue Binary(ReadOnlySpan<byte> value) =>
        new(FinTsWireEncoding.EncodeBinary(value));

    /// <summary>
    /// Gets an empty value.
    /// </summary>
    public static FinTsWireValue Empty { get; } = new(ReadOnlyMemory<byte>.Empty);
}
