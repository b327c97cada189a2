/*
 * Converts between the HIUPD account-information record and its wire segment in both directions:
 * Encode writes fields in a fixed order and Decode reads them back by position. Version 6 shifts
 * every field after the legacy account by one because of the IBAN, and Decode handles this with a
 * single index offset. The allowed-transaction list is a repeat of up to 999 groups. In v6 an
 * account-data field can follow it only at a fixed index, so Encode pads the repeat with empty
 * groups and Decode strips them again. Argument errors raised while building the records are
 * rethrown as syntax errors carrying the segment offset.
 */
using System.Globalization;

namespace FinTs.Protocol;

/// <summary>Codec for HIUPD account-information segments, versions v5 and v6.</summary>
/// <remarks>
/// <para>Both versions start with the legacy-account field and share the subsequent simple data elements. v6 adds an IBAN field after the legacy-account element and an optional account-data field after the allowed-transaction repeat.</para>
/// </remarks>
public static class FinTsAccountInformationCodec
{
    private static readonly SegmentCode Code = new("HIUPD");
    /// <summary>
    /// Caps the allowed-transaction repeat and is reused as the upper bound for limit days.
    /// </summary>
    private const int MaximumAllowedTransactions = 999;
    private const int Version6FixedFieldCount = 9; // eight (v5 account layout) + IBAN
    /// <summary>
    /// Zero-based position of the account data: 9 fixed fields plus 999 transaction slots (indices
    /// 9 through 1007) put it at 1008, giving 1009 fields in total.
    /// </summary>
    private const int Version6AccountDataFieldIndex = 1008;

    public static FinTsEncodedSegment Encode(FinTsAccountInformation value)
    {
        ArgumentNullException.ThrowIfNull(value);

        var builder = new FinTsSegmentBuilder(new(Code, value.SegmentNumber, value.SegmentVersion))
            .AddField(EncodeLegacyAccount(value.LegacyAccount));
        // Any version other than 6 gets the v5 layout, since the record's constructor does not
        // restrict the version.
        if (value.SegmentVersion == 6)
        {
            builder.AddField(new[] { ToOptionalText(value.Iban) });
        }
        builder.AddField(new[] { FinTsWireValue.Text(value.CustomerId) })
            .AddField(new[] { ToOptionalNumber(value.AccountType) })
            .AddField(new[] { ToOptionalText(value.Currency) })
            .AddField(new[] { FinTsWireValue.Text(value.PrimaryName) })
            .AddField(new[] { ToOptionalText(value.SecondaryName) })
            .AddField(new[] { ToOptionalText(value.AccountProductName) })
            .AddField(EncodeLimit(value.AccountLimit));
        foreach (var transaction in value.AllowedTransactions)
        {
            builder.AddField(EncodeAllowedTransaction(transaction));
        }
        // Account data is dropped for v5, and also for v6 when it is null, in which case no
        // padding is written.
        if (value.SegmentVersion == 6 && value.AccountData is not null)
        {
            // Pads the repeat to exactly 999 groups so the data lands at index 1008; with three
            // transactions, 996 empty groups are added.
            for (var index = value.AllowedTransactions.Count; index < MaximumAllowedTransactions; index++)
            {
                builder.AddField(new[] { FinTsWireValue.Empty });
            }
            builder.AddField(new[] { FinTsWireValue.Text(value.AccountData) });
        }
        return builder.Build();
    }

    public static FinTsAccountInformation Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        // Code and version are checked before any field is read, so the fixed-count logic below
        // only ever sees version 5 or 6.
        if (segment.Header.Code != Code || segment.Header.Version is < 5 or > 6)
        {
            throw new FinTsSyntaxException($"Expected HIUPD v5 or v6, received {segment.Header.Code} v{segment.Header.Version}", segment.Offset);
        }

        // v5 has the legacy account plus seven simple fields; v6 adds the IBAN.
        var fixedFieldCount = segment.Header.Version == 5 ? 8 : Version6FixedFieldCount;
        if (segment.Fields.Count < fixedFieldCount)
        {
            throw new FinTsSyntaxException($"HIUPD v{segment.Header.Version} must contain at least {fixedFieldCount} fields", segment.Offset);
        }
        // v5 allows 8 + 999 = 1007 fields; v6 allows 9 + 999 + 1 = 1009, the extra one being the
        // account data.
        var maximumFields = fixedFieldCount + MaximumAllowedTransactions + (segment.Header.Version == 6 ? 1 : 0);
        if (segment.Fields.Count > maximumFields)
        {
            throw new FinTsSyntaxException($"HIUPD v{segment.Header.Version} contains more fields than permitted", segment.Offset);
        }

        // Shifts every index after the legacy account by one in v6, so the same positions serve
        // both versions.
        var offset = segment.Header.Version == 6 ? 1 : 0;
        var transactionEnd = segment.Fields.Count;
        string? accountData = null;
        // Account data is only recognised when the repeat is fully padded; a v6 segment with 1008
        // or fewer fields treats everything after the fixed fields as transactions.
        if (segment.Header.Version == 6 && segment.Fields.Count == 1009)
        {
            accountData = ReadOptionalText(segment.Fields[Version6AccountDataFieldIndex], "HIUPD account data");
            transactionEnd = Version6AccountDataFieldIndex;
        }
        // The query is lazy: groups are decoded when the record's constructor copies the sequence,
        // which happens inside the try below, so their errors are wrapped too. Empty groups left
        // by the padding are dropped.
        var transactions = segment.Fields
            .Skip(fixedFieldCount)
            .Take(transactionEnd - fixedFieldCount)
            .Where(field => !IsEmptyField(field));
        try
        {
            return new FinTsAccountInformation(
                segment.Header.Number,
                segment.Header.Version,
                DecodeLegacyAccount(segment.Fields[0]),
                segment.Header.Version == 6 ? ReadOptionalText(segment.Fields[1], "HIUPD IBAN") : null,
                FinTsCodecReader.ReadText(segment.Fields[1 + offset], "HIUPD customer ID"),
                ReadOptionalInteger(segment.Fields[2 + offset], "HIUPD account type", 99),
                ReadOptionalText(segment.Fields[3 + offset], "HIUPD currency"),
                FinTsCodecReader.ReadText(segment.Fields[4 + offset], "HIUPD primary name"),
                ReadOptionalText(segment.Fields[5 + offset], "HIUPD secondary name"),
                ReadOptionalText(segment.Fields[6 + offset], "HIUPD account product"),
                DecodeLimit(segment.Fields[7 + offset]),
                transactions.Select(DecodeAllowedTransaction),
                accountData);
        }
        catch (ArgumentException exception)
        {
            // Catches argument errors from the record constructors and reports them with the
            // segment offset. An example is a signature count of 5, which passes the 0–99 parse
            // range but is not an accepted value.
            throw new FinTsSyntaxException("Invalid HIUPD: " + exception.Message, segment.Offset);
        }
    }

    /// <summary>
    /// A single empty element marks an unused repeat slot, as written by the padding in Encode.
    /// </summary>
    private static bool IsEmptyField(FinTsDataElementGroup field)
        => field.Elements.Count == 1 && field.Elements[0].IsEmpty;

    /// <summary>
    /// A missing account becomes one empty element; otherwise four elements are always written,
    /// with empty placeholders for a missing subaccount or bank code.
    /// </summary>
    private static FinTsWireValue[] EncodeLegacyAccount(FinTsLegacyAccountIdentifier? value)
        => value is null
            ? new[] { FinTsWireValue.Empty }
            : new[]
            {
                FinTsWireValue.Text(value.AccountNumber), ToOptionalText(value.SubaccountNumber), FinTsWireValue.Text(value.BankIdentifier.CountryCode),
                ToOptionalText(value.BankIdentifier.BankCode)
            };

    private static FinTsLegacyAccountIdentifier? DecodeLegacyAccount(FinTsDataElementGroup field)
    {
        if (field.Elements.Count == 1 && field.Elements[0].IsEmpty)
        {
            return null;
        }
        // Three elements means the bank code is absent; four means it was sent, possibly empty.
        if (field.Elements.Count is < 3 or > 4)
        {
            throw new FinTsSyntaxException("HIUPD legacy account must contain three or four elements", field.Offset);
        }
        return new(field.Elements[0].DecodeText(), ReadOptionalText(field.Elements[1]), new(field.Elements[2].DecodeText(), field.Elements.Count == 4 ? ReadOptionalText(field.Elements[3]) : null));
    }

    private static FinTsWireValue[] EncodeLimit(FinTsTransactionLimit? value)
    {
        if (value is null)
        {
            return new[] { FinTsWireValue.Empty };
        }
        // The element count follows the last present value: days force all four, an amount gives
        // three, otherwise only the type is written. A currency with no amount and no days is not
        // written.
        var count = value.Days is not null ? 4 : (value.AmountValue is not null ? 3 : 1);
        var values = new List<FinTsWireValue>(count) { FinTsWireValue.Text(ToCode(value.Type)) };
        if (count >= 3)
        {
            values.Add(ToOptionalText(value.AmountValue));
            values.Add(ToOptionalText(value.Currency));
        }
        if (count >= 4)
        {
            values.Add(FinTsWireValue.Number(value.Days!.Value));
        }
        return values.ToArray();
    }

    private static FinTsTransactionLimit? DecodeLimit(FinTsDataElementGroup field)
    {
        if (field.Elements.Count == 1 && field.Elements[0].IsEmpty)
        {
            return null;
        }
        // Accepts 1, 3 or 4 elements; 2 cannot occur because amount and currency are always
        // written together.
        if (field.Elements.Count is not 1 and not (3 or 4))
        {
            throw new FinTsSyntaxException("A transaction limit must contain from one through four elements", field.Offset);
        }
        var type = ParseLimitType(field.Elements[0]);
        var amount = field.Elements.Count >= 3 ? ReadOptionalText(field.Elements[1]) : null;
        var currency = field.Elements.Count >= 3 ? ReadOptionalText(field.Elements[2]) : null;
        // Days are bounded by 999 through the shared constant.
        var days = field.Elements.Count == 4 ? ReadOptionalInteger(field.Elements[3], "limit days", MaximumAllowedTransactions) : null;
        return new(type, amount, currency, days);
    }

    private static FinTsWireValue[] EncodeAllowedTransaction(FinTsAllowedTransaction value)
    {
        // Produces 2, 3, 5 or 6 elements: code and signatures, then the limit type, then amount
        // and currency when an amount or days exist, then days.
        var values = new List<FinTsWireValue> { FinTsWireValue.Text(value.Code.Value), FinTsWireValue.Number(value.RequiredSignatures) };
        if (value.Limit is not null)
        {
            values.Add(FinTsWireValue.Text(ToCode(value.Limit.Type)));
            if (value.Limit.AmountValue is not null || value.Limit.Days is not null)
            {
                values.Add(ToOptionalText(value.Limit.AmountValue));
                values.Add(ToOptionalText(value.Limit.Currency));
            }
            if (value.Limit.Days is not null)
            {
                values.Add(FinTsWireValue.Number(value.Limit.Days.Value));
            }
        }
        return values.ToArray();
    }

    private static FinTsAllowedTransaction DecodeAllowedTransaction(FinTsDataElementGroup field)
    {
        // The accepted counts mirror what EncodeAllowedTransaction emits.
        if (field.Elements.Count is not (2 or 3 or 5 or 6))
        {
            throw new FinTsSyntaxException("An allowed transaction must contain from two through six elements", field.Offset);
        }
        FinTsTransactionLimit? limit = null;
        // An empty type element means no limit, even when further elements follow.
        if (field.Elements.Count >= 3 && !field.Elements[2].IsEmpty)
        {
            var type = ParseLimitType(field.Elements[2]);
            var amount = field.Elements.Count >= 5 ? ReadOptionalText(field.Elements[3]) : null;
            var currency = field.Elements.Count >= 5 ? ReadOptionalText(field.Elements[4]) : null;
            var days = field.Elements.Count == 6 ? ReadOptionalInteger(field.Elements[5], "limit days", MaximumAllowedTransactions) : null;
            limit = new(type, amount, currency, days);
        }
        // The 0–99 parse range is wider than the signature values the record accepts; the record's
        // constructor narrows it.
        return new(new(field.Elements[0].DecodeText()), ReadRequiredInteger(field.Elements[1], "required signatures", 99), limit);
    }

    /// <summary>
    /// Inverse of ParseLimitType; each limit type maps to one single-letter code.
    /// </summary>
    private static string ToCode(FinTsLimitType value)
        => value switch
        {
            FinTsLimitType.PerOrder => "E",
            FinTsLimitType.Daily => "T",
            FinTsLimitType.Weekly => "W",
            FinTsLimitType.Monthly => "M",
            FinTsLimitType.TimeLimited => "Z",
            _ => throw new ArgumentOutOfRangeException(nameof(value))
        };

    /// <summary>
    /// An unknown code fails here with the element's offset rather than later as an argument error.
    /// </summary>
    private static FinTsLimitType ParseLimitType(FinTsDataElement element)
        => element.DecodeText() switch
        {
            "E" => FinTsLimitType.PerOrder,
            "T" => FinTsLimitType.Daily,
            "W" => FinTsLimitType.Weekly,
            "M" => FinTsLimitType.Monthly,
            "Z" => FinTsLimitType.TimeLimited,
            _ => throw new FinTsSyntaxException("Unknown limit type", element.Offset)
        };

    private static FinTsWireValue ToOptionalText(string? value)
        => value is null ? FinTsWireValue.Empty : FinTsWireValue.Text(value);

    private static FinTsWireValue ToOptionalNumber(int? value)
        => value is null ? FinTsWireValue.Empty : FinTsWireValue.Number(value.Value);

    /// <summary>
    /// Rejects composite groups, so optional simple fields cannot silently lose extra elements.
    /// </summary>
    private static string? ReadOptionalText(FinTsDataElementGroup field, string fieldName)
    {
        if (field.Elements.Count != 1)
        {
            throw new FinTsSyntaxException(fieldName + " must be a simple data element", field.Offset);
        }
        return ReadOptionalText(field.Elements[0]);
    }

    private static string? ReadOptionalText(FinTsDataElement element) => element.IsEmpty ? null : element.DecodeText();

    private static int? ReadOptionalInteger(FinTsDataElementGroup field, string fieldName, int maximum)
    {
        if (field.Elements.Count != 1)
        {
            throw new FinTsSyntaxException(fieldName + " must be a simple data element", field.Offset);
        }
        return ReadOptionalInteger(field.Elements[0], fieldName, maximum);
    }

    private static int? ReadOptionalInteger(FinTsDataElement element, string fieldName, int maximum)
        => element.IsEmpty ? null : ReadRequiredInteger(element, fieldName, maximum);

    private static int ReadRequiredInteger(FinTsDataElement element, string fieldName, int maximum)
    {
        // NumberStyles.None accepts only digits, so signs, spaces and separators fail, as do
        // values too large for int; "07" parses as 7.
        if (!int.TryParse(element.DecodeText(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value < 0 || value > maximum)
        {
            throw new FinTsSyntaxException($"{fieldName} must be an integer from 0 through {maximum}", element.Offset);
        }
        return value;
    }
}

/// <summary>Transaction code allowed for the account together with the required signatures and an optional per-transaction limit.</summary>
public sealed record FinTsAllowedTransaction
{
    /// <summary>
    /// Signature counts the record accepts; 4 through 97 are rejected with
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static readonly int[] ValidSignatureCounts = { 0, 1, 2, 3, 98, 99 };

    public FinTsAllowedTransaction(SegmentCode code, int requiredSignatures, FinTsTransactionLimit? limit = null)
    {
        if (!ValidSignatureCounts.Contains(requiredSignatures))
        {
            throw new ArgumentOutOfRangeException(nameof(requiredSignatures));
        }
        Code = code;
        RequiredSignatures = requiredSignatures;
        Limit = limit;
    }

    public SegmentCode Code { get; }
    public int RequiredSignatures { get; }
    public FinTsTransactionLimit? Limit { get; }
}

/// <summary>HIUPD: one account of the user, its holder names, limit and the transactions allowed on it.</summary>
public sealed record FinTsAccountInformation
{
    public FinTsAccountInformation(
        int segmentNumber,
        int segmentVersion,
        FinTsLegacyAccountIdentifier? legacyAccount,
        string? iban,
        string customerId,
        int? accountType,
        string? currency,
        string primaryName,
        string? secondaryName,
        string? accountProductName,
        FinTsTransactionLimit? accountLimit,
        IEnumerable<FinTsAllowedTransaction> allowedTransactions,
        string? accountData = null)
    {
        // Only the segment number, customer ID, primary name and the transaction sequence are
        // checked; the version and the other fields are stored as given.
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1);
        FinTsValueValidation.RequireText(customerId, 30, nameof(customerId));
        FinTsValueValidation.RequireText(primaryName, 27, nameof(primaryName));
        ArgumentNullException.ThrowIfNull(allowedTransactions);
        SegmentNumber = segmentNumber;
        SegmentVersion = segmentVersion;
        LegacyAccount = legacyAccount;
        Iban = iban;
        CustomerId = customerId;
        AccountType = accountType;
        Currency = currency;
        PrimaryName = primaryName;
        SecondaryName = secondaryName;
        AccountProductName = accountProductName;
        AccountLimit = accountLimit;
        // Copies the sequence once, which also runs any lazy decoding passed in by Decode, and
        // keeps later changes to the source from affecting the record.
        AllowedTransactions = allowedTransactions.ToArray();
        AccountData = accountData;
    }

    public int SegmentNumber { get; }
    public int SegmentVersion { get; }
    public FinTsLegacyAccountIdentifier? LegacyAccount { get; }
    public string? Iban { get; }
    public string CustomerId { get; }
    public int? AccountType { get; }
    public string? Currency { get; }
    public string PrimaryName { get; }
    public string? SecondaryName { get; }
    public string? AccountProductName { get; }
    public FinTsTransactionLimit? AccountLimit { get; }
    public IReadOnlyList<FinTsAllowedTransaction> AllowedTransactions { get; }
    public string? AccountData { get; }

    /// <summary>False for a HIUPD without account or IBAN, which only lists non-account-bound transactions.</summary>
    public bool IsAccountBound => LegacyAccount is not null || Iban is not null;
}
