namespace Jalvovio.ShopService {
	/// <summary>
	/// Installs and removes the long-running server service as its own program: one in SYSTEM's
	/// name with its own folders. Both leave everything as it was when something fails.
	/// </summary>
	internal static partial class Setup {
	}
}
