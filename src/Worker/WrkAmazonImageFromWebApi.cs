/*
 * Finds cover image URLs for media items and albums. WrkAmazonImageFromWebApi takes a media item's
 * Amazon ID hints in descending score order and sends a signed ItemLookup request for each one,
 * passing through a static throttle shared by all instances. It caches the raw XML reply under the
 * hint's value plus URL and picks the largest image URL the reply offers. WrkAzureTableBase
 * gathers MusicBrainz release UIDs and queries a table storage with one OR filter, caching the
 * serialized rows under an MD5 of that filter. It turns matching rows into picture proposals
 * through a factory passed in at construction, capped by the job's MaxPicsPerProvider.
 * ProcessAlbum first reuses track results whose image came from the given source, then queries
 * only the release UIDs that are still unmatched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ALDATO.Data;
using ALDATO.EcoSystem;
using Logging;
using System.Threading.Tasks;
using ALDATO.Worker.Amazon;
using System.Diagnostics;
using ALDATO.Worker.Amazon.Response;
using Ixrolia.REST.Http;
using System.Threading;
using Ixrolia.REST.Deserialize;
using ToolBox;
using ToolBox.Azure;
using ALDATO.Worker.MusicBrainz;
using Microsoft.WindowsAzure.Storage.Table;
using System.Xml.Linq;

namespace ALDATO.Worker
{
  [Worker(WrkAmazonImageFromWebApi.sGuid)]
  [ALDATO.EcoSystem.CacheAzureAttribute(WrkAmazonImageFromWebApi.CacheType_ImageLinks, 60)]
  [ALDATO.EcoSystem.CacheLocal(WrkAmazonImageFromWebApi.CacheType_ImageLinks, 60)]
  public partial class WrkAmazonImageFromWebApi : WrkAmazonImageBase, IBaseWorker, IWorkerCoverArt
  {
    public const string sGuid = "{D0ED5BA5-7F00-4754-A28F-42E1A5ABED60}";
    public static Guid ID { get { return new Guid(sGuid); } }
    public const string CacheType_ImageLinks = "WrkAmazonImageFromWebApi_ImageLinks";

    /// <summary>
    /// Static, so every instance shares it; GetResponse waits on it before each web request and
    /// releases it afterwards.
    /// </summary>
    static ToolBox.Throttle throttle = new ToolBox.Throttle(1, 1, "Amazon-ImageWebApi (50 per 1,1 Sek)");

    /// <summary>
    /// Built once from the base class's credentials and host, and reused by every GetResponse call
    /// to sign request parameters.
    /// </summary>
    static SignedRequestHelper helper = new SignedRequestHelper(AWSAccessKeyID, AWSSecretKey, DestinationHost);

    public WrkAmazonImageFromWebApi(IProcessWorker processWorker)
        : base(processWorker)
    {
    }

    protected override void Init()
    {
    }

    protected override ProceedingResult ProcessIntern(ALDATO.EcoSystem.IJob job, IMediaItem mediaItem)
    {
      // Only Amazon ID hints are handled, highest score first; the second delegate logs
      // exceptions, and the method reports Ok whatever happens.
      mediaItem.GetDataIntfs<ICoverArtHint>()
        .Where(i => i.Type == WellKnownCoverHintTypes.AmazonID)
        .OrderByDescending(i => i.Score)
        .ForEach((t, i) =>
        {
          _ProcessProduct(job, mediaItem, t);
        }, ex =>
        {
          Log<WrkAmazonImageFromWebApi>.LogError("Process Error ", WorkerError.NoException, ex);
        });

      return ProceedingResult.Ok;
    }

    string GetImageUriFromWebApi(ICoverArtHint p)
    {
      WrkAmazonImageResponse amazonResponse = null;
      Log<WrkAmazonImageFromWebApi>.LogInfo("Try to use Amazone provided by {0}: {1}", p.Url, GetAmazonURL(p.Url));

      // Plain concatenation, so a hint with Value "B01" and Url "x" gives the key "B01x".
      var cachekey = p.Value + p.Url;


      string sresponse;
      // Trying to get from cache
      if (processWorker.Cache != null &&
        processWorker.Cache.GetString(CacheType_ImageLinks, cachekey, out sresponse))
      {
        // If the cached XML deserializes to null, amazonResponse stays null and the block below
        // fetches fresh data from the server.
        amazonResponse = new XmlDeserializer().Deserialize<WrkAmazonImageResponse>(sresponse);
        Log<WrkAmazonImageFromWebApi>.LogInfo("Use cached response for {0}", cachekey);
        Log<WrkAmazonImageFromWebApi>.DataVerbose("Content", sresponse);
      }
      // If result is null, get the data from server and add result to cache
      if (amazonResponse == null)
      {
        // Not cancellable, because CancellationToken.None is passed to the request.
        var webResponse = GetResponse(p.Value, p.Url, CancellationToken.None);
        amazonResponse = webResponse.Data;
        Log<WrkAmazonImageFromWebApi>.DataVerbose("Content", webResponse.Content);
        // Add to cache, unless the request gave no data
        if (processWorker.Cache != null && amazonResponse != null)
        {
          // The raw response text is stored rather than the parsed object, so the cache branch
          // above can parse it again with XmlDeserializer.
          processWorker.Cache.AddString(CacheType_ImageLinks, cachekey, webResponse.Content);
          Log<WrkAmazonImageFromWebApi>.LogInfo("Add response to Cache cached response for {0}", cachekey);
        }
      }

      return GetImageUriFromResponse(amazonResponse);
    }

    protected static RestResponse<WrkAmazonImageResponse> GetResponse(string asin, string productUrl, CancellationToken cancellationToken)
    {
      // WaitOne comes before the try block, so Release in the finally block runs only after a slot
      // was actually taken, including when signing or the request throws.
      throttle.WaitOne();
      try
      {
        var request = new Dictionary<string, string>
        {
          { "Service", "AWSECommerceService" },
          { "Operation", "ItemLookup" },
          { "ItemId", asin },
          { "ResponseGroup", "Medium,Images" },
          { "AssociateTag", "YOUR_ASSOCIATE_TAG" }
        };

        // The signing host comes from the product URL, so the request goes to the store site that
        // the URL points at.
        var url = helper.Sign(request, GetAmazonURL(productUrl));

        using (var client = new RestClient(url))
        {
          client.HeaderAcceptXml = true;
          client.SetUserAgent(UserAgent);
          // Asks for an XML reply and returns the RestResponse, whose Data may be null when the
          // call fails.
          return RestHelper.ExecuteWithErrLog<WrkAmazonImageResponse>(client, cancellationToken);
        }
      }
      finally
      {
        throttle.Release();
      }
    }

    /// <summary>
    /// Falls back from LargeImage to MediumImage to SmallImage and keeps the first non-null URL. It
    /// returns null when the response is null, Request.IsValid is false or Item is null; Request
    /// itself is dereferenced without a null check.
    /// </summary>
    protected static string GetImageUriFromResponse(WrkAmazonImageResponse amazonResponse)
    {
      string URL = null;
      if (amazonResponse != null &&
        amazonResponse.Request.IsValid &&
        amazonResponse.Item != null)
      {
        // Use largest image
        if (amazonResponse.Item.LargeImage != null)
        {
          URL = amazonResponse.Item.LargeImage.URL;
        }
        if (URL == null &&
          amazonResponse.Item.MediumImage != null)
        {
          URL = amazonResponse.Item.MediumImage.URL;
        }
        if (URL == null && amazonResponse.Item.SmallImage != null)
        {
          URL = amazonResponse.Item.SmallImage.URL;
        }
      }
      return URL;
    }

    /// <summary>
    /// Extracts the ASIN from the product URL and calls the server directly, skipping the cache
    /// that GetImageUriFromWebApi uses.
    /// </summary>
    static public string GetImageUrlFromProductUrl(string productUrl, CancellationToken cancellationToken)
    {
      var asin = AsinFromUrl(productUrl);
      var response = GetResponse(asin, productUrl, cancellationToken);
      return GetImageUriFromResponse(response.Data);
    }
  }

  /// <summary>
  /// Generic ID searching algorithm for providers that implements a table storage.
  /// </summary>
  public class WrkAzureTableBase<TLog>
    where TLog: class
  {
    /// <summary>
    /// Filled lazily by the Table property on first read.
    /// </summary>
    CloudTable _Table;
    protected Func<CloudTable> tableGetter;

    /// <summary>
    /// Takes the job, media item, image URL, page URL and the release's tag proposal; a null return
    /// means the row adds no proposal.
    /// </summary>
    Func<IJob, IMediaItem, string, string, ITagProposal, PictureProposal> createPictureProposal;
    string cacheType;

    public WrkAzureTableBase(Func<CloudTable> tableGetter,
      Func<IJob, IMediaItem, string, string, ITagProposal, PictureProposal> createPictureProposal,
      string cacheType
      )
    {
      this.createPictureProposal = createPictureProposal;
      this.tableGetter = tableGetter;
      this.cacheType = cacheType;
    }

    /// <summary>
    /// Only these columns are fetched from the table, matching the fields read in
    /// _Process(IEnumerable&lt;IUID&gt;, IJob, IMediaItem, IProcessWorker).
    /// </summary>
    static IList<string> colnames = new List<string>()
    {
      "gid_release", "imageurl", "url"
    };

    CloudTable Table
    {
      get
      {
        if (this._Table == null)
        {
          this._Table = tableGetter();
        }
        return this._Table;
      }
      set
      {
        _Table = value;
      }
    }

    /// <summary>
    /// Keeps up to twice MaxPicsPerProvider release UIDs, ranked by release score; with a maximum
    /// of 3, up to 6 releases are queried. Each UID must carry an ITagProposal with _ScoreRelease.
    /// The proposals built below are not returned, and the result is always Ok.
    /// </summary>
    public ProceedingResult Process(IJob job, IMediaItem mediaItem, IProcessWorker processWorker)
    {
      // Get Release ID
      var releaseUids = mediaItem.GetUIDIntfs(WellKnownUIDs.MB_Release)
        .OrderByDescending(u => u.GetDataIntf<ITagProposal>(false)._ScoreRelease.ScoreValue)
        .Take(job.Options.MaxPicsPerProvider * 2).ToArray();
      if (!releaseUids.Any())
      {
        return ProceedingResult.Ok;
      }

      this._Process(releaseUids, job, mediaItem, processWorker);
      return ProceedingResult.Ok;

    }

    IEnumerable<IPictureProposal> _Process(IEnumerable<IUID> releaseIds,
      IJob job, IMediaItem mediaItem, IProcessWorker processWorker)
    {
      // Get Coverart from azure
      var urlsFromAzure = this._Process(releaseIds, job, processWorker).ToArray();
      var ret = new List<IPictureProposal>();
      // The first MaxPicsPerProvider rows are processed in parallel with at most 10 workers, so
      // additions to ret take a lock. A row whose gid_release matches no UID is skipped, and
      // factory exceptions are recorded on the media item instead of stopping the loop.
      Parallel.ForEach(urlsFromAzure.Take(job.Options.MaxPicsPerProvider), new ParallelOptions
      {
        CancellationToken = job.CancellationToken,
        MaxDegreeOfParallelism = 10,
      }, url =>
      {
        var releaseUID = releaseIds.FirstOrDefault(u => u.Value == url.gid_release);
        if (releaseUID != null)
        {
          try
          {
            var picProp = this.createPictureProposal(job, mediaItem, url.imageurl, url.url, releaseUID.GetDataIntf<ITagProposal>(false));
            if (picProp != null)
            {
              lock (ret)
              {
                ret.Add(picProp);
              }
            }
          }
          catch (Exception ex)
          {
            mediaItem.AddExceptionError(ex);
          }
        }
      });
      // We need more pictures.
      // take every other publication that maches here.
      foreach (var url in urlsFromAzure.Skip(job.Options.MaxPicsPerProvider)
        .TakeWhile(_ => ret.Count < job.Options.MaxPicsPerProvider))
      {
        var releaseUID = releaseIds.FirstOrDefault(u => u.Value == url.gid_release);
        if (releaseUID != null)
        {
          try
          {
            var picProp = this.createPictureProposal(job, mediaItem, url.imageurl, url.url, releaseUID.GetDataIntf<ITagProposal>(false));
            if (picProp != null)
            {
              lock (ret)
              {
                ret.Add(picProp);
              }
            }
          }
          catch (Exception ex)
          {
            mediaItem.AddExceptionError(ex);
          }
        }
      }
      return ret;
    }
    public ProceedingResult ProcessAlbum(IJob job, IAlbumItem albumItem,
      IProcessWorker processWorker, InfoSource infoSource)
    {
      // A set of the release UIDs fixed on the album; each one is removed once a track result
      // covers it.
      var fixedUids = new HashSet<IUID>(albumItem.GetUIDIntfs(WellKnownUIDs.MB_Release));

      // Keeps track results that have a picture proposal and a score whose ImageSource equals
      // infoSource.
      var results = albumItem.AlbumTracks
        .SelectMany(a => a.GetDataIntfs<IResult>(), (p, r) => r)
        .Where(r =>
        r._PictureProposal != null &&
        r._ScoreResult != null &&
        r._ScoreResult.ImageSource != null &&
        r._ScoreResult.ImageSource.Value == infoSource
        ).ToArray();
      foreach (var result in results)
      {
        foreach (var uid in result._TagProposal.GetUIDIntfs(WellKnownUIDs.MB_Release))
        {
          if (fixedUids.Contains(uid))
          {
            // Builds a new Result from the UID's tag proposal, the track's picture proposal and a
            // copied score, then attaches it to the album.
            var res = new Result();

            var t = uid.GetDataIntf<ITagProposal>();
            var s = ScoreResult.FromScoreResult(result._ScoreResult);

            t.AddDataIntf(uid);

            res.AddDataIntf(t);
            res.AddDataIntf(result._PictureProposal);
            res.AddDataIntf(s);

            albumItem.AddDataIntf(res);

            // Removing the UID stops a later track result from adding a second Result for the same
            // release.
            fixedUids.Remove(uid);

            if (!fixedUids.Any())
            {
              // Ends only the inner loop; later outer passes find nothing left in the empty set.
              break;
            }
          }
        }
      }

      // Only UIDs that no track result covered are looked up in table storage.
      this._Process(fixedUids, job, albumItem, processWorker);

      return ProceedingResult.Ok;
    }

    /// <summary>
    /// Perform a query and return found urls by releaseid
    /// </summary>
    IEnumerable<WrkMBReleaseUrlInfo> _ProcessQuery(string releaseid)
    {
      // Filters on releaseid exactly as passed in.
      var query = new TableQuery<TableEntityWrapper<WrkMBReleaseUrlInfo>>()
      .Where(TableQuery.GenerateFilterCondition("gid_release", QueryComparisons.Equal, releaseid))
      .Select(colnames);

      var segment = tableGetter().ExecuteQuery(query);

      return segment.Select(_ => _.WrappedObject);
    }

    /// <summary>
    /// Query the table storage (or the cache) and get url infos for the given releases
    /// </summary>
    IEnumerable<WrkMBReleaseUrlInfo> _Process(IEnumerable<IUID> releaseIds, IJob job, IProcessWorker processWorker)
    {
      if (!releaseIds.Any())
      {
        return new WrkMBReleaseUrlInfo[0];
      }

      string releaseGids = null;
      // Index 0 starts the filter and each later ID is OR-ed on; two IDs give "f1 or f2", where
      // each value is the UTF-8 Base64 form of id.Value.
      releaseIds.ForEach((id, i) =>
      {
        var f = TableQuery.GenerateFilterCondition("gid_release", QueryComparisons.Equal, id.Value.ToUtf8Base64());
        releaseGids = i == 0 ? f : TableQuery.CombineFilters(releaseGids, TableOperators.Or, f);
      });

      Log<TLog>.LogVerbose("Cache Filter {0}", releaseGids);

      // The key is the MD5 of the filter text, so the same IDs in a different order build a
      // different key and miss the cache.
      var cachekey = Toolbox.CalcMD5Hex(releaseGids, Encoding.UTF8);

      if (processWorker.Cache != null && processWorker.Cache.Get(cacheType, cachekey, out var cachedata))
      {
        Log<TLog>.LogInfo("Get RelaseUrlInfos from cache. {0}.{1}", cacheType, cachekey);
        return Serialization.FromBinXml<System.Collections.Generic.IEnumerable<WrkMBReleaseUrlInfo>>(cachedata);
      }

      // Fetch data from server

      Log<TLog>.LogInfo("Fetching info from server.");
      var sw = Stopwatch.StartNew();
      var query = new TableQuery<TableEntityWrapper<WrkMBReleaseUrlInfo>>()
        .Where(releaseGids)
        .Select(colnames);
      // Holds a connection slot for the duration of the query; bytesTransfered stays null, so the
      // limiter receives no byte count.
      var connectid = ConnectionLimiterDispatcher.StartConnection(job.CancellationToken);
      long? bytesTransfered = null;
      WrkMBReleaseUrlInfo[] ret = null;
      try
      {

        var segment = tableGetter().ExecuteQuery(query);

        // ToArray pulls every result segment while the connection slot is still held, because
        // ExecuteQuery enumerates lazily.
        ret = segment.Select(_ => _.WrappedObject).ToArray();
      }
      finally
      {
        ConnectionLimiterDispatcher.StopConnection(connectid, bytesTransfered);
      }

      if (processWorker.Cache != null)
      {
        // An empty array is cached as well, so a repeated lookup for releases without rows skips
        // the server.
        processWorker.Cache.Add(cacheType, cachekey, Serialization.ToBinXml(ret));
        Log<TLog>.LogInfo("Add RelaseUrlInfos to cache. {0}.{1}", cacheType, cachekey);
      }

      Log<TLog>.LogInfo("Found {0} Entries in {1} sec.", ret.Length, sw.ElapsedSecondsExact());
      return ret;
    }
  }
}
