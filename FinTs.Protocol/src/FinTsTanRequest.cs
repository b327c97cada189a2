/*
 * Models an HKTAN request segment and converts it to and from its wire form. The record's
 * constructor enforces every field rule, so values built by hand and values produced by Decode
 * pass the same checks. Encode lays out twelve data element groups in fixed positions, drops empty
 * groups from the end and passes the rest to a segment builder. Decode reverses this: it pads a
 * parsed segment back to twelve groups and rejects the three positions this code never fills. It
 * then reads each remaining group with a typed reader and feeds the results to the constructor.
 */
using System.Globalization;

namespace FinTs.Protocol;

public sealed record FinTsTanRequest
{
    public FinTsTanRequest(int segmentNumber, int segmentVersion, FinTsTanProcess process,
        SegmentCode? orderSegmentCode = null, ReadOnlyMemory<byte>? orderHash = null,
        string? orderReference = null, bool? notLastTan = null, bool? cancellation = null,
        int? challengeClass = null, IReadOnlyList<string>? challengeClassParameters = null,
        string? tanMediumName = null)
    {
        // Only segment versions 6 and 7 are accepted. Process S also needs version 7, so a v6
        // status request is rejected here, just as ParseProcess rejects "S" in a v6 segment.
        if (segmentVersion is < 6 or > 7) throw new ArgumentOutOfRangeException(nameof(segmentVersion));
        if (!Enum.IsDefined(process) || process == FinTsTanProcess.Status && segmentVersion != 7)
            throw new ArgumentOutOfRangeException(nameof(process));
        FinTsValueValidation.RequireOptionalText(orderReference, 35, nameof(orderReference));
        FinTsValueValidation.RequireOptionalText(tanMediumName, 32, nameof(tanMediumName));
        // The hash limit is 256 bytes; a null hash skips the check because the property pattern
        // does not match null.
        if (orderHash is { Length: > 256 }) throw new ArgumentOutOfRangeException(nameof(orderHash));
        if (challengeClass is < 0 or > 99) throw new ArgumentOutOfRangeException(nameof(challengeClass));
        // The parameters are copied to an array, so later changes to the caller's list do not
        // reach the record, and null becomes an empty array rather than a null property.
        var parameters = (challengeClassParameters?.ToArray()) ?? [];
        if (parameters.Length > 9) throw new ArgumentException("At most nine challenge-class parameters are allowed.",
            nameof(challengeClassParameters));
        foreach (var parameter in parameters) FinTsValueValidation.RequireOptionalText(parameter, 999,
            nameof(challengeClassParameters));
        if (process == FinTsTanProcess.Status && string.IsNullOrWhiteSpace(orderReference))
            throw new ArgumentException("A decoupled status request requires an order reference.", nameof(orderReference));
        // The 'more TAN follows' flag is mandatory for processes 1, 2 and S and forbidden for 3
        // and 4. For example, Step2 with notLastTan = false passes, while Step4 with the same
        // value throws.
        if (process is FinTsTanProcess.Step1 or FinTsTanProcess.Step2 or FinTsTanProcess.Status && notLastTan is null)
            throw new ArgumentException("HKTAN processes 1, 2, and S require the 'more TAN follows' indicator.",
                nameof(notLastTan));
        if (process is FinTsTanProcess.Step3 or FinTsTanProcess.Step4 && notLastTan is not null)
            throw new ArgumentException("HKTAN processes 3 and 4 must not contain the 'more TAN follows' indicator.",
                nameof(notLastTan));
        SegmentNumber = segmentNumber;
        SegmentVersion = segmentVersion;
        Process = process;
        OrderSegmentCode = orderSegmentCode;
        OrderHash = orderHash;
        OrderReference = orderReference;
        NotLastTan = notLastTan;
        Cancellation = cancellation;
        ChallengeClass = challengeClass;
        ChallengeClassParameters = parameters;
        TanMediumName = tanMediumName;
    }

    public int SegmentNumber { get; }
    public int SegmentVersion { get; }
    public FinTsTanProcess Process { get; }
    public SegmentCode? OrderSegmentCode { get; }
    public ReadOnlyMemory<byte>? OrderHash { get; }
    public string? OrderReference { get; }
    public bool? NotLastTan { get; }
    public bool? Cancellation { get; }
    public int? ChallengeClass { get; }
    public IReadOnlyList<string> ChallengeClassParameters { get; }
    public string? TanMediumName { get; }
}

public static class FinTsTanRequestCodec
{
    static readonly SegmentCode Code = new("HKTAN");

    public static FinTsEncodedSegment Encode(FinTsTanRequest value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Each entry is one data element group in its wire position. Positions 3, 8 and 12 are
        // always written empty, mirroring the RequireAbsent checks in Decode. Empty groups in the
        // middle stay as placeholders so that later fields keep their positions.
        List<FinTsWireValue[]> fields =
        [
            [FinTsWireValue.Text(ToWireCode(value.Process))],
            [OptionalText(value.OrderSegmentCode?.Value)],
            [FinTsWireValue.Empty],
            [OptionalBinary(value.OrderHash)],
            [OptionalText(value.OrderReference)],
            [OptionalYesNo(value.NotLastTan)],
            [OptionalYesNo(value.Cancellation)],
            [FinTsWireValue.Empty],
            [OptionalNumber(value.ChallengeClass)],
            EncodeChallengeParameters(value.ChallengeClassParameters),
            [OptionalText(value.TanMediumName)],
            [FinTsWireValue.Empty]
        ];

        // Only empty groups at the end are removed. A Step2 request that carries only the process
        // and notLastTan ends up with six groups, because everything after the sixth group is
        // empty.
        TrimTrailingEmptyFields(fields);
        var builder = new FinTsSegmentBuilder(new SegmentHeader(Code, value.SegmentNumber, value.SegmentVersion));
        foreach (var field in fields) builder.AddField(field);
        return builder.Build();
    }

    public static FinTsTanRequest Decode(FinTsParsedSegment segment)
    {
        RequireSegment(segment);
        // Padding to twelve lets a segment trimmed by Encode be read by index; the missing
        // trailing groups read as absent values.
        var fields = PadFields(segment, 12);
        RequireAbsent(fields[2], "HKTAN order account");
        RequireAbsent(fields[7], "HKTAN SMS account");
        RequireAbsent(fields[11], "HKTAN HHDUC answer");

        // Cross-field rules are checked by the constructor rather than here. A segment that parses
        // but breaks them, such as process 1 without the not-last-TAN flag, therefore surfaces as
        // an ArgumentException instead of a FinTsSyntaxException.
        return new FinTsTanRequest(
            segment.Header.Number,
            segment.Header.Version,
            ParseProcess(ReadSimpleText(fields[0], "HKTAN process"), segment.Header.Version, fields[0].Offset),
            ParseOptionalSegmentCode(fields[1]),
            ReadOptionalBinary(fields[3], "HKTAN order hash"),
            ReadOptionalText(fields[4], "HKTAN order reference"),
            ReadOptionalYesNo(fields[5], "HKTAN not-last-TAN"),
            ReadOptionalYesNo(fields[6], "HKTAN cancellation"),
            ReadOptionalInteger(fields[8], "HKTAN challenge class", 99),
            ReadOptionalTextElements(fields[9], 9, "HKTAN challenge parameters"),
            ReadOptionalText(fields[10], "HKTAN TAN medium"));
    }

    internal static string ToWireCode(FinTsTanProcess process) => process switch
    {
        FinTsTanProcess.Step1 => "1",
        FinTsTanProcess.Step2 => "2",
        FinTsTanProcess.Step3 => "3",
        FinTsTanProcess.Step4 => "4",
        FinTsTanProcess.Status => "S",
        _ => throw new ArgumentOutOfRangeException(nameof(process))
    };

    /// <summary>
    /// The version guard makes "S" in a v6 segment fall through to the syntax error, which reports
    /// the offset of the process field.
    /// </summary>
    internal static FinTsTanProcess ParseProcess(string value, int version, int offset) => value switch
    {
        "1" => FinTsTanProcess.Step1,
        "2" => FinTsTanProcess.Step2,
        "3" => FinTsTanProcess.Step3,
        "4" => FinTsTanProcess.Step4,
        "S" when version == 7 => FinTsTanProcess.Status,
        _ => throw new FinTsSyntaxException($"Unsupported HKTAN/HITAN process '{value}'", offset)
    };

    /// <summary>
    /// Segments with zero groups or more than maximum groups are rejected. Shorter ones are
    /// extended with groups holding a single empty element, stamped with the segment's own offset
    /// because they have no position in the input.
    /// </summary>
    internal static IReadOnlyList<FinTsDataElementGroup> PadFields(FinTsParsedSegment segment, int maximum)
    {
        if (segment.Fields.Count < 1 || segment.Fields.Count > maximum)
            throw new FinTsSyntaxException(
                $"{segment.Header.Code} v{segment.Header.Version} must contain one through {maximum} fields",
                segment.Offset);
        var fields = segment.Fields.ToList();
        while (fields.Count < maximum)
            fields.Add(new FinTsDataElementGroup(segment.Offset,
                [new FinTsDataElement(segment.Offset, ReadOnlyMemory<byte>.Empty)]));
        return fields;
    }

    internal static string ReadSimpleText(FinTsDataElementGroup group, string name)
    {
        // Unlike ReadOptionalText, an empty element is an error here, so a required field cannot
        // be omitted.
        if (group.Elements.Count != 1 || group.Elements[0].IsEmpty)
            throw new FinTsSyntaxException($"{name} must contain one value", group.Offset);
        return group.Elements[0].DecodeText();
    }

    internal static string? ReadOptionalText(FinTsDataElementGroup group, string name)
    {
        if (group.Elements.Count != 1)
            throw new FinTsSyntaxException($"{name} must be a simple data element", group.Offset);
        return group.Elements[0].IsEmpty ? null : group.Elements[0].DecodeText();
    }

    internal static ReadOnlyMemory<byte>? ReadOptionalBinary(FinTsDataElementGroup group, string name)
    {
        if (group.Elements.Count != 1)
            throw new FinTsSyntaxException($"{name} must be a simple data element", group.Offset);
        if (group.Elements[0].IsEmpty) return null;
        // A non-empty element that is not binary-encoded is rejected rather than read as text.
        return group.Elements[0].TryGetBinary(out var value)
            ? value
            : throw new FinTsSyntaxException($"{name} must be binary", group.Offset);
    }

    static void RequireSegment(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        if (segment.Header.Code != Code || segment.Header.Version is < 6 or > 7)
            throw new FinTsSyntaxException(
                $"Expected HKTAN v6 or v7, received {segment.Header.Code} v{segment.Header.Version}", segment.Offset);
    }

    static SegmentCode? ParseOptionalSegmentCode(FinTsDataElementGroup field)
    {
        var value = ReadOptionalText(field, "HKTAN order segment code");
        return value is null ? null : new SegmentCode(value);
    }

    static int? ReadOptionalInteger(FinTsDataElementGroup group, string name, int maximum)
    {
        var text = ReadOptionalText(group, name);
        if (text is null) return null;
        // NumberStyles.None admits digits only, so signs, spaces and values too large for int fail
        // TryParse. "07" reads as 7, while "-1" throws, and so does "100" against a maximum of 99.
        if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value > maximum)
            throw new FinTsSyntaxException($"{name} must be a non-negative integer up to {maximum}", group.Offset);
        return value;
    }

    static bool? ReadOptionalYesNo(FinTsDataElementGroup group, string name) =>
        ReadOptionalText(group, name) switch
        {
            null => null,
            "J" => true,
            "N" => false,
            _ => throw new FinTsSyntaxException($"{name} must be J or N", group.Offset)
        };

    static string[] ReadOptionalTextElements(FinTsDataElementGroup group, int maximum, string name)
    {
        if (group.Elements.Count > maximum)
            throw new FinTsSyntaxException($"{name} permits at most {maximum} elements", group.Offset);
        // A lone empty element means no parameters and yields an empty array, matching how
        // EncodeChallengeParameters writes an empty list.
        return group.Elements.Count == 1 && group.Elements[0].IsEmpty
            ? []
            : group.Elements.Select(element => element.IsEmpty ? null : element.DecodeText()).ToArray()!;
    }

    static void RequireAbsent(FinTsDataElementGroup group, string name)
    {
        // A group counts as absent only if every element is empty, so both padded groups and the
        // empty placeholders written by Encode pass.
        if (group.Elements.Any(element => !element.IsEmpty))
            throw new FinTsSyntaxException($"{name} is not supported by this kernel increment", group.Offset);
    }

    static FinTsWireValue OptionalText(string? value) => value is null ? FinTsWireValue.Empty : FinTsWireValue.Text(value);

    static FinTsWireValue OptionalBinary(ReadOnlyMemory<byte>? value) =>
        value is null ? FinTsWireValue.Empty : FinTsWireValue.Binary(value.Value.Span);

    static FinTsWireValue OptionalNumber(int? value) =>
        value is null ? FinTsWireValue.Empty : FinTsWireValue.Number(value.Value);

    static FinTsWireValue OptionalYesNo(bool? value) => value switch
    {
        null => FinTsWireValue.Empty,
        true => FinTsWireValue.Text("J"),
        false => FinTsWireValue.Text("N")
    };

    /// <summary>
    /// An empty list still produces one empty element so the group keeps its slot. When there are
    /// parameters, each one becomes its own element within that single group.
    /// </summary>
    static FinTsWireValue[] EncodeChallengeParameters(IReadOnlyList<string> parameters) =>
        parameters.Count == 0 ? [FinTsWireValue.Empty] : parameters.Select(OptionalText).ToArray();

    static void TrimTrailingEmptyFields(List<FinTsWireValue[]> fields)
    {
        // The Count > 1 guard always leaves at least one group, matching the one-field minimum
        // that PadFields demands on decode.
        while (fields.Count > 1 && fields[^1].All(value => value.Encoded.IsEmpty))
            fields.RemoveAt(fields.Count - 1);
    }
}
