using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALDATO.Data;
using ALDATO.EcoSystem;
using Logging;

namespace ALDATO.Worker
{
	/// <summary>
	/// Takes a media item (or an album item) through the registered workers: recognition, scoring
	/// of the releases, the MusicBrainz release lookup, the cover workers, then pairs each picture
	/// with its tag proposal into a result, scores again and post-processes.
	/// </summary>
	[Proceeding(sGuid)]
	public class WrkProcessMediaFiles : IProceeding
	{
		public const string sGuid = "{E8A975E0-092C-4D5C-A974-B62BF9533C2C}";
		public static Guid ID
		{
			get { return new Guid(sGuid); }
		}

		static readonly Guid[] recognitionWorkers = { WrkAcoustID.ID, WrkLastfm.ID };
		static readonly Guid[] coverWorkers =
		{
			WrkCoverArtArchive.ID, WrkAmazonImageFromWebApi.ID, WrkAmazonImageFromAzureTable.ID,
			WrkDiscogsImageFromWebApi.ID, WrkDiscogsImageFromAzureTable.ID,
			WrkBingSearchImage.ID, WrkGoogleSearchImage.ID, WrkiTunesSearchImage.ID
		};

		readonly IProcessWorker processWorker;

		public WrkProcessMediaFiles(IProcessWorker processWorker)
		{
			this.processWorker = processWorker;
		}

		/// <summary>
		/// A cancelled job stops between two workers: the item keeps what it has, ends Failed and
		/// is not counted as done. Otherwise the item ends Failed when it carries errors and got no
		/// result, else Success, and is counted as done.
		/// </summary>
		public void WorkWithMediaItem(IJob job, IMediaItem mediaItem)
		{
			var used = new List<IBaseWorker>();
			try
			{
				mediaItem.State = ProcessState.Processing;
				Run(job, mediaItem, used, recognitionWorkers);
				Run(job, mediaItem, used, WrkScorer.ID);
				Run(job, mediaItem, used, WrkMBRelease.ID);
				Run(job, mediaItem, used, coverWorkers);
				job.CancellationToken.ThrowIfCancellationRequested();
				AddResults(mediaItem);
				Run(job, mediaItem, used, WrkScorer.ID);
				foreach (IBaseWorker worker in used.Distinct())
				{
					job.CancellationToken.ThrowIfCancellationRequested();
					worker.PostProcess(job, mediaItem);
				}

				bool failed = mediaItem.GetDataIntfs<IError>().Any() && !mediaItem.GetDataIntfs<IResult>().Any();
				mediaItem.State = failed ? ProcessState.Failed : ProcessState.Success;
				job.JobProgress.ItemDone();
			}
			catch (OperationCanceledException)
			{
				Log<WrkProcessMediaFiles>.LogWarning("Job cancelled while processing {0}", mediaItem.DebugDisplayName);
				mediaItem.State = ProcessState.Failed;
			}
			catch (Exception ex)
			{
				mediaItem.AddExceptionError(ex);
				mediaItem.State = ProcessState.Failed;
				job.JobProgress.ItemDone();
			}
		}

		void Run(IJob job, IMediaItem mediaItem, List<IBaseWorker> used, params Guid[] workerIds)
		{
			foreach (Guid id in workerIds)
			{
				IBaseWorker worker = processWorker.GetWorkerIntf(id, false);
				if (worker == null)
					continue;
				job.CancellationToken.ThrowIfCancellationRequested();
				ProceedingResult result = worker.Process(job, mediaItem);
				Log<WrkProcessMediaFiles>.LogVerbose("{0}: {1} -> {2}", mediaItem.DebugDisplayName, worker.GetType().Name, result);
				used.Add(worker);
			}
		}

		/// <summary>
		/// Makes a result of each picture proposal with data that is linked to a tag proposal and
		/// is in no result yet. Its score result has the release facts of the tag proposal's score
		/// release and the picture's facts (see FillImageFacts).
		/// </summary>
		static void AddResults(IMediaItem mediaItem)
		{
			var paired = new HashSet<IPictureProposal>(mediaItem.GetDataIntfs<IResult>().Select(e => e._PictureProposal).Where(e => e != null));
			foreach (IPictureProposal picture in mediaItem.GetDataIntfs<IPictureProposal>())
			{
				ITagProposal tagProposal = picture.GetDataIntf<ITagProposal>();
				if (tagProposal == null || picture.PictureData == null || paired.Contains(picture))
					continue;

				var scoreResult = new ScoreResult() { ImageSource = picture.Source };
				IScoreRelease scoreRelease = tagProposal._ScoreRelease;
				if (scoreRelease != null)
				{
					scoreResult.IsOriginal = scoreRelease.IsOriginal;
					scoreResult.IsArtistSame = scoreRelease.IsArtistSame;
					scoreResult.Type = scoreRelease.Type;
					scoreResult.Country = scoreRelease.Country;
					scoreResult.Date = scoreRelease.Date;
					scoreResult.OriginalTagMatches = scoreRelease.OriginalTagMatches;
				}
				FillImageFacts(scoreResult, picture.PictureData);

				var result = new Result();
				result.AddDataIntf(tagProposal);
				result.AddDataIntf(picture);
				result.AddDataIntf(scoreResult);
				mediaItem.AddDataIntf(result);
				mediaItem.AddDataIntf(scoreResult);
			}
		}

		/// <summary>
		/// ImageSize: the longer side in pixels; ImageHW: the shorter side in pixels; ImageRatioDev:
		/// |width / height − 1|. All stay null when the data is no readable image.
		/// </summary>
		static void FillImageFacts(ScoreResult scoreResult, byte[] pictureData)
		{
			try
			{
				using (var stream = new MemoryStream(pictureData))
				using (var image = System.Drawing.Image.FromStream(stream))
				{
					scoreResult.ImageSize = Math.Max(image.Width, image.Height);
					scoreResult.ImageHW = Math.Min(image.Width, image.Height);
					scoreResult.ImageRatioDev = Math.Abs((double)image.Width / image.Height - 1);
				}
			}
			catch (ArgumentException ex)
			{
				Log<WrkProcessMediaFiles>.LogWarning("Picture is no readable image: {0}", ex.Message);
			}
		}
	}
}
