using System.Collections.Generic;

namespace ALDATO.Worker.iTunes
{
	/// <summary>
	/// The iTunes search answer (JSON).
	/// </summary>
	public class SearchResponse
	{
		public List<Result> Results { get; set; }
	}

	public class Result
	{
		public string artworkUrl100 { get; set; }
	}
}
