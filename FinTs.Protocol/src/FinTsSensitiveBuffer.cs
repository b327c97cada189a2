namespace FinTs.Protocol;

/// <summary>
/// Message bytes that may carry PIN or TAN; disposing clears them, so the owner disposes the buffer
/// as soon as the bytes are sent or read.
/// </summary>
public sealed class FinTsSensitiveBuffer : IDisposable
{
    private readonly byte[] _bytes;

    public FinTsSensitiveBuffer(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        _bytes = bytes;
    }

    public ReadOnlyMemory<byte> Bytes => _bytes;

    public void Dispose() => Array.Clear(_bytes);
}
