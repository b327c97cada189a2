/*
 * Installs the signed FinDS directory archive embedded in the assembly into a target folder unless
 * that folder already holds a verified archive of the same or a higher version.
 * EnsureInstalledAsync verifies the embedded archive first, then checks each existing candidate in
 * the folder the same way and picks the highest version using the dotted-number comparer.
 * Verification checks the ECDSA signature over the manifest bytes, the manifest's schema and file
 * name, and the SHA-256 of the directory JSON. Installation writes a uniquely named temporary zip,
 * loads it as a check, then moves it onto the final name.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Finance.Manager;

/// <summary>
/// Installs the verified FinDS directory bundled with the application into the
/// given directory unless a newer verified directory is already installed there.
/// </summary>
public static class BundledFinDsInstaller
{
	private const string PackageResource = "Finance.Manager.FinDS.Package";
	private const string PublicKeyResource = "Finance.Manager.FinDS.PublicKey.pem";
	/// <summary>
	/// Case-sensitive camelCase, so manifest keys must be spelled exactly, e.g. "directoryVersion".
	/// </summary>
	private static readonly JsonSerializerOptions ManifestJson = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = false
	};

	public static async Task<BundledFinDsInstallationResult> EnsureInstalledAsync(
		string directoryPath, CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);
		Directory.CreateDirectory(directoryPath);

		var publicKey = Encoding.UTF8.GetString(ReadResource(PublicKeyResource));
		// The raw bytes are kept because InstallAsync writes this exact archive to disk.
		var archiveBytes = ReadResource(PackageResource);
		using var archiveStream = new MemoryStream(archiveBytes);
		// The embedded package is verified before the folder is examined, so a bad embedded
		// package throws even when a newer copy is already installed.
		var bundled = VerifyArchive(archiveStream, publicKey);
		var installed = await FindNewestVerifiedAsync(directoryPath, publicKey, cancellationToken);
		// Equal versions keep the installed file, so the third result value is true only when a
		// new archive was written.
		if (installed is not null &&
			CompareVersions(installed.Manifest.DirectoryVersion, bundled.Manifest.DirectoryVersion) >= 0)
		{
			return new BundledFinDsInstallationResult(
				installed.DirectoryPath, installed.Manifest.DirectoryVersion, false);
		}

		return new BundledFinDsInstallationResult(
			await InstallAsync(directoryPath, bundled, archiveBytes, cancellationToken),
			bundled.Manifest.DirectoryVersion, true);
	}

	internal static VerifiedFinDsPackage VerifyPackage(
		byte[] directoryBytes, byte[] manifestBytes, byte[] signatureBytes, string publicKeyPem)
	{
		using var ecdsa = ECDsa.Create();
		ecdsa.ImportFromPem(publicKeyPem.AsSpan());
		// The signature covers only the manifest; the directory bytes are tied to it through the
		// checksum further down.
		if (!ecdsa.VerifyData(
			manifestBytes, signatureBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
		{
			throw new InvalidDataException("Die Signatur des FinDS-Grundbestands ist ungültig.");
		}

		var manifest = JsonSerializer.Deserialize<BundledFinDsManifest>(manifestBytes, ManifestJson)
			?? throw new InvalidDataException("Das FinDS-Manifest ist ungültig.");
		if (manifest.SchemaVersion != 1 || string.IsNullOrWhiteSpace(manifest.DirectoryVersion))
		{
			throw new InvalidDataException("Das FinDS-Manifest verwendet eine nicht unterstützte Version.");
		}
		// The first test rejects names with directory parts; the second pins the name to the
		// version, e.g. version 3.2 must be named finds-directory-3.2.json.
		if (Path.GetFileName(manifest.FileName) != manifest.FileName
			|| !manifest.FileName.Equals(
				$"finds-directory-{manifest.DirectoryVersion}.json", StringComparison.Ordinal))
		{
			throw new InvalidDataException("Das FinDS-Manifest enthält einen ungültigen Dateinamen.");
		}

		var checksum = Convert.ToHexStringLower(SHA256.HashData(directoryBytes));
		// Lowercasing matches Convert.ToHexStringLower, and FixedTimeEquals returns false when the
		// lengths differ.
		var expected = Encoding.ASCII.GetBytes(manifest.Sha256.ToLowerInvariant());
		if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(checksum), expected))
		{
			throw new InvalidDataException("Die Prüfsumme des FinDS-Grundbestands ist ungültig.");
		}
		return new VerifiedFinDsPackage(manifest, directoryBytes, manifestBytes, signatureBytes);
	}

	private static VerifiedFinDsPackage VerifyArchive(Stream stream, string publicKey)
	{
		using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
		return VerifyPackage(
			ReadArchiveEntry(archive, "finds-directory.json"),
			ReadArchiveEntry(archive, "finds-directory-manifest.json"),
			ReadArchiveEntry(archive, "finds-directory-signature.bin"),
			publicKey);
	}

	private static byte[] ReadArchiveEntry(ZipArchive archive, string name)
	{
		using var entry = archive.GetEntry(name)?.Open()
			?? throw new InvalidDataException($"Das FinDS-Paket enthält {name} nicht.");
		using var copy = new MemoryStream();
		entry.CopyTo(copy);
		return copy.ToArray();
	}

	private static async Task<string> InstallAsync(
		string directoryPath, VerifiedFinDsPackage package, byte[] archiveBytes,
		CancellationToken cancellationToken)
	{
		var target = Path.Combine(directoryPath, Path.ChangeExtension(package.Manifest.FileName, ".zip"));
		// The ".tmp.zip" suffix makes FindNewestVerifiedAsync skip this file.
		var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp.zip";
		try
		{
			await File.WriteAllBytesAsync(temporary, archiveBytes, cancellationToken);
			// The temporary file is loaded as a second check that the version and the record count
			// from the manifest match the actual content.
			var loaded = await FinDsDirectoryReader.LoadAsync(temporary, cancellationToken);
			if (!loaded.DirectoryVersion.Equals(package.Manifest.DirectoryVersion, StringComparison.Ordinal) ||
				loaded.Records.Count != package.Manifest.RecordCount)
			{
				throw new InvalidDataException("FinDS-Manifest und Grundbestand stimmen fachlich nicht überein.");
			}
			// After a successful move the temporary path no longer exists, so the cleanup in
			// finally has nothing to delete.
			File.Move(temporary, target, overwrite: true);
			return target;
		}
		finally
		{
			TryDelete(temporary);
		}
	}

	private static async Task<InstalledFinDsPackage?> FindNewestVerifiedAsync(
		string directoryPath, string publicKeyPem, CancellationToken cancellationToken)
	{
		// Leftover temporary files from an interrupted install also match the wildcard and are
		// excluded by suffix.
		var candidates = Directory.EnumerateFiles(directoryPath, "finds-directory-*.zip")
			.Where(path => !path.EndsWith(".tmp.zip", StringComparison.OrdinalIgnoreCase));
		var verified = new List<InstalledFinDsPackage>();
		foreach (var candidate in candidates)
		{
			try
			{
				await using var stream = File.OpenRead(candidate);
				var package = VerifyArchive(stream, publicKeyPem);
				var expectedName = Path.ChangeExtension(package.Manifest.FileName, ".zip");
				// An archive that verifies but sits under a name other than its manifest's version
				// is ignored.
				if (Path.GetFileName(candidate).Equals(expectedName, StringComparison.Ordinal))
				{
					verified.Add(new InstalledFinDsPackage(candidate, package.Manifest));
				}
			}
			catch (InvalidDataException)
			{
			}
			catch (CryptographicException)
			{
			}
		}
		// FirstOrDefault yields null when no candidate verified, which makes the caller install
		// the bundled package.
		return verified.OrderByDescending(value => value.Manifest.DirectoryVersion,
			FinDsVersionComparer.Instance).FirstOrDefault();
	}

	private static byte[] ReadResource(string name)
	{
		using var resource = typeof(BundledFinDsInstaller).Assembly.GetManifestResourceStream(name)
			?? throw new InvalidDataException($"Die eingebettete FinDS-Ressource {name} fehlt.");
		using var copy = new MemoryStream();
		resource.CopyTo(copy);
		return copy.ToArray();
	}

	private static int CompareVersions(string left, string right) => FinDsVersionComparer.Instance.Compare(left, right);

	private static void TryDelete(string path)
	{
		try
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}
		catch (IOException)
		{
		}
		catch (UnauthorizedAccessException)
		{
		}
	}

	internal sealed record VerifiedFinDsPackage(
		BundledFinDsManifest Manifest, byte[] DirectoryBytes, byte[] ManifestBytes, byte[] SignatureBytes);

	internal sealed record BundledFinDsManifest(
		int SchemaVersion, string DirectoryVersion, string GeneratedAt,
		string FileName, string Sha256, int RecordCount, string KeyId);

	private sealed record InstalledFinDsPackage(string DirectoryPath, BundledFinDsManifest Manifest);

	private sealed class FinDsVersionComparer : IComparer<string>
	{
		public static readonly FinDsVersionComparer Instance = new();

		public int Compare(string? left, string? right)
		{
			if (ReferenceEquals(left, right)) return 0;
			if (left is null) return -1;
			if (right is null) return 1;
			var leftParts = left.Split('.');
			var rightParts = right.Split('.');
			// Missing or non-numeric parts count as 0: "1.10" against "1.9" compares 10 with 9 and
			// is greater, while "2" equals "2.0".
			for (var index = 0; index < Math.Max(leftParts.Length, rightParts.Length); index++)
			{
				var l = index < leftParts.Length && int.TryParse(leftParts[index], out var leftNumber) ? leftNumber : 0;
				var r = index < rightParts.Length && int.TryParse(rightParts[index], out var rightNumber) ? rightNumber : 0;
				var result = l.CompareTo(r);
				if (result != 0) return result;
			}
			return 0;
		}
	}
}
