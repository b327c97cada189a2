/*
 * Converts between FinTsTanParameters and the HITANS segment in versions 6 and 7, with Encode and
 * Decode as the public entry points. Encode writes three single-number fields and then a fourth
 * field that holds three general elements followed by every TAN method's elements laid end to end.
 * Decode reverses this: it checks the header and field count, infers the per-method element count
 * from what remains after the general elements, and cuts the fourth field into fixed-size chunks.
 * ArgumentExceptions raised while building the parameter objects are rethrown as
 * FinTsSyntaxException, located at the segment or method offset.
 */
namespace FinTs.Protocol;

/// <summary>Parser and serializer for HITANS versions 6 and 7.</summary>
public static class FinTsTanParametersCodec
{
    /// <summary>
    /// Elements per TAN method: version 6 has 21, and version 7 appends five decoupled-process
    /// elements for 26. Decode can only split the methods apart because each one has this fixed
    /// size.
    /// </summary>
    private const int Version6MethodSize = 21;
    private const int Version7MethodSize = 26;

    private static readonly SegmentCode Code = new("HITANS");

    public static FinTsEncodedSegment Encode(FinTsTanParameters value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Although named for methods, this list begins with the three general elements.
        // EncodeMethod output is appended after them so that all of them share one field, matching
        // Decode's reading of methods from index 3 on.
        var methods = new List<FinTsWireValue>
        {
            FinTsMt940StatementParametersCodec.ToYesNo(value.SupportsOneStepMethod),
            FinTsMt940StatementParametersCodec.ToYesNo(value.SupportsMultipleMethods),
            FinTsWireValue.Number((int)value.OrderHashMode)
        };
        foreach (var method in value.Methods) methods.AddRange(EncodeMethod(method));
        // The field order must match Decode: maximum orders, minimum signatures and security class
        // at indices 0 to 2, and the combined general-and-method field at index 3.
        return new FinTsSegmentBuilder(new SegmentHeader(Code, value.SegmentNumber, value.SegmentVersion))
            .AddField(new[] { FinTsWireValue.Number(value.MaximumOrdersPerMessage) })
            .AddField(new[] { FinTsWireValue.Number(value.MinimumSignatures) })
            .AddField(new[] { FinTsWireValue.Number(value.SecurityClass) })
            .AddField(methods.ToArray())
            .Build();
    }

    public static FinTsTanParameters Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        // Only versions 6 and 7 are accepted, and any other code or version is rejected before any
        // field is read.
        if (segment.Header.Code != Code || segment.Header.Version is < 6 or > 7)
            throw new FinTsSyntaxException($"Expected HITANS v6 or v7, received {segment.Header.Code} v{segment.Header.Version}", segment.Offset);
        if (segment.Fields.Count != 4)
            throw new FinTsSyntaxException($"HITANS v{segment.Header.Version} must contain exactly four fields", segment.Offset);

        var general = segment.Fields[3];
        if (general.Elements.Count < 3)
            throw new FinTsSyntaxException("HITANS parameters require three general elements", general.Offset);
        // The elements left after the three general ones belong to methods. If none are left,
        // ResolveMethodSize rejects the segment, which matches the constructor's minimum of one
        // method.
        var methodElementCount = general.Elements.Count - 3;
        var methodSize = ResolveMethodSize(segment.Header.Version, methodElementCount, general.Offset);
        var methods = new List<FinTsTanMethodParameters>();
        // ResolveMethodSize guarantees the count divides evenly, so every chunk is full. For
        // example, a version 6 field with 45 elements has 42 method elements, giving chunks at
        // offsets 3 and 24.
        for (var offset = 3; offset < general.Elements.Count; offset += methodSize)
            methods.Add(DecodeMethod(segment.Header.Version, general.Elements.Skip(offset).Take(methodSize).ToArray()));

        // Methods are decoded before this block, so their errors carry their own offsets. Here an
        // ArgumentException from the readers or from the constructor's checks, such as more than
        // 98 methods or a repeated security function, becomes a syntax error at the segment
        // offset.
        try
        {
            // Each method was built with the header version, so the constructor's per-method
            // version check passes here.
            return new FinTsTanParameters(
                segment.Header.Number,
                segment.Header.Version,
                FinTsCodecReader.ReadInteger(segment.Fields[0], "HITANS maximum orders", 0, 999),
                FinTsCodecReader.ReadInteger(segment.Fields[1], "HITANS minimum signatures", 0, 9),
                FinTsCodecReader.ReadInteger(segment.Fields[2], "HITANS security class", 0, 4),
                FinTsMt940StatementParametersCodec.ReadYesNo(general.Elements[0], "HITANS one-step support"),
                FinTsMt940StatementParametersCodec.ReadYesNo(general.Elements[1], "HITANS multi-method support"),
                ParseHashMode(general.Elements[2]),
                methods);
        }
        catch (ArgumentException exception)
        {
            throw new FinTsSyntaxException("Invalid HITANS: " + exception.Message, segment.Offset);
        }
    }

    /// <summary>
    /// The element order mirrors the indices DecodeMethod reads, so changing only one side breaks
    /// round trips.
    /// </summary>
    private static FinTsWireValue[] EncodeMethod(FinTsTanMethodParameters method)
    {
        var values = new List<FinTsWireValue>
        {
            FinTsWireValue.Text(method.SecurityFunction),
            FinTsWireValue.Number(method.ProcessVariant),
            FinTsWireValue.Text(method.TechnicalId),
            FinTsPinTanParametersCodec.ToOptionalText(method.DkMethodName),
            FinTsPinTanParametersCodec.ToOptionalText(method.DkMethodVersion),
            FinTsWireValue.Text(method.DisplayName),
            FinTsPinTanParametersCodec.ToOptionalNumber(method.MaximumTanLength),
            method.TanFormat is { } format ? FinTsWireValue.Number((int)format) : FinTsWireValue.Empty,
            FinTsWireValue.Text(method.InputInfo),
            FinTsWireValue.Number(method.MaximumInputLength),
            FinTsMt940StatementParametersCodec.ToYesNo(method.SupportsMultipleTan),
            FinTsWireValue.Text(method.TanTimeDialogCode),
            FinTsMt940StatementParametersCodec.ToYesNo(method.SupportsCancellation),
            FinTsWireValue.Number((int)method.SmsAccountRequirement),
            FinTsWireValue.Number((int)method.OrderAccountRequirement),
            FinTsMt940StatementParametersCodec.ToYesNo(method.RequiresChallengeClass),
            FinTsMt940StatementParametersCodec.ToYesNo(method.ChallengeStructured),
            FinTsWireValue.Text(method.InitializationMode),
            FinTsWireValue.Text(method.TanMediumRequirement),
            FinTsMt940StatementParametersCodec.ToYesNo(method.RequiresHhducResponse),
            FinTsPinTanParametersCodec.ToOptionalNumber(method.ActiveTanMediaCount)
        };

        // A version 7 method always gets the five extra elements, even when DecoupledParameters is
        // null. As a result, a version 7 method decoded from a 21-element chunk is written back
        // with 26 elements.
        if (method.SegmentVersion == 7)
        {
            // Null-conditional access passes null into the optional writers when there are no
            // decoupled parameters, and ToOptionalYesNo turns null into an empty element.
            var decoupled = method.DecoupledParameters;
            values.Add(FinTsPinTanParametersCodec.ToOptionalNumber(decoupled?.MaximumStatusRequests));
            values.Add(FinTsPinTanParametersCodec.ToOptionalNumber(decoupled?.SecondsBeforeFirstStatusRequest));
            values.Add(FinTsPinTanParametersCodec.ToOptionalNumber(decoupled?.SecondsBeforeNextStatusRequest));
            values.Add(ToOptionalYesNo(decoupled?.ManualConfirmationAllowed));
            values.Add(ToOptionalYesNo(decoupled?.AutomaticStatusRequestsAllowed));
        }
        return values.ToArray();
    }

    private static FinTsTanMethodParameters DecodeMethod(int segmentVersion, FinTsDataElement[] fields)
    {
        try
        {
            // Only chunks of exactly 26 elements get decoupled parameters. A 21-element chunk in a
            // version 7 segment yields a version 7 method with null decoupled parameters.
            var parameters = new FinTsTanMethodParameters(
                segmentVersion,
                fields[0].DecodeText(),
                ReadInteger(fields[1], "TAN process variant", 1, 2),
                fields[2].DecodeText(),
                FinTsPinTanParametersCodec.ReadOptionalText(fields[3]),
                FinTsPinTanParametersCodec.ReadOptionalText(fields[4]),
                fields[5].DecodeText(),
                FinTsPinTanParametersCodec.ReadOptionalInteger(fields[6], "maximum TAN length", 99),
                ParseOptionalTanFormat(fields[7]),
                fields[8].DecodeText(),
                ReadInteger(fields[9], "maximum TAN input length", 0, 9999),
                FinTsMt940StatementParametersCodec.ReadYesNo(fields[10], "multiple-TAN support"),
                fields[11].DecodeText(),
                FinTsMt940StatementParametersCodec.ReadYesNo(fields[12], "TAN cancellation support"),
                ParseAccountRequirement(fields[13], allowOptional: true),
                ParseAccountRequirement(fields[14], allowOptional: false),
                FinTsMt940StatementParametersCodec.ReadYesNo(fields[15], "challenge-class requirement"),
                FinTsMt940StatementParametersCodec.ReadYesNo(fields[16], "structured challenge"),
                fields[17].DecodeText(),
                fields[18].DecodeText(),
                FinTsMt940StatementParametersCodec.ReadYesNo(fields[19], "HHDUC response requirement"),
                FinTsPinTanParametersCodec.ReadOptionalInteger(fields[20], "active TAN media count", 9),
                fields.Length == Version7MethodSize ? DecodeDecoupled(fields) : null);
            return parameters;
        }
        catch (ArgumentException exception)
        {
            // The error is located at the chunk's first element, which holds the security
            // function.
            throw new FinTsSyntaxException("Invalid HITANS TAN method: " + exception.Message, fields[0].Offset);
        }
    }

    /// <summary>
    /// Reads indices 21 to 25. It is only called for 26-element chunks, so those indices exist.
    /// </summary>
    private static FinTsDecoupledParameters DecodeDecoupled(FinTsDataElement[] fields) => new(
        FinTsPinTanParametersCodec.ReadOptionalInteger(fields[21], "maximum status requests", 999),
        FinTsPinTanParametersCodec.ReadOptionalInteger(fields[22], "first status wait", 999),
        FinTsPinTanParametersCodec.ReadOptionalInteger(fields[23], "next status wait", 999),
        ReadOptionalYesNo(fields[24], "manual decoupled confirmation"),
        ReadOptionalYesNo(fields[25], "automatic decoupled polling"));

    /// <summary>
    /// The checks are ordered so that version 7 prefers 26-element methods and falls back to 21.
    /// For example, 52 method elements give two 26-element methods, while 42 are not a multiple of
    /// 26 and give two 21-element methods. A count divisible by both, such as 546, is read as
    /// 26-element methods.
    /// </summary>
    private static int ResolveMethodSize(int version, int elementCount, int offset)
    {
        if (version == 6 && elementCount > 0 && elementCount % Version6MethodSize == 0) return Version6MethodSize;
        if (version == 7 && elementCount > 0 && elementCount % Version7MethodSize == 0) return Version7MethodSize;
        if (version == 7 && elementCount > 0 && elementCount % Version6MethodSize == 0) return Version6MethodSize;
        throw new FinTsSyntaxException($"HITANS v{version} contains an incomplete TAN method", offset);
    }

    /// <summary>
    /// Values outside 0 through 2 are rejected before the cast.
    /// </summary>
    private static FinTsTanOrderHashMode ParseHashMode(FinTsDataElement element)
        => (FinTsTanOrderHashMode)ReadInteger(element, "HITANS order hash mode", 0, 2);

    /// <summary>
    /// An empty element means no format; otherwise only 1 or 2 are accepted.
    /// </summary>
    private static FinTsTanFormat? ParseOptionalTanFormat(FinTsDataElement element) => element.IsEmpty
        ? null
        : (FinTsTanFormat)ReadInteger(element, "TAN format", 1, 2);

    /// <summary>
    /// Both account requirements share the range 0 to 2, but 1 is accepted only when allowOptional
    /// is true. DecodeMethod passes true for element 13 and false for element 14, so a 1 in element
    /// 14 throws while the same value in element 13 is kept.
    /// </summary>
    private static FinTsAccountRequirement ParseAccountRequirement(FinTsDataElement element, bool allowOptional)
    {
        var value = ReadInteger(element, "TAN account requirement", 0, 2);
        if (!allowOptional && value == 1)
            throw new FinTsSyntaxException("Order-account requirement cannot contain 1", element.Offset);
        return (FinTsAccountRequirement)value;
    }

    private static int ReadInteger(FinTsDataElement element, string fieldName, int minimum, int maximum)
        => FinTsMt940StatementParametersCodec.ReadInteger(element, fieldName, minimum, maximum);

    /// <summary>
    /// An empty element yields null, so an absent decoupled flag stays distinct from an explicit
    /// yes or no.
    /// </summary>
    private static bool? ReadOptionalYesNo(FinTsDataElement element, string fieldName) =>
        element.IsEmpty ? null : FinTsMt940StatementParametersCodec.ReadYesNo(element, fieldName);

    /// <summary>
    /// The inverse of ReadOptionalYesNo: null is written as an empty element, which reads back as
    /// null.
    /// </summary>
    private static FinTsWireValue ToOptionalYesNo(bool? value) => value is not null
        ? FinTsMt940StatementParametersCodec.ToYesNo(value.Value)
        : FinTsWireValue.Empty;
}
