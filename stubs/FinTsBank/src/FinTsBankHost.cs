using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FinTsBank;

/// <summary>
/// Serves the bank over HTTPS on 127.0.0.1 with a self-signed certificate for localhost made at
/// start. FinTS PIN/TAN messages arrive as base64 in a POST body and are answered the same way.
/// </summary>
public sealed class FinTsBankHost : IAsyncDisposable
{
    private readonly WebApplication _application;

    private FinTsBankHost(WebApplication application, FinTsBankEngine engine, X509Certificate2 certificate, Uri endpoint)
    {
        _application = application;
        Engine = engine;
        Certificate = certificate;
        Endpoint = endpoint;
    }

    public FinTsBankEngine Engine { get; }

    public X509Certificate2 Certificate { get; }

    /// <summary>The PIN/TAN URL, https://localhost:port/.</summary>
    public Uri Endpoint { get; }

    /// <summary>Starts the bank; port 0 takes a free port. The certificate is written as PEM to <paramref name="certificatePath"/>.</summary>
    public static async Task<FinTsBankHost> StartAsync(int port, BankState state, string certificatePath, Action<string> console)
    {
        var certificate = CreateCertificate();
        File.WriteAllText(certificatePath, certificate.ExportCertificatePem() + "\n");
        var engine = new FinTsBankEngine(state, console);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options =>
            options.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        var application = builder.Build();
        application.MapPost("/", async context =>
        {
            using var buffer = new MemoryStream();
            await context.Request.Body.CopyToAsync(buffer, context.RequestAborted);
            var body = buffer.ToArray();
            var length = 0;
            foreach (var value in body)
                if (value is not ((byte)'\r' or (byte)'\n' or (byte)' ' or (byte)'\t')) body[length++] = value;
            if (Base64.DecodeFromUtf8InPlace(body.AsSpan(0, length), out var decoded) != System.Buffers.OperationStatus.Done)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            byte[] reply;
            try
            {
                reply = engine.Handle(body.AsMemory(0, decoded));
            }
            catch (Exception exception)
            {
                console("Interner Fehler: " + exception);
                context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                return;
            }
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync(Convert.ToBase64String(reply), context.RequestAborted);
        });
        await application.StartAsync();
        var address = new Uri(application.Urls.First());
        return new FinTsBankHost(application, engine, certificate, new Uri($"https://localhost:{address.Port}/"));
    }

    /// <summary>Completes when the process is asked to stop (Ctrl+C or SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _application.WaitForShutdownAsync();

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
        // Kestrel needs the key in a form the platform TLS stack can use; a PFX round trip gives that.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    public async ValueTask DisposeAsync()
    {
        await _application.StopAsync();
        await _application.DisposeAsync();
        Certificate.Dispose();
    }
}
