/*
 * Identifies WAV files by audio fingerprint and gathers tag proposals, score results and optional
 * cover art from Last.fm. ProcessIntern first reuses a fingerprint response saved in the media
 * item's private data; otherwise it runs fpcalc through GetFingerprintIdFromFile and asks Last.fm
 * to match the fingerprint. ProcessFingerprintResponse takes the top-ranked matches and asks
 * Last.fm for each one's track and album details. It turns them into TagProposal, UID, ScoreResult
 * and PictureProposal objects attached to the media item. Every lookup checks processWorker.Cache
 * first, and only responses that deserialized are written back. Every fpcalc run and web request
 * is bracketed by WaitOne/Release on the shared throttleWeb, which Init creates, so Init must run
 * before any processing.
 */
namespace ALDATO.Worker
{
  using ALDATO.Data;
  using ALDATO.EcoSystem;
  using ALDATO.Worker.Lastfm;
  using Logging;
  using Ixrolia.REST.Deserialize;
  using Ixrolia.REST.Http;
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.Text;
  using System.Text.RegularExpressions;
  using System.Threading;
  using ToolBox;
  using Extensions = ToolBox.Extensions;
  using Toolbox = ToolBox.Toolbox;

  /// <summary>
  /// analyses wav data and looks up musical metadata through several free webservices
  /// </summary>
  [CacheLocal(CacheType_FingerPrint, 100)]
  [CacheAzure(CacheType_FingerPrint, 100)]
  [CacheAzure(CacheType_DataLookupAlbum, 60)]
  [CacheAzure(CacheType_DataLookupTrack, 60)]
  [CacheAzure(CacheType_DataLookup, 60)]
  [CacheLocal(CacheType_DataLookupAlbum, 60)]
  [CacheLocal(CacheType_DataLookupTrack, 60)]
  [CacheLocal(CacheType_DataLookup, 60)]
  [Worker(sGuid)]
  public class WrkLastfm : WrkBase, IBaseWorker, IWorkerGenUID
  {
    #region cache type
    /// <summary>
    /// caches fingerprint by filename
    /// </summary>
    public const string CacheType_FingerPrint = "WrkLastfm_FingerPrint";
    /// <summary>
    /// Cache type for fingerprint-match responses, keyed by "id:" plus the fingerprint.
    /// </summary>
    public const string CacheType_DataLookup = "WrkLastfm_DataLookup";
    /// <summary>
    /// Cache type for track.getInfo responses, keyed by "ut:" plus title and artist joined by '|'.
    /// </summary>
    public const string CacheType_DataLookupTrack = "WrkLastfm_DataLookupTrack";
    /// <summary>
    /// Cache type for album.getInfo responses, keyed by "ua:" plus album title and artist joined by
    /// '|'.
    /// </summary>
    public const string CacheType_DataLookupAlbum = "WrkLastfm_DataLookupAlbum";
    #endregion

    #region fields

    /// <summary>
    /// Worker identity, used by the Worker attribute and parsed again on every read of ID.
    /// </summary>
    public const string sGuid = "{15FD35D5-BA1A-494D-9AFE-545B60CBFCB7}";

    /// <summary>
    /// Relative to the startup directory; the static constructor turns it into
    /// fpcalcAbsoluteExePath.
    /// </summary>
    static string fpcalcRelExePath = "Tools/Fingerprint/fpcalc.exe";
    static string fpcalcAbsoluteExePath;
    /// <summary>
    /// Created in Init; every fpcalc run and Last.fm request goes through WaitOne/Release on this
    /// one instance.
    /// </summary>
    Throttle throttleWeb;

    /// <summary>
    /// Ergebnis von fpcalc
    /// Zeilen mit DURATION=189 // in sekunden
    ///            FINGERPRINT="Viele Zeichen, mit =, -, _..."
    /// </summary>
    public Regex regexFpcalc;
    /// <summary>
    /// regex that extracts the audiofingerprint raw-value
    /// </summary>
    public static Regex regFingerPrint = new Regex("^FINGERPRINT=(?'value'.+)$", RegexOptions.Multiline | RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    #endregion

    /// <summary>
    /// Gates the cover-art branch in ProcessFingerprintResponse; when false no PictureProposal is
    /// created there.
    /// </summary>
    bool downloadImages = false;

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="processWorker"></param>
    public WrkLastfm(IProcessWorker processWorker)
      : base(processWorker)
    {
    }

    static WrkLastfm()
    {
      // Resolved once per process, before any instance exists, so Init and
      // GetFingerprintIdFromFile share the same absolute path.
      fpcalcAbsoluteExePath = Toolbox.ExpandRelativeFilenameToStartupDir(fpcalcRelExePath);
    }

    /// <summary>
    /// Holt die ID des Workers
    /// </summary>
    public static Guid ID
    {
      // Builds a new Guid from sGuid on each access.
      get { return new Guid(sGuid); }
    }

    /// <summary>
    /// Init
    /// </summary>
    protected override void Init()
    {
      // A missing fpcalc binary fails Init at once rather than failing on every media item later.
      if (File.Exists(fpcalcAbsoluteExePath) == false)
      {
        throw new Exception(string.Format("fpcalc.exe Executable ist nicht vorhanden unter [{0}]", fpcalcAbsoluteExePath));
      }
      // Must exist before any ProcessIntern call, because all the lookup methods call WaitOne on
      // it without a null check.
      throttleWeb = new Throttle(3, 4.5);
    }

    /// <summary>
    /// Process.
    /// </summary>
    /// <param name="job">job</param>
    /// <param name="mediaItem">mediaItem</param>
    /// <returns>result</returns>
    protected override ProceedingResult ProcessIntern(IJob job, IMediaItem mediaItem)
    {
      // Only media items with a file interface can be fingerprinted; without one the method falls
      // through to the final failure result.
      var datasource = mediaItem.GetDataIntf<IMediaFile>();
      ResponseFingerprint fingerprintResponse = null;
      if (datasource != null)
      {
        // only do this for wav files
        if (datasource.FilePath.EndsWith(".wav", StringComparison.InvariantCultureIgnoreCase) == false)
        {
          // A non-WAV file is reported as failure without running fpcalc or any web request.
          return ProceedingResult.PreviousFullFailure;
        }
        try
        {
          // A response saved on the item spares both the fpcalc run and the fingerprint web
          // request. Private data is written only on the cache-hit path of GetFingerprintMetaData.
          var data = mediaItem.LoadPrivateData(PrivateFrameIdents.LastfmResponse);
          if (data != null)
          {
            // If loading or deserializing throws, the empty catch leaves fingerprintResponse null,
            // so the fingerprint is computed again.
            fingerprintResponse = new XmlDeserializer().Deserialize<ResponseFingerprint>(Encoding.UTF8.GetString(data));
          }
        }
        catch
        {
        }
        if (fingerprintResponse == null)
        {
          string fp;
          try
          {
            // The datasource object is passed as the lock, so two fpcalc runs for the same media
            // file never overlap.
            fp = this.GetFingerprintId(datasource.FilePath, datasource);
          }
          catch (Exception ex)
          {
            Log<WrkLastfm>.Data("fingerprint error", ex, TraceEventType.Error);
            // A failed fingerprint is final for this item and is not rescheduled.
            return ProceedingResult.PreviousFullFailure;
          }
          // Returns null when Last.fm gave no usable data, which leads to the reschedule below.
          fingerprintResponse = GetFingerprintMetaData(job, mediaItem, fp);
        }

        if (fingerprintResponse != null)
        {
          return ProcessFingerprintResponse(job, mediaItem, fingerprintResponse);
        }
        // No answer from the web: asked again when the job is rescheduled.
        return ProceedingResult.CurrentRescheduleJobWithTimeout;
      }
      return ProceedingResult.PreviousFullFailure;
    }

    /// <summary>
    /// Process.
    /// </summary>
    /// <param name="job">job</param>
    /// <param name="albumItem">mediaItem</param>
    /// <returns>result</returns>
    protected override ProceedingResult ProcessInternAlbum(IJob job, IAlbumItem albumItem)
    {
      // UIDs the album still needs a Last.fm match for; each is removed once a matching track
      // result is attached.
      var neededMatchesHash = new HashSet<IUID>(albumItem.GetUIDIntfs(WellKnownUIDs.LastfmId));

      // Flattens every IResult of every album track, keeping only those with a Last.fm UID on the
      // tag proposal, a picture proposal and a score result whose image came from Last.fm.
      var results = albumItem.AlbumTracks
         .SelectMany(s => s.GetDataIntfs<IResult>(), (mediaItem, result) => result)
         .Where(item =>
                  item._TagProposal != null &&
                  item._TagProposal.GetUIDIntfs(WellKnownUIDs.LastfmId).Any()
         ).Where(r =>
                 r._PictureProposal != null &&
                 r._ScoreResult != null &&
                 r._ScoreResult.ImageSource != null &&
                 r._ScoreResult.ImageSource.Value == InfoSource.Lastfm
         ).ToArray();

      foreach (var match in results)
      {
        var matchId = match._TagProposal.GetUIDIntfs(WellKnownUIDs.LastfmId).FirstOrDefault();
        // Membership depends on the set's equality for IUID; only the first result per needed ID
        // is attached, and later duplicates are skipped.
        if (matchId != null && neededMatchesHash.Contains(matchId))
        {
          albumItem.AddDataIntf(match);
          albumItem.AddDataIntf(match._ScoreResult);
          neededMatchesHash.Remove(matchId);
          // Stops scanning once every needed ID has a match; unmatched IDs still end in
          // CurrentFullSuccess.
          if (neededMatchesHash.Any() == false)
          {
            break;
          }
        }
      }
      return ProceedingResult.CurrentFullSuccess;
    }

    /// <summary>
    /// Holt die Fingerprint-ID eines Songs, aus dem Cache oder errechnet aus der Datei.
    /// </summary>
    /// <param name="filename">Pfad zur Wav Daten</param>
    /// <param name="locker">lock object</param>
    /// <returns>FingerPrint</returns>
    private string GetFingerprintId(string filename, object locker)
    {
      string fingerPrint;
      // The cache key is the file path, so a cached fingerprint is reused for as long as the entry
      // exists.
      if (processWorker.Cache != null && processWorker.Cache.GetString(CacheType_FingerPrint, filename, out fingerPrint))
      {
        Log<WrkLastfm>.LogInfo("requesting fingerprint returned cache entry. Fingerprint cached for file ({0})", filename);
        Log<WrkLastfm>.DataVerbose("Fingerprint ({0})", fingerPrint);
        return fingerPrint;
      }
      // The local fpcalc run uses the same throttle as the web requests; the Release in finally
      // runs even when the tool times out or throws.
      throttleWeb.WaitOne();
      try
      {
        // fpcalc gets 30 seconds before ExecCmdLineTool gives up.
        fingerPrint = GetFingerprintIdFromFile(filename, locker, TimeSpan.FromSeconds(30));
      }
      finally
      {
        throttleWeb.Release();
      }
      Log<WrkLastfm>.DataVerbose("Fingerprint ({0})", fingerPrint);
      if (processWorker.Cache != null)
      {
        Log<WrkLastfm>.LogInfo("Fingerprint cached for file ({0})", filename);
        // Stored only after a successful run, because GetFingerprintIdFromFile throws on every
        // failure path.
        processWorker.Cache.AddString(CacheType_FingerPrint, filename, fingerPrint);
      }
      return fingerPrint;
    }

    /// <summary>
    /// Holt die Fingerprint-Daten eines Songs. 
    /// </summary>
    /// <param name="filename">Pfad zur Wav Daten</param>
    /// <returns>FingerPrint</returns>
    internal static string GetFingerprintIdFromFile(string filename, object locker, TimeSpan timeout)
    {
      var shortPath = PathEx.GetShortPath(filename);
      // The -length option limits fpcalc to the first 200 seconds of audio; the path is quoted so
      // spaces survive.
      var args = string.Format("-length 200 \"{0}\"", shortPath);
      string stdOut;
      string stdErr = null;
      int exitCode;
      // Serializes fpcalc runs that share the lock object; the error-mode scope below covers only
      // the tool call.
      lock (locker)
      {
        using (new ErrorModeContext(ErrorModes.FailCriticalErrors | ErrorModes.NoGpFaultErrorBox))
        {
          exitCode = Toolbox.ExecCmdLineTool(fpcalcAbsoluteExePath, args, timeout, out stdOut, out stdErr);
          // fpcalc also ends with an error code when the audio is shorter than -length; its
          // fingerprint is complete then.
          if (exitCode != 0 && !regFingerPrint.IsMatch(stdOut))
          {
            Log<WrkLastfm>.LogError(string.Format("Fingerprint: {0} - Status: {1}", filename, stdErr));
            throw new OperationCanceledException("Fingerprint: Error occured");
          }
        }
      }
      // regFingerPrint is anchored with ^ and $ per line, so it takes the FINGERPRINT line of
      // fpcalc's output; output without one ends in the exception below.
      var match = regFingerPrint.Match(stdOut);

      if (match.Success)
      {
        // Returns only the text after "FINGERPRINT=" on that line.
        return match.Groups["value"].Value;
      }
      Log<WrkLastfm>.LogError(string.Format("Fingerprint: {0} - Status: {1}", filename, stdErr));
      throw new OperationCanceledException("Unexpected FingerPrint Output: " + stdOut);
    }

    /// <summary>
    /// http://developer.lastfm.net/docs/audiofingerprinting
    /// </summary>
    /// <returns></returns>
    private ResponseFingerprint GetFingerprintMetaData(IJob job, IMediaItem mediaItem, string fingerPrint)
    {
      // Prefix keeps fingerprint keys apart from the "ut:" and "ua:" keys of the other lookups.
      string cacheKey = "id:" + fingerPrint;
      string cached;
      if (processWorker.Cache != null && processWorker.Cache.GetString(CacheType_DataLookup, cacheKey, out cached))
      {
        Log<WrkLastfm>.LogInfo("requesting webresponse returned cache entry. LastFm response cached for fingerprint ({0})", cacheKey);
        Log<WrkLastfm>.DataVerbose("Webresponse ({0})", cached);
        try
        {
          // Saving the cached XML onto the item lets ProcessIntern skip fpcalc next time; a save
          // failure is only logged.
          mediaItem.SavePrivateData(PrivateFrameIdents.LastfmResponse, Encoding.UTF8.GetBytes(cached));
        }
        catch (Exception ex)
        {
          Log<WrkLastfm>.LogError(Extensions.GetCompleteMessage(ex, true));
        }
        try
        {
          // A cached entry that no longer deserializes falls through the empty catch to a fresh
          // web request.
          return new XmlDeserializer().Deserialize<ResponseFingerprint>(cached);
        }
        catch
        { 
        }
      }
      throttleWeb.WaitOne();
      RestResponse<ResponseFingerprint> response;
      try
      {
        // job.CancellationToken reaches the REST call so a cancelled job can abort the request.
        response = GetFingerPrintMetaDataWebRequest(fingerPrint, processWorker.SecureKeys, job.CancellationToken);
      }
      finally
      {
        throttleWeb.Release();
      }
      if (processWorker.Tracelevel.TraceVerbose)
      {
        // With verbose tracing the raw XML is kept on the item even when it failed to deserialize.
        mediaItem.StoreDebugInfo("lastfm", "xml", response.Content);
      }
      Log<WrkLastfm>.DataVerbose("Webresponse ({0})", response.Content);
      if (processWorker.Cache != null && response.Data != null)
      {
        // Only an answer that gave data is cached, so a failed request is asked again later.
        processWorker.Cache.AddString(CacheType_DataLookup, cacheKey, response.Content);
        Log<WrkLastfm>.LogInfo("LastFm response cached for fingerprint ({0})", cacheKey);
      }
      // Null when Last.fm returned nothing usable; ProcessIntern then reschedules the job.
      return response.Data;
    }

    /// <summary>
    /// Calls Last.fm track.getFingerprintMetadata; a missing Last.fm key makes the dictionary
    /// indexer throw KeyNotFoundException before any request is sent.
    /// </summary>
    internal static RestResponse<ResponseFingerprint> GetFingerPrintMetaDataWebRequest(string fingerPrint, Dictionary<string, string> secureKeys, CancellationToken cancelToken)
    {
      // url herstellen
      // Client anlegen, der sich zur URI verbindet
      using (var restClient = new RestClient("http://ws.audioscrobbler.com/2.0/?", null))
      {
        restClient.HeaderAcceptXml = true;
        // Forcing the XML deserializer makes response.Data a ResponseFingerprint parsed from the
        // XML body.
        restClient.DeserializerTypeForced = typeof(XmlDeserializer);
        restClient.SetUserAgent(UserAgent);
        // Parameterlist holen und leeren
        restClient.Parameters.Clear();
        // Normale Parameter zuweisen
        restClient.Parameters.Add("method", "track.getFingerprintMetadata");
        restClient.Parameters.Add("fingerprintid", fingerPrint);
        restClient.Parameters.Add("api_key", secureKeys[SecureKeyTag.LastfmKeyTag]);
        return restClient.ExecuteWithErrLog<ResponseFingerprint>(cancelToken, null, "lastFM WebRequest");
      }
    }

    /// <summary>
    /// For each tied top-ranked match it fetches track and album details, fills a TagProposal and
    /// ScoreResult, and attaches them to the media item. The index i goes into each proposal's
    /// DebugOut.
    /// </summary>
    private ProceedingResult ProcessFingerprintResponse(IJob job, IMediaItem mediaItem, ResponseFingerprint response)
    {
      int i = 0;
      job.CancellationToken.ThrowIfCancellationRequested();
      // hier muss man die track id nach einem track mit dem höchsten rank durchsuchen
      if (response.tracks == null || !response.tracks.Any())
      {
        // An empty match list is final, since the fingerprint itself found nothing.
        return ProceedingResult.PreviousFullFailure;
      }
      var bestTrack = response.tracks.OrderByDescending(track => track.rank).First();
      // Keeps only tracks tied with the best rank, capped by TakeReleases; e.g. ranks 0.9, 0.9,
      // 0.5 with TakeReleases 5 yield two tracks.
      var sameRankTracks = response.tracks.OrderByDescending(track => track.rank).TakeWhile(track => bestTrack.rank == track.rank).Take(job.Options.TakeReleases);
      // für alle tracks und releases hole den track und den release
      foreach (var fPrintTrack in sameRankTracks)
      {
        ResponseTrack trackresponse = getTrackResponse(job, mediaItem, fPrintTrack);
        if (trackresponse == null || trackresponse.track == null)
        {
          Log<WrkLastfm>.LogError("'{0}' Track not found on Lastfm.", mediaItem.DebugDisplayName);
          // Returns on the first missing track, even when earlier tracks in the loop have already
          // added proposals to the item.
          return ProceedingResult.CurrentRescheduleJobWithTimeout; // sometimes track was not found by fingerprint, assume succes if retried
        }
        job.CancellationToken.ThrowIfCancellationRequested();
        // A track with no album gives null here, and album-dependent fields stay unset.
        var alb = getAlbumResponse(job, mediaItem, trackresponse.track.album);
        job.CancellationToken.ThrowIfCancellationRequested();
        var tp = new TagProposal();
        tp.Title = fPrintTrack.name;
        tp.Artist = fPrintTrack.artist.name;
        if (trackresponse.track.album != null)
        {
          tp.Album = trackresponse.track.album.title;
          if (trackresponse.track.album.position != null)
          {
            // Track position cast to uint for the proposal.
            tp.TrackNum = (uint)trackresponse.track.album.position.Value;
          }
        }
        if (alb != null && alb.album != null)
        {
          // TrackCount, Year, Duration and the album UID are set only when the album lookup
          // returned an album.
          tp.TrackCount = (uint?)alb.album.tracks.Count;
          if (alb.album._Date != null)
          {
            tp.Year = (uint)alb.album._Date.Value.Year;
          }
          if (fPrintTrack.duration != null)
          {
            tp.Duration = TimeSpan.FromSeconds(fPrintTrack.duration.Value);
          }
          if (!string.IsNullOrEmpty(alb.album.id))
          {
            // Links the Last.fm album ID both ways with the proposal and adds it to the item;
            // ProcessInternAlbum later matches on these UIDs.
            var uid = new UID(WellKnownUIDs.LastfmId, alb.album.id);
            uid.AddDataIntf(tp);
            mediaItem.AddDataIntf(uid);
            tp.AddDataIntf(uid);
          }
        }
        tp.Source = InfoSource.Lastfm;
        // Position of this track among the tied matches, counting only iterations that reached the
        // end of the loop.
        tp.DebugOut = string.Format("Position: {0}", i);
        mediaItem.AddDataIntf(tp);
        Log<WrkLastfm>.LogInfo("[{0}] === Got: {1}", mediaItem.DebugDisplayName, tp.ArtTitAlb);

        if (downloadImages)
        {
          // cover art
          // small, medium, large, extralarge
          // Tries cover sizes from largest to smallest and takes the first with a non-empty URL.
          Image cover = fPrintTrack.images.Where(i1 => i1.Size == "extralarge" && !string.IsNullOrEmpty(i1.Value)).FirstOrDefault();

          if (cover == null)
          {
            cover = fPrintTrack.images.Where(i1 => i1.Size == "large" && !string.IsNullOrEmpty(i1.Value)).FirstOrDefault();
          }

          if (cover == null)
          {
            cover = fPrintTrack.images.Where(i1 => i1.Size == "medium" && !string.IsNullOrEmpty(i1.Value)).FirstOrDefault();
          }

          if (cover == null)
          {
            cover = fPrintTrack.images.Where(i1 => i1.Size == "small" && !string.IsNullOrEmpty(i1.Value)).FirstOrDefault();
          }

          PictureProposal picProp = null;
          if (cover != null)
          {
            // When the download returns nothing, continue skips the picture and the score result
            // for this track, and i is not incremented.
            var img = GetImage<WrkLastfm>(job, processWorker, mediaItem, cover.Value, InfoSource.Lastfm);
            if (img == null)
            {
              continue;
            }

            picProp = new PictureProposal(PictureType.FrontCover, img, InfoSource.Lastfm, cover.Value);
            picProp.DebugOut = "img";
            picProp.AddDataIntf(tp); // gives the picture providers artist and title
            // Falls back to the Last.fm home link when the track has no URL of its own.
            var pictureProposalWeblink = new WebLink(InfoSource.Lastfm, string.IsNullOrEmpty(fPrintTrack.url) ? "http://last.fm" : fPrintTrack.url, true);
            picProp.AddDataIntf(pictureProposalWeblink);
            mediaItem.AddDataIntf(picProp);
          }
        }
        // Get Release/Type From LastFM
        // Plays the role of the TagProvider of a source
        var scoreResult = new ScoreResult();
        // Marks this score result as derived from a Last.fm match, not from the file's original
        // tags.
        scoreResult.IsOriginal = false;
        if (trackresponse.track.album != null)
        {
          // Plain string equality, so artist names that differ only in case count as different.
          scoreResult.IsArtistSame = fPrintTrack.artist.name == trackresponse.track.album.artist;
        }

        // falls nicht von alb gilt Fallback auf früheres Ergebnis
        if (alb != null && alb.album != null && alb.album._Date != null)
        {
          scoreResult.Date = alb.album._Date.Value;
        }


        if (alb != null)
        {
          // Set whenever an album response object exists, even if it held no album element.
          scoreResult.Type = ReleaseType.Album;
        }
        // Passes the file's original tag with the matched artist and title so the score result can
        // compare them.
        scoreResult.FillOriginalTagMatches(mediaItem._TagOriginal, fPrintTrack.artist.name, fPrintTrack.name);
        tp.AddDataIntf(scoreResult);
        // The same ScoreResult hangs off both the proposal and the item.
        mediaItem.AddDataIntf(scoreResult);
        i++;
      }
      return ProceedingResult.CurrentFullSuccess;
    }

    private ResponseTrack getTrackResponse(IJob job, IMediaItem mediaItem, Track fPrintTrack)
    {
      // The key ignores mbid, so a cached entry for "Song" by "Band" is "ut:Song|Band" whether or
      // not the request used an mbid.
      string cacheKey = "ut:" + fPrintTrack.name + '|' + fPrintTrack.artist.name;
      string cached;
      if (processWorker.Cache != null && processWorker.Cache.GetString(CacheType_DataLookupTrack, cacheKey, out cached))
      {
        Log<WrkLastfm>.LogInfo("requesting webresponse returned cache entry. LastFm response cached for track ({0})", cacheKey);
        Log<WrkLastfm>.DataVerbose("Webresponse ({0})", cached);
        // Unlike the fingerprint lookup, a deserialization error on a cached entry is not caught
        // and propagates to the caller.
        return new XmlDeserializer().Deserialize<ResponseTrack>(cached);
      }
      else
      {
        // Checked before taking the throttle, so a cancelled job never waits on it.
        job.CancellationToken.ThrowIfCancellationRequested();
        throttleWeb.WaitOne();
        RestResponse<ResponseTrack> response;
        try
        {
          response = GetTrackInfoWebRequest(fPrintTrack.mbid, fPrintTrack.name, fPrintTrack.artist.name, processWorker.SecureKeys, job.CancellationToken);
        }
        finally
        {
          throttleWeb.Release();
        }
        Log<WrkLastfm>.DataVerbose("Webresponse ({0})", response.Content);
        // A response without data is not cached, so the next run asks Last.fm again.
        if (processWorker.Cache != null && response.Data != null)
        {
          processWorker.Cache.AddString(CacheType_DataLookupTrack, cacheKey, response.Content);
          Log<WrkLastfm>.LogInfo("LastFm response cached for track ({0})", cacheKey);
        }
        return response.Data;
      }
    }

    internal static RestResponse<ResponseTrack> GetTrackInfoWebRequest(string mbid, string title, string artist, Dictionary<string, string> secureKeys, CancellationToken cancelToken)
    {
      // url herstellen
      // Client anlegen, der sich zur URI verbindet
      using (var restClient = new RestClient("http://ws.audioscrobbler.com/2.0/?", null))
      {
        restClient.HeaderAcceptXml = true;
        restClient.DeserializerTypeForced = typeof(XmlDeserializer);
        restClient.SetUserAgent(UserAgent);
        restClient.Parameters.Add("method", "track.getInfo");
        // An mbid, when present, replaces the title/artist pair as the lookup key sent to Last.fm.
        if (string.IsNullOrEmpty(mbid))
        {
          restClient.Parameters.Add("track", title);
          restClient.Parameters.Add("artist", artist);
        }
        else
        {
          restClient.Parameters.Add("mbid", mbid);
        }
        restClient.Parameters.Add("api_key", secureKeys[SecureKeyTag.LastfmKeyTag]);
        return restClient.ExecuteWithErrLog<ResponseTrack>(cancelToken, null, "lastFM WebRequest");
      }
    }

    private ResponseAlbum getAlbumResponse(IJob job, IMediaItem mediaItem, AlbumInTrackResponse alb)
    {
      if (alb == null)
      {
        // Tracks with no album in the track response need no album request.
        return null;
      }

      string cacheKey = "ua:" + alb.title + '|' + alb.artist;
      string cached;
      if (processWorker.Cache != null && processWorker.Cache.GetString(CacheType_DataLookupAlbum, cacheKey, out cached))
      {
        Log<WrkLastfm>.LogInfo("requesting webresponse returned cache entry. LastFm response cached for album ({0})", cacheKey);
        Log<WrkLastfm>.DataVerbose("Webresponse ({0})", cached);
        // As with tracks, a cached entry that does not deserialize throws here instead of being
        // fetched again.
        return new XmlDeserializer().Deserialize<ResponseAlbum>(cached);
      }
      else
      {
        job.CancellationToken.ThrowIfCancellationRequested();
        throttleWeb.WaitOne();
        RestResponse<ResponseAlbum> response;
        try
        {
          response = GetAlbumInfoWebRequest(alb.mbid, alb.title, alb.artist, processWorker.SecureKeys, job.CancellationToken);
        }
        finally
        {
          throttleWeb.Release();
        }
        // Checked again after the request, since the throttle wait and the request can take a
        // while.
        job.CancellationToken.ThrowIfCancellationRequested();
        if (processWorker.Tracelevel.TraceVerbose)
        {
          // With verbose tracing the raw album XML is kept on the item under its own name.
          mediaItem.StoreDebugInfo("lastfm.album", "xml", response.Content);
        }
        Log<WrkLastfm>.DataVerbose("Webresponse ({0})", response.Content);
        if (processWorker.Cache != null && response.Data != null)
        {
          processWorker.Cache.AddString(CacheType_DataLookupAlbum, cacheKey, response.Content);
          Log<WrkLastfm>.LogInfo("requesting webresponse returned cache entry. LastFm response cached for album ({0})", cacheKey);
        }
        return response.Data;
      }
    }

    /// <summary>
    /// Calls Last.fm album.getInfo, by mbid when one is known, otherwise by album title and artist.
    /// </summary>
    internal static RestResponse<ResponseAlbum> GetAlbumInfoWebRequest(string mbid, string title, string artist, Dictionary<string, string> secureKeys, CancellationToken cancelToken)
    {
      // url herstellen
      // Client anlegen, der sich zur URI verbindet
      using (var restClient = new RestClient("http://ws.audioscrobbler.com/2.0/?", null))
      {
        restClient.HeaderAcceptXml = true;
        restClient.DeserializerTypeForced = typeof(XmlDeserializer);
        restClient.SetUserAgent(UserAgent);
        restClient.Parameters.Add("method", "album.getInfo");
        if (string.IsNullOrEmpty(mbid))
        {
          restClient.Parameters.Add("album", title);
          restClient.Parameters.Add("artist", artist);
        }
        else
        {
          restClient.Parameters.Add("mbid", mbid);
        }
        restClient.Parameters.Add("api_key", secureKeys[SecureKeyTag.LastfmKeyTag]);
        return restClient.ExecuteWithErrLog<ResponseAlbum>(cancelToken, null, "lastFM WebRequest");
      }
    }
  }
}
