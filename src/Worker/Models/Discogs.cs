using System.Collections.Generic;

namespace ALDATO.Worker.Discogs
{
	/// <summary>
	/// The Discogs API answer (JSON) to /releases/{id}.
	/// </summary>
	public class WrkDiscogsJsonResponse
	{
		public List<Image> Images { get; set; }
	}

	public class Image
	{
		/// <summary>
		/// "primary" or "secondary".
		/// </summary>
		public string Type { get; set; }
		public string Uri { get; set; }
	}
}
