using System;
using ToolBox;
using ALDATO.EcoSystem;
using ALDATO.Data;
using ALDATO.Worker.MB;
using System.Linq;
using Logging;
using Ixrolia.REST.Deserialize;
using System.Diagnostics;
using System.Collections.Generic;
using Ixrolia.REST.Http;

namespace ALDATO.Worker
{
    /// <summary>
    /// http://musicbrainz.org/doc/XML_Web_Service/Version_2#Releases
    /// get a full release
    /// http://musicbrainz.org/ws/2/release/9c4182c8-73e4-49b1-b16d-b16294d237ad?inc=artist-credits+labels+discids+recordings
    /// </summary>
    [CacheLocal(CacheType_DataLookup, 60)]
    [CacheAzure(CacheType_DataLookup, 60)]
    [Worker(sGuid)]
    public class WrkMBRelease : WrkBase, IBaseWorker, IWorkerGenUID
    {
        public const string sGuid = "{8FC89C0F-35AC-4622-B164-8ECC9D5A1A45}";
        public const string CacheType_DataLookup = "WrkMBRelease_DataLookup";

        /// <summary>
        /// ctor for WrkMBRelease worker with <see cref="IProcessWorker"/> processWorker
        /// </summary>
        /// <param name="processWorker">The worker interface for the engine</param>
        public WrkMBRelease(IProcessWorker processWorker) : base(processWorker)
        { }

        /// <summary>
        /// ID of the worker
        /// </summary>
        public static Guid ID
        {
            get { return new Guid(sGuid); }
        }

        /// <summary>
        /// <see cref="WrkBase.Init"/>
        /// </summary>
        protected override void Init()
        { }

        protected override ProceedingResult ProcessIntern(IJob job, IMediaItem mediaItem)
        {
            const string constMethodID = "B737EE5C";
            Log<WrkMBRelease>.LogInfo(constMethodID, mediaItem.DebugDisplayName);

            // Releases are tried from highest score down, so the best matches feed cover hints
            // first; at most TakeReleases are loaded, and the loop can stop sooner once TakeCovers
            // hints exist.
            foreach (var rid in mediaItem
                .GetDataIntfs<IUID>()
                .Where(e => e.Type == WellKnownUIDs.MB_Release)
                .OrderByDescending(e => e.GetDataIntf<IScoreRelease>(true).ScoreValue)
                .Take(job.Options.TakeReleases)) //the most ones only
            {
                const string constMethodID_UID = "TBDUIDE23";
                Log<WrkMBRelease>.LogInfo(constMethodID_UID, mediaItem.DebugDisplayName, rid.Value);

                //load release
                Stopwatch elapsedWithARID = Stopwatch.StartNew();
                var Release = LoadMBRelease(rid, job, mediaItem);
                Log<WrkMBRelease>.LogInfo("TBD7777_ELAPSED", elapsedWithARID.ElapsedmsExact());

                //process value
                ProcessRelease(Release, rid, job, mediaItem);

                //break if there are enough covers
                if (mediaItem.GetDataIntfs<ICoverArtHint>().Count() >= job.Options.TakeCovers)
                    break;
            }
            return ProceedingResult.Success;
        }

        /// <summary>
        /// Loads a <see cref="MB.MBResponseRelease"/> via the webservice or from cache
        /// </summary>
        /// <param name="rid"></param>
        private MBResponseRelease LoadMBRelease(IUID rid, IJob job, IMediaItem mediaItem)
        {
            string sXmlCache;
            // The cache holds the raw response text keyed by release ID, so a hit is deserialized
            // here the same way the web service response would be.
            if (processWorker.Cache != null && processWorker.Cache.GetString(CacheType_DataLookup, rid.Value, out sXmlCache))
            {
                Log<WrkMBRelease>.LogInfo("TBD4567_COV_FINDER", rid.Value);
                Log<WrkMBRelease>.DataVerbose("TBD4567_CON", sXmlCache);

                return new XmlAttributeDeserializer().Deserialize<MBResponseRelease>(sXmlCache);
            }
            else
            {
                // The inc parameter asks for labels, URL relations and the annotation; the URL
                // relations are where the Amazon and Discogs links come from.
                var inc = new KeyValuePair<string, object>[] { 
                    new KeyValuePair<string, object>("inc", "labels+url-rels+annotation")
                };

                //wait cancellation: this may be a lengthy request!
                var respMB = WrkMBRequest.Exec<MBResponseRelease>("release/" + rid.Value, inc, job.CancellationToken);

                Log<WrkMBRelease>.DataVerbose("TBD4567_CON", respMB.Content);

                // The raw content of a parsed answer is stored rather than the parsed object, so a
                // later cache hit goes through the same XML deserializer; a failed request is not.
                if (processWorker.Cache != null && respMB.Data != null)
                {
                    processWorker.Cache.AddString(CacheType_DataLookup, rid.Value, respMB.Content);
                    Log<WrkMBRelease>.LogInfo("TBD7777_ADD_TO_CACHE", rid.Value);
                }

                return respMB.Data;
            }
        }

        /// <summary>
        /// Process a <see cref="MB.MBResponseRelease"/>
        /// </summary>
        /// <param name="Release">The release</param>
        /// <param name="rid">The <see cref="IUID"/> which represents the release</param>
        private void ProcessRelease(MBResponseRelease Release, IUID rid, IJob job, IMediaItem mediaItem)
        {
            // A failed or cancelled request can leave no data; the release is then logged and
            // skipped, and the loop goes on with the next ID.
            if (Release == null)
            {
                Log<WrkMBRelease>.LogError("Release is null");
                return;
            }
            string sRelease = String.Empty;
            if(Release.release != null)
                sRelease = Release.release.title ?? "---";
            Log<WrkMBRelease>.LogInfo("CoverFind for Release: {0} -> {1}", mediaItem.DebugDisplayName, sRelease);

            if (Release.release != null && Release.release.relation_list != null)
            {
                //if we have an amazon link, we take this as the cover search
                var relationAmazon = Release.release.relation_list.relations.FirstOrDefault(e => e.type == "amazon asin");
                string asin = Release.release.asin;
                // A hint is added when either the release carries an ASIN or an Amazon relation
                // exists; the ASIN field wins when both are present.
                if (!String.IsNullOrEmpty(asin) || relationAmazon != null)
                {
                    // A missing or empty ASIN falls back to the link.
                    if (String.IsNullOrEmpty(asin))
                    {
                        if (relationAmazon != null && relationAmazon.target != null)
                        {
                            // The ASIN is taken as the text after the last slash, so a target
                            // ending in "/B000ABC" gives "B000ABC"; with no slash the ASIN stays
                            // null.
                            int i = relationAmazon.target.LastIndexOf("/");
                            if (i >= 0)
                                asin = relationAmazon.target.Substring(i + 1);
                        }
                    }
                    var potentialCoverAmazon = new CoverArtHint { Type = WellKnownCoverHintTypes.AmazonID, Url = relationAmazon != null ? relationAmazon.target : null, Value = asin };
                    mediaItem.AddDataIntf(potentialCoverAmazon);
                    // The hint carries the release score so that cover candidates can be ranked
                    // the same way as the releases.
                    potentialCoverAmazon.AddDataIntf(rid.GetDataIntf<IScoreRelease>(false));

                    ITagProposal prop = null;
                    if (rid != null)
                    {
                        prop = rid.GetDataIntf<ITagProposal>(false);
                        potentialCoverAmazon.AddDataIntf(prop);
                    }
                    Log<WrkMBRelease>.LogInfo("CoverFind for Release Amazon: {0} -> {1} -> {2}", mediaItem.DebugDisplayName, prop != null ? prop.ArtTitAlb : string.Empty, relationAmazon != null ? relationAmazon.target :  asin);
                }

                //if we have an discogs link, we take this as the cover search
                //{
                //    "type-id": "9a106568-8784-4aac-a5b7-9609a8f94efa",
                //    "type": "discogs",
                //    "target": "http://www.discogs.com/release/65291",
                //    "direction": "forward"
                //}
                var relationDiscogs =
                    Release.release.relation_list.relations.FirstOrDefault(e => e.type == "discogs");
                if (relationDiscogs != null)
                {
                    string sUIDDiscogs = relationDiscogs.target.Split('/').LastOrDefault();
                    var potentialCoverDiscogs = new CoverArtHint
                                                    {
                                                        Type = WellKnownCoverHintTypes.DiscogsLink,
                                                        Url = relationDiscogs.target,
                                                        Value = sUIDDiscogs
                                                    };
                    ITagProposal prop = null;
                    if (rid != null)
                    {
                        prop = rid.GetDataIntf<ITagProposal>(false);
                        potentialCoverDiscogs.AddDataIntf(prop);
                    }

                    mediaItem.AddDataIntf(potentialCoverDiscogs);
                    potentialCoverDiscogs.AddDataIntf(rid.GetDataIntf<IScoreRelease>(false));

                    // Besides the cover hint, the Discogs release ID is recorded as its own UID on
                    // the media item.
                    mediaItem.AddDataIntf(new UID(WellKnownUIDs.DiscogsRelease, sUIDDiscogs));

                    Log<WrkMBRelease>.LogInfo("CoverFind for Release Discogs: {0} -> {1} -> {2}", mediaItem.DebugDisplayName, prop != null ? prop.ArtTitAlb : string.Empty, relationDiscogs.target);
                }
            }
        }
    }
}
