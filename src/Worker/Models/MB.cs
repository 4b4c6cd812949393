using System.Collections.Generic;

namespace ALDATO.Worker.MB
{
	/// <summary>
	/// The MusicBrainz WS/2 answer (XML, root "metadata") to a release lookup with url-rels.
	/// </summary>
	public class MBResponseRelease
	{
		public MBRelease release { get; set; }
	}

	public class MBRelease
	{
		public string title { get; set; }
		public string asin { get; set; }
		/// <summary>
		/// The element "relation-list" (target-type url).
		/// </summary>
		public MBRelationList relation_list { get; set; }
	}

	public class MBRelationList
	{
		public List<MBRelation> relations { get; set; }
	}

	public class MBRelation
	{
		/// <summary>
		/// E.g. "amazon asin" or "discogs".
		/// </summary>
		public string type { get; set; }
		public string target { get; set; }
	}
}
