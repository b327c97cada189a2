/*
 * Tests the HTTP transport against a one-request HttpListener on loopback. Each test starts a
 * server through Serve, sends a message with FinTsHttpTransport, then awaits the server task so
 * the handler has finished and the listener is closed. The tests check that the request body and
 * the reply are base64-encoded, and that the single log entry carries only direction, host, byte
 * count and status. They also check that an error status raises HttpRequestException, that the
 * transport's own timeout surfaces as IOException, and that caller cancellation surfaces as
 * OperationCanceledException.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using FinTs.Transport.Http;

namespace IXBAN.Tests.Client;

public class FinTsHttpTransportTests
{
    /// <summary>
    /// The text "geheim" in this message lets the logging test assert that message content never
    /// reaches a log entry.
    /// </summary>
    private static readonly byte[] Message = Encoding.Latin1.GetBytes("HNHBK:1:3+000000000042+300+0+1'PIN-geheim'");

    /// <summary>Serves one request on 127.0.0.1 with the given handler and returns the endpoint.</summary>
    private static (Uri Endpoint, Task Served) Serve(Func<HttpListenerContext, Task> handler)
    {
        // Binding to port 0 lets the OS pick a free port; the probe is stopped so the HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Errors from a closed or timed-out listener are swallowed, so awaiting `served` does not
        // fail when the client gave up; the finally block releases the port in every case.
        var served = Task.Run(async () =>
        {
            try
            {
                // A request cut off by the client's timeout may never arrive; the listener then gives up.
                var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
                await handler(context);
                // Closing the response completes the reply, so the client's pending request
                // returns.
                context.Response.Close();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or IOException or TimeoutException) { }
            finally { listener.Close(); }
        });
        return (new Uri($"http://127.0.0.1:{port}/fints"), served);
    }

    /// <summary>
    /// The status is set before the body is written, because HttpListener sends it with the headers
    /// on the first write.
    /// </summary>
    private static async Task Reply(HttpListenerContext context, int status, string body)
    {
        context.Response.StatusCode = status;
        var bytes = Encoding.ASCII.GetBytes(body);
        await context.Response.OutputStream.WriteAsync(bytes);
    }

    [Fact]
    public async Task SendAsync_PostsBase64AndDecodesBase64ReplyWithoutLoggingContent()
    {
        var reply = Encoding.Latin1.GetBytes("HNHBK:1:3+000000000055+300+DIALOG1+1+1:1'HIRMG:2:2+0010::Antwort'");
        string? received = null, method = null;
        var encodedReply = Convert.ToBase64String(reply);
        var (endpoint, served) = Serve(async context =>
        {
            method = context.Request.HttpMethod;
            using var reader = new StreamReader(context.Request.InputStream, Encoding.ASCII);
            received = await reader.ReadToEndAsync();
            // Banks may wrap the base64 reply in lines.
            await Reply(context, 200, encodedReply[..20] + "\r\n" + encodedReply[20..]);
        });
        // Each log entry the transport emits is collected here through the callback.
        var entries = new List<FinTsHttpTransportLogEntry>();
        var transport = new FinTsHttpTransport(new HttpClient(), new FinTsHttpTransportOptions { Timeout = TimeSpan.FromSeconds(10) }, entries.Add);

        using var response = await transport.SendAsync(endpoint, Message);
        // Awaiting the server guarantees the handler has run, so `method` and `received` are set
        // before they are asserted.
        await served;

        Assert.Equal("POST", method);
        Assert.Equal(Convert.ToBase64String(Message), received);
        Assert.Equal(reply, response.Bytes.ToArray());
        var entry = Assert.Single(entries);
        // ByteCount is the decoded reply length, not the length of the line-wrapped base64 text.
        Assert.Equal(("IN", "127.0.0.1", reply.Length, (int?)200), (entry.Direction, entry.Host, entry.ByteCount, entry.HttpStatus));
        var logged = entry.ToString();
        Assert.DoesNotContain("geheim", logged);
        Assert.DoesNotContain("HIRMG", logged);
        // Prefixes of both base64 payloads are checked too, since encoded content would leak just
        // as much as plain text.
        Assert.DoesNotContain(Convert.ToBase64String(Message)[..16], logged);
        Assert.DoesNotContain(encodedReply[..16], logged);
    }

    [Fact]
    public async Task SendAsync_ErrorStatusThrowsHttpRequestException()
    {
        var (endpoint, served) = Serve(context => Reply(context, 500, Convert.ToBase64String(Message)));
        var entries = new List<FinTsHttpTransportLogEntry>();
        var transport = new FinTsHttpTransport(new HttpClient(), new FinTsHttpTransportOptions(), entries.Add);

        var exception = await Assert.ThrowsAsync<HttpRequestException>(() => transport.SendAsync(endpoint, Message));
        await served;

        Assert.Equal(HttpStatusCode.InternalServerError, exception.StatusCode);
        // A failing status still produces exactly one log entry, and it records 500.
        Assert.Equal(500, Assert.Single(entries).HttpStatus);
    }

    [Fact]
    public async Task SendAsync_TimeoutIsATransportFailureButCallerCancellationIsNot()
    {
        var release = new TaskCompletionSource();
        var (endpoint, served) = Serve(async _ => await release.Task);
        // The HttpClient timeout is infinite, so only the option's 300 ms limit can end the
        // request; that timeout must surface as IOException.
        var transport = new FinTsHttpTransport(new HttpClient { Timeout = Timeout.InfiniteTimeSpan },
            new FinTsHttpTransportOptions { Timeout = TimeSpan.FromMilliseconds(300) });

        await Assert.ThrowsAsync<IOException>(() => transport.SendAsync(endpoint, Message));
        // Releasing the handler lets the server task end so the listener closes.
        release.SetResult();
        await served;

        var slow = new TaskCompletionSource();
        var (endpoint2, served2) = Serve(async _ => await slow.Task);
        // The caller's token fires after 300 ms, long before the 30 s transport timeout, so the
        // failure is a cancellation rather than a transport error.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var patient = new FinTsHttpTransport(new HttpClient(), new FinTsHttpTransportOptions { Timeout = TimeSpan.FromSeconds(30) });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => patient.SendAsync(endpoint2, Message, cancellation.Token));
        slow.SetResult();
        await served2;
    }
}
