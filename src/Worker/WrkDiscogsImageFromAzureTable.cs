/*
 * Discogs image worker whose lookups go through a WrkAzureTableBase helper built over the Discogs
 * URL info table. Init runs once under the base's type lock and builds that helper with the
 * inherited CreatePictureProposal and this table-query cache type. Item and album processing both
 * delegate to the helper; the album path passes DiscogsArtistSite as the source.
 */
using System;
using ALDATO.Data;
using ALDATO.EcoSystem;
using Logging;
using Microsoft.WindowsAzure.Storage.Table;

namespace ALDATO.Worker
{
	[CacheLocal(CacheType_TableQuery, 45)]
	[CacheAzure(CacheType_TableQuery, 45)]
	[WorkerAttribute(sGuid)]
	public class WrkDiscogsImageFromAzureTable : WrkDiscogsImageBase
	{
		public const string sGuid = "{8D080766-FBC4-42A1-A2CF-0A725940DDEE}";
		public static Guid ID
		{
			get { return new Guid(sGuid); }
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="processWorker"></param>
		public WrkDiscogsImageFromAzureTable(IProcessWorker processWorker) : base(processWorker) { }

		protected override void Init()
		{
			// SO is set by the base constructor only when processWorker is a ProcessWorker;
			// otherwise it is null.
			_wrkAzureTableDiscogsImageBase = new WrkAzureTableBase<WrkDiscogsImageFromAzureTable>(() => SO.Table_DiscogsUrlInfo(true), CreatePictureProposal, CacheType_TableQuery);
		}

		protected override ProceedingResult ProcessIntern(IJob job, IMediaItem mediaItem)
		{
			return _wrkAzureTableDiscogsImageBase.Process(job, mediaItem, processWorker);
		}

		protected override ProceedingResult ProcessInternAlbum(IJob job, IAlbumItem albumItem)
		{
			return _wrkAzureTableDiscogsImageBase.ProcessAlbum(job, albumItem, processWorker, InfoSource.DiscogsArtistSite);
		}

		public const string CacheType_TableQuery = "WrkDiscogsImageFromAzureTable_TableQuery";
		/// <summary>
		/// Null until Init runs; the base Process calls CheckInit before any ProcessIntern.
		/// </summary>
		WrkAzureTableBase<WrkDiscogsImageFromAzureTable> _wrkAzureTableDiscogsImageBase;
	}
}
