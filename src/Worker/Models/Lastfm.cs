using System;
using System.Collections.Generic;
using System.Globalization;

namespace ALDATO.Worker.Lastfm
{
	/// <summary>
	/// The Last.fm 2.0 answer (XML, root "lfm") to track.getFingerprintMetadata.
	/// </summary>
	public class ResponseFingerprint
	{
		public List<Track> tracks { get; set; }
	}

	/// <summary>
	/// The answer to track.getInfo.
	/// </summary>
	public class ResponseTrack
	{
		public TrackInfo track { get; set; }
	}

	/// <summary>
	/// The answer to album.getInfo.
	/// </summary>
	public class ResponseAlbum
	{
		public AlbumInfo album { get; set; }
	}

	public class Track
	{
		/// <summary>
		/// The attribute "rank" (0..1, higher is better).
		/// </summary>
		public double rank { get; set; }
		public string name { get; set; }
		/// <summary>
		/// Seconds.
		/// </summary>
		public int? duration { get; set; }
		public string mbid { get; set; }
		public string url { get; set; }
		public Artist artist { get; set; }
		public List<Image> images { get; set; }
	}

	public class Artist
	{
		public string name { get; set; }
	}

	/// <summary>
	/// An element "image": its attribute "size" (small, medium, large, extralarge) and its URL text.
	/// </summary>
	public class Image
	{
		public string Size { get; set; }
		public string Value { get; set; }
	}

	public class TrackInfo
	{
		public AlbumInTrackResponse album { get; set; }
	}

	public class AlbumInTrackResponse
	{
		public string title { get; set; }
		public string artist { get; set; }
		public string mbid { get; set; }
		/// <summary>
		/// The attribute "position": the track's number on the album.
		/// </summary>
		public int? position { get; set; }
	}

	public class AlbumInfo
	{
		private static readonly string[] dateFormats = { "d MMM yyyy, HH:mm", "d MMM yyyy", "yyyy-MM-dd", "yyyy" };

		public string id { get; set; }
		/// <summary>
		/// E.g. "    6 Apr 1999, 00:00"; often empty.
		/// </summary>
		public string releasedate { get; set; }
		public List<Track> tracks { get; set; }

		public DateTime? _Date
		{
			get
			{
				DateTime date;
				if (!string.IsNullOrWhiteSpace(releasedate) && DateTime.TryParseExact(releasedate.Trim(), dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date))
					return date;
				return null;
			}
		}
	}
}
