using System;
using System.Collections.Generic;
using System.Linq;
using ALDATO.Data;
using ALDATO.EcoSystem;
using Logging;
using Ixrolia.REST.Http;
using ToolBox;

namespace ALDATO.Worker
{
	/// <summary>
	/// The process workers base class
	/// </summary>
	[CacheLocal]
	public abstract class WrkBase : IBaseWorker
	{
		#region protected members

		protected IProcessWorker processWorker;
		/// <summary>
		/// Shared by every worker instance; each constructor overwrites it with its own process
		/// worker's user agent, so the last one constructed wins.
		/// </summary>
		public static UserAgentInfo UserAgent;
		#endregion

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="processWorker"></param>
		public WrkBase(IProcessWorker processWorker)
		{
			this.processWorker = processWorker;
			UserAgent = processWorker.UserAgent();
			if (processWorker is ProcessWorker)
				SO = ((ProcessWorker)processWorker).SO;
		}

		/// <summary>
		/// Runs before any constructor, so UserAgent holds the default with the complaint address
		/// even if no worker has been built yet.
		/// </summary>
		static WrkBase()
		{
			UserAgent = UserAgentInfo.Default;
			UserAgent.From = ProcessWorker.IxroliaComplainEMailAddress;
		}

		/// <summary>
		/// Every image source gets its own downloaded-image cache type, each kept for 365 days.
		/// </summary>
		public static IEnumerable<KeyValuePair<string, TimeSpan>> RegisterLocalCacheTypes()
		{
			var imageCacheTypes = GetImageCacheTypes();
			return imageCacheTypes.Select(e => new KeyValuePair<string, TimeSpan>(e, TimeSpan.FromDays(365)));
		}

		public static IEnumerable<InfoSource> GetImageSources()
		{
			yield return InfoSource.WEB;
			yield return InfoSource.FileTag;
			yield return InfoSource.FolderAlbum;
			yield return InfoSource.FolderArtist;
			yield return InfoSource.DiscogsArtistSite;
			yield return InfoSource.BingSearch;
			yield return InfoSource.Wikipedia;
			yield return InfoSource.Local;
			yield return InfoSource.CoverArtArchive;
			yield return InfoSource.DmcBrowserAlbumInfo;
			yield return InfoSource.TheAudioDB;
		}

		public static IEnumerable<string> GetImageCacheTypes()
		{
			return GetImageSources().Select(GetImageCacheType);
		}


		#region Protected Members
		/// <summary>
		/// Saved reference to storageobjects
		/// </summary>
		protected StorageObjects SO { get; set; }

		/// <summary>
		/// Set only after Init returns, so an Init that throws is retried on the next Process call.
		/// </summary>
		protected bool inited;

		protected void CheckInit()
		{
			if (inited)
				return;
			Init();

			inited = true;
		}

		protected abstract void Init();

		#endregion


		#region IBaseWorker impl
		/// <summary>
		/// Process a media item
		/// </summary>
		/// <param name="job">infos about the job</param>
		/// <param name="mediaItem">the media item to process, in => out</param>
		/// <returns></returns>
		public ProceedingResult Process(IJob job, IMediaItem mediaItem)
		{
			try
			{
				// Locking on the runtime type lets all instances of one worker class share a
				// single Init guard while different worker classes do not block each other.
				lock (GetType())
				{
					CheckInit();
				}

				// Album items take the album path; everything else goes to ProcessIntern.
				var ret = (mediaItem is IAlbumItem)
					? ProcessInternAlbum(job, mediaItem as IAlbumItem)
					: ProcessIntern(job, mediaItem);
				return ret;
			}
			catch (Exception ex)
			{
				// A cancellation is logged and returned as Error but is not recorded on the media
				// item.
				if (!(ex is OperationCanceledException))
					mediaItem.AddExceptionError(ex);
				Log<WrkBase>.LogError(ex.GetCompleteMessage(true));
				return ProceedingResult.Error;
			}
		}

		/// <summary>
		/// Process the job
		/// </summary>
		/// <param name="job">infos about the job</param>
		/// <param name="mediaItem">the media item to process, in => out</param>
		/// <returns>the proceeding result</returns>
		protected abstract ProceedingResult ProcessIntern(IJob job, IMediaItem mediaItem);

		/// <summary>
		/// Process an album/file
		/// </summary>
		/// <param name="job">infos about the job</param>
		/// <param name="albumItem">the media album item to process, in => out</param>
		/// <returns>the proceeding result</returns>
		protected virtual ProceedingResult ProcessInternAlbum(IJob job, IAlbumItem albumItem)
		{
			return ProceedingResult.Ok;
		}

		/// <summary>
		/// Do postprocessing after all jobs pass this stage
		/// </summary>
		/// <param name="job">infos about the job</param>
		/// <param name="mediaItem">the media item to process, in => out</param>
		/// <returns>the proceeding result</returns>
		public ProceedingResult PostProcess(IJob job, IMediaItem mediaItem)
		{
			try
			{
				return PostProcessIntern(job, mediaItem);
			}
			catch (Exception ex)
			{
				mediaItem.AddExceptionError(ex);
				Log<WrkBase>.LogError(ex.GetCompleteMessage(true));
				return ProceedingResult.Error;
			}
		}

		/// <summary>
		/// Do postprocessing after all jobs pass this stage
		/// </summary>
		/// <param name="job">infos about the job</param>
		/// <param name="mediaItem">the media item to process, in => out</param>
		/// <returns>the proceeding result</returns>
		protected virtual ProceedingResult PostProcessIntern(IJob job, IMediaItem mediaItem)
		{
			return ProceedingResult.Ok;
		}

		#endregion

		public static string GetImageCacheType(InfoSource infoSource)
		{
			// Example: InfoSource.BingSearch gives "BingSearch_DownloadedImage".
			return Enum.GetName(typeof(InfoSource), infoSource) + "_DownloadedImage";
		}

		/// <summary>
		/// Images are resized twice: to the fixed C_MaxPictureSize before caching, so one cached
		/// entry serves every job, then to the job's own MaxPictureSize on the way out.
		/// </summary>
		public static byte[] GetImage<T>(IJob job, IProcessWorker processWorker,
			IMediaItem mediaItem, string url, InfoSource infoSource,
			Func<string, System.Threading.CancellationToken, byte[]> downloadImageFunc = null,
			bool catchException = true) where T : class
		{
			try
			{
				byte[] ret = null;
				// Without a cache every call downloads; a cache hit skips download and the first
				// resize.
				if (processWorker.Cache == null || !processWorker.Cache.Get(GetImageCacheType(infoSource), url, out ret))
				{
					if (downloadImageFunc != null)
					{
						ret = downloadImageFunc(url, job.CancellationToken);
						ret = ImageWorker.ImageWorker.Resize(ret, JobOptions.C_MaxPictureSize, job.CancellationToken);
					}
					else
						ret = ImageWorker.ImageWorker.Resize(url, JobOptions.C_MaxPictureSize, job.CancellationToken);
					// A null result from download is also cached, so a failed url is not retried
					// while the entry lives.
					if (processWorker.Cache != null)
					{
						processWorker.Cache.Add(GetImageCacheType(infoSource), url, ret);
						Log<T>.LogInfo("Image for key {0} added to cache image cache via discogs web url {1}", typeof(T).Name, url);
					}
				}
				else
					Log<T>.LogInfo("Image for key {0} retrieved from image cache via discogs web url {1}", typeof(T).Name, url);
				if (ret == null)
					Log<T>.LogWarning("Could not download from url {0} for mediaitem {1}", url, mediaItem.DebugDisplayName);
				else
					ret = ImageWorker.ImageWorker.Resize(ret, job.Options.MaxPictureSize, default(System.Threading.CancellationToken));
				return ret;
			}
			catch (Exception ex)
			{
				Log<T>.LogError("Could not download pic " + ex.GetCompleteMessage(false));
				// With catchException false the caller sees the download error instead of a null.
				if (!catchException)
					throw;
				return null;
			}
		}
	}
}
