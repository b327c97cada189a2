/*
 * Checks a remote JSON release document for a newer Windows x64 installer and downloads that
 * installer with size and SHA-256 checks. CurrentEndpoint is computed once and is null unless the
 * process runs as x64 on Windows 10 or later from the per-user install directory and the build
 * metadata maps to an endpoint. A caller passes a non-null endpoint to CheckAsync, then passes the
 * returned version to DownloadAsync. Both read the document through ReadAsync, which rejects
 * anything outside a strict shape. The shared client never follows redirects and caps buffered
 * responses at 16 KiB.
 */
using System.Globalization;
using System.IO;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Finance.Manager;

internal static class WindowsUpdateCatalog
{
    /// <summary>
    /// Upper bound on the SizeBytes a release document may declare; ReadAsync rejects anything
    /// larger.
    /// </summary>
    const long MaximumInstallerSize = 256L * 1024L * 1024L;
    /// <summary>
    /// A 3xx reply is not followed and fails EnsureSuccessStatusCode; the 16 KiB cap limits the
    /// buffered release document, not the streamed installer.
    /// </summary>
    static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false
    })
    {
        Timeout = TimeSpan.FromSeconds(15),
        MaxResponseContentBufferSize = 16 * 1024
    };
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// IsInstalled runs only after the cheaper platform checks pass; if the metadata attribute is
    /// missing, null reaches EndpointForBuild and yields no endpoint.
    /// </summary>
    internal static Uri? CurrentEndpoint { get; } =
        OperatingSystem.IsWindows() &&
        RuntimeInformation.OSArchitecture == Architecture.X64 &&
        RuntimeInformation.ProcessArchitecture == Architecture.X64 &&
        OperatingSystem.IsWindowsVersionAtLeast(10) &&
        IsInstalled()
            ? EndpointForBuild(typeof(WindowsUpdateCatalog).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(attribute => attribute.Key == "BuildIdentifier")?.Value!)
            : null;

    internal static Uri? EndpointForBuild(string identifier) =>
        identifier == "beltafen-uat" ? new Uri("https://www.product.example/downloads/windows-x64.json") : null;

    static bool IsInstalled()
    {
        var installDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "BELTAFEN", "App");
        // AppContext.BaseDirectory usually ends with a separator, so it is trimmed before the
        // case-insensitive comparison with the combined path.
        return string.Equals(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory),
            installDirectory, StringComparison.OrdinalIgnoreCase) &&
            File.Exists(Path.Combine(installDirectory, "Uninstall.exe"));
    }

    internal static Task<Version?> CheckAsync(Uri endpoint, CancellationToken cancellationToken) =>
        CheckAsync(Client, endpoint, MacUpdateCatalog.InstalledVersion, cancellationToken);

    internal static async Task<Version?> CheckAsync(HttpClient client, Uri endpoint,
        Version installed, CancellationToken cancellationToken)
    {
        var release = await ReadAsync(client, endpoint, cancellationToken);
        // Only a strictly newer release counts: 1.4.0 against an installed 1.3.2 returns 1.4.0,
        // while an equal version returns null.
        return release.Version > installed ? release.Version : null;
    }

    internal static Task DownloadAsync(Uri endpoint, Version expected, string output,
        Action<int> progress, CancellationToken cancellationToken) =>
        DownloadAsync(Client, endpoint, expected, output, progress, cancellationToken);

    internal static async Task DownloadAsync(HttpClient client, Uri endpoint, Version expected,
        string output, Action<int> progress, CancellationToken cancellationToken)
    {
        try
        {
            // One five-minute budget covers the document read, the download and hashing, while the
            // caller's token can still cancel earlier.
            using var timeout = CancellationTokenSource
                .CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(TimeSpan.FromMinutes(5));
            var token = timeout.Token;
            var release = await ReadAsync(client, endpoint, token);
            // The release may have changed since the check, so the download proceeds only for the
            // version the user was offered.
            if (release.Version != expected)
                throw new InvalidDataException("Die freigegebene Version hat sich geändert. Prüfe erneut auf Updates.");

            using var response = await client.GetAsync(
                new Uri(endpoint, release.DownloadUrl),
                HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            // Content-Length is checked only when the server sends it; the loop below enforces the
            // size either way.
            if (response.Content.Headers.ContentLength is { } contentLength &&
                contentLength != release.SizeBytes)
                throw new InvalidDataException("Das Updatepaket hat eine unerwartete Größe.");

            await using var input = await response.Content.ReadAsStreamAsync(token);
            // CreateNew makes the call fail instead of overwriting an existing file at output.
            await using var installer = new FileStream(output, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 65536, useAsync: true);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[65536];
            long received = 0;
            var lastPercent = -1;
            int count;
            while ((count = await input.ReadAsync(buffer, token)) > 0)
            {
                received += count;
                // Stops before hashing or writing any byte beyond the declared size.
                if (received > release.SizeBytes)
                    throw new InvalidDataException("Das Updatepaket ist größer als in der Freigabe angegeben.");
                hash.AppendData(buffer, 0, count);
                await installer.WriteAsync(buffer.AsMemory(0, count), token);
                // The product stays within long range because received never exceeds 256 MiB; for
                // example, 50,000,000 of 200,000,000 bytes gives 25, and progress fires only when
                // this whole percentage changes.
                var percent = (int)(100 * received / release.SizeBytes);
                if (percent != lastPercent)
                {
                    progress(percent);
                    lastPercent = percent;
                }
            }

            var actual = hash.GetHashAndReset();
            // The length check catches a stream that ended early; the hash comparison takes the
            // same time however many bytes match.
            if (received != release.SizeBytes ||
                !CryptographicOperations.FixedTimeEquals(actual, release.Hash))
                throw new InvalidDataException("Das Updatepaket stimmt nicht mit der freigegebenen Prüfsumme überein.");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached when cancellation did not come from the caller, meaning the five-minute
            // limit or the client's own timeout expired; caller cancellation propagates unchanged.
            throw new IOException("Die Zeit für den Update-Download ist abgelaufen.");
        }
    }

    static async Task<Release> ReadAsync(HttpClient client, Uri endpoint,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
        // Asks caches not to serve or keep a stale copy of the release document.
        request.Headers.CacheControl = new CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true
        };
        using var response = await client.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        var document = JsonSerializer.Deserialize<ReleaseDocument>(
            await response.Content.ReadAsStringAsync(cancellationToken), JsonOptions);
        // Version must have exactly three parts in canonical form: "1.02.3" parses to 1.2.3, but
        // ToString(3) yields "1.2.3", so it is rejected. The URL must match the path built from
        // that version, and the hash must be 64 hex digits, one per nibble of a 32-byte SHA-256.
        if (document is not
            {
                SchemaVersion: 1,
                Architecture: "x64",
                SizeBytes: > 0 and <= MaximumInstallerSize,
                Sha256: { Length: 64 } hash
            } || !Version.TryParse(document.Version, out var version) ||
            version.Build < 0 || version.Revision >= 0 ||
            document.Version != version.ToString(3) ||
            document.DownloadUrl != $"/downloads/BELTAFEN-Setup-{version}-windows-x64.exe" ||
            !hash.All(Uri.IsHexDigit))
            throw new InvalidDataException("Die Windows-Versionsfreigabe ist ungültig.");

        return new Release(version, document.DownloadUrl,
            Convert.FromHexString(hash), document.SizeBytes);
    }

    /// <summary>
    /// Passes the current process id with invariant-culture digits.
    /// </summary>
    internal static string UpdatePidArgument =>
        "/UPDATEPID=" + Environment.ProcessId.ToString(CultureInfo.InvariantCulture);

    sealed record Release(Version Version, string DownloadUrl, byte[] Hash, long SizeBytes);

    /// <summary>
    /// Web defaults match JSON property names case-insensitively in camelCase.
    /// </summary>
    sealed record ReleaseDocument(int SchemaVersion, string Version, string Architecture,
        string DownloadUrl, string Sha256, long SizeBytes);
}
