/*
 * Finds candidate cover images by scraping the HTML of a Google mobile image search. ProcessIntern
 * and ProcessInternAlbum both hand GetGoogleCoverImageLinks to the base class's ProcessSpecial as
 * the link provider, with different numeric arguments for single items and albums. The provider
 * returns the cached list for a query when there is one. Otherwise it sends one throttled request
 * through HtmlSearchRequest, turns the page into pairs of image URL and referer URL with
 * ParseHtml, and caches that list even when it is empty.
 */
namespace ALDATO.Worker
{
    using Logging;
    using ALDATO.EcoSystem;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using ToolBox;

    [CacheLocal(CacheType_ImageQuery, 20), CacheAzure(CacheType_ImageQuery, 20), Worker(sGuid)]
    public class WrkGoogleSearchImage : WrkSearchImageBase
    {
        public const string CacheType_ImageQuery = "WrkGoogleSearchImage_ImageQuery";
        public const string sGuid = "{F8581921-FA30-4DF8-910D-AA581FDAD6CC}";
        private static Throttle throttle;

        public WrkGoogleSearchImage(IProcessWorker processWorker) : base(processWorker)
        {
        }

        static WrkGoogleSearchImage()
        {
            // One throttle per type, shared by every instance and every static call.
            throttle = new Throttle(null, 1.5, typeof(WrkGoogleSearchImage).FullName, -1, 0.05);
        }

        public static Guid ID =>
            new Guid(sGuid);

        protected override void Init()
        {
        }

        protected override ProceedingResult ProcessIntern(IJob job, IMediaItem mediaItem)
        {
            base.ProcessSpecial<WrkGoogleSearchImage>(job, mediaItem, 3, 2, false, InfoSource.WebSearchGoogleImage, new GetCoverImageLinksdelegate(WrkGoogleSearchImage.GetGoogleCoverImageLinks), null);
            return ProceedingResult.Done;
        }

        protected override ProceedingResult ProcessInternAlbum(IJob job, IAlbumItem albumItem)
        {
            base.ProcessSpecial<WrkGoogleSearchImage>(job, albumItem, 2, 2, false, InfoSource.WebSearchGoogleImage, new GetCoverImageLinksdelegate(WrkGoogleSearchImage.GetGoogleCoverImageLinks), null);
            return ProceedingResult.Done;
        }

        protected override bool UseNonStrictQuery =>
            true;

        public static IEnumerable<WebImageInfo> GetGoogleCoverImageLinks(string query, IBinaryCache Cache, IJob job)
        {
            string urlTemp = null;
            byte[] buffer;
            // The key is the raw query text, so queries that differ only in case or spacing get
            // separate entries.
            if ((Cache != null) && Cache.Get(CacheType_ImageQuery, query, out buffer))
            {
                Log<WrkGoogleSearchImage>.LogInfo("For query {0} (Cache)", query);
                return ToolBox.Serialization.FromJson<IEnumerable<WebImageInfo>>(buffer);
            }
            string htmlResult = null;
            // Only the HTTP call is inside the throttle; parsing and caching run after Release.
            throttle.WaitOne();
            try
            {
                // urlTemp receives the request URL from the client; ParseHtml later passes it to
                // ParseUrlFromOtherUrl for every link it extracts.
                htmlResult = HtmlSearchRequest(query, 20, out urlTemp, job.CancellationToken);
            }
            finally
            {
                throttle.Release();
            }
            // The same count of 20 is sent as the num parameter and used as the parse limit.
            List<WebImageInfo> list = ParseHtml(htmlResult, 20, urlTemp);
            if (Cache != null)
            {
                Cache.Add(CacheType_ImageQuery, query, ToolBox.Serialization.ToJson(list));
                Log<WrkGoogleSearchImage>.LogInfo("For query {0} add to cache", query);
            }
            return list;
        }

        internal static string HtmlSearchRequest(string query, int resultCount, out string url, CancellationToken ct)
        {
            using (Ixrolia.REST.Http.RestClient client = new Ixrolia.REST.Http.RestClient(new Uri("http://www.google.com/m/search"), null))
            {
                client.SetUserAgentComment("Mozilla/5.0 (ALDATO)");
                client.Parameters.Add("q", query);
                client.Parameters.Add("tbm", "isch");
                client.Parameters.Add("hl", "en");
                client.Parameters.Add("num", resultCount);
                return client.SendReceiveResponseString(out url, ct, null);
            }
        }

        internal static List<WebImageInfo> ParseHtml(string htmlResult, int resultCount, string url)
        {
            List<WebImageInfo> webInfos = new List<WebImageInfo>();
            HtmlAgilityPack.HtmlDocument document = new HtmlAgilityPack.HtmlDocument();
            document.LoadHtml(htmlResult);
            // The XPath matches each anchor whose text contains "Save"; SelectNodes gives null
            // when nothing matches, and the check below then returns an empty list.
            HtmlAgilityPack.HtmlNodeCollection htmlCollection = document.DocumentNode.SelectNodes("//a[contains(., 'Save')]");
            if (htmlCollection != null)
            {
                htmlCollection.Take(resultCount).ForEach(delegate (HtmlAgilityPack.HtmlNode x, int i)
                {
                    // The decoded markup is split at '&' and '?', so each parameter becomes its
                    // own piece; for example, "imgurl=X&imgrefurl=Y" yields pieces starting
                    // "imgurl=X" and "imgrefurl=Y".
                    string[] strArray = x.OuterHtml.UrlDecode().Split(new char[] { '&', '?' });
                    string imgUrl = strArray.First(v => (v.StartsWith("imgurl", StringComparison.InvariantCultureIgnoreCase) && !v.Contains("NaN")));
                    // "imgrefurl" does not start with "imgurl", so the two filters pick different
                    // pieces; any piece containing "NaN" is skipped.
                    string imgref = strArray.First(v => (v.StartsWith("imgrefurl", StringComparison.InvariantCultureIgnoreCase) && !v.Contains("NaN")));
                    webInfos.Add(new WebImageInfo { RefererUrl = imgref.ParseUrlFromOtherUrl(url), ImageUrl = imgUrl.ParseUrlFromOtherUrl(url) });
                }, null);
            }
            return webInfos;
        }
    }
}
