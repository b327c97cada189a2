/*
 * Converts three portfolio segments between typed records and FinTS wire form: HIWPDS parameters
 * in both directions, the HKWPD request outbound only and the HIWPD response inbound only.
 * Encoding goes through FinTsSegmentBuilder, while decoding checks code, version and field count
 * on a parsed segment and throws FinTsSyntaxException at the segment or element offset when the
 * shape is wrong. Integer and yes/no handling is reused from FinTsMt940StatementParametersCodec.
 * Only versions 5 and 6 are accepted, and version 5 parameters carry no security-class field.
 */
namespace FinTs.Protocol;

public static class FinTsPortfolioParametersCodec
{
    private static readonly SegmentCode Code = new("HIWPDS");

    public static FinTsEncodedSegment Encode(FinTsPortfolioParameters value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var builder = new FinTsSegmentBuilder(new SegmentHeader(Code, value.SegmentNumber, value.SegmentVersion))
            .AddField(FinTsWireValue.Number(value.MaximumOrdersPerMessage))
            .AddField(FinTsWireValue.Number(value.MinimumSignatures));
        // Decode accepts a security-class field only for version 6 and sets it to null for version
        // 5, so a value set here round-trips only when the segment version is 6.
        if (value.SecurityClass is not null)
        {
            builder.AddField(FinTsWireValue.Number(value.SecurityClass.Value));
        }

        // The three flags form one group as the last field, which Decode locates with Fields[^1]
        // whatever the version.
        return builder
            .AddField(
                FinTsMt940StatementParametersCodec.ToYesNo(value.SupportsMaximumEntries),
                FinTsMt940StatementParametersCodec.ToYesNo(value.SupportsCurrencySelection),
                FinTsMt940StatementParametersCodec.ToYesNo(value.SupportsPriceQualitySelection))
            .Build();
    }

    public static FinTsPortfolioParameters Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        // Version 5 has three fields (maximum orders, minimum signatures, flags) and any other
        // version four; the count is computed before the version check, so an unsupported version
        // is reported as needing 4.
        var expectedFields = segment.Header.Version == 5 ? 3 : 4;
        if (segment.Header.Code != Code || segment.Header.Version is not (5 or 6) || segment.Fields.Count != expectedFields)
        {
            throw new FinTsSyntaxException($"HIWPDS v{segment.Header.Version} must contain exactly {expectedFields} fields", segment.Offset);
        }

        var counts = segment.Fields[^1];
        if (counts.Elements.Count != 3)
        {
            throw new FinTsSyntaxException("HIWPDS portfolio parameters must contain exactly three values", counts.Offset);
        }

        // Ranges enforced here are 1–999 orders, 0–3 signatures and 0–4 security class; Single()
        // also rejects a field holding more than one element.
        return new FinTsPortfolioParameters(
            segment.Header.Number,
            segment.Header.Version,
            FinTsMt940StatementParametersCodec.ReadInteger(segment.Fields[0].Elements.Single(), "HIWPDS maximum orders", 1, 999),
            FinTsMt940StatementParametersCodec.ReadInteger(segment.Fields[1].Elements.Single(), "HIWPDS minimum signatures", 0, 3),
            segment.Header.Version == 5
                ? null
                : FinTsMt940StatementParametersCodec.ReadInteger(segment.Fields[2].Elements.Single(), "HIWPDS security class", 0, 4),
            FinTsMt940StatementParametersCodec.ReadYesNo(counts.Elements[0], "HIWPDS maximum-entries support"),
            FinTsMt940StatementParametersCodec.ReadYesNo(counts.Elements[1], "HIWPDS currency selection"),
            FinTsMt940StatementParametersCodec.ReadYesNo(counts.Elements[2], "HIWPDS price-quality selection"));
    }
}

public static class FinTsPortfolioRequestCodec
{
    private static readonly SegmentCode Code = new("HKWPD");

    public static FinTsEncodedSegment Encode(FinTsPortfolioRequest value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The same limits are checked again on encode so a request cannot be built that the
        // segment rules reject.
        ArgumentOutOfRangeException.ThrowIfLessThan(value.SegmentNumber, 1);
        if (value.SegmentVersion is < 5 or > 6)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        if (value.Currency is not null && value.Currency.Length != 3)
        {
            throw new ArgumentException("A portfolio currency must contain exactly three characters.", nameof(value));
        }

        if (value.PriceQuality is not null and not (1 or 2))
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Price quality must be 1 or 2.");
        }

        if (value.MaximumEntries is not null and (< 1 or > 9999))
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        // The continuation token may be at most 35 characters.
        FinTsValueValidation.RequireOptionalText(value.ContinuationToken, 35, nameof(value.ContinuationToken));
        var builder = new FinTsSegmentBuilder(new SegmentHeader(Code, value.SegmentNumber, value.SegmentVersion))
            .AddField(FinTsBalanceRequestCodec.EncodeLegacy(value.Depot));
        // fieldCount is the position of the last optional value that is set, so trailing absent
        // values are dropped while absent values before it become empty placeholders; with only
        // MaximumEntries = 50 set, fieldCount is 4 and the fields are depot, empty, empty, 50.
        var fieldCount = value.ContinuationToken is not null
            ? 5
            : value.MaximumEntries is not null
                ? 4
                : value.PriceQuality is not null
                    ? 3
                    : value.Currency is not null ? 2 : 1;
        if (fieldCount >= 2)
        {
            _ = builder.AddField(value.Currency is null ? FinTsWireValue.Empty : FinTsWireValue.Text(value.Currency));
        }

        if (fieldCount >= 3)
        {
            _ = builder.AddField(value.PriceQuality is null ? FinTsWireValue.Empty : FinTsWireValue.Number(value.PriceQuality.Value));
        }

        if (fieldCount >= 4)
        {
            _ = builder.AddField(value.MaximumEntries is null ? FinTsWireValue.Empty : FinTsWireValue.Number(value.MaximumEntries.Value));
        }

        if (fieldCount >= 5)
        {
            // fieldCount reaches 5 only when the token is non-null, which makes the null-forgiving
            // operator hold.
            _ = builder.AddField(FinTsWireValue.Text(value.ContinuationToken!));
        }

        return builder.Build();
    }
}

public static class FinTsPortfolioResponseCodec
{
    private static readonly SegmentCode Code = new("HIWPD");

    public static FinTsPortfolioResponse Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        // The response must be exactly one field with exactly one element.
        if (segment.Header.Code != Code || segment.Header.Version is not (5 or 6) || segment.Fields.Count != 1 || segment.Fields[0].Elements.Count != 1)
        {
            throw new FinTsSyntaxException("Expected HIWPD v5 or v6 with one MT535 field", segment.Offset);
        }

        var element = segment.Fields[0].Elements[0];
        // The element must be a binary value; its bytes are passed through unparsed as MT535 data.
        if (!element.TryGetBinary(out var value))
        {
            throw new FinTsSyntaxException("Invalid MT535 portfolio data", element.Offset);
        }

        return new FinTsPortfolioResponse(segment.Header.Number, segment.Header.Version, value);
    }
}
