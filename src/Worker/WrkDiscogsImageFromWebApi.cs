/*
 * Looks up a cover image for a media item from Discogs release data fetched as JSON from a web
 * API. ProcessIntern takes the item's Discogs link hints, best score first, and turns each link
 * into a release ID. GetJsonResponse then fetches that release, answering from the cache when it
 * can and otherwise calling GetResponse under the shared static throttle. GetOne picks an image
 * from the release, and the first usable image becomes a picture proposal, which ends the loop.
 * GetImageUrlFromReleaseUrl offers the same lookup as a static call, with one delayed retry.
 */
namespace ALDATO.Worker
{
    using HtmlAgilityPack;
    using Logging;
    using ALDATO.Data;
    using ALDATO.EcoSystem;
    using ALDATO.Worker.Discogs;
    using Ixrolia.REST.Deserialize;
    using Ixrolia.REST.Http;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using ToolBox;

    [CacheLocal(CacheType_ImageLinks, 60), CacheAzure(CacheType_ImageLinks, 60), Worker(sGuid)]
    public class WrkDiscogsImageFromWebApi : WrkDiscogsImageBase
    {
        public const string CacheType_ImageLinks = "WrkDiscogsImageFromWebApi_ImageLinks";
        public const string sGuid = "{3E1D1A5B-C85F-4A03-BA40-F52165DDF0D0}";

        public WrkDiscogsImageFromWebApi(IProcessWorker processWorker) : base(processWorker)
        {
        }

        static WrkDiscogsImageFromWebApi()
        {
            // Built once per type, so every instance and the static GetImageUrlFromReleaseUrl
            // share one throttle.
            throttle = new Throttle(1, 1, "WrkDiscogsImageFromWebApi_ImageLinks", -1, 0.05);
        }

        public static Throttle throttle { get; private set; }

        public static Guid ID =>
            new Guid(sGuid);

        protected override void Init()
        {
        }

        protected override ProceedingResult ProcessIntern(IJob job, IMediaItem mediaItem)
        {
            IEnumerable<ICoverArtHint> dataIntfs = mediaItem.GetDataIntfs<ICoverArtHint>();
            // Hints are tried from the highest Score down, and the exception thrown after a
            // proposal stops the loop, so at most one proposal is made per call; the second
            // delegate logs the exceptions that ForEach hands to it.
            dataIntfs.Where(s => s.Type == WellKnownCoverHintTypes.DiscogsLink).OrderByDescending(s => s.Score).ForEach(delegate (ICoverArtHint s, int i) {
                // When GetJsonResponse returns null, GetOne also returns null and this hint is
                // skipped.
                Image image = GetOne(GetJsonResponse(job, mediaItem, WrkDiscogsImageBase.ReleaseIDFromUrl(s.Url)));
                if ((image != null) && !string.IsNullOrEmpty(image.Uri))
                {
                    // The hint's own URL and its attached ITagProposal, if any, go with the image
                    // URI into the proposal.
                    CreatePictureProposal(job, mediaItem, image.Uri, s.Url, s.GetDataIntf<ITagProposal>());
                    throw new ExitEnumerationException();
                }
            }, delegate (Exception exception) {
                Log<WrkDiscogsImageFromWebApi>.LogError("Web api response error: {0}", exception);
            });
            // Done is returned whether or not any hint produced a proposal.
            return ProceedingResult.Done;
        }

        private WrkDiscogsJsonResponse GetJsonResponse(IJob job, IMediaItem mediaItem, string releaseID)
        {
            string content;
            // The cache key is the release ID alone, so different URLs with the same ID share one
            // entry, and a hit skips both the throttle and the network.
            if ((base.processWorker.Cache != null) && base.processWorker.Cache.GetString(CacheType_ImageLinks, releaseID, out content))
            {
                Log<WrkDiscogsImageFromWebApi>.LogInfo("For url {0}", releaseID);
                Log<WrkDiscogsImageFromWebApi>.DataVerbose("{0}", content);
                return new JsonDeserializer().Deserialize<WrkDiscogsJsonResponse>(content);
            }
            try
            {
                RestResponse<WrkDiscogsJsonResponse> response = GetResponse(releaseID, job.CancellationToken);
                // Only content that gave data is cached, so an error reply is asked again later.
                if ((base.processWorker.Cache != null) && (response.Data != null))
                {
                    base.processWorker.Cache.AddString(CacheType_ImageLinks, releaseID, response.Content);
                    Log<WrkDiscogsImageFromWebApi>.LogInfo("For url {0} add to cache", releaseID);
                }
                if (base.processWorker.Tracelevel.TraceVerbose)
                {
                    // The raw JSON is stored on the media item only when verbose tracing is on.
                    mediaItem.StoreDebugInfo("Discogs Response - DiscogsCoverImageLinks", "Discogs.response.json", response.Content, null);
                }
                Log<WrkDiscogsImageFromWebApi>.DataVerbose("{0}", response.Content);
                return response.Data;
            }
            catch (Exception exception)
            {
                // Any failure in the request path becomes null, which GetOne turns into no image.
                Log<WrkDiscogsImageFromWebApi>.LogError("Web api response error: {0}", exception);
                return null;
            }
        }

        private static RestResponse<WrkDiscogsJsonResponse> GetResponse(string releaseID, CancellationToken ct)
        {
            // WaitOne and Release bracket the request in try/finally, so a failing or cancelled
            // request still frees its throttle slot.
            throttle.WaitOne();
            try
            {
                using (RestClient client = new RestClient("https://api.discogs.com/releases/", null))
                {
                    client.HeaderAcceptJson = true;
                    client.SetUserAgent(WrkBase.UserAgent);
                    RestRequest req = client.GetNewRequest(null);
                    // The release ID becomes the last path segment, appended to the absolute form
                    // of the base URI after its trailing slash.
                    req.RequestUri = new Uri(req.RequestUri.AbsoluteUri + releaseID);
                    return client.ExecuteWithErrLog<WrkDiscogsJsonResponse>(ct, req, "Web api error: {0}");
                }
            }
            finally
            {
                throttle.Release();
            }
        }

        private static Image GetOne(WrkDiscogsJsonResponse response)
        {
            if ((response != null) && (response.Images != null))
            {
                // The type match ignores case, so "Primary" also counts; without a primary image
                // the first in list order is used, and an empty list gives null.
                Image image = response.Images.FirstOrDefault(x => string.Equals("primary", x.Type, StringComparison.InvariantCultureIgnoreCase));
                if (image == null)
                {
                    image = response.Images.FirstOrDefault();
                }
                if (image != null)
                {
                    return image;
                }
            }
            return null;
        }

        [Obsolete("Discogs API benötigt persönlichen Key (bzw. für Bilder download) -> use WrkDiscogsImageFromHttp.xxxx")]
        public static string GetImageUrlFromReleaseUrl(string releaseUrl, CancellationToken cancellationToken)
        {
            string releaseID = WrkDiscogsImageBase.ReleaseIDFromUrl(releaseUrl);
            // Unlike GetJsonResponse there is no catch here, so exceptions from GetResponse reach
            // the caller.
            RestResponse<WrkDiscogsJsonResponse> response = GetResponse(releaseID, cancellationToken);
            // A successful status with no data is treated as a throttled reply. The request is
            // retried once after 5000 ms, and the outcome of the retry is only logged.
            if ((response.Data == null) && response.HttpMessage.IsSuccessStatusCode)
            {
                Thread.Sleep(5000);
                response = GetResponse(releaseID, cancellationToken);
                if (response.Data == null)
                {
                    Log<WrkDiscogsImageFromWebApi>.LogError("DiscogsApi no Cover for {0}!", releaseUrl);
                }
                else
                {
                    Log<WrkDiscogsImageFromWebApi>.LogWarning("DiscogsApi requires throttle for {0}!", releaseUrl);
                }
            }
            // After a failed retry Data is still null, so GetOne returns null and so does this
            // method.
            Image one = GetOne(response.Data);
            if (one == null)
            {
                return null;
            }
            return one.Uri;
        }
    }
}
