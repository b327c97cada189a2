/*
 * Tests the FinTS wire layer. FinTsFrameReader splits bytes into segments while honouring "?"
 * escapes and "@n@" binary values, and FinTsElementReader splits a segment into fields and
 * elements. Segment codecs encode and decode with field-count and version checks, and the PIN/TAN
 * envelope builder and decoder wrap business segments in signature and encryption. Most tests
 * encode a value, read the bytes back through both readers and compare the result, so the writer
 * and the readers are checked against each other.
 */
using System.Text;
using FinTs.Protocol;
using FinTs.Security.PinTan;

namespace IXBAN.Tests.Protocol;

public class ProtocolTests
{
    private static FinTsParsedSegment Parse(FinTsEncodedSegment segment)
    {
        var bytes = segment.Bytes.ToArray();
        // Single() requires the encoded bytes to form exactly one segment.
        return FinTsElementReader.Read(FinTsFrameReader.Read(bytes).Single());
    }

    private static FinTsParsedSegment Parse(string wire)
        => FinTsElementReader.Read(FinTsFrameReader.Read(Encoding.Latin1.GetBytes(wire)).Single());

    [Fact]
    public void PinTanEnvelope_RoundTripsBusinessSegmentsInsideSignature()
    {
        var security = new FinTsPinTanSecurityContext("280", "12345678", "kunde1", "0", "999", 1, "4711",
            new DateOnly(2026, 12, 13), new TimeOnly(10, 0));
        var identification = new FinTsIdentification(3, new FinTsBankIdentifier("280", "12345678"), "kunde1", "0", FinTsSystemIdStatus.Required);
        var preparation = new FinTsProcessingPreparation(4, 0, 0, FinTsDialogLanguage.Default, "IXBAN", "1.0");

        // The built message is disposable and is disposed when the test ends.
        using var message = FinTsPinTanEnvelopeBuilder.Build("0", 1, security,
            [FinTsIdentificationCodec.Encode(identification), FinTsProcessingPreparationCodec.Encode(preparation)], "geheim".AsSpan());
        var decoded = FinTsPinTanEnvelopeDecoder.Decode(message.Bytes);

        Assert.True(decoded.HasBankSignature);
        Assert.Equal(1, decoded.Header.MessageNumber);
        // Only HKIDN and HKVVB are returned as business segments, because the envelope segments
        // are stripped.
        Assert.Equal(["HKIDN", "HKVVB"], decoded.BusinessSegments.Select(segment => segment.Header.Code.Value));
        Assert.Equal(identification, FinTsIdentificationCodec.Decode(decoded.BusinessSegments[0]));
        Assert.Equal(preparation, FinTsProcessingPreparationCodec.Decode(decoded.BusinessSegments[1]));
    }

    [Fact]
    public void EnvelopeDecoder_RefusesPlainMessageWithoutEncryption()
    {
        var plain = new FinTsMessageBuilder("0", 1)
            .AddSegment(FinTsSynchronizationResponseCodec.Encode(new FinTsSynchronizationResponse(2, 4, "SYS1")))
            .Build();
        // A message built without the PIN/TAN envelope is refused rather than read as plain text.
        Assert.Throws<FinTsSyntaxException>(() => FinTsPinTanEnvelopeDecoder.Decode(plain.Bytes));
    }

    [Fact]
    public void Readers_HonourEscapesAndBinaryValues()
    {
        // ?' and ?+ do not end the segment, and after @4@ the four bytes x'+: are taken raw. The
        // first segment therefore ends at the apostrophe at offset 28, and the second segment
        // starts at offset 29.
        var frames = FinTsFrameReader.Read(Encoding.Latin1.GetBytes("HNXYZ:1:1+a?'b?+c:d+@4@x'+:+'HNABC:2:1'"));
        Assert.Equal(2, frames.Count);
        Assert.Equal(29, frames[1].Offset);

        var segment = FinTsElementReader.Read(frames[0]);
        // Decoding removes the escape characters, and the unescaped ':' splits the field into the
        // elements "a'b+c" and "d".
        Assert.Equal("a'b+c", segment.Fields[0].Elements[0].DecodeText());
        Assert.Equal("d", segment.Fields[0].Elements[1].DecodeText());
        Assert.True(segment.Fields[1].Elements[0].TryGetBinary(out var binary));
        Assert.Equal("x'+:", Encoding.Latin1.GetString(binary.Span));
    }

    [Theory]
    [InlineData("HNXYZ:1:1+a")]              // no terminator
    [InlineData("HNXYZ:1:1+a?")]             // escape at the end
    [InlineData("HNXYZ:1:1+@9@ab'")]          // binary longer than the message
    [InlineData("''")]                       // empty segment
    public void FrameReader_RefusesMalformedMessages(string wire)
        => Assert.Throws<FinTsSyntaxException>(() => FinTsFrameReader.Read(Encoding.Latin1.GetBytes(wire)));

    [Fact]
    public void ElementReader_RefusesMissingHeader()
        => Assert.Throws<FinTsSyntaxException>(() => Parse("+a'"));

    [Fact]
    public void Codecs_RoundTripWhatTheClientSendsAndReads()
    {
        // The user id contains ? and +, so the round trip shows that the encoder escapes them.
        var identification = new FinTsIdentification(3, new FinTsBankIdentifier("280", "10020030"), "user?1+x", "SYS", FinTsSystemIdStatus.Required);
        Assert.Equal(identification, FinTsIdentificationCodec.Decode(Parse(FinTsIdentificationCodec.Encode(identification))));

        var preparation = new FinTsProcessingPreparation(4, 12, 3, FinTsDialogLanguage.German, "IXBAN", "1.0");
        Assert.Equal(preparation, FinTsProcessingPreparationCodec.Decode(Parse(FinTsProcessingPreparationCodec.Encode(preparation))));

        var tan = new FinTsTanRequest(5, 7, FinTsTanProcess.Status, orderReference: "ORDER-1", notLastTan: false);
        var decodedTan = FinTsTanRequestCodec.Decode(Parse(FinTsTanRequestCodec.Encode(tan)));
        Assert.Equal(FinTsTanProcess.Status, decodedTan.Process);
        Assert.Equal("ORDER-1", decodedTan.OrderReference);
        Assert.False(decodedTan.NotLastTan);

        var global = new FinTsGlobalResponse(2, [new FinTsReturnMessage("3060", null, "Bitte beachten Sie die Hinweise."), new FinTsReturnMessage("9050", null, "Teilweise fehlerhaft.")]);
        var decodedGlobal = FinTsGlobalResponseCodec.Decode(Parse(FinTsGlobalResponseCodec.Encode(global)));
        Assert.Equal(["3060", "9050"], decodedGlobal.Messages.Select(message => message.Code));
        Assert.True(decodedGlobal.Messages[1].IsError);

        // This also round-trips the optional values, one null and one 17.
        var sync = new FinTsSynchronizationResponse(6, 4, "SYS-42", null, 17);
        Assert.Equal(sync, FinTsSynchronizationResponseCodec.Decode(Parse(FinTsSynchronizationResponseCodec.Encode(sync))));
    }

    [Fact]
    public void TanRequest_EnforcesProcessRules()
    {
        // Process S needs the order reference; process 2 needs the "more TANs follow" flag; process 4 forbids it.
        Assert.Throws<ArgumentException>(() => new FinTsTanRequest(3, 7, FinTsTanProcess.Status, notLastTan: false));
        Assert.Throws<ArgumentException>(() => new FinTsTanRequest(3, 7, FinTsTanProcess.Step2, orderReference: "R"));
        Assert.Throws<ArgumentException>(() => new FinTsTanRequest(3, 7, FinTsTanProcess.Step4, notLastTan: false));
        // Changing only the second argument from 7 to 6 is rejected as out of range, even though
        // the process rules are met.
        Assert.Throws<ArgumentOutOfRangeException>(() => new FinTsTanRequest(3, 6, FinTsTanProcess.Status, orderReference: "R", notLastTan: false));
    }

    [Theory]
    [InlineData("HKIDN:3:2+280:10020030+kunde+0'")]        // three fields instead of four
    [InlineData("HKIDN:3:3+280:10020030+kunde+0+1'")]      // wrong version
    [InlineData("HISYN:2:3+a+1+2+3'")]                     // too many fields for v3
    [InlineData("HISYN:2:4+SYS+-1'")]                      // signed message number
    public void Codecs_RefuseMalformedSegments(string wire)
    {
        var segment = Parse(wire);
        Assert.Throws<FinTsSyntaxException>(() =>
        {
            // The decoder is chosen by the segment code, so each case is checked by the codec it
            // targets.
            if (segment.Header.Code.Value == "HKIDN") FinTsIdentificationCodec.Decode(segment);
            else FinTsSynchronizationResponseCodec.Decode(segment);
        });
    }
}
