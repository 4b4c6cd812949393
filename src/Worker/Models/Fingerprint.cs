namespace ALDATO.Worker.Fingerprint
{
	/// <summary>
	/// A cache entry type of the project's own fingerprint service; kept out of the cloud cache.
	/// </summary>
	public class FpResultIds
	{
	}
}
