/*
 * Turns typed balance requests into HKSAL segments and parsed HISAL segments back into typed
 * balance responses, for segment versions 5 through 8. Encoding validates the request, picks the
 * national account group for v5/v6 or the international group for v7/v8, and appends optional
 * trailing fields only as far as needed. Decoding checks code, version and field count, then pads
 * missing trailing fields with empty groups so optional positions read as null. Shared helpers
 * then parse each position per version, and most malformed input raises FinTsSyntaxException
 * carrying the offending offset.
 */
namespace FinTs.Protocol;

using System.Globalization;

/// <summary>Encodes German electronic banking account balance requests (HKSAL version 5-8).</summary>
public static class FinTsBalanceRequestCodec
{
    /// <summary>
    /// Segment code written into the header of every segment Encode produces.
    /// </summary>
    private static readonly SegmentCode Code = new("HKSAL");

    /// <summary>Encodes one HKSAL segment.</summary>
    public static FinTsEncodedSegment Encode(FinTsBalanceRequest value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.SegmentVersion is < 5 or > 8) throw new ArgumentOutOfRangeException(nameof(value));
        // A null MaximumEntries does not match the pattern, so absence is allowed; only a present
        // value outside 1 through 9999 is rejected.
        if (value.MaximumEntries is < 1 or > 9999) throw new ArgumentOutOfRangeException(nameof(value));
        FinTsValueValidation.RequireOptionalText(value.ContinuationToken, 35, nameof(value.ContinuationToken));
        // Versions 5 and 6 carry only the national account group, so a request without
        // LegacyAccount fails there; versions 7 and 8 use the international group, which checks
        // its own contents.
        var account = value.SegmentVersion is >= 5 and <= 6
            ? EncodeLegacy(value.Account.LegacyAccount ?? throw new ArgumentException($"HKSAL v{value.SegmentVersion} requires a national account."))
            : EncodeInternational(value.Account);
        // The account group and the all-accounts flag, written J or N, are always present; later
        // fields are positional.
        var builder = new FinTsSegmentBuilder(new SegmentHeader(Code, value.SegmentNumber, value.SegmentVersion))
            .AddField(account)
            .AddField(FinTsWireValue.Text(value.AllAccounts ? "J" : "N"));
        // The maximum-entries position is written whenever a token follows, so the token keeps its
        // position. Example: MaximumEntries null with a token gives account, flag, empty, token;
        // both null gives only account and flag.
        if (value.MaximumEntries is not null || value.ContinuationToken is not null)
        {
            builder.AddField(value.MaximumEntries is null ? FinTsWireValue.Empty : FinTsWireValue.Number(value.MaximumEntries.Value));
        }
        if (value.ContinuationToken is not null) builder.AddField(FinTsWireValue.Text(value.ContinuationToken));
        return builder.Build();
    }

    /// <summary>Encodes a German account group into HKSAL v5/v6 positions one through four.</summary>
    internal static FinTsWireValue[] EncodeLegacy(FinTsLegacyAccountIdentifier account) =>
    [
        FinTsWireValue.Text(account.AccountNumber),
        account.SubaccountNumber is null ? FinTsWireValue.Empty : FinTsWireValue.Text(account.SubaccountNumber),
        FinTsWireValue.Text(account.BankIdentifier.CountryCode),
        account.BankIdentifier.BankCode is null ? FinTsWireValue.Empty : FinTsWireValue.Text(account.BankIdentifier.BankCode)
    ];

    /// <summary>Encodes an international account group into HKSAL v7/v8 positions one through six.</summary>
    internal static FinTsWireValue[] EncodeInternational(FinTsBalanceAccountReference account)
    {
        // IBAN and BIC must be paired; one without the other is rejected before any value is
        // built.
        if ((account.Iban is null) != (account.Bic is null))
        {
            throw new ArgumentException("IBAN and BIC must either both be present or both be absent.");
        }
        var legacy = account.LegacyAccount;
        // At least one identification must exist: the IBAN/BIC pair or the national account.
        if (account.Iban is null && legacy is null)
        {
            throw new ArgumentException("An international account group requires international or national account data.");
        }
        // Positions one through six are IBAN, BIC, account number, subaccount, country code and
        // bank code, each empty when its source is null.
        FinTsWireValue[] values =
        [
            account.Iban is null ? FinTsWireValue.Empty : FinTsWireValue.Text(account.Iban),
            account.Bic is null ? FinTsWireValue.Empty : FinTsWireValue.Text(account.Bic),
            legacy is null ? FinTsWireValue.Empty : FinTsWireValue.Text(legacy.AccountNumber),
            legacy?.SubaccountNumber is null ? FinTsWireValue.Empty : FinTsWireValue.Text(legacy.SubaccountNumber),
            legacy is null ? FinTsWireValue.Empty : FinTsWireValue.Text(legacy.BankIdentifier.CountryCode),
            legacy?.BankIdentifier.BankCode is null ? FinTsWireValue.Empty : FinTsWireValue.Text(legacy.BankIdentifier.BankCode)
        ];
        // Only trailing empties are trimmed, so interior gaps keep later values in place. Example:
        // IBAN and BIC without a national account trims to two values, while a national account
        // without subaccount keeps the empty fourth position because the country code follows.
        var end = values.Length;
        while (end > 0 && values[end - 1].Encoded.IsEmpty) end--;
        return values[..end];
    }
}

/// <summary>Decodes German electronic banking account balance responses (HISAL version 5-8).</summary>
public static class FinTsBalanceResponseCodec
{
    /// <summary>
    /// Compared with the parsed header code; any other code is rejected.
    /// </summary>
    private static readonly SegmentCode Code = new("HISAL");

    /// <summary>Decodes one top-level HISAL segment.</summary>
    public static FinTsBalanceResponse Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        // Version 8 adds a twelfth position; other versions allow at most eleven.
        var maximumFieldCount = segment.Header.Version == 8 ? 12 : 11;
        // Positions one through four are mandatory, so fewer than four fields fail; twelve fields
        // pass only for version 8.
        if (segment.Header.Code != Code || segment.Header.Version is < 5 or > 8 ||
            segment.Fields.Count is < 4 or > 11 && !(segment.Header.Version == 8 && segment.Fields.Count == 12) ||
            segment.Fields.Count > maximumFieldCount)
        {
            throw new FinTsSyntaxException("Expected HISAL v5 through v8", segment.Offset);
        }
        // Each missing trailing position gets a group of one empty element, which IsEmpty treats
        // as absent, so optional decoders return null and indexing up to the last position stays
        // in range.
        var fields = segment.Fields.ToList();
        while (fields.Count < maximumFieldCount) fields.Add(new FinTsDataElementGroup(segment.Offset, [new FinTsDataElement(segment.Offset, ReadOnlyMemory<byte>.Empty)]));
        // Version 5 keeps booking date and booking time as separate positions nine and ten and has
        // no overdraft or garnishable amount, so both are passed as null.
        if (segment.Header.Version == 5)
        {
            return new FinTsBalanceResponse(segment.Header.Number, segment.Header.Version,
                DecodeLegacy(fields[0]), ReadText(fields[1], "account product"), ReadCurrency(fields[2], "account currency"),
                DecodeSignedBalance(fields[3], "booked balance"), DecodeOptionalSignedBalance(fields[4], "pending balance"),
                DecodeOptionalMoney(fields[5], "credit line"), DecodeOptionalMoney(fields[6], "available amount"),
                DecodeOptionalMoney(fields[7], "used amount"), null, ReadOptionalDate(fields[8], "booking date"),
                ReadOptionalTime(fields[9], "booking time"), ReadOptionalDate(fields[10], "due date"), null);
        }

        // From version 6 on, position nine is the overdraft and position ten a combined
        // date-and-time group; version 6 still uses the national account group, versions 7 and 8
        // the international one, and only version 8 reads a garnishable amount.
        return new FinTsBalanceResponse(segment.Header.Number, segment.Header.Version,
            segment.Header.Version == 6 ? DecodeLegacy(fields[0]) : DecodeInternational(fields[0]), ReadText(fields[1], "account product"),
            ReadCurrency(fields[2], "account currency"), DecodeSignedBalance(fields[3], "booked balance"),
            DecodeOptionalSignedBalance(fields[4], "pending balance"), DecodeOptionalMoney(fields[5], "credit line"),
            DecodeOptionalMoney(fields[6], "available amount"), DecodeOptionalMoney(fields[7], "used amount"),
            DecodeOptionalMoney(fields[8], "overdraft"), DecodeOptionalTimestamp(fields[9]).Date,
            DecodeOptionalTimestamp(fields[9]).Time, ReadOptionalDate(fields[10], "due date"),
            segment.Header.Version == 8 ? DecodeOptionalMoney(fields[11], "garnishable amount") : null);
    }

    private static FinTsBalanceAccountReference DecodeLegacy(FinTsDataElementGroup field)
    {
        // Account number, optional subaccount, country code, and a bank code that may be omitted
        // or left empty.
        if (field.Elements.Count is < 3 or > 4) throw new FinTsSyntaxException("Invalid national account", field.Offset);
        // A country code that is not exactly three digits is rejected by the FinTsBankIdentifier
        // constructor with an ArgumentException, not a FinTsSyntaxException.
        return new FinTsBalanceAccountReference(new FinTsLegacyAccountIdentifier(field.Elements[0].DecodeText(),
            field.Elements[1].IsEmpty ? null : field.Elements[1].DecodeText(),
            new FinTsBankIdentifier(field.Elements[2].DecodeText(), field.Elements.Count == 4 && !field.Elements[3].IsEmpty ? field.Elements[3].DecodeText() : null)), null, null);
    }

    private static FinTsBalanceAccountReference DecodeInternational(FinTsDataElementGroup field)
    {
        // Trailing national-account elements may be omitted, so two to six elements are accepted
        // and the list is padded to six.
        if (field.Elements.Count is < 2 or > 6) throw new FinTsSyntaxException("Invalid international account", field.Offset);
        var elements = field.Elements.ToList();
        while (elements.Count < 6) elements.Add(new FinTsDataElement(field.Offset, ReadOnlyMemory<byte>.Empty));
        FinTsLegacyAccountIdentifier? legacy = null;
        // The national account is built only when its account number is present; an empty country
        // code then falls back to "280", and an empty subaccount or bank code becomes null.
        if (!elements[2].IsEmpty)
        {
            legacy = new FinTsLegacyAccountIdentifier(elements[2].DecodeText(), elements[3].IsEmpty ? null : elements[3].DecodeText(),
                new FinTsBankIdentifier(elements[4].IsEmpty ? "280" : elements[4].DecodeText(), elements[5].IsEmpty ? null : elements[5].DecodeText()));
        }
        return new FinTsBalanceAccountReference(legacy, elements[0].IsEmpty ? null : elements[0].DecodeText(), elements[1].IsEmpty ? null : elements[1].DecodeText());
    }

    private static FinTsSignedBalance DecodeSignedBalance(FinTsDataElementGroup field, string name)
    {
        if (field.Elements.Count is < 4 or > 5) throw new FinTsSyntaxException($"Invalid {name}", field.Offset);
        // The amount carries no sign of its own: C keeps it positive, D negates it, anything else
        // is a syntax error.
        var sign = field.Elements[0].DecodeText() switch { "C" => 1m, "D" => -1m, _ => throw new FinTsSyntaxException($"Invalid {name} sign", field.Offset) };
        // Example: D, "12,50", EUR gives -12.50 EUR. ParseDecimal turns the comma into a point and
        // allows only digits and that point, so "1.234,50" becomes "1.234.50" and fails, as does
        // "-5".
        var money = new FinTsMoney(ParseDecimal(field.Elements[1], name) * sign, ReadCurrency(field.Elements[2], name));
        var date = ReadDate(field.Elements[3], name);
        // An empty fifth element counts as an absent time.
        var time = field.Elements.Count == 5 && !field.Elements[4].IsEmpty ? ReadTime(field.Elements[4], name) : (TimeOnly?)null;
        return new FinTsSignedBalance(money, date, time);
    }

    private static FinTsSignedBalance? DecodeOptionalSignedBalance(FinTsDataElementGroup field, string name) => IsEmpty(field) ? null : DecodeSignedBalance(field, name);

    private static FinTsMoney? DecodeOptionalMoney(FinTsDataElementGroup field, string name)
    {
        if (IsEmpty(field)) return null;
        // A present money value needs exactly amount and currency; it has no sign indicator, so
        // negative amounts fail in ParseDecimal.
        if (field.Elements.Count != 2) throw new FinTsSyntaxException($"Invalid {name}", field.Offset);
        return new FinTsMoney(ParseDecimal(field.Elements[0], name), ReadCurrency(field.Elements[1], name));
    }

    private static (DateOnly? Date, TimeOnly? Time) DecodeOptionalTimestamp(FinTsDataElementGroup field)
    {
        if (IsEmpty(field)) return (null, null);
        // One element yields a date only; a second, empty element also leaves the time null.
        if (field.Elements.Count is < 1 or > 2) throw new FinTsSyntaxException("Invalid booking timestamp", field.Offset);
        var date = ReadDate(field.Elements[0], "booking date");
        var time = field.Elements.Count == 2 && !field.Elements[1].IsEmpty ? ReadTime(field.Elements[1], "booking time") : (TimeOnly?)null;
        return (date, time);
    }

    private static string ReadText(FinTsDataElementGroup field, string name)
    {
        // Mandatory text must be a single non-empty element.
        if (field.Elements.Count != 1 || field.Elements[0].IsEmpty) throw new FinTsSyntaxException($"Invalid {name}", field.Offset);
        return field.Elements[0].DecodeText();
    }

    /// <summary>
    /// Single() throws InvalidOperationException, not FinTsSyntaxException, when the group holds
    /// other than exactly one element.
    /// </summary>
    private static string ReadCurrency(FinTsDataElementGroup field, string name) => ReadCurrency(field.Elements.Single(), name);

    private static string ReadCurrency(FinTsDataElement element, string name)
    {
        var currency = element.DecodeText();
        // Only the length is checked, not which characters are used.
        if (currency.Length != 3) throw new FinTsSyntaxException($"Invalid {name} currency", element.Offset);
        return currency;
    }

    /// <summary>Rejects grouping separators and signs; the decimal comma is read as the decimal point.</summary>
    private static decimal ParseDecimal(FinTsDataElement element, string name) => decimal.TryParse(element.DecodeText().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) ? value : throw new FinTsSyntaxException($"Invalid {name} amount", element.Offset);
    /// <summary>
    /// Exact formats demand eight digits as yyyyMMdd for dates and six as HHmmss for times; the
    /// invariant culture keeps parsing independent of the host locale.
    /// </summary>
    private static DateOnly ReadDate(FinTsDataElement element, string name) => DateOnly.TryParseExact(element.DecodeText(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : throw new FinTsSyntaxException($"Invalid {name}", element.Offset);
    private static TimeOnly ReadTime(FinTsDataElement element, string name) => TimeOnly.TryParseExact(element.DecodeText(), "HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : throw new FinTsSyntaxException($"Invalid {name}", element.Offset);
    /// <summary>
    /// More than one element in an optional date or time group is rejected rather than ignored.
    /// </summary>
    private static DateOnly? ReadOptionalDate(FinTsDataElementGroup field, string name) => IsEmpty(field) ? null : field.Elements.Count == 1 ? ReadDate(field.Elements[0], name) : throw new FinTsSyntaxException($"Invalid {name}", field.Offset);
    private static TimeOnly? ReadOptionalTime(FinTsDataElementGroup field, string name) => IsEmpty(field) ? null : field.Elements.Count == 1 ? ReadTime(field.Elements[0], name) : throw new FinTsSyntaxException($"Invalid {name}", field.Offset);
    /// <summary>
    /// A group of two empty elements does not count as empty, so it reaches the caller's
    /// element-count checks.
    /// </summary>
    private static bool IsEmpty(FinTsDataElementGroup field) => field.Elements.Count == 1 && field.Elements[0].IsEmpty;
}
