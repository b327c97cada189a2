/*
 * Keeps a saved local password in the platform credential store, under a key that ties the user id
 * to one workspace folder. ForCurrentPlatform picks the store, and the remaining members forward
 * to it with that key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Finance.Manager;

internal sealed class LocalLoginCredentials
{
    private readonly IAppSecretStore _store;
    private readonly string _key;

    public LocalLoginCredentials(WorkspaceInfo workspace, LocalUser user, IAppSecretStore store)
    {
        _store = store;
        _key = BuildKey(workspace, user);
    }

    internal static LocalLoginCredentials? ForCurrentPlatform(WorkspaceInfo workspace, LocalUser user)
    {
        // Without the system's keychain tool no store exists, and callers get null.
        var store = new SystemCredentialSecretStore("com.ixban.desktop.local-login", "Das lokale IXBAN-Passwort");
        return store.IsAvailable ? new LocalLoginCredentials(workspace, user, store) : null;
    }

    internal bool HasSavedPassword => _store.Contains(_key);
    internal void Save(ReadOnlySpan<char> password) => _store.Save(_key, password);
    internal char[]? Load() => _store.Load(_key);
    internal void Delete() => _store.Delete(_key);

    private static string BuildKey(WorkspaceInfo workspace, LocalUser user)
    {
        // Normalizing to a full path without a trailing separator gives relative or slash-ended
        // forms the same key, "{id}/" plus 64 hex characters.
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(workspace.RootPath));
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)));
        return $"{user.Id}/{hash}";
    }
}
