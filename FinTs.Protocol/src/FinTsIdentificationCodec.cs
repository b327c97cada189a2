/*
 * Models and converts the HKIDN identification segment, version 2. FinTsIdentification checks its
 * values in the constructor, so every instance, whether built by hand or by Decode, has a segment
 * number of at least 1 and a defined system-ID status. Encode writes four fields through
 * FinTsSegmentBuilder: the bank identifier group, the customer ID, the system ID and the status as
 * a number. Decode checks the header and field count through FinTsCodecReader, reads the same four
 * fields back and lets the constructor check them again. A missing bank code is written as a
 * one-element group and read back as null.
 */
namespace FinTs.Protocol;

/// <summary>Strict encode/decode helpers for the generic HKIDN identification segment.</summary>
public sealed record FinTsIdentification
{
    public const int SegmentVersion = 2;

    public FinTsIdentification(
        int segmentNumber,
        FinTsBankIdentifier bankIdentifier,
        string customerId,
        string systemId,
        FinTsSystemIdStatus systemIdStatus)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(segmentNumber, 1, nameof(segmentNumber));
        ArgumentNullException.ThrowIfNull(bankIdentifier);
        FinTsValueValidation.RequireText(customerId, 30, nameof(customerId));
        FinTsValueValidation.RequireText(systemId, 30, nameof(systemId));
        // Enum.IsDefined rejects integers cast to the enum that match none of its declared
        // members.
        if (!Enum.IsDefined(systemIdStatus)) throw new ArgumentOutOfRangeException(nameof(systemIdStatus));

        SegmentNumber = segmentNumber;
        BankIdentifier = bankIdentifier;
        CustomerId = customerId;
        SystemId = systemId;
        SystemIdStatus = systemIdStatus;
    }

    public int SegmentNumber { get; }
    public FinTsBankIdentifier BankIdentifier { get; }
    public string CustomerId { get; }
    public string SystemId { get; }
    public FinTsSystemIdStatus SystemIdStatus { get; }
}

public static class FinTsIdentificationCodec
{
    private static readonly SegmentCode Code = new("HKIDN");

    public static FinTsEncodedSegment Encode(FinTsIdentification value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // When BankCode is null the second element is left out entirely, which gives the
        // one-element group that Decode accepts.
        var bankIdentifier = value.BankIdentifier.BankCode is null
            ? new[] { FinTsWireValue.Text(value.BankIdentifier.CountryCode) }
            : new[]
            {
                FinTsWireValue.Text(value.BankIdentifier.CountryCode),
                FinTsWireValue.Text(value.BankIdentifier.BankCode)
            };

        return new FinTsSegmentBuilder(new SegmentHeader(Code, value.SegmentNumber, FinTsIdentification.SegmentVersion))
            .AddField(bankIdentifier)
            .AddField(FinTsWireValue.Text(value.CustomerId))
            .AddField(FinTsWireValue.Text(value.SystemId))
            .AddField(FinTsWireValue.Number((int)value.SystemIdStatus))
            .Build();
    }

    public static FinTsIdentification Decode(FinTsParsedSegment segment)
    {
        // Exactly four fields are required, so the fixed indexes 0 through 3 below always exist.
        FinTsCodecReader.RequireSegment(segment, Code, FinTsIdentification.SegmentVersion, fieldCount: 4);
        var bankField = segment.Fields[0];
        // The bank identifier group must hold the country code and at most one bank code, so it
        // has one or two elements.
        if (bankField.Elements.Count is < 1 or > 2)
        {
            throw new FinTsSyntaxException("HKIDN institute identification must contain country code and optional bank code", bankField.Offset);
        }

        var countryCode = bankField.Elements[0].DecodeText();
        var bankCode = bankField.Elements.Count == 2 ? bankField.Elements[1].DecodeText() : null;
        // An empty bank-code element becomes null, the same as a missing one, so encoding the
        // result again drops the element.
        bankCode = string.IsNullOrEmpty(bankCode) ? null : bankCode;
        // Only 0 or 1 are accepted before the cast below, and the constructor still checks that
        // the value is a declared member.
        var statusValue = FinTsCodecReader.ReadInteger(segment.Fields[3], "HKIDN system-ID status", 0, 1);

        return new FinTsIdentification(
            segment.Header.Number,
            new FinTsBankIdentifier(countryCode, bankCode),
            FinTsCodecReader.ReadText(segment.Fields[1], "HKIDN customer ID"),
            FinTsCodecReader.ReadText(segment.Fields[2], "HKIDN system ID"),
            (FinTsSystemIdStatus)statusValue);
    }
}
