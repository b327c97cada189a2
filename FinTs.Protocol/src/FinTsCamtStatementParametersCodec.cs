/*
 * Converts CAMT statement parameters between the model and the HICAZS segment. Encode writes three
 * simple numeric fields, then one group holding the storage duration, two yes/no flags and each
 * format. Decode reads the same layout back, reusing the MT940 codec's element readers and yes/no
 * mapping. It also wraps constructor ArgumentExceptions in a FinTsSyntaxException at the segment
 * offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FinTs.Protocol;

public static class FinTsCamtStatementParametersCodec
{
    private static readonly SegmentCode Code = new("HICAZS");

    public static FinTsEncodedSegment Encode(FinTsCamtStatementParameters value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var builder = new FinTsSegmentBuilder(
                new SegmentHeader(Code, value.SegmentNumber, FinTsCamtStatementParameters.SegmentVersion))
            .AddField(FinTsWireValue.Number(value.MaximumOrdersPerMessage))
            .AddField(FinTsWireValue.Number(value.MinimumSignatures))
            .AddField(FinTsWireValue.Number(value.SecurityClass));
        // Formats are appended after the three fixed values in the same group, matching Decode,
        // which treats element 3 onward as formats.
        var claim = new List<FinTsWireValue>
        {
            FinTsWireValue.Number(value.StorageDurationDays),
            FinTsMt940StatementParametersCodec.ToYesNo(value.SupportsMaximumEntries),
            FinTsMt940StatementParametersCodec.ToYesNo(value.SupportsAllAccounts)
        };
        claim.AddRange(value.SupportedFormats.Select(FinTsWireValue.Text));
        builder.AddField(claim.ToArray());
        return builder.Build();
    }

    public static FinTsCamtStatementParameters Decode(FinTsParsedSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        FinTsCodecReader.RequireSegment(segment, Code, FinTsCamtStatementParameters.SegmentVersion, 4);
        FinTsDataElementGroup claim = segment.Fields[3];
        // Three fixed elements plus one to 99 formats gives 4 to 102 elements; for example, 5
        // elements decode as two formats.
        if (claim.Elements.Count is < 4 or > 102)
            throw new FinTsSyntaxException(
                "HICAZS v1 parameters must contain three properties and from one through 99 CAMT formats",
                claim.Offset);
        try
        {
            return new FinTsCamtStatementParameters(
                segment.Header.Number,
                FinTsCodecReader.ReadInteger(segment.Fields[0], "HICAZS maximum orders", 0, 999),
                FinTsCodecReader.ReadInteger(segment.Fields[1], "HICAZS minimum signatures", 0, 9),
                FinTsCodecReader.ReadInteger(segment.Fields[2], "HICAZS security class", 0, 4),
                FinTsMt940StatementParametersCodec.ReadInteger(claim.Elements[0], "HICAZS storage duration", 0, 9999),
                FinTsMt940StatementParametersCodec.ReadYesNo(claim.Elements[1], "HICAZS maximum-entries support"),
                FinTsMt940StatementParametersCodec.ReadYesNo(claim.Elements[2], "HICAZS all-accounts support"),
                claim.Elements.Skip(3).Select(element => element.DecodeText()));
        }
        catch (ArgumentException exception)
        {
            throw new FinTsSyntaxException(
                $"Invalid HICAZS: {exception.Message}",
                segment.Offset);
        }
    }
}
