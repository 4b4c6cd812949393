/*
 * Identifies audio files by acoustic fingerprint and attaches the matching releases to the media
 * item. ProcessIntern first tries a lookup response stored in the item's private data. If none can
 * be read, MakeFingerprint runs fpcalc on the file and caches the result by file path, and
 * AcoustIdWebRequest posts the fingerprint and duration to the AcoustID lookup service, caching
 * answers that contain recordings. AddToResponseSet then keeps the best-scoring results. Init must
 * run first, because it resolves the fpcalc path and creates the two throttles that bound
 * concurrent tool runs and web requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ALDATO.Data;
using ALDATO.EcoSystem;
using ALDATO.Worker.AcoustID;
using Logging;
using Ixrolia.REST.Http;
using Ixrolia.REST.Deserialize;
using ToolBox;

namespace ALDATO.Worker
{
    [WorkerAttribute(sGuid)]
    [CacheLocalAttribute(CacheType_FingerPrint, 100)]
    [CacheAzureAttribute(CacheType_FingerPrint, 100)]
    [CacheLocalAttribute(CacheType_FullResults, 20)]
    [CacheAzureAttribute(CacheType_FullResults, 20)]
    [CacheLocalAttribute(CacheType_DataLookup, 30)]
    [CacheAzureAttribute(CacheType_DataLookup, 30)]
    public partial class WrkAcoustID : WrkBase, IBaseWorker, IBaseWorkerEx, IWorkerGenUID
    {
        /// <summary>
        /// The WorkerAttribute on this class names it; ID parses this string on each access.
        /// </summary>
        public const string sGuid = "{DDDDA954-6325-4F16-B577-4D49A6A2FA4A}";

        public static Guid ID
        {
            get
            {
                return new Guid(WrkAcoustID.sGuid);
            }
        }


        // CacheType for storing the resulting fingerprints from FPCalc.
        public const string CacheType_FingerPrint = "WrkAcoustID_FingerPrint";
        /// <summary>
        /// Holds the raw response content, keyed by the MD5 hex of the fingerprint followed by the
        /// duration.
        /// </summary>
        public const string CacheType_FullResults = "WrkAcoustID_FullResults";
        public const string CacheType_DataLookup = "WrkAcoustID_DataLookup";

        /// <summary>
        /// Absolute path of fpcalc, resolved and checked in Init.
        /// </summary>
        private string fpcalcExe;
        /// <summary>
        /// Brackets each fpcalc run through WaitOne and Release, with Release in a finally block.
        /// </summary>
        private ToolBox.Throttle fpcalcThrottle;
        /// <summary>
        /// Brackets each uncached web lookup, held until the response has been cached and saved on
        /// the item.
        /// </summary>
        private ToolBox.Throttle acoustIdThrottle;

        public WrkAcoustID(IProcessWorker processWorker) : base(processWorker)
        {
        }

        /// <summary>
        /// Resolved relative to the startup directory, so fpcalc has to sit beside the application.
        /// </summary>
        static string FPCALC_KEY = @"fpcalc.exe";
        /// <summary>
        /// Expects the fpcalc stdout lines DURATION= then FINGERPRINT=; the duration group allows
        /// digits only, so a negative or fractional value fails the match.
        /// </summary>
        static readonly Regex regexpFpCalc = new Regex(@"^DURATION=(?<duration>[0-9]+)\s+FINGERPRINT=(?<fingerprint>[0-9a-zA-Z,-]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Fails the worker at startup when fpcalc is absent, instead of failing on every item
        /// later; without Init the throttle fields stay null and MakeFingerprint cannot run.
        /// </summary>
        protected override void Init()
        {
            fpcalcExe = ToolBox.Toolbox.ExpandRelativeFilenameToStartupDir(FPCALC_KEY);
            if (!File.Exists(fpcalcExe))
            {
                throw new Exception(string.Format("Extension {0} cannot be used! File is not fund at {0}! Please install!", this.fpcalcExe));
            }

            this.fpcalcThrottle = new ToolBox.Throttle(3, 10d, "WrkAcoustID_FP");
            this.acoustIdThrottle = new Throttle(1, 3d, "WrkAcoustID_AI");
        }

        /// <summary>
        /// Items without an IMediaFile return MissingData before any fingerprinting or network
        /// call.
        /// </summary>
        protected override ProceedingResult ProcessIntern(IJob job, IMediaItem mediaItem)
        {
            IMediaFile mediaFile = mediaItem.GetDataIntf<IMediaFile>(false);
            if (mediaFile != null)
            {
                Response compactResponse = null;
                // Deserialization errors are swallowed, so unreadable stored data leaves
                // compactResponse null and falls through to a fresh lookup.
                try
                {
                    byte[] temp = mediaItem.LoadPrivateData(PrivateFrameIdents.AcoustIDResponse, null);
                    if (temp != null)
                    {
                        compactResponse = new Ixrolia.REST.Deserialize.XmlDeserializer().Deserialize<Response>(Encoding.UTF8.GetString(temp));
                    }
                }
                catch
                {
                }

                if (compactResponse == null)
                {
                    string fingerPrint;
                    Int32 duration;
                    // An fpcalc failure surfaces as OperationCanceledException, which leaves this
                    // method without a result.
                    MakeFingerprint(job, mediaFile, out fingerPrint, out duration);
                    compactResponse = AcoustIdWebRequest(job, mediaItem, fingerPrint, duration);
                }

                // A null response, for example a web answer whose Data could not be read, becomes
                // ErrorRetry there.
                return AddToResponseSet(job, mediaItem, compactResponse);
            }
            else
            {
                return ProceedingResult.MissingData;
            }
        }

        /// <summary>
        /// The fingerprint cache entry is laid out as an Int32 format marker 1, then the
        /// fingerprint string, then the Int32 duration. An entry with any other marker is ignored
        /// and fpcalc runs again.
        /// </summary>
        void MakeFingerprint(IJob job, IMediaFile mediaFile, out string thefingerprint, out Int32 theduration)
        {
            // The stream declared here is reassigned below to a new MemoryStream when a fresh
            // result is written.
            if ((this.processWorker.Cache != null) && this.processWorker.Cache.GetStream(WrkAcoustID.CacheType_FingerPrint, mediaFile.FilePath, out MemoryStream lookupMemoryStream))
            {
                using (BinaryReader binaryReaderLookup = new BinaryReader(lookupMemoryStream))
                {
                    if (binaryReaderLookup.ReadInt32() == 1)
                    {
                        thefingerprint = binaryReaderLookup.ReadString();
                        theduration = binaryReaderLookup.ReadInt32();
                        Log<WrkAcoustID>.LogInfo("Fingerprint and time fetched from cache for {0}.", mediaFile.FilePath);
                        Log<WrkAcoustID>.DataVerbose("Fingerprint", thefingerprint);
                        return;
                    }
                }
            }

            this.fpcalcThrottle.WaitOne();
            string stdout;
            string stderr;
            try
            {
                // -length TIME  restrict output to TIME seconds of audio
                // -raw          output fingerprints in raw format
                string cmdLine = string.Format("-length 30 -raw \"{0}\"", mediaFile.FilePath);

                // Locking on the mediaFile object keeps two threads from running fpcalc on the
                // same item object at once.
                lock (mediaFile)
                {
                    Toolbox.ExecCmdLineTool(this.fpcalcExe, cmdLine, TimeSpan.FromSeconds(30), out stdout, out stderr);
                }
            }
            finally
            {
                this.fpcalcThrottle.Release();
            }

            // Without Multiline, ^ anchors to the start of stdout, so any text printed before
            // DURATION makes the match fail.
            Match match = regexpFpCalc.Match(stdout);
            if (match.Success)
            {
                thefingerprint = match.Groups["fingerprint"].Value;

                // TryParse can still fail when the digit run exceeds Int32.MaxValue, e.g.
                // "3000000000".
                if (!Int32.TryParse(match.Groups["duration"].Value, out theduration))
                {
                    Log<WrkAcoustID>.LogError(string.Format("Failed to get audio duration from file {0}! Output is \r\n{1}", mediaFile.FilePath, stderr));
                    throw new OperationCanceledException("Duration of audio file could not be retrieved by FPCalc Tool");
                }
            }
            else
            {
                Log<WrkAcoustID>.LogError("Failed call FPCalc Tool. Message is \r\n" + stderr);
                Log<WrkAcoustID>.Data("FPCalc.exe", stdout, System.Diagnostics.TraceEventType.Error);
                throw new OperationCanceledException("Failed call FPCalc Tool");
            }

            Log<WrkAcoustID>.DataVerbose("Fingerprint", thefingerprint);
            Log<WrkAcoustID>.DataVerbose("duration", theduration);

            // Written in the same marker, fingerprint, duration order that the cache read above
            // expects.
            if (this.processWorker.Cache != null)
            {
                using (BinaryWriter binaryWriterLookup = new BinaryWriter(lookupMemoryStream = new MemoryStream()))
                {
                    binaryWriterLookup.Write(1);
                    binaryWriterLookup.Write(thefingerprint);
                    binaryWriterLookup.Write(theduration);

                    this.processWorker.Cache.AddStream(CacheType_FingerPrint, mediaFile.FilePath, lookupMemoryStream);
                    Log<WrkAcoustID>.LogInfo("Fingerprint and audio duration add to in cache! {0}", mediaFile.FilePath);
                }
            }

            return;
        }

        Response AcoustIdWebRequest(IJob job, IMediaItem mediaItem, string fingerPrint, int audioDuration)
        {
            // The duration is appended with no separator, e.g. the 32-character hash followed by
            // "215" for a 215-second track.
            string compactResponseKey = Toolbox.CalcMD5Hex(fingerPrint, Encoding.UTF8) + audioDuration;

            string cachedResponseStr;
            // A cache hit skips the throttle and the network, and does not store anything on the
            // item's private data.
            if ((this.processWorker.Cache != null) && this.processWorker.Cache.GetString(CacheType_FullResults, compactResponseKey, out cachedResponseStr))
            {
                Log<WrkAcoustID>.LogInfo("Response fetched from cache! {0}", compactResponseKey);
                return new Ixrolia.REST.Deserialize.XmlDeserializer().Deserialize<Response>(cachedResponseStr);
            }

            acoustIdThrottle.WaitOne();
            try
            {
                // Execute request..
                RestResponse<Response> restResponse = AcoustIdWebRequest(fingerPrint, audioDuration, job.CancellationToken, this.processWorker.SecureKeys);
                Log<WrkAcoustID>.DataVerbose("Return from Acousticdb", restResponse.Content);
                Log<WrkAcoustID>.LogInfo("Acousticdb returned response {0} with {1} results", restResponse.Data?.status, restResponse.Data?.results?.Count);

                // A service error is only logged; the response is still returned, and the
                // canBeCached check below decides whether it is kept.
                if ((restResponse.Data != null) && (restResponse.Data.error != null))
                {
                    Log<WrkAcoustID>.LogError("Acousticdb returned with Error {0} during lookup for {1}", restResponse.Data.error.message, mediaItem.DebugDisplayName);
                }

                // Stays false unless Data exists and at least one result carries recordings; an
                // exception such as a null results list is caught and also leaves it false.
                bool canBeCached = false;
                try
                {
                    canBeCached = (restResponse.Data != null) && restResponse.Data.results.Any(r => r.recordings != null);
                }
                catch (Exception)
                {
                }

                // Answers without recordings are never cached, so the next run asks the service
                // again.
                if (this.processWorker.Cache != null)
                {
                    if (canBeCached)
                    {
                        // Add response to cache..
                        this.processWorker.Cache.AddString(CacheType_FullResults, compactResponseKey, restResponse.Content);
                        Log<WrkAcoustID>.LogInfo("Acousticdb response added to cache! {0}", compactResponseKey);
                    }
                }

                try
                {
                    // The raw content of a cacheable answer is stored on the item so the next run
                    // deserializes it instead of calling the service; a failure is only logged.
                    if (canBeCached)
                        mediaItem.SavePrivateData(PrivateFrameIdents.AcoustIDResponse, Encoding.UTF8.GetBytes(restResponse.Content));
                }
                catch (Exception ex)
                {
                    Log<WrkAcoustID>.LogError(ex.GetCompleteMessage(true));
                }

                // Data may be null here, which AddToResponseSet turns into ErrorRetry.
                return restResponse.Data;
            }
            finally
            {
                acoustIdThrottle.Release();
            }
        }

        /// <summary>
        /// Builds one POST to the v2 lookup endpoint asking for XML. The keys dictionary must
        /// contain "ReleaseMinorVersion"; otherwise the indexer throws KeyNotFoundException before
        /// any request is sent.
        /// </summary>
        internal static RestResponse<Response> AcoustIdWebRequest(string fingerPrint, int audioDuration, System.Threading.CancellationToken cancelToken, Dictionary<string, string> keys)
        {
            using (Ixrolia.REST.Http.RestClient restClient = new RestClient(new Uri(@"http://api.acoustid.org/v2/lookup"), @"AcoustIDWrapper"))
            {
                restClient.Method = HttpMethod.Post;
                restClient.HeaderAcceptXml = true;
                restClient.SetUserAgent(WrkBase.UserAgent);

                restClient.Parameters.Add(@"client", @"ACOUSTID_CLIENT_KEY");
                restClient.Parameters.Add(@"clientversion", keys[@"ReleaseMinorVersion"]);
                restClient.Parameters.Add(@"duration", audioDuration);
                // Asks for release groups, tracks and artists, which the release mapping below
                // reads.
                restClient.Parameters.Add(@"meta", @"releasegroups+tracks+artists");
                restClient.Parameters.Add(@"fingerprint", fingerPrint);

                // With 400 accepted as an expected status, an error answer can still be
                // deserialized, so its error element reaches the caller's log check.
                restClient.ExpectedStatusCodes.Add(System.Net.HttpStatusCode.BadRequest); // Using this status is also correct!
                return restClient.Execute<Response>(cancelToken);
            }
        }

        /// <summary>
        /// Returns ErrorRetry for a null response and MissingData for an empty result list;
        /// otherwise it hands on the selected results and returns Ready even if some of them fail.
        /// </summary>
        ProceedingResult AddToResponseSet(IJob job, IMediaItem mediaItem, Response compactResponse)
        {
            if (compactResponse == null)
            {
                Log<WrkAcoustID>.LogError("No response from acoustid.org for {0}", mediaItem.DebugDisplayName);
                return ProceedingResult.ErrorRetry;
            }

            if (compactResponse.results.Count <= 0)
            {
                Log<WrkAcoustID>.LogWarning("No results from acoustid.org for {0}", mediaItem.DebugDisplayName);
                return ProceedingResult.MissingData;
            }
            
            // Sorts by score, highest first.
            IEnumerable<AcoustID.Result> results = compactResponse.results.OrderByDescending(e => e.score);
            AcoustID.Result firstResult = results.First();
            // Always keeps the top result, then later ones only while their score exceeds 0.7,
            // capped at 4 in all. Scores 0.95, 0.9, 0.8, 0.6 keep the first three. Scores 0.4, 0.3
            // keep only 0.4. The sequence is lazy and is re-evaluated whenever it is enumerated.
            results = results.TakeWhile(e => (e == firstResult) || (e.score > 0.7m)).Take(4);
            results.ForEach(e =>
            {
                AddToResponseSet(job, mediaItem, compactResponse, results, e);
            },
            e =>
            {
                // An exception from one result is logged, and the remaining results are still
                // processed.
                Log<WrkProcessMediaFiles>.LogError(e.GetCompleteMessage());
            });

            return ProceedingResult.Ready;
        }

        public static ALDATO.Data.WebLink WebLinkFromUid(Data.IUID uid, bool visible, bool navigationAllowed)
        {
            return new ALDATO.Data.WebLink()
            {
                Visible = visible,
                NavigationAllowed = navigationAllowed,
                Source = InfoSource.AcousticId,
                Url = @"https://musicbrainz.org/release/" + uid.Value
            };
        }

        /// <summary>
        /// Runs only with a cache and UseFullCache set, and adds nothing when the item carries any
        /// IError. Results are grouped by their AcoustID key, groups with a null key or a key
        /// already recorded as a FullCacheResultId UID are dropped, and each remaining group is
        /// sent to AddToCache. The method returns Ready in every case.
        /// </summary>
        protected override ProceedingResult PostProcessIntern(IJob job, IMediaItem mediaItem)
        {
            if (this.processWorker.Cache != null && this.processWorker.UseFullCache)
            {
                IEnumerable<IError> errors = mediaItem.GetDataIntfs<IError>();
                if (!errors.Any())
                {
                    HashSet<string> mbids = new HashSet<string>(mediaItem.GetUIDIntfs(WellKnownUIDs.FullCacheResultId).Select(e => e.Value));
                    IEnumerable<IResult> results = mediaItem.GetDataIntfs<IResult>();
                    IEnumerable<IGrouping<string, IResult>> resultsGrouped = results.GroupBy(e => e.GetAccoustID()).Where(e => e.Key != null);
                    resultsGrouped = resultsGrouped.Where(e => !mbids.Contains(e.Key));

                    resultsGrouped.ForEach(e =>
                    {
                        // Add to cache..
                        AddToCache(job, mediaItem, e);
                    },
                    e =>
                    {
                        Log<WrkAcoustID>.LogError(e.GetCompleteMessage());
                    });
                }
                else
                {
                    Logging.Log<WrkAcoustID>.LogWarning("Not adding to cache, because {0} Errors occured", errors.Count());
                }
            }

            return ProceedingResult.Ready;
        }

        /// <summary>
        /// Maps one release onto a new ScoreRelease. Each field is filled inside its own try block,
        /// so a missing part such as null mediums or a null _ReleaseGroup leaves only that field at
        /// its default.
        /// </summary>
        private IScoreRelease AddToResponseSet(ALDATO.Worker.AcoustID.Release release, IMediaItem mediaItem)
        {
            ScoreRelease responseSet = new ALDATO.Data.ScoreRelease();

            try
            {
                responseSet.IsOriginal = false;
            }
            catch (Exception)
            {
            }

            String title = null;
            String artist = null;

            try
            {
                Medium medium = release.mediums.FirstOrDefault();
                if (medium != null)
                {
                    // Title and artist come only from the first track of the first medium;
                    // IsArtistSame is set only when that track has an artist, by exact name
                    // comparison against the release artists.
                    Track track = medium.tracks.FirstOrDefault();
                    if (track != null)
                    {
                        title = track.title;
                        Artist artistTmp = track.artists.FirstOrDefault();
                        if (artistTmp != null)
                        {
                            artist = artistTmp.name;
                            responseSet.IsArtistSame = release.artists.Any(e => e.name == artist);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                ReleaseType x;
                // This overload is case-sensitive, so the type text must match a ReleaseType
                // member name exactly; no match or a null type leaves Type unchanged.
                if (Enum.TryParse(release._ReleaseGroup.type, out x))
                {
                    responseSet.Type = x;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                responseSet.Country = release.country;
            }
            catch (Exception)
            {
            }

            try
            {
                if (release.date != null)
                    responseSet.Date = release.date.date;
            }
            catch (Exception)
            {
            }

            // Runs outside any try block, with title and artist possibly still null.
            responseSet.FillOriginalTagMatches(mediaItem._TagOriginal, artist, title);

            // The same object is attached to the item and returned to the caller.
            mediaItem.AddDataIntf(responseSet);

            return responseSet;
        }
    }
}
