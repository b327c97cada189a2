/*
 * Checks resources the app ships with: the FinDS bank directory package, the login profiles, and
 * the secret store backed by the keychain tool. The installer test runs three installs on one
 * temporary folder: the first writes the package, the second finds it intact, and the third
 * follows a one-byte change to the installed zip. The secret store test puts the stub keychain
 * tool first on PATH and points XDG_DATA_HOME at a temporary folder, then restores both and
 * deletes that folder.
 */
using System.IO.Compression;
using Finance.Manager;

namespace IXBAN.Tests.App;

public class BundledDataTests
{
    [Fact]
    public async Task FinDsPackage_IsInstalledOnceFoundAndAChangedByteIsRefused()
    {
        var directory = Directory.CreateTempSubdirectory("ixban-finds-").FullName;
        try
        {
            var installed = await BundledFinDsInstaller.EnsureInstalledAsync(directory);
            Assert.True(installed.InstalledFromApplication);
            Assert.Equal(installed.ActivePath, FinDsDirectoryReader.FindLatest(directory));
            var loaded = await FinDsDirectoryReader.LoadLatestAsync(directory);
            Assert.Equal(installed.DirectoryVersion, loaded.DirectoryVersion);
            Assert.NotEmpty(loaded.Records);

            var again = await BundledFinDsInstaller.EnsureInstalledAsync(directory);
            // A second install keeps the same file and reports that nothing was installed from the
            // application.
            Assert.Equal((installed.ActivePath, false), (again.ActivePath, again.InstalledFromApplication));

            // One changed byte in the installed directory breaks its signed checksum, so the copy
            // no longer counts as installed and the bundled package is written again.
            using (var archive = ZipFile.Open(installed.ActivePath, ZipArchiveMode.Update))
            {
                var entry = archive.GetEntry("finds-directory.json")!;
                byte[] content;
                using (var reader = new MemoryStream())
                {
                    using (var stream = entry.Open()) stream.CopyTo(reader);
                    content = reader.ToArray();
                }

                // Flipping the lowest bit of the middle byte changes the content while keeping its
                // length.
                content[content.Length / 2] ^= 0x01;
                // The entry is replaced by deleting it and creating a new one under the same name
                // that holds the altered bytes.
                entry.Delete();
                using var writer = archive.CreateEntry("finds-directory.json").Open();
                writer.Write(content);
            }

            Assert.True((await BundledFinDsInstaller.EnsureInstalledAsync(directory)).InstalledFromApplication);
            // The package written again is expected to read back the same records as before the
            // change.
            Assert.Equal(loaded.Records, (await FinDsDirectoryReader.LoadLatestAsync(directory)).Records);
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public void LoginProfiles_ResolveToTheGenericProfile()
    {
        // The test expects these inputs to resolve to the generic profile.
        var profile = BundledFinDsLoginProfiles.Load().Resolve("12030000", "BYLADEM1001", "https://fints.example.de/", "Bank");
        Assert.Equal("generic", profile.Id);
    }

    [Fact]
    public void SecretStore_SavesFindsAndDeletesThroughTheKeychainTool()
    {
        var stubs = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(stubs, "stubs", "keychain", "security")))
            stubs = Path.GetDirectoryName(stubs)!;
        var dataHome = Directory.CreateTempSubdirectory("ixban-keychain-").FullName;
        var path = Environment.GetEnvironmentVariable("PATH");
        var previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs", "keychain") + Path.PathSeparator + path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        try
        {
            IAppSecretStore store = new SystemCredentialSecretStore("com.ixban.tests", "IXBAN Test");
            Assert.True(((SystemCredentialSecretStore)store).IsAvailable);
            Assert.Null(store.Load("access-1"));

            // The first value contains a space, a semicolon and a non-ASCII letter. The second
            // save must overwrite it, as the Load check shows.
            store.Save("access-1", "12 345;ä");
            store.Save("access-1", "geänderte PIN");
            Assert.True(store.Contains("access-1"));
            Assert.Equal("geänderte PIN", new string(store.Load("access-1")));

            store.Delete("access-1");
            // Deleting an entry that is already gone must not throw.
            store.Delete("access-1");
            Assert.False(store.Contains("access-1"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
            Directory.Delete(dataHome, recursive: true);
        }
    }
}
