/*
 * Finds candidate cover images through the iTunes Search API's JSON album results. ProcessIntern
 * and ProcessInternAlbum both give GetCoverImageLinks to ProcessSpecial with the same arguments.
 * GetCoverImageLinks answers from the cache by query text when it can. Otherwise GetResponse runs
 * one throttled search restricted to music albums, and the artwork URLs of at most the first two
 * results become the returned list.
 */
namespace ALDATO.Worker
{
    using Logging;
    using ALDATO.EcoSystem;
    using ALDATO.Worker.iTunes;
    using Ixrolia.REST.Deserialize;
    using Ixrolia.REST.Http;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using ToolBox;

    [Worker(sGuid), CacheAzure(CacheType_ImageQuery, 60), CacheLocal(CacheType_ImageQuery, 60)]
    public class WrkiTunesSearchImage : WrkSearchImageBase
    {
        public const string CacheType_ImageQuery = "WrkiTunesSearchImage_ImageQuery";
        public const string sGuid = "{4970E321-C10D-4697-9356-E78AD1447894}";
        private static Throttle throttle;

        public WrkiTunesSearchImage(IProcessWorker processWorker) : base(processWorker)
        {
        }

        static WrkiTunesSearchImage()
        {
            // One throttle per type, shared by every instance and by the static
            // GetCoverImageLinks.
            throttle = new Throttle(null, 3.0, typeof(WrkiTunesSearchImage).FullName, -1, 0.05);
        }

        public static Guid ID =>
            new Guid(sGuid);

        protected override void Init()
        {
        }

        protected override ProceedingResult ProcessIntern(IJob job, IMediaItem mediaItem)
        {
            base.ProcessSpecial<WrkiTunesSearchImage>(job, mediaItem, 2, 2, false, InfoSource.WebSearchiTunesImage, new GetCoverImageLinksdelegate(WrkiTunesSearchImage.GetCoverImageLinks), null);
            return ProceedingResult.Done;
        }

        protected override ProceedingResult ProcessInternAlbum(IJob job, IAlbumItem albumItem)
        {
            base.ProcessSpecial<WrkiTunesSearchImage>(job, albumItem, 2, 2, false, InfoSource.WebSearchiTunesImage, new GetCoverImageLinksdelegate(WrkiTunesSearchImage.GetCoverImageLinks), null);
            return ProceedingResult.Done;
        }

        public static IEnumerable<WebImageInfo> GetCoverImageLinks(string query, IBinaryCache Cache, IJob job)
        {
            byte[] buffer;
            // The key is the raw query text, so each distinct wording is cached on its own.
            if ((Cache != null) && Cache.Get(CacheType_ImageQuery, query, out buffer))
            {
                Log<WrkiTunesSearchImage>.LogInfo("For query {0} (Cache)", query);
                return ToolBox.Serialization.FromJson<IEnumerable<WebImageInfo>>(buffer);
            }
            SearchResponse response = null;
            try
            {
                // A failed request is only logged, and its empty list is not cached.
                response = GetResponse(query, job.CancellationToken);
            }
            catch (Exception exception)
            {
                Log<WrkDiscogsImageFromWebApi>.LogError("Web api response error: {0}", exception);
            }
            List<WebImageInfo> list = new List<WebImageInfo>();
            try
            {
                if ((response != null) && (response.Results != null))
                {
                    // Only artworkUrl100 is kept and RefererUrl stays unset; at most two of the up
                    // to ten requested results are used.
                    response.Results.Take(2).ForEach((x, i) => list.Add(new WebImageInfo { ImageUrl = x.artworkUrl100 }), null);
                }
            }
            catch (Exception)
            {
            }
            // A response that arrived is cached even when it had no results or building the list
            // threw, so an empty list is stored; only a null response is kept out of the cache.
            if ((Cache != null) && (response != null))
            {
                Cache.Add(CacheType_ImageQuery, query, ToolBox.Serialization.ToJson(list));
                Log<WrkiTunesSearchImage>.LogInfo("For query {0} add to cache", query);
            }
            return list;
        }

        internal static SearchResponse GetResponse(string query, System.Threading.CancellationToken ct)
        {
            // Release in the finally block frees the slot even when the request fails or is
            // cancelled.
            throttle.WaitOne();
            try
            {
                using (Ixrolia.REST.Http.RestClient client = new Ixrolia.REST.Http.RestClient(new Uri("https://itunes.apple.com/search"), null))
                {
                    client.HeaderAcceptJson = true;
                    // The reply is always read with JsonDeserializer, whatever content type the
                    // server reports.
                    client.DeserializerTypeForced = typeof(JsonDeserializer);
                    client.Parameters.Add("media", "music");
                    client.Parameters.Add("entity", "album");
                    client.Parameters.Add("limit", "10");
                    client.Parameters.Add("term", query);
                    RestResponse<SearchResponse> response = client.Execute<SearchResponse>(ct, null);
                    Log<WrkDiscogsImageFromWebApi>.DataVerbose("{0}", response.Content);
                    // Only the deserialized body is returned; when it is null, GetCoverImageLinks
                    // returns an empty list and caches nothing.
                    return response.Data;
                }
            }
            finally
            {
                throttle.Release();
            }
        }
    }
}
