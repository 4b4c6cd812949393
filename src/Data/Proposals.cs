/*
 * Tag and picture proposals: each tag field carries a value and a Use flag, and
 * MediaItemBase.UseProposals copies into the current tag only the fields whose flag is set, and
 * makes the last picture with UsePicture set the current picture. A tag proposal finds its score
 * through a directly linked release.
 */
using System;
using ALDATO.EcoSystem;

namespace ALDATO.Data
{
	public interface ITagProposal : IDataIntfBase
	{
		string Title { get; set; }
		string Artist { get; set; }
		string Album { get; set; }
		string Genre { get; set; }
		string Comments { get; set; }
		string Lyrics { get; set; }
		uint? TrackNum { get; set; }
		uint? TrackCount { get; set; }
		uint? Year { get; set; }
		TimeSpan? Duration { get; set; }
		bool UseTitle { get; set; }
		bool UseArtist { get; set; }
		bool UseAlbum { get; set; }
		bool UseGenre { get; set; }
		bool UseComments { get; set; }
		bool UseLyrics { get; set; }
		bool UseTrackNum { get; set; }
		bool UseTrackCount { get; set; }
		bool UseYear { get; set; }
		InfoSource Source { get; set; }
		string DebugOut { get; set; }
		/// <summary>
		/// Artist, Title and Album formatted as "A-T (B)"; a null part leaves its place empty, as
		/// in "-T ()".
		/// </summary>
		string ArtTitAlb { get; }
		IScoreRelease _ScoreRelease { get; }
	}

	/// <summary>
	/// Tag values proposed by a source; every field is used until the caller clears its flag.
	/// </summary>
	public class TagProposal : DataIntfBase, ITagProposal
	{
		public string Title { get; set; }
		public string Artist { get; set; }
		public string Album { get; set; }
		public string Genre { get; set; }
		public string Comments { get; set; }
		public string Lyrics { get; set; }
		public uint? TrackNum { get; set; }
		public uint? TrackCount { get; set; }
		public uint? Year { get; set; }
		public TimeSpan? Duration { get; set; }
		/// <summary>
		/// With every flag true, a proposal that only sets Title still overwrites Artist and the
		/// other current fields with null in UseProposals, unless the caller clears those flags
		/// first.
		/// </summary>
		public bool UseTitle { get; set; } = true;
		public bool UseArtist { get; set; } = true;
		public bool UseAlbum { get; set; } = true;
		public bool UseGenre { get; set; } = true;
		public bool UseComments { get; set; } = true;
		public bool UseLyrics { get; set; } = true;
		public bool UseTrackNum { get; set; } = true;
		public bool UseTrackCount { get; set; } = true;
		public bool UseYear { get; set; } = true;
		public InfoSource Source { get; set; }
		public string DebugOut { get; set; }

		public string ArtTitAlb
		{
			get { return string.Format("{0}-{1} ({2})", Artist, Title, Album); }
		}

		public IScoreRelease _ScoreRelease
		{
			// Non-recursive, so a release linked only through another object is not found;
			// MediaItemBase._TagOriginal relies on this link to pick the proposal whose release
			// IsOriginal.
			get { return GetDataIntf<IScoreRelease>(); }
		}
	}

	/// <summary>
	/// The editable tag of a media item.
	/// </summary>
	public class TagWriteable : TagProposal
	{
	}

	public interface IPictureProposal : IDataIntfBase
	{
		PictureType Type { get; set; }
		byte[] PictureData { get; set; }
		InfoSource Source { get; set; }
		string Url { get; set; }
		bool UsePicture { get; set; }
		string DebugOut { get; set; }
	}

	public class PictureProposal : DataIntfBase, IPictureProposal
	{
		public PictureProposal()
		{
		}

		public PictureProposal(PictureType type, byte[] pictureData, InfoSource source, string url)
		{
			Type = type;
			PictureData = pictureData;
			Source = source;
			Url = url;
		}

		public PictureType Type { get; set; }
		public byte[] PictureData { get; set; }
		public InfoSource Source { get; set; }
		public string Url { get; set; }
		/// <summary>
		/// True by default, so every new picture proposal replaces the current picture in
		/// UseProposals unless the flag is cleared.
		/// </summary>
		public bool UsePicture { get; set; } = true;
		public string DebugOut { get; set; }
	}

	/// <summary>
	/// The picture of a media item itself.
	/// </summary>
	public class PictureWriteable : PictureProposal
	{
	}
}
