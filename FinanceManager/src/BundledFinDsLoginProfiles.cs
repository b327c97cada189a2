using System.Reflection;
using FinDS.Core;

namespace Finance.Manager;

/// <summary>
/// Loads the bundled FinTS login profiles from an embedded JSON resource.
/// </summary>
internal static class BundledFinDsLoginProfiles
{
	private const string ResourceName = "Finance.Manager.FinDS.LoginProfiles.json";

	/// <summary>
	/// Blocks on the asynchronous loader, so callers on a thread with a synchronization context can
	/// deadlock if the loader resumes on it.
	/// </summary>
	public static FinDsBankLoginProfileCatalog Load()
	{
		using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
			?? throw new InvalidDataException("Der eingebettete FinDS-Zugangsprofilkatalog wurde nicht gefunden.");
		return FinDsBankLoginProfileCatalog.LoadAsync(stream).GetAwaiter().GetResult();
	}
}
