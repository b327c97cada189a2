using FinTs.Protocol;

namespace FinTsBank;

/// <summary>
/// Collects the return messages and data segments of one bank reply and numbers them: HIRMG first,
/// then one HIRMS per answered request segment, then the data segments.
/// </summary>
internal sealed class BankReply
{
    private readonly List<FinTsReturnMessage> _global = [];
    private readonly SortedDictionary<int, List<FinTsReturnMessage>> _segments = [];
    private readonly List<Func<int, ReadOnlyMemory<byte>>> _data = [];

    public bool HasErrors => _global.Concat(_segments.Values.SelectMany(item => item)).Any(message => message.IsError);

    public bool HasWarnings => _segments.Values.SelectMany(item => item).Any(message => message.Code.StartsWith('3'));

    public void Global(string code, string text) => _global.Add(new FinTsReturnMessage(code, null, text));

    public void Segment(int requestSegment, string code, string text, params string[] parameters)
    {
        if (!_segments.TryGetValue(requestSegment, out var messages)) _segments[requestSegment] = messages = [];
        messages.Add(new FinTsReturnMessage(code, null, text, parameters));
    }

    public void Data(Func<int, FinTsEncodedSegment> segment) => _data.Add(number => segment(number).Bytes);

    public void Data(IEnumerable<Func<int, FinTsEncodedSegment>> segments)
    {
        foreach (var segment in segments) Data(segment);
    }

    /// <summary>A segment already encoded, for headers the codecs cannot write (a reference on HITAN).</summary>
    public void RawData(Func<int, ReadOnlyMemory<byte>> segment) => _data.Add(segment);

    /// <summary>The inner segments of the reply, numbered from 2 onwards.</summary>
    public byte[] Encode()
    {
        if (_global.Count == 0)
        {
            if (HasErrors)
            {
                Global("9050", "Die Nachricht enthält Fehler.");
            }
            else
            {
                Global("0010", "Nachricht entgegengenommen.");
                if (HasWarnings) Global("3060", "Bitte beachten Sie die enthaltenen Warnungen/Hinweise.");
            }
        }
        var number = 2;
        var segments = new List<ReadOnlyMemory<byte>> { FinTsGlobalResponseCodec.Encode(new FinTsGlobalResponse(number++, _global)).Bytes };
        foreach (var (reference, messages) in _segments)
            segments.Add(FinTsSegmentResponseCodec.Encode(new FinTsSegmentResponse(number++, reference, messages)).Bytes);
        foreach (var data in _data) segments.Add(data(number++));
        return segments.SelectMany(segment => segment.ToArray()).ToArray();
    }
}
