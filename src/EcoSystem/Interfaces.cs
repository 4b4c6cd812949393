using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using ALDATO.Data;
using ALDATO.Worker;
using Ixrolia.REST.Http;
using ToolBox;

namespace ALDATO.EcoSystem
{
	/// <summary>
	/// What the workers and the proceeding use of the engine.
	/// </summary>
	public interface IProcessWorker
	{
		UserAgentInfo UserAgent();
		IBinaryCache Cache { get; }
		Dictionary<string, string> SecureKeys { get; }
		bool UseFullCache { get; }
		TraceSwitch Tracelevel { get; }
		IBaseWorker GetWorkerIntf(Guid workerID, bool errorIfNotFound = true);
	}

	public interface IJob
	{
		IEnumerable<IMediaItem> MediaItems { get; }
		JobOptions Options { get; }
		JobProgress JobProgress { get; }
		CancellationToken CancellationToken { get; }
		void Cancel();
		void LimitMediaItems(int count);
	}

	public interface IMediaItem : IDataIntfBase
	{
		string DebugDisplayName { get; }
		ITagProposal _TagOriginal { get; }
		ProcessState State { get; set; }
		void AddExceptionError(Exception exception);
		void DeleteDataIntfs(bool all);
		byte[] LoadPrivateData(string ident, object tagLibFile = null);
		bool SavePrivateData(string ident, byte[] data, object tagLibFile = null);
		void StoreDebugInfo(string name, string extension, string content, string subFolder = null);
		IAlbumItem CreateAlbumItem();
	}

	/// <summary>
	/// The tracks of one album, worked on together once their own items are done.
	/// </summary>
	public interface IAlbumItem : IMediaItem
	{
		IEnumerable<IMediaItem> AlbumTracks { get; }
		int ChecksLeft { get; }
		void PrepareTag();
	}

	/// <summary>
	/// A way of taking one media item through the workers.
	/// </summary>
	public interface IProceeding
	{
		void WorkWithMediaItem(IJob job, IMediaItem mediaItem);
	}

	public enum ProcessState
	{
		None,
		Queued,
		Processing,
		Success,
		Failed
	}

	public enum ProceedingResult
	{
		Ok,
		Success,
		Completed,
		Done,
		Ready,
		CurrentFullSuccess,
		MissingData,
		PreviousFullFailure,
		CurrentRescheduleJobWithTimeout,
		ErrorRetry,
		Error
	}

	/// <summary>
	/// Where data comes from. The lower-case names are the scorer's; those that name a source the
	/// workers already name are aliases of it.
	/// </summary>
	public enum InfoSource
	{
		File,
		WEB,
		FileTag,
		FolderAlbum,
		FolderArtist,
		Local,
		AcousticId,
		Lastfm,
		Amazon,
		DiscogsArtistSite,
		CoverArtArchive,
		BingSearch,
		WebSearchGoogleImage,
		WebSearchiTunesImage,
		Wikipedia,
		DmcBrowserAlbumInfo,
		TheAudioDB,
		musicbrainz,
		fanarttv,
		slotify,
		deezer,
		lidarr,
		embedded = File,
		lastfm = Lastfm,
		discogs = DiscogsArtistSite,
		itunes = WebSearchiTunesImage,
		coverartarchive = CoverArtArchive,
		wikipedia = Wikipedia
	}

	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public class WorkerAttribute : Attribute
	{
		public WorkerAttribute(string id)
		{
			ID = new Guid(id);
		}

		public Guid ID { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public class ProceedingAttribute : Attribute
	{
		public ProceedingAttribute(string id)
		{
			ID = new Guid(id);
		}

		public Guid ID { get; private set; }
	}

	/// <summary>
	/// A cache type that a class keeps in the local cache, and for how many days.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public class CacheLocalAttribute : CacheValidationAttribute
	{
		public CacheLocalAttribute() { }
		public CacheLocalAttribute(string cacheType, int validDays) : base(cacheType, validDays) { }
	}

	/// <summary>
	/// A cache type that a class keeps in the cloud cache, and for how many days.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public class CacheAzureAttribute : CacheValidationAttribute
	{
		public CacheAzureAttribute(string cacheType, int validDays) : base(cacheType, validDays) { }
	}

	/// <summary>
	/// The service state that ServerStatus.xml in the maintenance container holds.
	/// </summary>
	public class ServerStatusConfig
	{
		public ServerStatus.State State { get; set; }
		public Version MinAppVersion { get; set; }
	}
}
