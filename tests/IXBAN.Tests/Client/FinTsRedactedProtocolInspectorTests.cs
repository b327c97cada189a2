/*
 * Checks the redacting protocol inspector in two ways. On a real PIN/TAN envelope it must blank
 * the PIN and TAN while keeping the other segments readable. On arbitrary bytes it must still
 * produce a byte count without echoing secrets.
 */
using System.Text;
using FinTs.Diagnostics;
using FinTs.Protocol;
using FinTs.Security.PinTan;

namespace IXBAN.Tests.Client;

public class FinTsRedactedProtocolInspectorTests
{
    [Fact]
    public void Inspect_BlanksPinAndTanOfOutgoingMessage()
    {
        var security = new FinTsPinTanSecurityContext("280", "12345678", "kunde1", "SYS1", "942", 7, "4711",
            new DateOnly(2026, 12, 13), new TimeOnly(10, 0));
        // A genuine envelope with both PIN and TAN is built, so redaction is tested on the exact
        // layout the sender produces.
        using var message = FinTsPinTanEnvelopeBuilder.Build("DIALOG1", 2, security,
            [FinTsDialogEndCodec.Encode(new FinTsDialogEnd(3, "DIALOG1"))], "Geheim42".AsSpan(), "918273".AsSpan());

        var text = FinTsRedactedProtocolInspector.Inspect("OUT", message.Bytes, DateTimeOffset.UnixEpoch).ToCopyableText();

        Assert.DoesNotContain("Geheim42", text);
        Assert.DoesNotContain("918273", text);
        // The trailer keeps the security reference 4711, but both the PIN and the TAN elements
        // become "***".
        Assert.Contains("HNSHA:4:2+4711+***+***", text);
        Assert.Contains("HKEND:3:1+DIALOG1", text);
        // The timestamp prefix uses the round-trip format, here the Unix epoch.
        Assert.StartsWith("1970-01-01T00:00:00.0000000+00:00 OUT", text);
    }

    /// <summary>
    /// The cases are empty input, text with no segment end, a binary length larger than the data, a
    /// lowercase header, and an encrypted-data segment holding a PIN.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("PIN Geheim42 ohne Segmentende")]
    [InlineData("HNHBK:1:3+@99@kurz'")]
    [InlineData("hnhbk:1:3+0'")]
    [InlineData("HNVSD:3:1+Geheim42'")]
    public void Inspect_SurvivesBytesThatAreNoFinTsMessage(string garbage)
    {
        var bytes = Encoding.Latin1.GetBytes(garbage);

        var inspection = FinTsRedactedProtocolInspector.Inspect("IN", bytes, DateTimeOffset.UnixEpoch);

        Assert.Contains($"bytes={bytes.Length}", inspection.ToCopyableText());
        Assert.DoesNotContain("Geheim42", inspection.ToCopyableText());
    }
}
