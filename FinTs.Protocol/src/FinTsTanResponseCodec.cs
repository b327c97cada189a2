/*
 * Converts a TAN response record to and from a HITAN segment with seven positional fields: process
 * code, order hash, order reference, challenge, HHDUC challenge, challenge validity and TAN medium
 * name. Encode builds one array of wire values per field, drops trailing empty fields and hands
 * the rest to a segment builder. Decode accepts only HITAN versions 6 and 7 and reads each field
 * with the shared helpers on FinTsTanRequestCodec. An absent optional value becomes an empty
 * element when encoded and turns back into null when decoded.
 */
using System.Globalization;

namespace FinTs.Protocol;

/// <summary>
/// Encodes and decodes <see cref="FinTsTanResponse"/> as a HITAN segment.
/// </summary>
public static class FinTsTanResponseCodec
{
    private static readonly SegmentCode Code = new("HITAN");

    /// <summary>
    /// Encodes the specified response.
    /// </summary>
    public static FinTsEncodedSegment Encode(FinTsTanResponse value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var fields = new List<FinTsWireValue[]>
        {
            new[] { FinTsWireValue.Text(FinTsTanRequestCodec.ToWireCode(value.Process)) },
            new[] { OptionalBinary(value.OrderHash) },
            new[] { OptionalText(value.OrderReference) },
            new[] { OptionalText(value.Challenge) },
            new[] { OptionalBinary(value.ChallengeHhduc) },
            EncodeValidity(value.ChallengeValidity),
            new[] { OptionalText(value.TanMediumName) }
        };
        // Trailing fields whose elements are all empty are removed, but the process field always
        // stays. For example, with only the process and order hash set, fields 2 through 6 are
        // empty, so the segment carries two fields. An empty field in the middle is kept as a
        // placeholder so that later fields keep their positions.
        while (fields.Count > 1 && fields[^1].All(static item => item.Encoded.IsEmpty))
        {
            fields.RemoveAt(fields.Count - 1);
        }

        var builder = new FinTsSegmentBuilder(
            new SegmentHeader(Code, value.SegmentNumber, value.SegmentVersion));
        foreach (var field in fields)
        {
            _ = builder.AddField(field);
        }

        return builder.Build();
    }

    /// <summary>
    /// Decodes a HITAN challenge response.
    /// </summary>
    public static FinTsTanResponse Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        // The code and the version are both checked, so a HITAN segment of any other version is
        // rejected here along with any other segment type.
        if (segment.Header.Code != Code || segment.Header.Version is < 6 or > 7)
        {
            throw new FinTsSyntaxException(
                $"Expected HITAN v6 or v7, received {segment.Header.Code} v{segment.Header.Version}",
                segment.Offset);
        }

        // Seven fields are requested because fields[0] through fields[6] are indexed below.
        var fields = FinTsTanRequestCodec.PadFields(segment, 7);
        return new FinTsTanResponse(
            segment.Header.Number,
            segment.Header.Version,
            FinTsTanRequestCodec.ParseProcess(
                FinTsTanRequestCodec.ReadSimpleText(fields[0], "HITAN process"),
                segment.Header.Version,
                fields[0].Offset),
            FinTsTanRequestCodec.ReadOptionalBinary(fields[1], "HITAN order hash"),
            FinTsTanRequestCodec.ReadOptionalText(fields[2], "HITAN order reference"),
            FinTsTanRequestCodec.ReadOptionalText(fields[3], "HITAN challenge"),
            FinTsTanRequestCodec.ReadOptionalBinary(fields[4], "HITAN HHDUC challenge"),
            DecodeValidity(fields[5]),
            FinTsTanRequestCodec.ReadOptionalText(fields[6], "HITAN TAN medium"));
    }

    private static FinTsChallengeValidity? DecodeValidity(FinTsDataElementGroup field)
    {
        // A single empty element is how EncodeValidity writes a missing validity, so it decodes
        // back to null.
        if (field.Elements.Count == 1 && field.Elements[0].IsEmpty)
        {
            return null;
        }

        // Anything else must be exactly two elements, a yyyyMMdd date and an HHmmss time parsed
        // with the invariant culture. A wrong element count or unparsable text throws.
        if (field.Elements.Count != 2 ||
            !DateOnly.TryParseExact(
                field.Elements[0].DecodeText(),
                "yyyyMMdd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var date) ||
            !TimeOnly.TryParseExact(
                field.Elements[1].DecodeText(),
                "HHmmss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var time))
        {
            throw new FinTsSyntaxException("HITAN challenge validity must contain date and time", field.Offset);
        }

        return new FinTsChallengeValidity(date, time);
    }

    /// <summary>
    /// This is the inverse of DecodeValidity: null gives one empty element, otherwise the date and
    /// the time become two text elements.
    /// </summary>
    private static FinTsWireValue[] EncodeValidity(FinTsChallengeValidity? value)
    {
        return value is null
            ? [FinTsWireValue.Empty]
            :
            [
                FinTsWireValue.Text(value.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture)),
                FinTsWireValue.Text(value.Time.ToString("HHmmss", CultureInfo.InvariantCulture))
            ];
    }

    private static FinTsWireValue OptionalText(string? value)
    {
        return value is null ? FinTsWireValue.Empty : FinTsWireValue.Text(value);
    }

    private static FinTsWireValue OptionalBinary(ReadOnlyMemory<byte>? value)
    {
        return value is { } bytes ? FinTsWireValue.Binary(bytes.Span) : FinTsWireValue.Empty;
    }
}
