namespace ALDATO.Data
{
	public static class ListHelper
	{
		public const string C_AcceptedFileExtensions = ".mp3;.mp4;.wav";
		/// <summary>
		/// The mime types that TagLib gives the accepted MP3 and MP4 files.
		/// </summary>
		public const string C_AudioMimeType = "taglib/mp3";
		public const string C_VideoMimeType = "taglib/mp4";
	}

	/// <summary>
	/// Names of the private data blobs kept in the files (ID3v2 PRIV owners, MP4 dash box names).
	/// </summary>
	public static class PrivateFrameIdents
	{
		public const string MeanAppletag = "com.aldato";
		public const string Backup = "ALDATO-Backup";
		public const string AcoustIDResponse = "ALDATO-AcoustID";
		public const string LastfmResponse = "ALDATO-Lastfm";
	}

	public static class WellKnownUIDs
	{
		public const string MB_Release = "MB_Release";
		public const string LastfmId = "LastfmId";
		public const string DiscogsRelease = "DiscogsRelease";
		public const string AcoustID = "AcoustID";
		public const string FullCacheResultId = "FullCacheResultId";
	}

	public static class WellKnownCoverHintTypes
	{
		public const string AmazonID = "AmazonID";
		public const string DiscogsLink = "DiscogsLink";
	}

	/// <summary>
	/// Names of the secure keys that the licence delivers.
	/// </summary>
	public static class SecureKeyTag
	{
		public const string LastfmKeyTag = "LastfmKey";
	}

	public class JobOptions
	{
		/// <summary>
		/// Largest side of every picture that is kept or cached.
		/// </summary>
		public const int C_MaxPictureSize = 600;

		public int MaxPictureSize { get; set; } = 500;
		public int TakeReleases { get; set; } = 4;
		public int TakeCovers { get; set; } = 3;
		public int MaxPicsPerProvider { get; set; } = 2;
	}

	/// <summary>
	/// Values follow the ID3v2 picture types, as TagLib's do.
	/// </summary>
	public enum PictureType
	{
		FrontCover = 3
	}

	public enum ReleaseType
	{
		Album,
		Compilation,
		EP,
		Single,
		Album_Live,
		Album_Studio,
		Compilation_Live,
		Compilation_Studio,
		Album_Compilation,
		Album_Soundtrack,
		Other
	}

	public enum ScoreItem
	{
		ArtistMatches,
		Type,
		Country,
		Date,
		CoverExists,
		CoverSize,
		OriginalTagMatches,
		ImageSource,
		ImageHW,
		ImageRatioDev
	}

	public enum TagMatchQuality
	{
		Eq
	}

	public enum MediaLocationType
	{
		File
	}

	public enum WorkerError
	{
		NoException
	}
}
