using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ALDATO.Data;
using ALDATO.EcoSystem;
using ALDATO.Worker;
using ToolBox;
using Xunit;

namespace ALDATO.Tests
{
	[Collection("stand-ins")]
	public class RecognitionTests
	{
		const string HarbourDE = "5627d540-a8be-4f5b-a3d2-762fd17bb97a", HarbourUS = "aa58ad2e-bdc3-439d-a410-dc915a09e803", Coastal = "e8500b40-1406-486f-8226-fefa75692716";
		const string MorningTideId = "1a4a841b-a8bc-477a-82fa-fa570088f450", UnknownRelease = "0badf00d-0000-4000-8000-000000000000";

		static IMediaItem Item(Job job)
		{
			return job.MediaItems.Single();
		}

		static ITagProposal[] Proposals(IMediaItem item, InfoSource source)
		{
			return item.GetDataIntfs<ITagProposal>().Where(e => e.Source == source).ToArray();
		}

		static ITagProposal Proposal(IMediaItem item, string releaseId)
		{
			return Proposals(item, InfoSource.AcousticId).Single(e => e.GetUIDIntfs(WellKnownUIDs.MB_Release).Single().Value == releaseId);
		}

		[Fact]
		public void AcoustIdProposesReleases()
		{
			var engine = new TestProcessWorker();
			var worker = engine.Worker<WrkAcoustID>();
			Job job = TestProcessWorker.JobOf("morning-tide.mp3");
			IMediaItem item = Item(job);

			Assert.Equal(ProceedingResult.Ready, worker.Process(job, item));

			Assert.Empty(item.GetDataIntfs<IError>());
			var proposals = Proposals(item, InfoSource.AcousticId);
			Assert.Equal(new[] { HarbourDE, HarbourUS, Coastal }, proposals.Select(e => e.GetUIDIntfs(WellKnownUIDs.MB_Release).Single().Value).OrderBy(e => e));
			var german = Proposal(item, HarbourDE);
			Assert.Equal("Quiet Harbour-Morning Tide (Harbour Lights)", german.ArtTitAlb);
			Assert.Equal(new uint?[] { 1, 3, 2004 }, new[] { german.TrackNum, german.TrackCount, german.Year });
			var compilation = Proposal(item, Coastal);
			Assert.Equal(new uint?[] { 2, 3, 2010 }, new[] { compilation.TrackNum, compilation.TrackCount, compilation.Year });
			Assert.Equal(MorningTideId, german.GetUIDIntfs(WellKnownUIDs.AcoustID).Single().Value);

			IScoreRelease release = german._ScoreRelease;
			Assert.Equal(ReleaseType.Album, release.Type);
			Assert.Equal("DE", release.Country);
			Assert.Equal(new DateTime(2004, 3, 15), release.Date);
			Assert.True(release.IsArtistSame);
			Assert.False(release.IsOriginal);
			Assert.Equal(1.0, release.OriginalTagMatches);
			Assert.Equal(ReleaseType.Compilation, compilation._ScoreRelease.Type);
			Assert.False(compilation._ScoreRelease.IsArtistSame);
			Assert.Contains(release, item.GetDataIntfs<IScoreRelease>());
			// Linked both ways, as WrkMBRelease and the cover workers read them.
			IUID releaseUid = item.GetUIDIntfs(WellKnownUIDs.MB_Release).Single(e => e.Value == HarbourDE);
			Assert.Same(german, releaseUid.GetDataIntf<ITagProposal>());
			Assert.Same(release, releaseUid.GetDataIntf<IScoreRelease>(true));
			Assert.Same(releaseUid, german.GetUIDIntfs(WellKnownUIDs.MB_Release).Single());

			// The answer is kept in the file: a second item of it needs neither fpcalc nor the web.
			Assert.NotNull(item.LoadPrivateData(PrivateFrameIdents.AcoustIDResponse));
			var again = new MediaItemFile(((IMediaFile)item).FilePath);
			again.ReadMediaInfos();
			StandIns.Offline(() => Assert.Equal(ProceedingResult.Ready, worker.Process(job, again)));
			Assert.Empty(again.GetDataIntfs<IError>());
			Assert.Equal(3, Proposals(again, InfoSource.AcousticId).Length);
		}

		/// <summary>
		/// A media item without a media file.
		/// </summary>
		class NoFile : MediaItemBase
		{
			public override string DebugDisplayName => "no file";
			public override MediaLocationType LocationType => MediaLocationType.File;
			public override string UniqueIdentifier => "no file";
			public override bool CanStorePrivateData => false;
			public override void ReadMediaInfos() { }
			public override void SaveProposals(IEnumerable<IDataIntfBase> proposals) { }
			public override bool SavePrivateDatas(IEnumerable<KeyValuePair<string, byte[]>> frameDatas, object tagLibFile = null) => false;
			public override IDictionary<string, byte[]> LoadPrivateDatas(IEnumerable<string> idents, object tagLibFile = null) => new Dictionary<string, byte[]>();
			public override void DeletePicture() { }
			public override void DeleteAllTagInformation() { }
		}

		[Fact]
		public void AcoustIdBranches()
		{
			var worker = new TestProcessWorker().Worker<WrkAcoustID>();
			Job job = TestProcessWorker.JobOf("unknown-glass-bells.mp3");
			IMediaItem item = Item(job);

			// Without fpcalc beside the program the worker reports its Init error (and tries again later).
			string fpcalc = Path.Combine(TestEnv.BaseDir, "fpcalc.exe"), hidden = fpcalc + "." + Guid.NewGuid().ToString("N");
			File.Move(fpcalc, hidden);
			try
			{
				Assert.Equal(ProceedingResult.Error, worker.Process(job, item));
			}
			finally
			{
				if (File.Exists(fpcalc))
					File.Delete(hidden);
				else
					File.Move(hidden, fpcalc);
			}
			Assert.Contains(fpcalc, item.GetDataIntfs<IError>().Single().Message);

			// Audio that the catalogue does not hold gives no proposals, and its answer is not kept.
			job = TestProcessWorker.JobOf("unknown-glass-bells.mp3");
			Assert.Equal(ProceedingResult.MissingData, worker.Process(job, Item(job)));
			Assert.Empty(Proposals(Item(job), InfoSource.AcousticId));
			Assert.Empty(Item(job).GetDataIntfs<IError>());
			Assert.Null(Item(job).LoadPrivateData(PrivateFrameIdents.AcoustIDResponse));

			// An error page gives no answer: the item is to be tried again.
			job = TestProcessWorker.JobOf("morning-tide.mp3");
			StandIns.ErrorPages(() => Assert.Equal(ProceedingResult.ErrorRetry, worker.Process(job, Item(job))));
			Assert.Empty(Item(job).GetDataIntfs<IError>());

			Assert.Equal(ProceedingResult.MissingData, worker.Process(job, new NoFile()));
		}

		static void AddResults(IMediaItem item)
		{
			foreach (ITagProposal proposal in Proposals(item, InfoSource.AcousticId))
			{
				var result = new Result();
				result.AddDataIntf(proposal);
				item.AddDataIntf(result);
			}
		}

		[Fact]
		public void AcoustIdCaches()
		{
			var engine = new TestProcessWorker(withCache: true, useFullCache: true);
			var worker = engine.Worker<WrkAcoustID>();
			Job job = TestProcessWorker.JobOf("morning-tide.mp3");
			IMediaItem item = Item(job);
			string path = ((IMediaFile)item).FilePath;
			Assert.Equal(ProceedingResult.Ready, worker.Process(job, item));

			// Fingerprint and duration by file, the answer by fingerprint and duration.
			MemoryStream stream;
			Assert.True(engine.Cache.GetStream(WrkAcoustID.CacheType_FingerPrint, path, out stream));
			var reader = new BinaryReader(stream);
			Assert.Equal(1, reader.ReadInt32());
			string fingerprint = reader.ReadString();
			Assert.Equal(18, reader.ReadInt32());
			string answer;
			Assert.True(engine.Cache.GetString(WrkAcoustID.CacheType_FullResults, Toolbox.CalcMD5Hex(fingerprint, Encoding.UTF8) + 18, out answer));
			Assert.Contains(MorningTideId, answer);

			// PostProcess stores the result group of the AcoustID result.
			AddResults(item);
			Assert.Equal(ProceedingResult.Ready, worker.PostProcess(job, item));
			byte[] entry;
			Assert.True(engine.Cache.Get(WrkAcoustID.CacheType_DataLookup, MorningTideId, out entry));
			// Marked, to see where a later item takes its proposals from and whether it is stored again.
			entry = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(entry).Replace("\"Harbour Lights\"", "\"Harbour Lights (cached)\"") + " ");
			engine.Cache.Add(WrkAcoustID.CacheType_DataLookup, MorningTideId, entry);

			// A later item of the file without its stored answer, while the web is out of reach.
			var later = new MediaItemFile(path);
			later.ReadMediaInfos();
			later.SavePrivateData(PrivateFrameIdents.AcoustIDResponse, null);
			StandIns.Offline(() => Assert.Equal(ProceedingResult.Ready, worker.Process(job, later)));
			Assert.Empty(later.GetDataIntfs<IError>());
			ITagProposal german = Proposal(later, HarbourDE);
			Assert.Equal("Harbour Lights (cached)", german.Album);
			Assert.Equal(3, Proposals(later, InfoSource.AcousticId).Length);
			Assert.Equal("DE", german._ScoreRelease.Country);
			Assert.Equal(1.0, german._ScoreRelease.OriginalTagMatches);
			Assert.Equal(MorningTideId, later.GetUIDIntfs(WellKnownUIDs.FullCacheResultId).Single().Value);

			AddResults(later);
			Assert.Equal(ProceedingResult.Ready, worker.PostProcess(job, later));
			byte[] after;
			Assert.True(engine.Cache.Get(WrkAcoustID.CacheType_DataLookup, MorningTideId, out after));
			Assert.Equal(entry, after);
		}

		[Fact]
		public void LastfmProposesTrack()
		{
			var engine = new TestProcessWorker(withCache: true);
			var worker = engine.Worker<WrkLastfm>();
			Job job = TestProcessWorker.JobOf("morning-tide.wav");
			IMediaItem item = Item(job);

			Assert.Equal(ProceedingResult.CurrentFullSuccess, worker.Process(job, item));

			Assert.Empty(item.GetDataIntfs<IError>());
			ITagProposal proposal = Proposals(item, InfoSource.Lastfm).Single();
			Assert.Equal("Quiet Harbour-Morning Tide (Harbour Lights)", proposal.ArtTitAlb);
			Assert.Equal(new uint?[] { 1, 3, 2004 }, new[] { proposal.TrackNum, proposal.TrackCount, proposal.Year });
			IUID lastfmId = item.GetUIDIntfs(WellKnownUIDs.LastfmId).Single();
			Assert.Equal("710001", lastfmId.Value);
			Assert.Same(lastfmId, proposal.GetUIDIntfs(WellKnownUIDs.LastfmId).Single());
			Assert.Same(proposal, lastfmId.GetDataIntf<ITagProposal>());
			IScoreResult score = proposal.GetDataIntf<IScoreResult>();
			Assert.Contains(score, item.GetDataIntfs<IScoreResult>());
			Assert.Equal(ReleaseType.Album, score.Type);
			Assert.Equal(new DateTime(2004, 3, 15), score.Date);
			Assert.True(score.IsArtistSame);

			// A second item of the file takes the answers from the cache and keeps them in the file.
			var again = new MediaItemFile(((IMediaFile)item).FilePath);
			again.ReadMediaInfos();
			StandIns.Offline(() => Assert.Equal(ProceedingResult.CurrentFullSuccess, worker.Process(job, again)));
			Assert.Equal(proposal.ArtTitAlb, Proposals(again, InfoSource.Lastfm).Single().ArtTitAlb);
			Assert.Contains("Morning Tide", Encoding.UTF8.GetString(again.LoadPrivateData(PrivateFrameIdents.LastfmResponse)));

			// Only WAV files are fingerprinted; a track the service does not know gives no proposal.
			Assert.Equal(ProceedingResult.PreviousFullFailure, worker.Process(job, Item(TestProcessWorker.JobOf("morning-tide.mp3"))));
			job = TestProcessWorker.JobOf("unknown-glass-bells.wav");
			Assert.Equal(ProceedingResult.PreviousFullFailure, worker.Process(job, Item(job)));
			Assert.Empty(Proposals(Item(job), InfoSource.Lastfm));

			// A refused lookup is rescheduled and not cached: the next run asks again.
			job = TestProcessWorker.JobOf("paper-moon.wav");
			engine.SecureKeys[SecureKeyTag.LastfmKeyTag] = "WRONG_KEY";
			Assert.Equal(ProceedingResult.CurrentRescheduleJobWithTimeout, worker.Process(job, Item(job)));
			engine.SecureKeys[SecureKeyTag.LastfmKeyTag] = "STANDIN_LASTFM_KEY";
			Assert.Equal(ProceedingResult.CurrentFullSuccess, worker.Process(job, Item(job)));
			Assert.Single(Proposals(Item(job), InfoSource.Lastfm));
		}

		/// <summary>
		/// AcoustID and the scorer on the item, as the proceeding runs them before WrkMBRelease,
		/// plus a well-formed release id that MusicBrainz does not know, scored above the rest.
		/// </summary>
		static void Recognize(TestProcessWorker engine, Job job, IMediaItem item)
		{
			Assert.Equal(ProceedingResult.Ready, engine.Worker<WrkAcoustID>().Process(job, item));
			engine.Worker<WrkScorer>().Process(job, item);
			var unknown = new UID(WellKnownUIDs.MB_Release, UnknownRelease);
			unknown.AddDataIntf(new ScoreRelease() { ScoreValue = 2 });
			item.AddDataIntf(unknown);
		}

		static string[] Hints(IMediaItem item)
		{
			return item.GetDataIntfs<ICoverArtHint>().Select(e => e.Type + " " + e.Value + " " + e.Url).ToArray();
		}

		[Fact]
		public void MBReleaseHints()
		{
			var engine = new TestProcessWorker(withCache: true);
			var worker = engine.Worker<WrkMBRelease>();
			Job job = TestProcessWorker.JobOf("morning-tide.mp3");
			IMediaItem item = Item(job);
			Recognize(engine, job, item);
			job.Options.TakeReleases = 2;
			job.Options.TakeCovers = 10;

			// The unknown release is skipped, then the best scored (DE) gives its hints; one request a second.
			var watch = System.Diagnostics.Stopwatch.StartNew();
			Assert.Equal(ProceedingResult.Success, worker.Process(job, item));
			Assert.True(watch.Elapsed.TotalSeconds >= 0.95, watch.Elapsed.ToString());
			Assert.Empty(item.GetDataIntfs<IError>());
			var german = new[] { "AmazonID B00HARBR01 http://www.amazon.de/gp/product/B00HARBR01", "DiscogsLink 1000101 https://www.discogs.com/release/1000101" };
			Assert.Equal(german, Hints(item));
			ITagProposal proposal = Proposal(item, HarbourDE);
			foreach (ICoverArtHint hint in item.GetDataIntfs<ICoverArtHint>())
			{
				Assert.Same(proposal, hint.GetDataIntf<ITagProposal>());
				Assert.Same(proposal._ScoreRelease, hint.GetDataIntf<IScoreRelease>());
			}
			Assert.Equal("1000101", item.GetUIDIntfs(WellKnownUIDs.DiscogsRelease).Single().Value);
			string answer;
			Assert.False(engine.Cache.GetString(WrkMBRelease.CacheType_DataLookup, UnknownRelease, out answer));
			Assert.True(engine.Cache.GetString(WrkMBRelease.CacheType_DataLookup, HarbourDE, out answer));
			Assert.Contains("B00HARBR01", answer);

			// From the cache, read the same way; a release with only an amazon relation gives its
			// ASIN from the link; once TakeCovers hints exist no further release is asked for.
			engine.Cache.AddString(WrkMBRelease.CacheType_DataLookup, UnknownRelease, "<metadata xmlns=\"http://musicbrainz.org/ns/mmd-2.0#\"><release id=\"" + UnknownRelease + "\"><title>Elsewhere</title><relation-list target-type=\"url\"><relation type=\"amazon asin\"><target>http://www.amazon.co.uk/gp/product/B0ELSEWHR1</target></relation></relation-list></release></metadata>");
			var later = new MediaItemFile(((IMediaFile)item).FilePath);
			later.ReadMediaInfos();
			job.Options.TakeReleases = 4;
			job.Options.TakeCovers = 3;
			StandIns.Offline(() =>
			{
				Recognize(engine, job, later);
				Assert.Equal(ProceedingResult.Success, worker.Process(job, later));
			});
			Assert.Empty(later.GetDataIntfs<IError>());
			Assert.Equal(new[] { "AmazonID B0ELSEWHR1 http://www.amazon.co.uk/gp/product/B0ELSEWHR1" }.Concat(german), Hints(later));
			Assert.Same(Proposal(later, HarbourDE), later.GetDataIntfs<ICoverArtHint>().Last().GetDataIntf<ITagProposal>());
		}

		[Fact]
		public void WebLinkFromUid()
		{
			// The page of the MusicBrainz release that a proposal's MB release UID names.
			WebLink link = WrkAcoustID.WebLinkFromUid(new UID(WellKnownUIDs.MB_Release, HarbourDE), true, false);
			Assert.Equal("https://musicbrainz.org/release/" + HarbourDE, link.Url);
			Assert.Equal(InfoSource.AcousticId, link.Source);
			Assert.True(link.Visible);
			Assert.False(link.NavigationAllowed);
		}
	}
}
