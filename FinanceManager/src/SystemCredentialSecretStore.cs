using System.Diagnostics;
using System.Text;

namespace Finance.Manager;

/// <summary>
/// Stores secrets such as a bank PIN or the local password outside the workspace.
/// </summary>
public interface IAppSecretStore
{
    bool Contains(string key);
    void Save(string key, ReadOnlySpan<char> secret);
    char[]? Load(string key);
    void Delete(string key);
}

/// <summary>
/// Keeps secrets as generic passwords in the macOS keychain through the system's `security` tool;
/// each entry is stored under the service name with the key as its account. Available wherever a
/// `security` command is found on PATH.
/// </summary>
public sealed class SystemCredentialSecretStore : IAppSecretStore
{
    // Exit code of `security` for an item that is not in the keychain.
    private const int ItemNotFound = 44;
    private readonly string _service;
    private readonly string _label;
    private readonly string? _toolPath;

    public SystemCredentialSecretStore()
        : this("com.ixban.desktop.banking", "IXBAN Online-Banking-PIN")
    {
    }

    public SystemCredentialSecretStore(string service, string label)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(service);
        _service = service;
        _label = label;
        _toolPath = FindTool();
    }

    public bool IsAvailable => _toolPath is not null;

    public bool Contains(string key)
        => Run("find-generic-password", key, null, out _) == 0;

    public void Save(string key, ReadOnlySpan<char> secret)
    {
        // -U replaces an entry saved earlier under the same key.
        var exitCode = Run("add-generic-password", key, secret.ToString(), out var error);
        if (exitCode != 0)
            throw new InvalidOperationException("Der Eintrag konnte nicht im Schlüsselbund gespeichert werden: " + error);
    }

    public char[]? Load(string key)
    {
        var exitCode = Run("find-generic-password", key, null, out var output, printSecret: true);
        if (exitCode == ItemNotFound)
            return null;
        if (exitCode != 0)
            throw new InvalidOperationException("Der Schlüsselbund konnte nicht gelesen werden: " + output);
        // The tool ends the printed password with a single newline.
        return output.EndsWith('\n') ? output[..^1].ToCharArray() : output.ToCharArray();
    }

    public void Delete(string key)
    {
        var exitCode = Run("delete-generic-password", key, null, out var error);
        if (exitCode != 0 && exitCode != ItemNotFound)
            throw new InvalidOperationException("Der Eintrag konnte nicht aus dem Schlüsselbund entfernt werden: " + error);
    }

    /// <summary>
    /// Returns the tool's exit code; output holds standard output for a printed secret and
    /// standard error otherwise.
    /// </summary>
    private int Run(string command, string key, string? secret, out string output, bool printSecret = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        if (_toolPath is null)
            throw new InvalidOperationException("Auf diesem System ist kein Schlüsselbund verfügbar.");

        var start = new ProcessStartInfo(_toolPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        start.ArgumentList.Add(command);
        if (secret is not null)
            start.ArgumentList.Add("-U");
        start.ArgumentList.Add("-a");
        start.ArgumentList.Add(key);
        start.ArgumentList.Add("-s");
        start.ArgumentList.Add(_service);
        if (secret is not null)
        {
            start.ArgumentList.Add("-l");
            start.ArgumentList.Add(_label);
            start.ArgumentList.Add("-w");
            start.ArgumentList.Add(secret);
        }
        else if (printSecret)
        {
            start.ArgumentList.Add("-w");
        }

        using var process = Process.Start(start)
            ?? throw new InvalidOperationException("Der Schlüsselbund konnte nicht gestartet werden.");
        var standardError = process.StandardError.ReadToEndAsync();
        var standardOutput = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        output = printSecret && process.ExitCode == 0 ? standardOutput : standardError.Result.Trim();
        return process.ExitCode;
    }

    private static string? FindTool()
    {
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(directory, "security");
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }
}
