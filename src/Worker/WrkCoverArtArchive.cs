/*
 * Adds front-cover picture proposals from the Cover Art Archive for MusicBrainz releases already
 * proposed on a media item. ProcessIntern collects release ids from the item's tag proposals and
 * orders them by release score, highest first. It then drops repeated ids and keeps at most
 * MaxPicsPerProvider of them. For each release it builds the image URL and calls
 * CreatePictureProposal, which downloads through the base GetImage and attaches any result to the
 * item.
 */
using System;
using ALDATO.Data;
using ALDATO.EcoSystem;
using Logging;
using Ixrolia.REST;
using System.Linq;
using ToolBox;

namespace ALDATO.Worker
{
	[WorkerAttribute(sGuid)]
	[CacheLocal(CacheType_ImageLinks, 60)]
	[CacheAzure(CacheType_ImageLinks, 60)]
	public class WrkCoverArtArchive : WrkBase, IWorkerCoverArt
	{
		public const string sGuid = "{ED67478A-BACA-4FBB-B26E-F138678264FB}";
		public static Guid ID
		{
			get { return new Guid(sGuid); }
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="processWorker"></param>
		public WrkCoverArtArchive(IProcessWorker processWorker)
			: base(processWorker) { }

		public const string CacheType_ImageLinks = "WrkCoverArtArchive_ImageLinks";

		#region Throttle
		static WrkCoverArtArchive()
		{
			throttle = new Throttle(2, 4, "IoThrottle", -1, 0.05);

		}

		protected override void Init()
		{
		}

		public static Throttle throttle { get; private set; }
		#endregion

		protected override ProceedingResult ProcessIntern(IJob job, IMediaItem mediaItem)
		{
			// A tag proposal can carry several release ids; each pair keeps its proposal so the
			// picture can link back to it.
			var releases =
				from tagProposal in mediaItem.GetDataIntfs<ITagProposal>()
				from release in tagProposal.GetUIDIntfs(WellKnownUIDs.MB_Release)
				select new { tagProposal, releaseId = release.Value };
			var releaseOrdered = releases.OrderByDescending(e => e.tagProposal._ScoreRelease.ScoreValue);
			// Dedupe runs after sorting, so the best-scored entry wins: ids scored 80 and 60 keep
			// only the 80. Take applies after dedupe.
			var releaseOrderedList = releaseOrdered.DistinctBy(e => e.releaseId).Take(job.Options.MaxPicsPerProvider).ToList();
			// With no releases the item is left unchanged and the result is still Ok.
			if (!releaseOrderedList.IsNotNullOrEmpty())
				return ProceedingResult.Ok;

			// Return values are discarded, because CreatePictureProposal already adds the proposal
			// to the item. Errors handed to the second delegate are only logged.
			releaseOrderedList.ForEach(release =>
				{
					string imageUrl = GetImageUrlByRelease(release.releaseId);
					PictureProposal pictureProposal = CreatePictureProposal(job, mediaItem, imageUrl, release.tagProposal);
				}, ex =>
				{
					Log<WrkCoverArtArchive>.LogError(ex.GetCompleteMessage(true));
				});
			return ProceedingResult.Ok;
		}

		public static string GetImageUrlByRelease(string release)
		{
			// The release id is inserted into the fixed front-250 image path.
			return string.Format("http://coverartarchive.org/release/{0}/front-250", release);
		}

		protected PictureProposal CreatePictureProposal(IJob job, IMediaItem mediaItem, string imageUrl, ITagProposal tagProposal)
		{
			if (string.IsNullOrEmpty(imageUrl))
				return null;

			// catchException keeps its default of true, so a failed download yields null instead
			// of an exception.
			var imageBytes = GetImage<WrkCoverArtArchive>(job, processWorker, mediaItem, imageUrl, InfoSource.CoverArtArchive);

			if (imageBytes == null)
				return null;

			var pictureProposal = new PictureProposal(PictureType.FrontCover, imageBytes,
				InfoSource.CoverArtArchive, imageUrl) { DebugOut = CacheType_ImageLinks};

			// Records where the image came from next to the tag proposal it belongs to.
			pictureProposal.AddDataIntf(new WebLink(InfoSource.CoverArtArchive, imageUrl, true, true));
			pictureProposal.AddDataIntf(tagProposal);
			mediaItem.AddDataIntf(pictureProposal);
			Log<WrkCoverArtArchive>.LogInfo("Reading '{0}', found album cover image size {1}k", mediaItem.DebugDisplayName, imageBytes.Length / 1024);
			return (pictureProposal);
		}
	}
}
