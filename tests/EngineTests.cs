/*
 * Tests the engine from two sides. With the licence refused, ProcessWorker.Instance,
 * ServerStatus.Check and each LicenseManager request are expected to stop and report
 * LicenceRefused. With a TestProcessWorker whose registered workers are wrapped in Recorder,
 * WrkProcessMediaFiles takes items through the workers while every Process and PostProcess call is
 * logged to one shared list. Engine builds that worker set, ProceedingWith hooks an action in
 * after AcoustID's Process, and Messages collects what MessageToGuiProxy raises while an action
 * runs. The tests then check the logged call order, the data left on the item, its state and the
 * job's ItemsDone count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using ALDATO.Data;
using ALDATO.EcoSystem;
using ALDATO.Licensing;
using ALDATO.Worker;
using Microsoft.WindowsAzure.Storage.Blob;
using ToolBox;
using ToolBox.Azure;
using Xunit;

namespace ALDATO.Tests
{
	/// <summary>
	/// The engine: the licence in front of ProcessWorker and ServerStatus, and behind it the
	/// proceeding as ProcessJob starts it, with a test's own IProcessWorker.
	/// </summary>
	[Collection("stand-ins")]
	public class EngineTests
	{
		// The proceeding's order of the workers; the scorer runs again after them.
		static readonly Guid[] Order =
		{
			WrkAcoustID.ID, WrkLastfm.ID, WrkScorer.ID, WrkMBRelease.ID, WrkCoverArtArchive.ID,
			WrkAmazonImageFromWebApi.ID, WrkAmazonImageFromAzureTable.ID, WrkDiscogsImageFromWebApi.ID,
			WrkDiscogsImageFromAzureTable.ID, WrkBingSearchImage.ID, WrkGoogleSearchImage.ID, WrkiTunesSearchImage.ID
		};

		/// <summary>
		/// Points the Amazon table worker's SO at StorageObjects over StandIns.Storage, so its
		/// table lookup reads that storage.
		/// </summary>
		class AmazonTable : WrkAmazonImageFromAzureTable
		{
			public AmazonTable(IProcessWorker processWorker) : base(processWorker)
			{
				SO = new StorageObjects(StandIns.Storage);
			}
		}

		/// <summary>
		/// The same as AmazonTable, for the Discogs table worker.
		/// </summary>
		class DiscogsTable : WrkDiscogsImageFromAzureTable
		{
			public DiscogsTable(IProcessWorker processWorker) : base(processWorker)
			{
				SO = new StorageObjects(StandIns.Storage);
			}
		}

		/// <summary>
		/// A registered worker that records what the proceeding asks of it; Then runs after its Process.
		/// </summary>
		class Recorder : IBaseWorker
		{
			/// <summary>
			/// The worker that was registered under id before the wrap; both calls delegate to it.
			/// </summary>
			readonly IBaseWorker worker;
			readonly Guid id;
			/// <summary>
			/// One list shared by every Recorder of an engine, so the entries show the order across
			/// workers.
			/// </summary>
			readonly List<string> calls;
			/// <summary>
			/// Null unless a test sets it; it runs after the inner Process has returned, and an
			/// exception from it leaves Process before the result is returned.
			/// </summary>
			public Action<IJob, IMediaItem> Then;

			public Recorder(IBaseWorker worker, Guid id, List<string> calls)
			{
				this.worker = worker;
				this.id = id;
				this.calls = calls;
			}

			public ProceedingResult Process(IJob job, IMediaItem mediaItem)
			{
				// Logged before delegating, so a call whose worker or hook throws still appears in
				// the list.
				calls.Add("Process " + id);
				ProceedingResult result = worker.Process(job, mediaItem);
				Then?.Invoke(job, mediaItem);
				return result;
			}

			public ProceedingResult PostProcess(IJob job, IMediaItem mediaItem)
			{
				calls.Add("PostProcess " + id);
				return worker.PostProcess(job, mediaItem);
			}
		}

		/// <summary>
		/// The table workers are registered first because the loop wraps whatever GetWorkerIntf
		/// returns; for those two ids that is the AmazonTable or DiscogsTable just registered.
		/// Distinct keeps an id from being wrapped twice, which would log its calls twice.
		/// </summary>
		static TestProcessWorker Engine(List<string> calls)
		{
			var engine = new TestProcessWorker(withCache: true, useFullCache: true);
			engine.Register(WrkAmazonImageFromAzureTable.ID, new AmazonTable(engine));
			engine.Register(WrkDiscogsImageFromAzureTable.ID, new DiscogsTable(engine));
			foreach (Guid id in Order.Distinct())
				engine.Register(id, new Recorder(engine.GetWorkerIntf(id), id, calls));
			return engine;
		}

		/// <summary>
		/// The static event is unsubscribed in finally, so a failing assertion inside action cannot
		/// leave this listener attached for later tests.
		/// </summary>
		static List<MessageToGuiEventArgs> Messages(Action action)
		{
			var messages = new List<MessageToGuiEventArgs>();
			Action<MessageToGuiEventArgs> listen = messages.Add;
			MessageToGuiProxy.Message += listen;
			try
			{
				action();
			}
			finally
			{
				MessageToGuiProxy.Message -= listen;
			}
			return messages;
		}

		[Fact]
		public void LicenceStopsEngine()
		{
			// Showing the refusal (true) must raise exactly one message, an error with ident
			// LicenceRefused, while Instance throws OperationCanceledException.
			var shown = Messages(() => Assert.Throws<OperationCanceledException>(() => ProcessWorker.Instance(true)));
			Assert.True(shown.Single().IsError);
			Assert.Equal("LicenceRefused", shown.Single().MsgIdent);

			// With false, neither the refused Instance call nor HandleClosing afterwards may raise
			// any message.
			var silent = Messages(() =>
			{
				Assert.Throws<OperationCanceledException>(() => ProcessWorker.Instance(false));
				ProcessWorker.HandleClosing();
			});
			Assert.Empty(silent);

			// StartJob takes count by ref; the final check that it is still 3 shows a refused
			// StartJob leaves it untouched.
			int count = 3;
			var requests = new Action[]
			{
				() => Assert.NotNull(LicenseManager.SecureKeys),
				() => LicenseManager.StartJob(ref count),
				() => LicenseManager.JobDone(1),
				() => Assert.NotNull(LicenseManager.RegKey),
				() => Assert.NotEqual(0, LicenseManager.Instance.CreditsForInfo)
			};
			// Each request, property reads included, must throw a FaultException whose code name
			// is LicenceRefused and whose message contains "refuses".
			foreach (Action request in requests)
			{
				var fault = Assert.Throws<FaultException>(request);
				Assert.Equal("LicenceRefused", fault.Code.Name);
				Assert.Contains("refuses", fault.Message);
			}
			Assert.Equal(3, count);
		}

		[Fact]
		public void ServerCheckStopsAtLicence()
		{
			bool available = true;
			// available starts true, so the false afterwards proves Check itself returned false;
			// exactly one message is expected.
			var shown = Messages(() => available = ServerStatus.Check(true));
			Assert.False(available);
			Assert.Equal(new[] { "LicenceRefused" }, shown.Select(m => m.MsgIdent));
		}

		[Fact]
		public void ServerStatusFileInMaintenanceContainer()
		{
			// WriteSampleFile writes ServerStatus.xml into the given directory and returns its
			// path.
			string file = ServerStatus.WriteSampleFile(TestEnv.NewDir("status"));
			Assert.Equal("ServerStatus.xml", Path.GetFileName(file));
			CloudBlobContainer container = new StorageObjects(StandIns.Storage).Blob_Maintenance(true);
			// Uploads the bytes into the maintenance container, then fetches the blob by name from
			// the server and deserializes it.
			Func<byte[], ServerStatusConfig> storedAndRead = data =>
			{
				container.GetBlockBlobReference("ServerStatus.xml").UploadFromByteArray(data, 0, data.Length);
				// as ServerStatus.Config reads it
				ICloudBlob blob = container.GetBlobReferenceFromServer(@"ServerStatus.xml");
				return Serialization.FromXml<ServerStatusConfig>(blob.DownloadByteArray());
			};

			// The sample file reads back as Available with no MinAppVersion.
			ServerStatusConfig sample = storedAndRead(File.ReadAllBytes(file));
			Assert.Equal(ServerStatus.State.Available, sample.State);
			Assert.Null(sample.MinAppVersion);

			// A Maintenance config with a minimum version must survive the upload and read
			// unchanged.
			ServerStatusConfig maintenance = storedAndRead(Serialization.ToXml(new ServerStatusConfig() { State = ServerStatus.State.Maintenance, MinAppVersion = new Version(9, 2, 1) }));
			Assert.Equal(ServerStatus.State.Maintenance, maintenance.State);
			Assert.Equal(new Version(9, 2, 1), maintenance.MinAppVersion);
		}

		[Fact]
		public void ProceedingTakesItemThroughWorkers()
		{
			var calls = new List<string>();
			TestProcessWorker engine = Engine(calls);
			Job job = TestProcessWorker.JobOf("morning-tide.mp3");
			IMediaItem item = job.MediaItems.Single();
			// WorkWithMediaItem runs the whole proceeding for the single item.
			new WrkProcessMediaFiles(engine).WorkWithMediaItem(job, item);

			Assert.Empty(item.GetDataIntfs<IError>());
			Assert.Equal(ProcessState.Success, item.State);
			Assert.Equal(1, job.JobProgress.ItemsDone);
			// With the 12 ids of Order this expects 25 entries: 12 Process calls in Order, a
			// second Process of the scorer, then 12 PostProcess calls in Order.
			Assert.Equal(Order.Concat(new[] { WrkScorer.ID }).Select(id => "Process " + id).Concat(Order.Select(id => "PostProcess " + id)), calls);
			Assert.Contains(item.GetDataIntfs<ITagProposal>(), t => t.Source == InfoSource.AcousticId && t.Album == "Harbour Lights" && t._ScoreRelease.ScoreValue > 0);
			Assert.Contains(item.GetDataIntfs<ICoverArtHint>(), h => h.Type == WellKnownCoverHintTypes.AmazonID && h.Value == "B00HARBR01");

			// Only proposals with picture data count; each must have exactly one IResult, and the
			// counts must match.
			var pictures = item.GetDataIntfs<IPictureProposal>().Where(p => p.PictureData != null).ToList();
			Assert.Contains(pictures, p => p.Source == InfoSource.CoverArtArchive);
			Assert.Contains(pictures, p => p.Source == InfoSource.DiscogsArtistSite);
			var results = item.GetDataIntfs<IResult>().ToList();
			Assert.Equal(pictures.Count, results.Count);
			foreach (IPictureProposal picture in pictures)
			{
				// Single fails on zero or duplicate results; the result must link the picture's
				// own tag proposal, the release score's country, a score within 0.01..1 and a
				// score result also attached to the item.
				IResult result = results.Single(r => r._PictureProposal == picture);
				Assert.Same(picture.GetDataIntf<ITagProposal>(), result._TagProposal);
				Assert.Equal(picture.Source, result._ScoreResult.ImageSource);
				Assert.Equal(result._TagProposal._ScoreRelease.Country, result._ScoreResult.Country);
				Assert.InRange(result._ScoreResult.ScoreValue, 0.01, 1);
				Assert.Contains(result._ScoreResult, item.GetDataIntfs<IScoreResult>());
			}
			IScoreResult cover = results.First(r => r._PictureProposal.Source == InfoSource.CoverArtArchive)._ScoreResult;
			// The Cover Art Archive result is expected to carry 250, 250 and 0 for ImageSize,
			// ImageHW and ImageRatioDev.
			Assert.Equal(new double?[] { 250, 250, 0 }, new double?[] { cover.ImageSize, cover.ImageHW, cover.ImageRatioDev });

			// AcoustID's PostProcess keeps the item's result group in the full cache
			byte[] entry;
			// The cache key is the value of the item's single AcoustID UID.
			Assert.True(engine.Cache.Get(WrkAcoustID.CacheType_DataLookup, item.GetUIDIntfs(WellKnownUIDs.AcoustID).Single().Value, out entry));
		}

		/// <summary>
		/// Runs the proceeding on a copy of the file with then after AcoustID's Process; answers the calls.
		/// </summary>
		static List<string> ProceedingWith(string file, Action<IJob, IMediaItem> then, out Job job)
		{
			var calls = new List<string>();
			TestProcessWorker engine = Engine(calls);
			((Recorder)engine.GetWorkerIntf(WrkAcoustID.ID)).Then = then;
			job = TestProcessWorker.JobOf(file);
			new WrkProcessMediaFiles(engine).WorkWithMediaItem(job, job.MediaItems.Single());
			return calls;
		}

		[Fact]
		public void ProceedingStopsOrFails()
		{
			// a cancelled job stops between two workers; the item is not counted as done
			Job job;
			// Cancelling right after AcoustID's Process stops the run before the next worker, so
			// only that call is logged. AcoustID's tag stays, no hints or results appear, and the
			// item is Failed but not counted.
			List<string> calls = ProceedingWith("morning-tide.mp3", (running, item) => running.Cancel(), out job);
			IMediaItem cancelled = job.MediaItems.Single();
			Assert.Equal(new[] { "Process " + WrkAcoustID.ID }, calls);
			Assert.Contains(cancelled.GetDataIntfs<ITagProposal>(), t => t.Source == InfoSource.AcousticId);
			Assert.Empty(cancelled.GetDataIntfs<ICoverArtHint>());
			Assert.Empty(cancelled.GetDataIntfs<IResult>());
			Assert.Equal(ProcessState.Failed, cancelled.State);
			Assert.Equal(0, job.JobProgress.ItemsDone);

			// an exception out of a worker ends the item Failed with the exception, counted
			var fault = new InvalidOperationException("worker broke");
			// Unlike a cancel, a throwing worker still counts the item (ItemsDone 1), and its
			// IError keeps the very same exception instance.
			calls = ProceedingWith("morning-tide.mp3", (running, item) => { throw fault; }, out job);
			IMediaItem broken = job.MediaItems.Single();
			Assert.Equal(new[] { "Process " + WrkAcoustID.ID }, calls);
			Assert.Same(fault, broken.GetDataIntfs<IError>().Single().Exception);
			Assert.Equal(ProcessState.Failed, broken.State);
			Assert.Equal(1, job.JobProgress.ItemsDone);

			// an item that carries an error and got no result ends Failed after all workers
			calls = ProceedingWith("unknown-glass-bells.mp3", (running, item) => item.AddExceptionError(fault), out job);
			IMediaItem unknown = job.MediaItems.Single();
			Assert.Empty(unknown.GetDataIntfs<IResult>());
			Assert.Contains("PostProcess " + WrkiTunesSearchImage.ID, calls);
			Assert.Equal(ProcessState.Failed, unknown.State);
			Assert.Equal(1, job.JobProgress.ItemsDone);
		}

		[Fact]
		public void JobLimitsAndCancels()
		{
			var items = new[] { "a.mp3", "b.mp3", "c.mp3" }.Select(name => (IMediaItem)new MediaItemFile(Path.Combine("/music", name))).ToList();
			var job = new Job(items);
			// Keeps the first two items in their order; a negative limit leaves none.
			job.LimitMediaItems(2);
			Assert.Equal(items.Take(2), job.MediaItems);
			job.LimitMediaItems(-1);
			Assert.Empty(job.MediaItems);

			Assert.False(job.CancellationToken.IsCancellationRequested);
			job.Cancel();
			Assert.True(job.CancellationToken.IsCancellationRequested);
		}

		[Fact]
		public void AlbumItemOfOneFolder()
		{
			// Both tracks are copied into one new folder and read, then processed, before the
			// album is built from them.
			var calls = new List<string>();
			TestProcessWorker engine = Engine(calls);
			string dir = TestEnv.NewDir("album");
			var tracks = new[] { "morning-tide.mp3", "lighthouse-keeper.mp3" }.Select(name =>
			{
				string path = Path.Combine(dir, name);
				File.Copy(Path.Combine(TestEnv.BaseDir, "audio", name), path);
				var file = new MediaItemFile(path);
				file.ReadMediaInfos();
				return (IMediaItem)file;
			}).ToList();
			var job = new Job(tracks);
			var proceeding = new WrkProcessMediaFiles(engine);
			tracks.ForEach(t => proceeding.WorkWithMediaItem(job, t));

			// The first track's call builds the album of both tracks; the second gets null because
			// its track already belongs to that album.
			IAlbumItem album = tracks[0].CreateAlbumItem();
			Assert.Null(tracks[1].CreateAlbumItem());
			Assert.Equal(tracks, album.AlbumTracks);
			// Checks are expected to be left before PrepareTag merges the tracks' tags into
			// _TagOriginal.
			Assert.True(album.ChecksLeft > 0);
			album.PrepareTag();
			ITagProposal tag = album._TagOriginal;
			// TrackCount is compared as uint; 2 is the number of tracks.
			Assert.Equal(new object[] { "Harbour Lights", "Quiet Harbour", 2u }, new object[] { tag.Album, tag.Artist, tag.TrackCount });
			// the releases that both tracks were found on are fixed on the album
			Assert.Contains(album.GetUIDIntfs(WellKnownUIDs.MB_Release), u => u.Value == "aa58ad2e-bdc3-439d-a410-dc915a09e803");

			proceeding.WorkWithMediaItem(job, album);
			Assert.Empty(album.GetDataIntfs<IError>());
			Assert.Equal(ProcessState.Success, album.State);
			// Three items were done on this job: the two tracks and the album.
			Assert.Equal(3, job.JobProgress.ItemsDone);
			// the search workers' album path looks for the album's tag; the tables' takes the tracks' Amazon results
			Assert.Contains(album.GetDataIntfs<IPictureProposal>(), p => p.Source == InfoSource.WebSearchiTunesImage && p.GetDataIntf<ITagProposal>() == tag);
			Assert.Contains(album.GetDataIntfs<IResult>(), r => r._ScoreResult.ImageSource == InfoSource.Amazon);
			Assert.Contains(album.GetDataIntfs<IResult>(), r => r._ScoreResult.ImageSource == InfoSource.WebSearchiTunesImage && r._ScoreResult.ScoreValue > 0);

			// the folder read again as new items starts a new album
			var again = tracks.Select(t => new MediaItemFile(((IMediaFile)t).FilePath)).ToList();
			again.ForEach(t => t.ReadMediaInfos());
			IAlbumItem second = again[0].CreateAlbumItem();
			Assert.Null(again[1].CreateAlbumItem());
			Assert.Equal(again, second.AlbumTracks);
		}
	}
}
