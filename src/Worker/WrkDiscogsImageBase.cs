/*
 * Shared base for the Discogs cover-image workers. CreatePictureProposal turns an image URL into a
 * FrontCover proposal and attaches it to the media item together with its web link and tag
 * proposal. The image is fetched through GetImage, using the Discogs HTTP download function and
 * the DiscogsArtistSite cache type. Static counters hold the daily Discogs limit read from
 * response headers by the obsolete API download method, which refuses to download while no
 * requests remain before the reset time. ReleaseIDFromUrl takes the last path segment of a release
 * URL.
 */
using System;
using System.Linq;
using ALDATO.Data;
using ALDATO.EcoSystem;
using ALDATO.Worker.Discogs;
using Logging;
using HtmlAgilityPack;
using Ixrolia.REST.Http;
using ToolBox;
using System.Net.Http;

namespace ALDATO.Worker
{
	public abstract class WrkDiscogsImageBase : WrkBase
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="processWorker"></param>
		public WrkDiscogsImageBase(IProcessWorker processWorker)
			: base(processWorker) { }

		#region static properties
		/// <summary>
		/// These are static, so they are shared by all derived workers and threads. They stay null
		/// until a first API response fills them.
		/// </summary>
		public static int? CountImagesPerDay = null;
		public static int? CountImagesLeft = null;
		public static DateTime? TimeOfReset = null;
		#endregion


		/// <summary>
		/// Create a picture proposal from a discogs url
		/// </summary>
		/// <param name="job">the process job</param>
		/// <param name="mediaItem">the media item to rate</param>
		/// <param name="imageUrl">the proposed image url</param>
		/// <param name="discogsUrl">the discogs image url</param>
		/// <param name="tagProposal">the tag proposal</param>
		/// <returns></returns>
		protected PictureProposal CreatePictureProposal(IJob job, IMediaItem mediaItem, string imageUrl, string discogsUrl, ITagProposal tagProposal)
		{
			if (string.IsNullOrEmpty(imageUrl))
				return null;

			// catchException is false here, so a failed download surfaces as an exception after
			// logging instead of returning null.
			var imageBytes = GetImage<WrkDiscogsImageBase>(job, processWorker, mediaItem, imageUrl,
					InfoSource.DiscogsArtistSite,
					WrkDiscogsImageFromHttp.GetDiscogsImageByFileNameViaHttp, false);

			// Null can still arrive when the download function itself returns null.
			if (imageBytes == null)
				return null;

			var pictureProposal = new PictureProposal(PictureType.FrontCover, imageBytes, InfoSource.DiscogsArtistSite, imageUrl)
			{
				DebugOut = "Discogs/Azure"
			};

			// A missing Discogs URL is stored as the literal text "(null)".
			pictureProposal.AddDataIntf(new WebLink(InfoSource.DiscogsArtistSite, string.IsNullOrEmpty(discogsUrl)?"(null)":discogsUrl, true, true));
			pictureProposal.AddDataIntf(tagProposal);
			mediaItem.AddDataIntf(pictureProposal);
			Log<WrkDiscogsImageBase>.LogInfo("Reading '{0}', found album cover image size {1}k", mediaItem.DebugDisplayName, imageBytes.Length/1024);
			return pictureProposal;
		}


		#region Downloading image from DISCOGS API
		[Obsolete("Download via API wurde von Discogs gesperrt, use WrkDiscogsImageFromHttp.GetDiscogsImageByFileNameViaHttp")]
		public static byte[] DownloadImageDataDiscogs(string uri, System.Threading.CancellationToken cancellationToken)
		{
			#region Check count per day
			// Blocks only when the counter is known and at zero. If TimeOfReset is null the
			// comparison is false, so the download goes ahead.
			if (CountImagesLeft.HasValue && CountImagesLeft.Value == 0)
			{
				if (DateTime.Now < TimeOfReset)
					throw new Exception(string.Format("Tageslimit {0} von discogs erreicht in {1}", CountImagesPerDay, TimeOfReset - DateTime.Now));
			}
			#endregion

			using (var hc = new HttpClient())
			{
				using (var response = hc.SendLimited(new HttpRequestMessage(HttpMethod.Get, uri), cancellationToken))
				{
					// Are we OK with the service response?
					if (!response.IsSuccessStatusCode || !response.Content.Headers.ContentType.MediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
						return null;

					// Wait with the token throws OperationCanceledException on cancellation.
					var asyncBytes = response.Content.ReadAsByteArrayAsync();
					asyncBytes.Wait(cancellationToken);

					#region Verfügbare 24h-Requests zählen
					int ii;
					// The reset header holds seconds from now: for example, 3600 sets TimeOfReset
					// one hour ahead.
					if (int.TryParse(response.Headers.GetValues("X-Discogs-Ratelimit-Daymax").FirstOrDefault(), out ii))
						CountImagesPerDay = ii;
					if (int.TryParse(response.Headers.GetValues("X-Discogs-Ratelimit-Daylimit").FirstOrDefault(), out ii))
						CountImagesLeft = ii;
					if (int.TryParse(response.Headers.GetValues("X-Discogs-Ratelimit-Dayrestriction").FirstOrDefault(), out ii))
						TimeOfReset = DateTime.Now.AddSeconds(ii);
					// Logs at every multiple of 50 and at every value below 50. An unknown count
					// counts as 0 and is logged.
					if (CountImagesLeft.GetValueOrDefault() % 50 == 0 || CountImagesLeft.GetValueOrDefault() < 50)
						Log<WrkDiscogsImageFromWebApi>.LogInfo("From discogs: countPerDay {0}, left {1}, timeOfReset {2}", CountImagesPerDay, CountImagesLeft, TimeOfReset);
					#endregion

					return asyncBytes.Result;
				}
			}
		}
		#endregion
		/// <summary>
		/// A URL ending in /release/12345 yields "12345". Input with no slash gives null, and a
		/// trailing slash gives an empty string.
		/// </summary>
		public static string ReleaseIDFromUrl(string releaseUrl)
		{
			string releaseId = null;
			if (!string.IsNullOrEmpty(releaseUrl))
			{
				releaseUrl = releaseUrl.Trim();
				int last = releaseUrl.LastIndexOf("/", StringComparison.InvariantCulture);
				if (last >=0)
					releaseId = releaseUrl.Substring(last + 1);
			}
			return releaseId;
		}
	}
}
