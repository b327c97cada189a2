using System.Globalization;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;

namespace FinTs.Protocol;

/// <summary>Creates a single FinTS segment.</summary>
/// <remarks>Initializes the segment builder with its header.</remarks>
public sealed class FinTsSegmentBuilder(SegmentHeader header)
{
    private readonly List<IReadOnlyList<FinTsWireValue>> _fields = [];

    /// <summary>Gets the header emitted when the segment is materialized.</summary>
    public SegmentHeader Header { get; } = header;

    /// <summary>Adds one data element group and returns the builder for fluent composition.</summary>
    /// <param name="elements">Ordered non-empty data element group.</param>
    /// <exception cref="ArgumentException">The field is empty or contains a null data element.</exception>
    public FinTsSegmentBuilder AddField(params FinTsWireValue[] elements)
    {
        ArgumentNullException.ThrowIfNull(elements);
        if (elements.Length == 0)
        {
            throw new ArgumentException("A field must contain at least one data element.", nameof(elements));
        }

        if (elements.Any(element => element is null))
        {
            throw new ArgumentException("A field cannot contain a null data element.", nameof(elements));
        }

        // Copies the array so that later changes to a params array the caller passed cannot alter
        // the segment.
        _fields.Add(elements.ToArray());
        return this;
    }

    /// <summary>Serializes the segment including its final wire terminator.</summary>
    public FinTsEncodedSegment Build()
    {
        using var stream = new MemoryStream();
        WriteAscii(stream, Header.Code.Value);
        stream.WriteByte((byte)':');
        // Invariant culture keeps the numbers as plain ASCII digits, whatever the current culture
        // is.
        WriteAscii(stream, Header.Number.ToString(CultureInfo.InvariantCulture));
        stream.WriteByte((byte)':');
        WriteAscii(stream, Header.Version.ToString(CultureInfo.InvariantCulture));
        if (Header.Reference is { } reference)
        {
            stream.WriteByte((byte)':');
            WriteAscii(stream, reference.ToString(CultureInfo.InvariantCulture));
        }

        foreach (var field in _fields)
        {
            // Each field is prefixed with '+' and elements within it are separated by ':', so a
            // field that holds one empty element still writes its '+'.
            stream.WriteByte((byte)'+');
            for (var index = 0; index < field.Count; index++)
            {
                if (index > 0)
                {
                    stream.WriteByte((byte)':');
                }

                // Element bytes are written as they are, so any escaping must already be in
                // Encoded.
                stream.Write(field[index].Encoded.Span);
            }
        }

        // The apostrophe ends the segment.
        stream.WriteByte((byte)'\'');
        return new FinTsEncodedSegment(Header, stream.ToArray());
    }

    /// <summary>Materializes the segment and then clears the writable buffers of its field values.</summary>
    public FinTsEncodedSegment BuildSensitiveSegment()
    {
        try
        {
            return Build();
        }
        finally
        {
            foreach (var element in _fields.SelectMany(field => field))
            {
                if (MemoryMarshal.TryGetArray(element.Encoded, out var segment) && segment.Array is not null)
                {
                    CryptographicOperations.ZeroMemory(segment.Array.AsSpan(segment.Offset, segment.Count));
                }
            }
        }
    }

    private static void WriteAscii(Stream stream, string value) => stream.Write(Encoding.ASCII.GetBytes(value));
}
