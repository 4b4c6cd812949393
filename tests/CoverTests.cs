/*
 * Exercises the cover workers (Cover Art Archive, Amazon and Discogs by web API and by Azure
 * table, and the Bing, Google and iTunes searches) and the shared image helpers against the web
 * answers computed in Services.cs. Most tests start from Item, which runs the AcoustID, scorer and
 * MusicBrainz release workers on one shared recognition engine and then lifts the compilation's
 * score. Each test then runs a worker on its own TestProcessWorker, collects the picture proposals
 * by source, and checks their releases, image URLs, links and the longest side of the downloaded
 * picture. Tests built with a cache run the worker again on a fresh item inside StandIns.Offline
 * and expect the same pictures.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ALDATO.Data;
using ALDATO.EcoSystem;
using ALDATO.Worker;
using ALDATO.Worker.MusicBrainz;
using Microsoft.WindowsAzure.Storage.Table;
using ToolBox;
using ToolBox.Azure;
using Xunit;

#pragma warning disable 618 // the Discogs helpers are marked obsolete but are public jobs still

namespace ALDATO.Tests
{
	/// <summary>
	/// xunit never runs tests of one collection in parallel with each other. This matters here
	/// because DiscogsDownloadKeepsDailyLimit changes static counters of WrkDiscogsImageBase.
	/// </summary>
	[Collection("stand-ins")]
	public class CoverTests
	{
		/// <summary>
		/// Release ids kept as plain strings. Proposal and Release compare them exactly with the
		/// values of the MB_Release UIDs.
		/// </summary>
		const string HarbourDE = "5627d540-a8be-4f5b-a3d2-762fd17bb97a", HarbourUS = "aa58ad2e-bdc3-439d-a410-dc915a09e803", Coastal = "e8500b40-1406-486f-8226-fefa75692716";
		const string StaticBloom = "72dff558-a9c2-4deb-8d29-d51530c31abb";

		/// <summary>
		/// Recognition with its own cache, so that only the first item of the run asks the services.
		/// </summary>
		static readonly TestProcessWorker recognition = new TestProcessWorker(withCache: true);

		/// <summary>
		/// A copy of morning-tide.mp3 as the earlier workers leave it (AcoustID, scorer, MusicBrainz
		/// releases with the hints of all three releases), with the compilation then scored best, so
		/// that best first differs from the order the proposals were added in.
		/// </summary>
		static IMediaItem Item(out Job job)
		{
			job = TestProcessWorker.JobOf("morning-tide.mp3");
			job.Options.TakeCovers = 10;
			IMediaItem item = job.MediaItems.Single();
			foreach (Guid id in new[] { WrkAcoustID.ID, WrkScorer.ID, WrkMBRelease.ID })
				recognition.GetWorkerIntf(id).Process(job, item);
			((ScoreRelease)Proposal(item, Coastal)._ScoreRelease).ScoreValue = 0.99;
			return item;
		}

		static ITagProposal Proposal(IMediaItem item, string release)
		{
			// Single throws when no proposal, or more than one, carries the release id. A test
			// that adds a second proposal for a release must therefore take the first one before
			// adding it, as CoverArtArchiveTakesBestDistinctReleases does.
			return item.GetDataIntfs<ITagProposal>().Single(e => e.GetUIDIntfs(WellKnownUIDs.MB_Release).Any(u => u.Value == release));
		}

		static IPictureProposal[] Pictures(IMediaItem item, InfoSource source)
		{
			return item.GetDataIntfs<IPictureProposal>().Where(e => e.Source == source).ToArray();
		}

		static string Release(IPictureProposal picture)
		{
			// Single requires the picture's tag proposal to hold exactly one MB_Release UID.
			return picture.GetDataIntf<ITagProposal>().GetUIDIntfs(WellKnownUIDs.MB_Release).Single().Value;
		}

		static string Link(IPictureProposal picture)
		{
			return picture.GetDataIntf<WebLink>().Url;
		}

		/// <summary>
		/// Gives the longer side of the decoded image, which tests compare with MaxPictureSize or
		/// with the size the host served. For example, a 500x300 picture gives 500.
		/// </summary>
		static int Side(byte[] image)
		{
			using (var picture = Image.FromStream(new MemoryStream(image)))
				return Math.Max(picture.Width, picture.Height);
		}

		static string AmazonImage(string asin)
		{
			return "http://ecx.images-amazon.com/images/I/51" + asin + "._SL500_.jpg";
		}

		static string DiscogsImage(int release)
		{
			return "https://i.discogs.com/images/R-" + release + "-1101234567.jpg";
		}

		[Fact]
		public void CoverArtArchiveTakesBestDistinctReleases()
		{
			var engine = new TestProcessWorker();
			IMediaItem item = Item(out Job job);
			// 200 is below the 250-pixel limit of the front-250 answers, so every picture must
			// come back shrunk to exactly 200 on its longer side.
			job.Options.MaxPictureSize = 200;
			// A second proposal for the compilation, scored below its first and above the others.
			ITagProposal best = Proposal(item, Coastal);
			// This is a Last.fm proposal for the compilation scored 0.95, under best's 0.99. The
			// asserts below expect a single Coastal picture tied to best, so only the
			// higher-scored proposal of a release yields a picture.
			var duplicate = new TagProposal() { Source = InfoSource.Lastfm };
			duplicate.AddDataIntf(new ScoreRelease() { ScoreValue = 0.95 });
			duplicate.AddDataIntf(new UID(WellKnownUIDs.MB_Release, Coastal));
			item.AddDataIntf(duplicate);

			engine.Worker<WrkCoverArtArchive>().Process(job, item);

			var pictures = Pictures(item, InfoSource.CoverArtArchive);
			Assert.Equal(new[] { Coastal, HarbourDE }, pictures.Select(Release));
			// Assert.Same checks object identity: the picture must hang on the very proposal
			// object fetched before the duplicate was added.
			Assert.Same(best, pictures[0].GetDataIntf<ITagProposal>());
			Assert.Equal(WrkCoverArtArchive.GetImageUrlByRelease(Coastal), Link(pictures[0]));
			Assert.All(pictures, e => Assert.Equal(200, Side(e.PictureData)));
		}

		[Fact]
		public void AmazonWebApiLooksUpEachAsin()
		{
			var engine = new TestProcessWorker(withCache: true);
			var worker = engine.Worker<WrkAmazonImageFromWebApi>();
			IMediaItem item = Item(out Job job), again = Item(out Job jobAgain);
			// Only the first job gets 300. jobAgain keeps its own setting, which is why the
			// offline run below compares only URLs.
			job.Options.MaxPictureSize = 300;

			// Error pages are not cached: the next run asks again.
			StandIns.ErrorPages(() => worker.Process(job, item));
			Assert.Empty(Pictures(item, InfoSource.Amazon));
			worker.Process(job, item);

			var pictures = Pictures(item, InfoSource.Amazon);
			Assert.Empty(item.GetDataIntfs<IError>());
			Assert.Equal(new[] { Coastal, HarbourDE, HarbourUS }, pictures.Select(Release));
			Assert.Equal(new[] { "B00COAST02", "B00HARBR01", "B00HARBUS5" }.Select(AmazonImage), pictures.Select(e => e.Url));
			Assert.StartsWith("http://www.amazon.de/gp/product/B00COAST02/", Link(pictures[0]));
			Assert.All(pictures, e => Assert.Equal(300, Side(e.PictureData)));

			// The answers and images come from the cache.
			StandIns.Offline(() => worker.Process(jobAgain, again));
			Assert.Equal(pictures.Select(e => e.Url), Pictures(again, InfoSource.Amazon).Select(e => e.Url));

			// The product URL's host does not matter: a co.uk link gives the same image as found
			// above, and an ASIN the services do not know gives null.
			Assert.Equal(AmazonImage("B00COAST02"), WrkAmazonImageFromWebApi.GetImageUrlFromProductUrl("http://www.amazon.co.uk/gp/product/B00COAST02", CancellationToken.None));
			Assert.Null(WrkAmazonImageFromWebApi.GetImageUrlFromProductUrl("http://www.amazon.de/gp/product/B00NOTHERE", CancellationToken.None));
		}

		/// <summary>
		/// Subclass that only sets SO to the given storage after the base constructor has run;
		/// DiscogsTable below does the same.
		/// </summary>
		class AmazonTable : WrkAmazonImageFromAzureTable
		{
			public AmazonTable(IProcessWorker processWorker, StorageObjects storage) : base(processWorker)
			{
				SO = storage;
			}
		}

		class DiscogsTable : WrkDiscogsImageFromAzureTable
		{
			public DiscogsTable(IProcessWorker processWorker, StorageObjects storage) : base(processWorker)
			{
				SO = storage;
			}
		}

		static TableEntityWrapper<WrkMBReleaseUrlInfo> Row(string release, string imageUrl, string url)
		{
			// One row for a release: mbid and gid_release both hold the release id, and rgid is
			// the fixed value "cover".
			return new TableEntityWrapper<WrkMBReleaseUrlInfo>(new WrkMBReleaseUrlInfo() { mbid = release, rgid = "cover", gid_release = release, imageurl = imageUrl, url = url }) { ETag = "*" };
		}

		[Fact]
		public void AzureTablesGiveRowsOfTheReleases()
		{
			TableEntityWrapper<WrkMBReleaseUrlInfo>.DefineTableKeys("mbid", "rgid");
			var storage = new StorageObjects(StandIns.Storage);
			CloudTable amazonTable = storage.Table_AmazonUrlInfo(true), discogsTable = storage.Table_DiscogsUrlInfo(true);
			// The Amazon table gets rows for all three releases, the Discogs table only for
			// HarbourDE and Coastal.
			var amazonRows = new[] { Row(HarbourDE, AmazonImage("B00HARBR01"), "http://www.amazon.de/gp/product/B00HARBR01"), Row(HarbourUS, AmazonImage("B00HARBUS5"), "http://www.amazon.com/gp/product/B00HARBUS5"), Row(Coastal, AmazonImage("B00COAST02"), "http://www.amazon.co.uk/gp/product/B00COAST02") };
			var discogsRows = new[] { Row(HarbourDE, DiscogsImage(1000101), "https://www.discogs.com/release/1000101"), Row(Coastal, DiscogsImage(1000102), "https://www.discogs.com/release/1000102") };
			amazonRows.ToList().ForEach(e => amazonTable.Execute(TableOperation.InsertOrReplace(e)));
			discogsRows.ToList().ForEach(e => discogsTable.Execute(TableOperation.InsertOrReplace(e)));
			var engine = new TestProcessWorker(withCache: true);
			IBaseWorker amazon = new AmazonTable(engine, storage), discogs = new DiscogsTable(engine, storage);
			IMediaItem item = Item(out Job job), again = Item(out Job jobAgain);

			amazon.Process(job, item);
			discogs.Process(job, item);

			Assert.Empty(item.GetDataIntfs<IError>());
			var amazonPictures = Pictures(item, InfoSource.Amazon);
			Assert.Equal(new[] { HarbourDE, HarbourUS }, amazonPictures.Select(Release).OrderBy(e => e));
			var german = amazonPictures.Single(e => Release(e) == HarbourDE);
			Assert.Equal(AmazonImage("B00HARBR01"), german.Url);
			Assert.StartsWith("http://www.amazon.de/gp/product/B00HARBR01/", Link(german));
			// Ordered by URL, since this test leaves the worker's order unchecked; 1000101 sorts
			// before 1000102.
			var discogsPictures = Pictures(item, InfoSource.DiscogsArtistSite).OrderBy(e => e.Url).ToArray();
			Assert.Equal(new[] { HarbourDE, Coastal }, discogsPictures.Select(Release));
			Assert.Equal(new[] { "https://www.discogs.com/release/1000101", "https://www.discogs.com/release/1000102" }, discogsPictures.Select(Link));
			Assert.All(discogsPictures, e => Assert.Equal(500, Side(e.PictureData)));

			// The album keeps the track's result of the German release and looks up the others.
			var result = new Result();
			result.AddDataIntf(german.GetDataIntf<ITagProposal>());
			result.AddDataIntf(german);
			result.AddDataIntf(new ScoreResult() { ImageSource = InfoSource.Amazon });
			item.AddDataIntf(result);
			IAlbumItem album = item.CreateAlbumItem();
			album.PrepareTag();
			amazon.Process(job, album);
			// Assert.Same checks that the album's single result holds the very picture object
			// taken from the item, not a new lookup.
			Assert.Same(german, album.GetDataIntfs<IResult>().Single()._PictureProposal);
			Assert.Equal(new[] { HarbourUS, Coastal }, Pictures(album, InfoSource.Amazon).Select(Release).OrderBy(e => e));

			// Without the table the query result comes from the cache.
			amazonTable.DeleteIfExists();
			amazon.Process(jobAgain, again);
			// The two pictures found here are HarbourDE's and HarbourUS's, as for the first item.
			Assert.Equal(2, Pictures(again, InfoSource.Amazon).Length);
		}

		[Fact]
		public void DiscogsWebApiTakesPrimaryImageOfBestHint()
		{
			var engine = new TestProcessWorker(withCache: true);
			IMediaItem item = Item(out Job job);

			// Error pages are not cached: the next run asks again.
			StandIns.ErrorPages(() => engine.Worker<WrkDiscogsImageFromWebApi>().Process(job, item));
			Assert.Empty(Pictures(item, InfoSource.DiscogsArtistSite));
			engine.Worker<WrkDiscogsImageFromWebApi>().Process(job, item);

			var picture = Pictures(item, InfoSource.DiscogsArtistSite).Single();
			Assert.Equal(DiscogsImage(1000102), picture.Url);
			Assert.Equal(Coastal, Release(picture));
			Assert.Equal("https://www.discogs.com/release/1000102", Link(picture));
			Assert.Equal(500, Side(picture.PictureData));

			Assert.Equal(DiscogsImage(1000103), WrkDiscogsImageFromWebApi.GetImageUrlFromReleaseUrl("https://www.discogs.com/release/1000103", CancellationToken.None));
			Assert.Null(WrkDiscogsImageFromWebApi.GetImageUrlFromReleaseUrl("https://www.discogs.com/release/999", CancellationToken.None));
		}

		[Fact]
		public void DiscogsDownloadKeepsDailyLimit()
		{
			// These limits are static and shared by all users of WrkDiscogsImageBase, so they are
			// saved here and restored in finally whatever the outcome.
			int? perDay = WrkDiscogsImageBase.CountImagesPerDay, left = WrkDiscogsImageBase.CountImagesLeft;
			DateTime? reset = WrkDiscogsImageBase.TimeOfReset;
			try
			{
				// With no images left and the reset an hour away, the download must throw an
				// Exception whose message contains "Tageslimit".
				WrkDiscogsImageBase.CountImagesLeft = 0;
				WrkDiscogsImageBase.TimeOfReset = DateTime.Now.AddHours(1);
				Assert.Contains("Tageslimit", Assert.Throws<Exception>(() => WrkDiscogsImageBase.DownloadImageDataDiscogs(DiscogsImage(1000103), CancellationToken.None)).Message);

				// A reset time in the past lets the download go ahead. The asserts then show that
				// the counters are taken from the X-Discogs-Ratelimit headers of the answer: 100
				// per day, at most 99 left after this download, and a reset within one day.
				WrkDiscogsImageBase.TimeOfReset = DateTime.Now.AddSeconds(-1);
				Assert.Equal(600, Side(WrkDiscogsImageBase.DownloadImageDataDiscogs(DiscogsImage(1000103), CancellationToken.None)));
				Assert.Equal(100, WrkDiscogsImageBase.CountImagesPerDay);
				Assert.InRange(WrkDiscogsImageBase.CountImagesLeft.Value, 0, 99);
				Assert.InRange(WrkDiscogsImageBase.TimeOfReset.Value, DateTime.Now, DateTime.Now.AddDays(1));
				// This URL names no catalogue image, so the host answers 404, and the download
				// gives null rather than throwing.
				Assert.Null(WrkDiscogsImageBase.DownloadImageDataDiscogs("https://i.discogs.com/images/R-9-9.jpg", CancellationToken.None));
			}
			finally
			{
				WrkDiscogsImageBase.CountImagesPerDay = perDay;
				WrkDiscogsImageBase.CountImagesLeft = left;
				WrkDiscogsImageBase.TimeOfReset = reset;
			}
		}

		[Fact]
		public void SearchesFindAndCacheCovers()
		{
			var engine = new TestProcessWorker(withCache: true);
			var workers = new IBaseWorker[] { engine.Worker<WrkBingSearchImage>(), engine.Worker<WrkGoogleSearchImage>(), engine.Worker<WrkiTunesSearchImage>() };
			var sources = new[] { InfoSource.BingSearch, InfoSource.WebSearchGoogleImage, InfoSource.WebSearchiTunesImage };
			IMediaItem item = Item(out Job job), again = Item(out Job jobAgain);

			// Each of the three search workers runs once on the first item; its result lists and
			// images are cached for the offline run below.
			workers.ToList().ForEach(e => e.Process(job, item));

			Assert.Empty(item.GetDataIntfs<IError>());
			var bing = Pictures(item, InfoSource.BingSearch);
			Assert.Equal(new[] { DiscogsImage(1000102), DiscogsImage(1000101), AmazonImage("B00HARBUS5") }, bing.Select(e => e.Url));
			Assert.Equal(new[] { Coastal, HarbourDE, HarbourDE }, bing.Select(Release));
			Assert.Equal("https://www.discogs.com/release/1000102", Link(bing[0]));
			Assert.Equal(new[] { 500, 500, 500 }, bing.Select(e => Side(e.PictureData)));
			// Google finds the same images in the same order as Bing.
			Assert.Equal(bing.Select(e => e.Url), Pictures(item, InfoSource.WebSearchGoogleImage).Select(e => e.Url));
			var itunes = Pictures(item, InfoSource.WebSearchiTunesImage);
			Assert.Equal(new[] { Coastal, HarbourDE }, itunes.Select(Release));
			Assert.All(itunes, e => Assert.EndsWith("/100x100bb.jpg", Link(e)));
			// Bing quotes the tag's parts, Google does not.
			Assert.True(engine.Cache.Get(WrkBingSearchImage.CacheType_ImageQuery, "\"Quiet Harbour\" \"Harbour Lights\"", out byte[] bingLinks));
			Assert.Contains(DiscogsImage(1000101), Encoding.UTF8.GetString(bingLinks));
			Assert.True(engine.Cache.Get(WrkGoogleSearchImage.CacheType_ImageQuery, "Quiet Harbour Harbour Lights", out byte[] googleLinks));

			// The cached lists and images serve the same item again without a request.
			StandIns.Offline(() => workers.ToList().ForEach(e => e.Process(jobAgain, again)));
			Assert.Empty(again.GetDataIntfs<IError>());
			foreach (InfoSource source in sources)
				Assert.Equal(Pictures(item, source).Select(e => e.Url), Pictures(again, source).Select(e => e.Url));

			// An album item searches for its own tag, with fewer pictures.
			IAlbumItem album = again.CreateAlbumItem();
			album.PrepareTag();
			StandIns.Offline(() => workers.ToList().ForEach(e => e.Process(jobAgain, album)));
			Assert.Equal(new[] { DiscogsImage(1000101), AmazonImage("B00HARBUS5") }, Pictures(album, InfoSource.BingSearch).Select(e => e.Url));
			// The album's Google picture is tied to the album's own original tag object, not to a
			// release proposal.
			Assert.Same(album._TagOriginal, Pictures(album, InfoSource.WebSearchGoogleImage)[0].GetDataIntf<ITagProposal>());
		}

		[Fact]
		public void GetImageUsesCacheAndReportsFailures()
		{
			var engine = new TestProcessWorker(withCache: true);
			Job job = TestProcessWorker.JobOf("morning-tide.mp3");
			IMediaItem item = job.MediaItems.Single();
			// Throws on every call, so any image not already in the cache fails to load.
			Func<string, CancellationToken, byte[]> broken = (url, token) => { throw new IOException("broken"); };

			byte[] stored;
			// An 800x400 JPEG put straight into the Bing image cache. GetImage returns it with 500
			// as its longer side, so cached data is shrunk on the way out and the downloader is
			// never called.
			using (var bitmap = new Bitmap(800, 400))
			using (var stream = new MemoryStream())
			{
				bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
				stored = stream.ToArray();
			}
			engine.Cache.Add(WrkBase.GetImageCacheType(InfoSource.BingSearch), "http://images.example/cached.jpg", stored);
			Assert.Equal(500, Side(WrkBase.GetImage<CoverTests>(job, engine, item, "http://images.example/cached.jpg", InfoSource.BingSearch, broken)));

			// With its default last argument GetImage swallows the download failure and returns
			// null; passing false lets the IOException through.
			Assert.Null(WrkBase.GetImage<CoverTests>(job, engine, item, "http://images.example/broken.jpg", InfoSource.BingSearch, broken));
			Assert.Throws<IOException>(() => WrkBase.GetImage<CoverTests>(job, engine, item, "http://images.example/broken.jpg", InfoSource.BingSearch, broken, false));

			// A release without cover art: no proposal, no error, and the miss is cached.
			var tagProposal = new TagProposal() { Source = InfoSource.AcousticId };
			tagProposal.AddDataIntf(new ScoreRelease());
			tagProposal.AddDataIntf(new UID(WellKnownUIDs.MB_Release, StaticBloom));
			item.AddDataIntf(tagProposal);
			engine.Worker<WrkCoverArtArchive>().Process(job, item);
			Assert.Empty(Pictures(item, InfoSource.CoverArtArchive));
			Assert.Empty(item.GetDataIntfs<IError>());
			// Get returns true with null data: the miss is stored as a null entry under the Cover
			// Art Archive image type, keyed by the release's image URL.
			Assert.True(engine.Cache.Get(WrkBase.GetImageCacheType(InfoSource.CoverArtArchive), WrkCoverArtArchive.GetImageUrlByRelease(StaticBloom), out byte[] missing));
			Assert.Null(missing);
		}

		[Fact]
		public void StaticHelpersReadUrls()
		{
			// Null, and an image URL without the images/P/ form, both give "Unknown_Path". The
			// _SL75_ form maps to the ecj host, and the ?SITBD-L form keeps ecx.
			Assert.Equal("Unknown_Path", WrkAmazonImageBase.GetAmazonURL(null));
			Assert.Equal("Unknown_Path", WrkAmazonImageBase.GetAmazonURL(AmazonImage("B00HARBR01")));
			Assert.Equal("http://ecj.images-amazon.com", WrkAmazonImageBase.GetAmazonURL("http://ecx.images-amazon.com/images/P/B00HARBR01._SL75_.LZZZZZZZ.jpg._SL75_"));
			Assert.Equal("http://ecx.images-amazon.com", WrkAmazonImageBase.GetAmazonURL("http://ecx.images-amazon.com/images/P/B00HARBR01._LZZZZZZZ.jpg?SITBD-L"));
			Assert.Equal("http://www.amazon.de/gp/product/B00HARBR01/ref=as_li_ss_tl?ie=UTF8&tag=TAG&link_code=as2&camp=1638&creative=19454",
				WrkAmazonImageBase.GetAmazonProductURL(AmazonImage("B00HARBR01"), "B00HARBR01", "TAG"));

			// AsinFromUrl trims surrounding spaces and the newline, and an empty last segment
			// gives an empty string. A bare ASIN or null gives null; ReleaseIDFromUrl below
			// behaves the same way.
			Assert.Equal("B00COAST02", WrkAmazonImageBase.AsinFromUrl(" http://www.amazon.co.uk/gp/product/B00COAST02 \n"));
			Assert.Equal("", WrkAmazonImageBase.AsinFromUrl("http://www.amazon.co.uk/gp/product/"));
			Assert.Null(WrkAmazonImageBase.AsinFromUrl("B00COAST02"));
			Assert.Null(WrkAmazonImageBase.AsinFromUrl(null));

			Assert.Equal("1000101", WrkDiscogsImageBase.ReleaseIDFromUrl("https://www.discogs.com/release/1000101 "));
			Assert.Equal("", WrkDiscogsImageBase.ReleaseIDFromUrl("https://www.discogs.com/release/"));
			Assert.Null(WrkDiscogsImageBase.ReleaseIDFromUrl("1000101"));
			Assert.Null(WrkDiscogsImageBase.ReleaseIDFromUrl(""));
		}
	}
}
