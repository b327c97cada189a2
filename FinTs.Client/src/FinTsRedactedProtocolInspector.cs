using System.Globalization;
using System.Text;
using FinTs.Protocol;

namespace FinTs.Diagnostics;

/// <summary>A redacted view of one FinTS message: its segments with secrets and binary data blanked.</summary>
public sealed record FinTsProtocolInspection(
    string Direction,
    DateTimeOffset Timestamp,
    int ByteCount,
    IReadOnlyList<string> Segments,
    string? Error)
{
    public string ToCopyableText()
    {
        var text = new StringBuilder();
        text.Append(CultureInfo.InvariantCulture, $"{Timestamp:O} {Direction} FinTS bytes={ByteCount}; segments={Segments.Count}");
        if (Error is not null) text.Append("; unreadable=").Append(Error);
        foreach (var segment in Segments) text.AppendLine().Append("  ").Append(segment);
        return text.ToString();
    }
}

/// <summary>
/// Lists the segments of a message for the protocol. The PIN/TAN envelope (HNVSD) is opened so its
/// inner segments are listed too; the signature trailer HNSHA keeps only its security reference,
/// because its other fields carry PIN and TAN.
/// </summary>
public static class FinTsRedactedProtocolInspector
{
    private const string Blank = "***";

    public static FinTsProtocolInspection Inspect(string direction, ReadOnlyMemory<byte> message, DateTimeOffset timestamp)
    {
        var segments = new List<string>();
        string? error = null;
        try
        {
            AddSegments(message, segments, string.Empty);
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException)
        {
            // Bytes that are no valid FinTS message are reported by size only, never echoed.
            error = exception.GetType().Name;
        }

        return new FinTsProtocolInspection(direction, timestamp, message.Length, segments, error);
    }

    private static void AddSegments(ReadOnlyMemory<byte> message, List<string> segments, string indent)
    {
        foreach (var frame in FinTsFrameReader.Read(message.Span))
        {
            var segment = FinTsElementReader.Read(frame);
            if (segment.Header.Code.Value == "HNVSD")
            {
                segments.Add(indent + FormatHeader(segment.Header) + "+<encrypted data>");
                AddSegments(FinTsPinTanSecuritySegmentCodec.DecodeEncryptionData(segment), segments, indent + "  ");
                continue;
            }

            var secretsFrom = segment.Header.Code.Value == "HNSHA" ? 1 : int.MaxValue;
            var text = new StringBuilder(indent).Append(FormatHeader(segment.Header));
            for (var index = 0; index < segment.Fields.Count; index++)
            {
                text.Append('+');
                if (index >= secretsFrom)
                {
                    text.Append(Blank);
                    continue;
                }

                text.AppendJoin(':', segment.Fields[index].Elements.Select(FormatElement));
            }

            segments.Add(text.ToString());
        }
    }

    private static string FormatHeader(SegmentHeader header) =>
        header.Reference is { } reference
            ? $"{header.Code.Value}:{header.Number}:{header.Version}:{reference}"
            : $"{header.Code.Value}:{header.Number}:{header.Version}";

    private static string FormatElement(FinTsDataElement element) =>
        element.TryGetBinary(out var content)
            ? $"<binary {content.Length} bytes>"
            : Encoding.Latin1.GetString(element.Raw.Span);
}
