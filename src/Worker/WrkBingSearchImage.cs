/*
 * Finds cover images through Bing image search. Both plain items and albums go to the inherited
 * ProcessSpecial routine, with GetCoverImageLinks as the link source and BingSearch as the info
 * source. GetCoverImageLinks looks the query up in the binary cache under CacheType_ImageQuery and
 * returns the stored results on a hit. On a miss it fetches the Bing result page behind a static
 * throttle shared by every instance, parses it with ParseHtml and stores the results back as JSON.
 * The class attributes register that cache type for local and Azure caching.
 */
using ALDATO.Data;
using ALDATO.EcoSystem;
using ALDATO.Worker.Discogs;
using Logging;
using System;
using System.Text.RegularExpressions;
using Ixrolia.REST.Http;
using ToolBox;
using System.Collections.Generic;
using System.Threading;


namespace ALDATO.Worker
{
	[CacheAzure(CacheType_ImageQuery, 20)]
	[CacheLocal(CacheType_ImageQuery, 20)]
	[WorkerAttribute(sGuid)]
	public partial class WrkBingSearchImage : WrkSearchImageBase, IWorkerCoverArt
	{
		/// <summary>
		/// Identifies this worker in WorkerAttribute and is the text that ID parses.
		/// </summary>
		public const string sGuid = "{04294A62-D7D2-40DE-97A4-7957C720FA46}";
		public static Guid ID
		{
			get { return new Guid(sGuid); }
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="processWorker"></param>
		public WrkBingSearchImage(IProcessWorker processWorker)
			: base(processWorker) { }


		/// <summary>
		/// Also used in the class attributes, so it has to remain a compile-time constant.
		/// </summary>
		public const string CacheType_ImageQuery = "WrkBingSearchImage_ImageQuery";


		/// <summary>
		/// Nothing to prepare, but the base CheckInit still calls this once before the first
		/// Process.
		/// </summary>
		protected override void Init()
		{
		}

		/// <summary>
		/// The result of ProcessSpecial is ignored. Any exception that escapes it is caught by the
		/// base Process, which records it on the item and returns Error.
		/// </summary>
		protected override ProceedingResult ProcessIntern(IJob job, IMediaItem mediaItem)
		{
			ProcessSpecial<WrkBingSearchImage>(job, mediaItem, 3, 2, catchException: false,
				infoSource: InfoSource.BingSearch, 
				getCoverImageLinksFunc: GetCoverImageLinks);
			return ProceedingResult.Ok;
		}

		/// <summary>
		/// Differs from the item path only in the first number passed (2 instead of 3).
		/// </summary>
		protected override ProceedingResult ProcessInternAlbum(IJob job, IAlbumItem albumItem)
		{
			ProcessSpecial<WrkBingSearchImage>(job, albumItem, 2, 2, catchException: false,
				infoSource: InfoSource.BingSearch,
				getCoverImageLinksFunc: GetCoverImageLinks);
			return ProceedingResult.Ok;
		}

		/// <summary>
		/// Use BING to get html code to search for image directly.
		/// </summary>
		/// <param name="query"></param>
		/// <returns></returns>
		public static IEnumerable<WebImageInfo> GetCoverImageLinks(string query, IBinaryCache Cache, IJob job)
		{
			string requestUrl = null;
			byte[] cacheBytes;
			// With a null cache every call goes to Bing, and nothing is stored afterwards.
			if (Cache != null && Cache.Get(CacheType_ImageQuery, query, out cacheBytes))
			{
				Log<WrkBingSearchImage>.LogInfo("Good happens, I got Bing image results for query {0} from BingSearchImageQueryCache", query);
				return cacheBytes.FromJson<IEnumerable<WebImageInfo>>();
			}
			else
			{
				string htmlResult = null;
				// The slot is released in finally, so a failed or cancelled request never keeps it
				// taken.
				_throttle.WaitOne();
				try
				{
					htmlResult = HtmlSearchRequest(query, out requestUrl, job.CancellationToken);
				}
				finally
				{
					_throttle.Release();
				}

				// Parsing runs outside the throttle, so only the network request is limited.
				var webImageInfoCollection = ParseHtml(htmlResult, requestUrl);

				if (Cache != null)
				{
					// Stored as JSON bytes to match the FromJson read on a hit; both sides must
					// use the same type.
					Cache.Add(CacheType_ImageQuery, query, webImageInfoCollection.ToJson());
					Log<WrkBingSearchImage>.LogInfo("Image Query results for {0} found and stored in mem cache", query);
				}

				return webImageInfoCollection;
			}
		}
		#region Const Regexps
		/// <summary>
		/// Matches size text such as "800 x 600 px".
		/// </summary>
		public static Regex regExpImageSize = new Regex(@"\d+ x \d+ px", RegexOptions.Compiled | RegexOptions.CultureInvariant);
		public static Regex BingRegex = new Regex(@"^https?://(www.)?(\w+\.)?bing\.com", RegexOptions.Compiled | RegexOptions.CultureInvariant);
		#endregion


		/// <summary>
		/// Search for image items on Bing.com using the query specified.
		/// </summary>
		/// <param name="query">The search query</param>
		/// <param name="requestUrl">The url that was requested</param>
		/// <param name="cancellationToken">The cancellation token</param>
		/// <returns>returns the html result of the search</returns>
		internal static string HtmlSearchRequest(string query, out string requestUrl, CancellationToken cancellationToken)
		{
			#region Setup the webrequest to bing
			// The client is disposed after the call. requestUrl receives the URL that was actually
			// sent, with the query as the q parameter.
			using (var client = new RestClient(new Uri("https://www.bing.com/images")))
			{
				client.Parameters.Add("q", query);

				return  client.SendReceiveResponseString(out requestUrl, cancellationToken);
			}
			#endregion
		}

		/// <summary>
		/// Static, so all Bing lookups in the process share one limit.
		/// </summary>
		static Throttle _throttle = new Throttle(null, 3, "IoThrottle", -1, 0.05);
	}
}
