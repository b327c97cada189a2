/*
 * Runs the read-only probe against a scripted transport that records every outgoing message and
 * answers with fixed bytes. The test shows that the PIN is sent on the wire but masked in the log.
 * It also shows that a reply that is not FinTS is logged as unreadable and then raises
 * FinTsSyntaxException.
 */
using System.Text;
using FinTs.Client;
using FinTs.Protocol;
using FinTs.Transport.Http;

namespace IXBAN.Tests.Client;

public class FinTsReadOnlyProbeTests
{
    private sealed class ScriptedTransport(byte[] reply) : IFinTsMessageTransport
    {
        public List<byte[]> Sent { get; } = [];

        public Task<FinTsSensitiveBuffer> SendAsync(Uri endpoint, ReadOnlyMemory<byte> message, CancellationToken cancellationToken = default)
        {
            Sent.Add(message.ToArray());
            // Each call hands out a fresh copy of the reply, because the returned buffer belongs
            // to the caller.
            return Task.FromResult(new FinTsSensitiveBuffer(reply.ToArray()));
        }
    }

    [Fact]
    public async Task RunAsync_LogsSentMessageWithoutPinAndRefusesGarbledReply()
    {
        var transport = new ScriptedTransport(Encoding.Latin1.GetBytes("keine FinTS-Antwort"));
        var log = new List<string>();
        var probe = new FinTsReadOnlyProbe(transport, log.Add);
        var options = new FinTsReadOnlyProbeOptions(new Uri("https://bank.example/fints"), "12345678", "kunde1", "kunde1", "IXBAN", "1.0");

        await Assert.ThrowsAsync<FinTsSyntaxException>(() => probe.RunAsync(options, "Geheim42".ToCharArray()));

        // The PIN must really be in the sent message, otherwise its absence from the log would
        // prove nothing.
        Assert.Contains("Geheim42", Encoding.Latin1.GetString(Assert.Single(transport.Sent)));
        Assert.DoesNotContain(log, line => line.Contains("Geheim42"));
        // The outgoing log line still shows the HKSYN request and the HNSHA signature trailer,
        // with the PIN replaced by "***".
        Assert.Contains(log, line => line.Contains(" OUT FinTS") && line.Contains("HKSYN") && line.Contains("HNSHA:") && line.Contains("+***"));
        Assert.Contains(log, line => line.Contains(" IN FinTS") && line.Contains("unreadable="));
    }
}
