/*
 * Validates a CAMT statement request and encodes it as an HKCAZ version 1 segment. The segment
 * always carries the account, the list of accepted formats and the all-accounts flag. The optional
 * trailing fields are written only as far as the last one that is set, and any unset fields before
 * it become empty placeholders. Invalid input throws before any building starts.
 */
#nullable enable
namespace FinTs.Protocol;

using System.Globalization;

public static class FinTsCamtStatementRequestCodec
{
    private static readonly SegmentCode Code = new("HKCAZ");

    public static FinTsEncodedSegment Encode(FinTsCamtStatementRequest value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Segment numbers start at 1, so zero or a negative number is rejected.
        ArgumentOutOfRangeException.ThrowIfLessThan(value.SegmentNumber, 1);
        ArgumentNullException.ThrowIfNull(value.Account);
        ArgumentNullException.ThrowIfNull(value.SupportedFormats);
        if (value.SupportedFormats.Count is < 1 or > 99)
            throw new ArgumentException("HKCAZ requires from one through 99 CAMT formats.", nameof(value));

        // RequireText checks each format string against a limit of 256.
        foreach (var supportedFormat in value.SupportedFormats)
            FinTsValueValidation.RequireText(supportedFormat, 256, nameof(value.SupportedFormats));

        // Dates are only compared when both are given; a single open bound passes.
        if (value.FromDate is not null && value.ToDate is not null && value.FromDate.Value > value.ToDate.Value)
            throw new ArgumentException("The statement start date cannot be after the end date.", nameof(value));
        // A null MaximumEntries matches neither range pattern, so an absent limit is accepted.
        if (value.MaximumEntries is < 1 or > 9999)
            throw new ArgumentOutOfRangeException(nameof(value));
        FinTsValueValidation.RequireOptionalText(value.ContinuationToken, 35, nameof(value.ContinuationToken));

        // The highest set optional field picks the variant, which is how many fields are written.
        // For example, with only MaximumEntries set the variant is 4, so empty FromDate and ToDate
        // fields are written before the number. With nothing set the variant is 0 and the segment
        // has three fields.
        var variant = value.ContinuationToken is not null
            ? 5
            : value.MaximumEntries is not null
                ? 4
                : value.ToDate is not null
                    ? 3
                    : value.FromDate is not null
                        ? 2
                        : 0;
        var builder = new FinTsSegmentBuilder(new SegmentHeader(Code, value.SegmentNumber, 1))
            .AddField(FinTsBalanceRequestCodec.EncodeInternational(value.Account))
            .AddField(value.SupportedFormats.Select(FinTsWireValue.Text).ToArray())
            .AddField(FinTsWireValue.Text(value.AllAccounts ? "J" : "N"));
        if (variant >= 2)
            builder.AddField(OptionalDate(value.FromDate));
        if (variant >= 3)
            builder.AddField(OptionalDate(value.ToDate));
        // A variant of 4 or more can come from the continuation token alone, so MaximumEntries may
        // still be null here.
        if (variant >= 4)
            builder.AddField(value.MaximumEntries is null ? FinTsWireValue.Empty : FinTsWireValue.Number(value.MaximumEntries.Value));
        // The null-forgiving operator holds because variant 5 is chosen only when the token is not
        // null.
        if (variant >= 5)
            builder.AddField(FinTsWireValue.Text(value.ContinuationToken!));
        return builder.Build();
    }

    /// <summary>
    /// A date is written as yyyyMMdd in the invariant culture, and a missing date becomes an empty
    /// value.
    /// </summary>
    private static FinTsWireValue OptionalDate(DateOnly? value)
        => value is null ? FinTsWireValue.Empty : FinTsWireValue.Text(value.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
}
