/*
 * Builds an HKKAZ request segment from FinTsMt940StatementRequest. Encode first validates the
 * request's numbers, dates and token, then writes the account part that matches the version. It
 * then writes only as many trailing filter fields as are needed to reach the last one that is set,
 * leaving earlier unset ones empty. Dates use the invariant culture, so they stay yyyyMMdd digits
 * whatever the thread culture is.
 */
using System.Globalization;

namespace FinTs.Protocol;

/// <summary>
/// Encodes MT940 statement selectors. Versions 4 through 6 use a national account identifier;
/// version 7 uses the international account identifier.
/// </summary>
public static class FinTsMt940StatementRequestCodec
{
    private static readonly SegmentCode Code = new("HKKAZ");

    public static FinTsEncodedSegment Encode(FinTsMt940StatementRequest value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentOutOfRangeException.ThrowIfLessThan(value.SegmentNumber, 1);
        if (value.SegmentVersion is < 4 or > 7)
            throw new ArgumentOutOfRangeException(nameof(value));
        // Dates are compared only when both are set, so an open range on either side passes.
        if (value.FromDate is { } from && value.ToDate is { } to && from > to)
        {
            throw new ArgumentException(
                "The statement start date cannot be after the end date.",
                nameof(value));
        }
        // A null count passes this pattern, while 0 or 10000 throws.
        if (value.MaximumEntries is < 1 or > 9999)
            throw new ArgumentOutOfRangeException(nameof(value));
        FinTsValueValidation.RequireOptionalText(value.ContinuationToken, 35, nameof(value.ContinuationToken));

        FinTsSegmentBuilder builder = new(new SegmentHeader(Code, value.SegmentNumber, value.SegmentVersion));
        // v4 writes the account inline as one group of account number, country code and bank code,
        // with an empty element when the bank code is null.
        if (value.SegmentVersion == 4)
        {
            FinTsLegacyAccountIdentifier account = value.Account.LegacyAccount
                ?? throw new ArgumentException("HKKAZ v4 requires a national account.", nameof(value));
            builder.AddField(
                FinTsWireValue.Text(account.AccountNumber),
                FinTsWireValue.Text(account.BankIdentifier.CountryCode),
                account.BankIdentifier.BankCode is null
                    ? FinTsWireValue.Empty
                    : FinTsWireValue.Text(account.BankIdentifier.BankCode))
                .AddField(FinTsWireValue.Empty); // Omit subaccount.
        }
        else if (value.SegmentVersion is 5 or 6)
        {
            // v5 and v6 reuse the balance codec's national-account encoding and follow it with the
            // all-accounts flag.
            builder.AddField(
                FinTsBalanceRequestCodec.EncodeLegacy(
                    value.Account.LegacyAccount
                        ?? throw new ArgumentException(
                            $"HKKAZ v{value.SegmentVersion} requires a national account.",
                            nameof(value))));
            builder.AddField(FinTsWireValue.Text(value.AllAccounts ? "J" : "N"));
        }
        else
        {
            // v7 encodes the whole account object through the international form, so no national
            // account is required.
            builder.AddField(FinTsBalanceRequestCodec.EncodeInternational(value.Account));
            builder.AddField(FinTsWireValue.Text(value.AllAccounts ? "J" : "N"));
        }

        // Only statementFieldCount minus this base is used below, so the base acts as an offset: 0
        // adds no filter fields, and 1 to 4 add from-date up to continuation token.
        int fieldsThroughAllAccounts = value.SegmentVersion == 4 ? 2 : 1;
        bool hasStatementFilter = value.ContinuationToken is not null ||
            value.MaximumEntries is not null ||
            value.ToDate is not null ||
            value.FromDate is not null;
        // The last set filter decides the count. For example, only MaximumEntries gives base+3,
        // writing empty from- and to-dates before the count, while only FromDate gives base+1.
        int statementFieldCount = hasStatementFilter ? fieldsThroughAllAccounts + 1 : fieldsThroughAllAccounts;
        if (value.ContinuationToken is not null)
            statementFieldCount = fieldsThroughAllAccounts + 4;
        else if (value.MaximumEntries is not null)
            statementFieldCount = fieldsThroughAllAccounts + 3;
        else if (value.ToDate is not null)
            statementFieldCount = fieldsThroughAllAccounts + 2;

        if (statementFieldCount >= fieldsThroughAllAccounts + 1)
            builder.AddField(OptionalDate(value.FromDate));
        if (statementFieldCount >= fieldsThroughAllAccounts + 2)
            builder.AddField(OptionalDate(value.ToDate));
        if (statementFieldCount >= fieldsThroughAllAccounts + 3)
            builder.AddField(value.MaximumEntries is null ? FinTsWireValue.Empty : FinTsWireValue.Number(value.MaximumEntries.Value));
        // The unwrap holds because base+4 is reached only when ContinuationToken is set.
        if (statementFieldCount >= fieldsThroughAllAccounts + 4)
            builder.AddField(FinTsWireValue.Text(value.ContinuationToken!));

        return builder.Build();
    }

    /// <summary>
    /// A null date becomes an empty element so that later fields keep their positions.
    /// </summary>
    private static FinTsWireValue OptionalDate(DateOnly? value) =>
        value is null ? FinTsWireValue.Empty : FinTsWireValue.Text(value.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
}
