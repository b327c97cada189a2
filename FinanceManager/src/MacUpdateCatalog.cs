/*
 * Checks a release catalog over HTTPS for a newer macOS build of the app. On macOS,
 * CurrentEndpoint is built once from the assembly's BuildIdentifier metadata and the process
 * architecture; on other platforms it is null. CheckAsync fetches one JSON release, validates it
 * strictly against the architecture in the endpoint's query, and returns its version only when it
 * is newer than the installed version. A malformed release throws InvalidDataException. The
 * installed version is cut to three parts so that it compares like the catalog versions.
 */
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Finance.Manager;

internal static class MacUpdateCatalog
{
    /// <summary>
    /// Redirects are not followed and bodies over 16 KiB fail instead of being parsed; each check
    /// is bounded by the 8-second timeout.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false
    })
    {
        Timeout = TimeSpan.FromSeconds(8),
        MaxResponseContentBufferSize = 16 * 1024
    };

    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    private static readonly Assembly AppAssembly = typeof(MacUpdateCatalog).Assembly;

    internal static Version InstalledVersion { get; } = GetInstalledVersion();

    internal static Uri? CurrentEndpoint { get; } = OperatingSystem.IsMacOS()
        ? EndpointForBuild(
            AppAssembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(attribute => attribute.Key == "BuildIdentifier")?.Value,
            RuntimeInformation.ProcessArchitecture)
        : null;

    /// <summary>
    /// Returns null when either the identifier or the architecture is not recognized, so unknown
    /// builds and processes that are neither x64 nor Arm64 get no endpoint. A known identifier on
    /// Arm64 gives a URI ending in "?arch=arm64".
    /// </summary>
    internal static Uri? EndpointForBuild(string? identifier, Architecture architecture)
    {
        var host = identifier switch
        {
            "beltafen-lab" => "uat.beltafen.example",
            "beltafen-uat" => "download.beltafen.example",
            _ => null
        };
        var updateArchitecture = architecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            _ => null
        };
        return host is null || updateArchitecture is null
            ? null
            : new Uri("https://" + host + "/v1/releases/macos?arch=" + updateArchitecture);
    }

    internal static Task<Version?> CheckAsync(
        Uri endpoint, CancellationToken cancellationToken)
        => CheckAsync(Client, endpoint, InstalledVersion, cancellationToken);

    internal static async Task<Version?> CheckAsync(
        HttpClient client, Uri endpoint, Version installedVersion,
        CancellationToken cancellationToken)
    {
        // The query must match exactly, so only URIs shaped like EndpointForBuild's output pass;
        // any other query throws before a request is sent.
        var architecture = endpoint.Query switch
        {
            "?arch=x64" => "x64",
            "?arch=arm64" => "arm64",
            _ => throw new InvalidDataException("Die Update-Architektur ist ungültig.")
        };

        var response = await client.GetStringAsync(endpoint, cancellationToken);
        // A body of JSON "null" yields null, which fails the pattern below and throws.
        var release = JsonSerializer.Deserialize<MacRelease>(response, JsonOptions);
        // A release counts only if every check passes. The version must have exactly three parts,
        // and it must match its own ToString(3), so "1.02.3" is rejected because it reads back as
        // "1.2.3". The path is built from that version: 2.4.1 on arm64 gives
        // "/releases/BELTAFEN-2.4.1-macos-arm64.zip". The checksum must be 64 hex characters.
        if (release is not
            {
                SchemaVersion: 1,
                SizeBytes: > 0,
                Architecture: var releaseArchitecture,
                Version: var value,
                DownloadUrl: var downloadUrl,
                Sha256: var sha256
            }
            || releaseArchitecture != architecture
            || !Version.TryParse(value, out var version)
            || version.Build < 0
            || version.Revision >= 0
            || !string.Equals(release.Version, version.ToString(3), StringComparison.Ordinal)
            || !string.Equals(
                downloadUrl,
                "/releases/BELTAFEN-" + version.ToString(3) + "-macos-" + architecture + ".zip",
                StringComparison.Ordinal)
            || sha256 is not { Length: 64 }
            || !sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Die Versionsfreigabe ist ungültig.");

        // An equal or older release gives null. For example, installed 2.4.0 and catalog 2.4.1
        // return 2.4.1.
        return version > installedVersion ? version : null;
    }

    private static Version GetInstalledVersion()
    {
        var value = AppAssembly.GetName().Version ?? new Version(0, 0, 0);
        return new Version(value.Major, value.Minor, Math.Max(0, value.Build));
    }

    /// <summary>
    /// Missing JSON fields deserialize to null or 0, and every such default fails a check in
    /// CheckAsync.
    /// </summary>
    private sealed record MacRelease(
        [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("architecture")] string Architecture,
        [property: JsonPropertyName("downloadUrl")] string DownloadUrl,
        [property: JsonPropertyName("sha256")] string Sha256,
        [property: JsonPropertyName("sizeBytes")] long SizeBytes);
}
