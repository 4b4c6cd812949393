using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALDATO.Data;

namespace ALDATO.EcoSystem
{
	/// <summary>
	/// The tracks of one folder that share an album tag. The first track of a run that asks for
	/// its album item creates it; the others join it and get null.
	/// </summary>
	public class AlbumItem : MediaItemBase, IAlbumItem
	{
		private static readonly Dictionary<string, AlbumItem> albums = new Dictionary<string, AlbumItem>();
		private readonly List<IMediaItem> tracks = new List<IMediaItem>();
		private readonly string key;

		private AlbumItem(string key)
		{
			this.key = key;
		}

		internal static IAlbumItem Create(IMediaItem track)
		{
			var tag = track._TagOriginal;
			if (tag == null || string.IsNullOrEmpty(tag.Album))
				return null;
			var file = track as IMediaFile;
			string key = (file != null ? Path.GetDirectoryName(file.FilePath) : null) + "@" + tag.Album;
			lock (albums)
			{
				AlbumItem album;
				if (albums.TryGetValue(key, out album) && !album.tracks.Contains(track)
					&& !(file != null && album.tracks.OfType<IMediaFile>().Any(t => t.FilePath == file.FilePath)))
				{
					album.tracks.Add(track);
					return null;
				}
				album = new AlbumItem(key);
				album.tracks.Add(track);
				albums[key] = album;
				return album;
			}
		}

		public IEnumerable<IMediaItem> AlbumTracks
		{
			get { lock (albums) { return tracks.ToArray(); } }
		}

		private IEnumerable<IUID> TrackUIDs()
		{
			return AlbumTracks.SelectMany(t => t.GetUIDIntfs(WellKnownUIDs.MB_Release).Concat(t.GetUIDIntfs(WellKnownUIDs.LastfmId)));
		}

		/// <summary>
		/// The release and Last.fm ids that the tracks found and the album has yet to check.
		/// </summary>
		public int ChecksLeft
		{
			get { return TrackUIDs().Distinct().Count(); }
		}

		/// <summary>
		/// Makes the album's own tag from its tracks' tags and fixes on the album the ids that at
		/// least half of the tracks carry.
		/// </summary>
		public void PrepareTag()
		{
			var trackTags = AlbumTracks.Select(t => t._TagOriginal).Where(t => t != null).ToArray();
			var tag = new TagProposal()
			{
				Album = trackTags.Select(t => t.Album).FirstOrDefault(),
				Artist = MostCommon(trackTags.Select(t => t.Artist)),
				Genre = MostCommon(trackTags.Select(t => t.Genre)),
				Year = trackTags.Select(t => t.Year).Where(y => y.GetValueOrDefault() > 0).OrderBy(y => y).FirstOrDefault(),
				TrackCount = (uint)trackTags.Length,
				Source = InfoSource.File
			};
			tag.AddDataIntf(new ScoreRelease() { IsOriginal = true });
			AddDataIntf(tag);

			int trackCount = AlbumTracks.Count();
			foreach (var uids in TrackUIDs().GroupBy(u => u))
			{
				if (uids.Count() * 2 >= trackCount)
					AddDataIntf(uids.First());
			}
		}

		private static string MostCommon(IEnumerable<string> values)
		{
			return values.Where(v => !string.IsNullOrEmpty(v)).GroupBy(v => v).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
		}

		public override string DebugDisplayName
		{
			get { return "Album " + key; }
		}

		public override MediaLocationType LocationType
		{
			get { return MediaLocationType.File; }
		}

		public override string UniqueIdentifier
		{
			get { return key; }
		}

		public override bool CanStorePrivateData
		{
			get { return false; }
		}

		public override void ReadMediaInfos()
		{
			foreach (var track in AlbumTracks.OfType<MediaItemBase>())
				track.ReadMediaInfos();
		}

		/// <summary>
		/// An album proposes its cover: the picture proposals go to every track.
		/// </summary>
		public override void SaveProposals(IEnumerable<IDataIntfBase> proposals)
		{
			var pictures = proposals.OfType<IPictureProposal>().Cast<IDataIntfBase>().ToArray();
			foreach (var track in AlbumTracks.OfType<MediaItemBase>())
				track.SaveProposals(pictures);
		}

		/// <summary>
		/// An album has no medium of its own to keep private data in.
		/// </summary>
		public override bool SavePrivateDatas(IEnumerable<KeyValuePair<string, byte[]>> frameDatas, object tagLibFile = null)
		{
			return false;
		}

		public override IDictionary<string, byte[]> LoadPrivateDatas(IEnumerable<string> idents, object tagLibFile = null)
		{
			return idents.ToDictionary(i => i, i => (byte[])null);
		}

		public override void DeletePicture()
		{
			foreach (var track in AlbumTracks.OfType<MediaItemBase>())
				track.DeletePicture();
		}

		public override void DeleteAllTagInformation()
		{
			foreach (var track in AlbumTracks.OfType<MediaItemBase>())
				track.DeleteAllTagInformation();
		}
	}
}
