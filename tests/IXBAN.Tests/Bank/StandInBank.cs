using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using FinTs.Client;
using FinTs.Core;
using FinTs.Transport.Http;
using FinTsBank;

namespace IXBAN.Tests.Bank;

/// <summary>
/// The stand-in bank started on a free port for one test, with an HTTPS client that trusts exactly
/// the bank's self-signed certificate (as SSL_CERT_FILE does for the app), and the client library's
/// probes against it.
/// </summary>
internal sealed partial class StandInBank : IAsyncDisposable
{
    public const string Pin = "12345";
    private readonly List<string> _console = [];
    private readonly string _certificatePath;

    private StandInBank(FinTsBankHost host, string certificatePath)
    {
        Host = host;
        _certificatePath = certificatePath;
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
            {
                using var chain = new X509Chain();
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(host.Certificate);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return certificate is not null && chain.Build(certificate);
            }
        };
        Transport = new FinTsHttpTransport(new HttpClient(handler), new FinTsHttpTransportOptions());
        Probe = new FinTsKnownAccessProbe(Transport, Log.Add, Feedback.Add);
    }

    public FinTsBankHost Host { get; }
    public FinTsHttpTransport Transport { get; }
    public FinTsKnownAccessProbe Probe { get; }
    public List<string> Log { get; } = [];
    public List<FinTs.Protocol.FinTsReturnMessage> Feedback { get; } = [];
    public BankState State => Host.Engine.State;

    public static async Task<StandInBank> StartAsync()
    {
        StandInBank? bank = null;
        var certificatePath = Path.Combine(Path.GetTempPath(), $"fintsbank-test-{Guid.NewGuid():N}.pem");
        var host = await FinTsBankHost.StartAsync(0, BankState.Load(Path.Combine(AppContext.BaseDirectory, "bank.json")),
            certificatePath, line => { lock (bank!._console) bank._console.Add(line); });
        return bank = new StandInBank(host, certificatePath);
    }

    public FinTsReadOnlyProbeOptions Options(string securityFunction = "942", string user = "erika") =>
        new(Host.Endpoint, State.BankCode, user, user, "IXBAN", "1.0", InitializationSecurityFunction: securityFunction, Bic: State.Bic);

    /// <summary>The TAN the bank last "sent by SMS" to its console.</summary>
    public char[] LastTan()
    {
        lock (_console) return TanLine().Match(_console.Last(line => TanLine().IsMatch(line))).Groups[1].Value.ToCharArray();
    }

    /// <summary>Synchronises and logs in once with the SMS TAN, giving a profile whose system ID is strongly authenticated.</summary>
    public async Task<FinTsBankAccessProfile> RegisterAsync(string securityFunction = "942")
    {
        var sync = await new FinTsReadOnlyProbe(Transport, Log.Add).RunAsync(Options(securityFunction), Pin.ToCharArray());
        var login = await Probe.RunAsync(Options(securityFunction), sync.BankAccessProfile!, Pin.ToCharArray());
        var done = await Probe.CompleteTanContinuationAsync(login.TanContinuation!, Pin.ToCharArray(), LastTan(), default);
        return done.BankAccessProfile;
    }

    public async ValueTask DisposeAsync()
    {
        await Host.DisposeAsync();
        File.Delete(_certificatePath);
    }

    [GeneratedRegex(@"TAN (\d{6})")]
    private static partial Regex TanLine();
}
