using System.Runtime.Serialization;

namespace ALDATO.Worker.MusicBrainz
{
	/// <summary>
	/// A row of the Amazon and Discogs url tables: where the cover of a MusicBrainz release is
	/// found. Partition key mbid, row key rgid (see ProcessWorker's static constructor).
	/// </summary>
	[DataContract]
	public class WrkMBReleaseUrlInfo
	{
		[DataMember]
		public string mbid { get; set; }
		[DataMember]
		public string rgid { get; set; }
		/// <summary>
		/// The MusicBrainz release id.
		/// </summary>
		[DataMember]
		public string gid_release { get; set; }
		[DataMember]
		public string imageurl { get; set; }
		/// <summary>
		/// The product or release page.
		/// </summary>
		[DataMember]
		public string url { get; set; }
	}
}
