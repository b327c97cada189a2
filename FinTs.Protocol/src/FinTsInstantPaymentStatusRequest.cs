/*
 * Carries and converts the HKIPS version 1 request, which holds an account, a list of supported
 * SEPA pain descriptors and an order identifier. The record does no checks of its own, so Encode
 * validates it and then writes the account through FinTsBalanceRequestCodec.EncodeInternational,
 * all descriptors as one group and the order ID as text. Decode checks the code, version and field
 * count itself and reads the three fields. It turns any ArgumentException raised while building
 * values into a FinTsSyntaxException at the segment offset. DecodeInternationalAccount reads an
 * account group of two to six elements and is internal.
 */
namespace FinTs.Protocol;

public sealed record FinTsInstantPaymentStatusRequest(
    int SegmentNumber,
    FinTsBalanceAccountReference Account,
    IReadOnlyList<string> SupportedSepaPainDescriptors,
    string OrderId);

public static class FinTsInstantPaymentStatusRequestCodec
{
    private static readonly SegmentCode Code = new("HKIPS");

    public static FinTsEncodedSegment Encode(FinTsInstantPaymentStatusRequest value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentOutOfRangeException.ThrowIfLessThan(value.SegmentNumber, 1);
        ArgumentNullException.ThrowIfNull(value.Account);
        ArgumentNullException.ThrowIfNull(value.SupportedSepaPainDescriptors);
        // An empty list or 100 descriptors is rejected, and 1 through 99 pass.
        if (value.SupportedSepaPainDescriptors.Count is < 1 or > 99)
        {
            throw new ArgumentException("HKIPS requires from one through 99 supported SEPA pain descriptors.", nameof(value));
        }

        foreach (var descriptor in value.SupportedSepaPainDescriptors)
        {
            FinTsValueValidation.RequireText(descriptor, 256, nameof(value.SupportedSepaPainDescriptors));
        }

        FinTsValueValidation.RequireText(value.OrderId, 99, nameof(value.OrderId));

        // The version in the header is written as 1, matching the only version Decode accepts.
        return new FinTsSegmentBuilder(new SegmentHeader(Code, value.SegmentNumber, 1))
            .AddField(FinTsBalanceRequestCodec.EncodeInternational(value.Account))
            .AddField(value.SupportedSepaPainDescriptors.Select(FinTsWireValue.Text).ToArray())
            .AddField(FinTsWireValue.Text(value.OrderId))
            .Build();
    }

    public static FinTsInstantPaymentStatusRequest Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        if (segment.Header.Code != Code || segment.Header.Version != 1)
        {
            throw new FinTsSyntaxException(
                $"Expected HKIPS v1, received {segment.Header.Code} v{segment.Header.Version}",
                segment.Offset);
        }

        if (segment.Fields.Count != 3)
        {
            throw new FinTsSyntaxException("HKIPS v1 must contain exactly three fields", segment.Offset);
        }

        try
        {
            var account = DecodeInternationalAccount(segment.Fields[0]);
            var descriptors = segment.Fields[1].Elements.Select(element => element.DecodeText()).ToArray();
            var orderId = FinTsCodecReader.ReadText(segment.Fields[2], "HKIPS order identifier");
            return new FinTsInstantPaymentStatusRequest(
                segment.Header.Number,
                account,
                descriptors,
                orderId);
        }
        catch (ArgumentException exception)
        {
            // Validation errors from value constructors called while decoding, such as the checks
            // in FinTsLegacyAccountIdentifier, surface as syntax errors tied to this segment's
            // offset.
            throw new FinTsSyntaxException($"Invalid HKIPS: {exception.Message}", segment.Offset);
        }
    }

    internal static FinTsBalanceAccountReference DecodeInternationalAccount(FinTsDataElementGroup field)
    {
        if (field.Elements.Count is < 2 or > 6)
        {
            throw new FinTsSyntaxException("Invalid HKIPS international account", field.Offset);
        }

        var elements = field.Elements.ToList();
        // Padding to six empty elements lets the fixed indexes 0 through 5 below be read without
        // count checks. A missing trailing element is treated exactly like an empty one.
        while (elements.Count < 6)
        {
            elements.Add(new FinTsDataElement(field.Offset, ReadOnlyMemory<byte>.Empty));
        }

        FinTsLegacyAccountIdentifier? legacy = null;
        // The national account part is built only when element 2 is present. Otherwise elements 3
        // to 5 are ignored.
        if (!elements[2].IsEmpty)
        {
            // An empty element 4 defaults the country code to "280", and empty elements 3 and 5
            // become null.
            legacy = new FinTsLegacyAccountIdentifier(
                elements[2].DecodeText(),
                elements[3].IsEmpty ? null : elements[3].DecodeText(),
                new FinTsBankIdentifier(
                    elements[4].IsEmpty ? "280" : elements[4].DecodeText(),
                    elements[5].IsEmpty ? null : elements[5].DecodeText()));
        }

        // Elements 0 and 1 are passed in that order as the two optional strings, each null when
        // empty.
        return new FinTsBalanceAccountReference(
            legacy,
            elements[0].IsEmpty ? null : elements[0].DecodeText(),
            elements[1].IsEmpty ? null : elements[1].DecodeText());
    }
}
