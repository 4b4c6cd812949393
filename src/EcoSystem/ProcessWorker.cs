/*
 * Sets up and runs the recognition pipeline: a single shared instance decrypts the service keys,
 * builds Azure storage objects and the binary caches, discovers worker and proceeding types by
 * attribute, and tunes connection and thread-pool limits. ProcessJob then gets licence credits,
 * processes the job's media items in parallel through the chosen proceeding, optionally runs an
 * album phase, and saves the cache and the old-files record before billing. A timer checks server
 * status every two minutes while a job runs and cancels the job if the server is unavailable. The
 * order of steps in the constructor matters: keys must be loaded before clouds and caches, and
 * clouds before the speed test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Logging;

using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

using ALDATO.Data;
using ALDATO.Licensing;
using ALDATO.Properties;
using ALDATO.Worker;

using ToolBox;
using ToolBox.Azure;
using Ixrolia.REST.Http;

namespace ALDATO.EcoSystem
{
  /// <summary>
  /// Created once through Instance; workers and proceedings receive this instance as their
  /// constructor argument and reach shared services such as Cache, SO and SecureKeys through it.
  /// </summary>
  public class ProcessWorker : IProcessWorker
  {
    /// <summary>
    /// Used as the From value of UserAgent when UserAgentFrom has not been set.
    /// </summary>
    public static string IxroliaComplainEMailAddress = @"complains@support.example";

    /// <summary>
    /// Holds the shared instance; stays null if construction fails, so a later Instance call tries
    /// again.
    /// </summary>
    static ProcessWorker s_Instance = null;

    // shadowing singleton implementation
    private ProcessWorker()
    {
      Log<ProcessWorker>.SystemInfo( "ALDATOGui", TraceEventType.Information );

      Log<ProcessWorker>.Enter();
      Tracelevel = new TraceSwitch( "BinaryCache", "Provides the diagnosis for BinaryCache processing" );
      // Parallel item count from the core count: 1 core gives 2, 2 cores give 4, and 3 or more
      // cores give 8.
      DegreeOfParallelism = System.Environment.ProcessorCount > 1 ? ( System.Environment.ProcessorCount == 2 ? 4 : 8 ) : 2;

      byte[] keyData = null;
      // A developer key file takes precedence over the licence keys and also switches on developer
      // state, which skips licensing, the speed test and the server checks.
      keyData = GetKeyDataFromDeveloperFile();
      IsDeveloperState = keyData != null;

      if( keyData == null )
        keyData = LicenseManager.SecureKeys;

      // SO and Cache are still null here, so this only decrypts and stores the keys; the clouds
      // and caches are built explicitly below.
      UpdateSecureKeys( keyData );

      InitCaches();

      Log<ProcessWorker>.LogInfo( " _FillClouds" );
      // Must run before InitCaches needs nothing from it, but before AzureSpeedTest, which reads
      // the maintenance blob container from SO.
      this._FillClouds();
      Log<ProcessWorker>.LogInfo( " _FillWorkerIntfs" );
      // Workers and proceedings are constructed with this instance while the constructor is still
      // running, so they should only rely on what has been set up above.
      _FillWorkerIntfs();
      Log<ProcessWorker>.LogInfo( " FillProceedings" );
      _FillProceedings();
      Log<ProcessWorker>.LogInfo( " oldFilesOld" );
      this.FillOldFiles();
      Log<ProcessWorker>.LogInfo( " new ConnectionLimiter" );

      // Starting limit; it is overwritten below once the speed index is known.
      ConnectionLimiter.ConcurrentConnections = 12;
      // Both dispatchers, this one and the REST library's, feed the same limiter, so all outgoing
      // connections count against one limit.
      ConnectionLimiterDispatcher.ConnectionStarting += ConnectionLimiter.StartConnection;
      ConnectionLimiterDispatcher.ConnectionDone += ConnectionLimiter.StopConnection;
      Ixrolia.REST.ToolBox.ConnectionLimiterDispatcher.ConnectionStarting += ConnectionLimiter.StartConnection;
      Ixrolia.REST.ToolBox.ConnectionLimiterDispatcher.ConnectionDone += ConnectionLimiter.StopConnection;

      // A negative stored index means none is known yet; developers get index 2, and others run a
      // speed test once and store its result in the settings.
      int connectionSpeedIndex = ModelSettings.Default.ConnectionSpeedIndex;
      if( connectionSpeedIndex < 0 )
      {
        if( IsDeveloperState )
          connectionSpeedIndex = 2;
        else
        {
          connectionSpeedIndex = this.AzureSpeedTest();
          ModelSettings.Default.ConnectionSpeedIndex = connectionSpeedIndex;
        }
      }
      // Maps the speed rating to concurrent connections, for example rating 3 allows 12; any value
      // outside 0 to 4 falls back to 8.
      switch( connectionSpeedIndex )
      {
        case 0: ConnectionLimiter.ConcurrentConnections = 4;
          break;
        case 1: ConnectionLimiter.ConcurrentConnections = 6;
          break;
        case 2: ConnectionLimiter.ConcurrentConnections = 8;
          break;
        case 3: ConnectionLimiter.ConcurrentConnections = 12;
          break;
        case 4: ConnectionLimiter.ConcurrentConnections = 20;
          break;
        default: ConnectionLimiter.ConcurrentConnections = 8;
          break;
      };
      Log<ProcessWorker>.LogInfo( " ConnectionLimiter={0}: (speed={1})", ConnectionLimiter.ConcurrentConnections, connectionSpeedIndex );

      Log<ProcessWorker>.LogInfo( " ServicePointManager.DefaultConnectionLimit" );
      ServicePointManager.DefaultConnectionLimit = 50;
      // Raises the minimum pool threads so the parallel item processing and its blocking network
      // calls do not wait for slow thread injection.
      ThreadPool.SetMinThreads( 50, 50 );


      Log<ProcessWorker>.LogInfo( " ThreadPool.GetMinThreads" );
      int workerThreads, ioThreads;
      ThreadPool.GetMinThreads( out workerThreads, out ioThreads );
      Log<ProcessWorker>.LogInfo( "  WorkerThreads:{0}, IoThreads:{1}", workerThreads, ioThreads );
      ThreadPool.GetMaxThreads( out workerThreads, out ioThreads );
      Log<ProcessWorker>.LogInfo( "  WorkerThreads:{0}, IoThreads:{1}, ProcessorCount:{2}", workerThreads, ioThreads, System.Environment.ProcessorCount );
      ThreadPool.GetAvailableThreads( out workerThreads, out ioThreads );
      Log<ProcessWorker>.LogInfo( "  WorkerThreads:{0}, IoThreads:{1}", workerThreads, ioThreads );
      Log<ProcessWorker>.Leave();
    }

    /// <summary>
    /// Registers the key columns for the table entity wrapper before any instance or worker is
    /// created.
    /// </summary>
    static ProcessWorker()
    {
      ToolBox.Azure.TableEntityWrapper<ALDATO.Worker.MusicBrainz.WrkMBReleaseUrlInfo>.DefineTableKeys( "mbid", "rgid" );
    }

    /// <summary>
    /// Releases the cache if the instance is finalized without DisposeInstance having been called.
    /// </summary>
    ~ProcessWorker()
    {
      if( Cache != null )
        Cache.Done();
    }


    public bool IsDeveloperState
    {
      get;
      set;
    }

    /// <summary>
    /// Rebuilds the cache from the settings; each of the local and cloud caches is used only when
    /// both its global and its local setting are on, and the current cache is released first so
    /// this can be called again after a key change.
    /// </summary>
    public void InitCaches()
    {
      Log<ProcessWorker>.Enter();
      if( Cache != null )
        Cache.Done();

      Cache = null;

      this.UseFullCache = ModelSettings.Default.UseFullCache && ModelSettings.Default.locUseFullCache;

      BinaryCacheFiles cacheLocal = null;
      if( ModelSettings.Default.UseLocalCache && ModelSettings.Default.locUseLocalCache )
      {
        // Local cache keeps entries for 60 days within 1 GiB of compressed data; its list is kept
        // in SQL Server storage under the user's app data folder.
        cacheLocal = new BinaryCacheFiles( Path.Combine( ToolBox.PathEx.GetUserAppDataPath( true ), "BinaryCache" ), CacheListStorageType.SqlServer )
        { ValidPeriod = TimeSpan.FromDays( 60 ), CacheDataSize = 1 * 1024 * 1024 * 1024, Throttle = null, Compressed = true };
        // The size is logged in MB, so 1 GiB divided by 1.048576e6 shows as 1024.
        Log<ProcessWorker>.LogInfo( "LocalCache: Size:{0:5.3}MB,Period:{1},Thottle:{2},Path:{3}", cacheLocal.CacheDataSize.GetValueOrDefault() / 1.048576e6f, cacheLocal.ValidPeriod, cacheLocal.Throttle, cacheLocal.Filepath );
      }
      BinaryCacheAzure cacheAzure = null;
      if( ModelSettings.Default.UseCloudCache && ModelSettings.Default.locUseCloudCache )
      {
        // Needs SecureKeys to be loaded first, because the storage connection string comes from
        // it.
        cacheAzure = new BinaryCacheAzure() { ConnectionString = this.SecureKeys[ @"WorkerOutputStorage" ], Compressed = true };
        Log<ProcessWorker>.LogInfo( "Azure cache is used" );
      }


      // With both caches present they are combined in two steps; with only one, that one is used
      // directly, and with neither Cache stays null.
      if( cacheLocal != null && cacheAzure != null )
      {
        Cache = new TwoStepBinaryCache( cacheLocal, cacheAzure ) { LearnFromLocal = false };
        Log<ProcessWorker>.LogInfo( "Using local and azure cache" );
      }
      else
      {
        if( cacheLocal != null )
          Cache = cacheLocal;
        if( cacheAzure != null )
          Cache = cacheAzure;
      }

      // Image data is never stored in the cloud cache and is never compressed in either cache.
      foreach( string t in WrkBase.GetImageCacheTypes() )
      {
        if( cacheAzure != null )
        {
          cacheAzure.RegisterIgnoredType( t );
          cacheAzure.RegisterNonCompressableType( t );
        }
        if( cacheLocal != null)
          cacheLocal.RegisterNonCompressableType( t );
      }

      if( cacheAzure != null)
      {
        // These tag, fingerprint code and fingerprint result types are kept out of the cloud cache
        // but may still be cached locally.
        cacheAzure.RegisterIgnoredType( typeof( Data.ALDATO.ALDATOTagData ).FullName );
        cacheAzure.RegisterIgnoredType( typeof( Data.ALDATO.ALDATOTagData[] ).FullName );
        cacheAzure.RegisterIgnoredType( typeof( Data.ALDATO.FpCode ).FullName );
        cacheAzure.RegisterIgnoredType( typeof( System.Collections.Generic.Dictionary<System.Guid, ALDATO.Worker.Fingerprint.FpResultIds> ).FullName );
      }
      if( cacheLocal != null )
        CacheValidationPeriod.RegisterCacheValidationPeriods<CacheLocalAttribute>( cacheLocal, "Worker.ImageData" );


      Log<ProcessWorker>.LogInfo( "Init" );
      // Init runs on the final cache after all type registrations, and the local cache is
      // reorganized afterwards.
      if( Cache != null )
        Cache.Init();

      if( cacheLocal != null )
        cacheLocal.Reorganize();
      Log<ProcessWorker>.Leave();
    }


    /// <summary>
    /// A FaultException during construction is shown to the user by its code name when asked and is
    /// turned into OperationCanceledException, which ServerStatus.Check treats as not worth a
    /// second message.
    /// </summary>
    public static ProcessWorker Instance( bool showErrors )
    {
      if( s_Instance == null )
        try
        {
          s_Instance = new ProcessWorker();
        }
        catch (FaultException e)
        {
          if (showErrors)
            MessageToGuiProxy.DoMessage(true, e.Code.Name);

          throw new OperationCanceledException();
        }

      return s_Instance;
    }


    /// <summary>
    /// Releases the cache but keeps the instance, so Instance keeps returning the same object
    /// afterwards.
    /// </summary>
    public static void DisposeInstance()
    {
      if( s_Instance != null )
      {
        if( s_Instance.Cache != null )
          s_Instance.Cache.Done();
      }
    }


    public IBinaryCache Cache
    {
      get;
      private set;
    }

    public StorageObjects SO
    {
      get;
      private set;
    }

    public Dictionary<string, string> SecureKeys
    {
      get;
      private set;
    }

    public bool UseFullCache
    {
      get;
      private set;
    }

    /// <summary>
    /// Decrypts only when the MD5 hash of the key data differs from the last loaded one, so
    /// repeated calls with the same bytes cost just a hash; on a change, storage objects and caches
    /// that already exist are rebuilt because they depend on the connection string.
    /// </summary>
    public void UpdateSecureKeys( byte[] keysData )
    {
      if( keysData == null )
        throw new Exception( "Security data not installed. Cannot proceed." );

      // get hash of input data
      string hash = Toolbox.CalcMD5Hex( keysData );

      // if differnet to actually loaded data -> reload

      if( !string.Equals( hash, m_hashCode ) )
      {
        this.SecureKeys = SecureKeysFromCryptedData( keysData );
        m_hashCode = hash;
        if( this.SO != null )
          this._FillClouds();
        if( this.Cache != null )
          InitCaches();
      }
    }

    internal static Dictionary<string, string> SecureKeysFromCryptedData( byte[] keysData )
    {
      return new CryptedDictionary<string, string>( Resources.Secret ).DecryptDict( keysData );
    }

    public byte[] GetKeyDataFromDeveloperFile()
    {
      string path;
      path = Path.Combine( ToolBox.PathEx.GetUserAppDataPath( false ), "Aldato-Cfg-Ext.bin" );
      return GetKeyDataFromFile( path );
    }

    /// <summary>
    /// Returns null when the file is absent, which callers read as no developer keys.
    /// </summary>
    internal static byte[] GetKeyDataFromFile( string path )
    {
      if( File.Exists( path ) )
        return File.ReadAllBytes( path );

      return null;
    }

    private void _FillClouds()
    {
      this.SO = new StorageObjects( this.SecureKeys[ @"WorkerOutputStorage" ] );
    }

    /// <summary>
    /// Any failure of the speed test gives rating 2, which the constructor maps to 8 connections.
    /// </summary>
    public int AzureSpeedTest()
    {
      double speed;
      int rating;
      try
      {
        rating = AzureToolbox.AzureSpeedTest( this.SO.Blob_Maintenance( false ), out speed );
        Log<ProcessWorker>.LogInfo( "Azure Speed : Result={0}[MB/s] Rating={1}", speed, rating );
      }
      catch( Exception )
      {
        rating = 2; // default
      }

      return rating;
    }

    /// <summary>
    /// Each type carrying WorkerAttribute is instantiated with this instance as its single argument
    /// and stored under the attribute's ID; two types with the same ID make Dictionary.Add throw.
    /// </summary>
    private void _FillWorkerIntfs()
    {
      Assembly currentAsm = this.GetType().Assembly;
      foreach( Type interfaceType in currentAsm.GetTypesWith<WorkerAttribute>( true ) )
      {
        // Get the attribute that holds all other names of the sub string.
        WorkerAttribute atr = interfaceType.GetCustomAttributes( typeof( WorkerAttribute ), true ).Cast<WorkerAttribute>().FirstOrDefault();

        this.m_Worker.Add( atr.ID, (IBaseWorker)Activator.CreateInstance( interfaceType, new[] { this } ) );
      }
    }

    /// <summary>
    /// With errorIfNotFound false an unknown ID yields null instead of an exception.
    /// </summary>
    public T GetWorkerIntf<T>( Guid workerID, bool errorIfNotFound = true ) where T : ALDATO.Worker.IBaseWorker
    {
      IBaseWorker toRet;

      m_Worker.TryGetValue( workerID, out toRet );

      if( toRet == null )
      {
        if( errorIfNotFound )
          throw new Exception( string.Format( "Worker ID '{0}' not found!", workerID.ToString() ) );
      }

      return (T)toRet;
    }

    public ALDATO.Worker.IBaseWorker GetWorkerIntf( Guid workerID, bool errorIfNotFound = true )
    {
      IBaseWorker toRet;

      m_Worker.TryGetValue( workerID, out toRet );

      if( toRet == null )
      {
        if( errorIfNotFound )
          throw new Exception( string.Format( "Worker ID '{0}' not found!", workerID.ToString() ) );
      }

      return toRet;
    }


    public TraceSwitch Tracelevel
    {
      get;
      private set;
    }

    public int DegreeOfParallelism
    {
      get;
      set;
    }

    /// <summary>
    /// Product and version are read once from the entry assembly and cached in the backing fields.
    /// </summary>
    public string UserAgentProduct
    {
      get
      {
        if( m_UserAgentProduct == null )
        {
          Assembly currentAsm = Assembly.GetEntryAssembly();
          m_UserAgentProduct = currentAsm.GetName().Name;
        }

        return m_UserAgentProduct;
      }
    }

    public string UserAgentVersion
    {
      get
      {
        if( m_UserAgentVersion == null )
        {
          Assembly currentAsm = Assembly.GetEntryAssembly();
          m_UserAgentVersion = currentAsm.GetName().Version.ToString();
        }
        return m_UserAgentVersion;
      }
    }

    public UserAgentInfo UserAgent()
    {
      return new UserAgentInfo() { Product = UserAgentProduct, Version = UserAgentVersion, From = UserAgentFrom ?? IxroliaComplainEMailAddress };
    }

    public string UserAgentFrom
    {
      get
      {
        return m_UserAgentFrom;
      }
      set
      {
        m_UserAgentFrom = value;
      }
    }


    /// <summary>
    /// Without a developer key file, LicenseManager.StartJob may lower numMedsLeft to the credits
    /// left; for example 100 items with 40 credits limits the job to 40 and tells the user, and 0
    /// credits cancels the job.
    /// </summary>
    public void ProcessJob( IJob job, Guid proceedingID )
    {
      Stopwatch stopWatch = Stopwatch.StartNew();
      IProceeding _proceedingIntf = this.GetProceedingIntf( proceedingID );
      Log<ProcessWorker>.LogInfo( "ConnectionLimiter.CurrentConnections={0}", ConnectionLimiter.CurrentConnections );

      int numMeds = job.MediaItems.Count();
      int numMedsLeft = numMeds;
      int mediaItemsParallel = 0;
      // Read by HandleClosingPriv to decide whether the closing message is shown.
      m_JobStarted = true;

      byte[] keyData = null;
      bool jobDone = false;
      keyData = GetKeyDataFromDeveloperFile();
      if( keyData == null )
      {
        try
        {
          keyData = LicenseManager.StartJob( ref numMedsLeft );
        }
        catch (FaultException fe)
        {
          MessageToGuiProxy.DoMessage(true, fe.Code.Name);
          throw new OperationCanceledException();
        }

        // signal processWorker that job is started in case of exceptions, so billing is guaranteed
        jobDone = true;

        if( numMedsLeft < numMeds )
        {
          job.LimitMediaItems( numMedsLeft );
          MessageToGuiProxy.DoMessage( false, "You have not enough recognition credits. So only {0} songs in ALDATO have been recognized.", numMedsLeft );
          if( numMedsLeft <= 0 )
            throw new OperationCanceledException();
        }
      }


      this.UpdateSecureKeys( keyData );

      // Checks server status every 120 seconds, first after 120 seconds, with the job as state; it
      // is stopped and disposed in the finally block.
      Timer updateTimer = new Timer( this.TimerElapsed, job, TimeSpan.FromSeconds( 120 ), TimeSpan.FromSeconds( 120 ) );
      try
      {
        // reset job data and start new job
        job.JobProgress.Clear();
        job.JobProgress.ItemsAll = numMedsLeft;
        job.JobProgress.Start();
        foreach( IMediaItem m in job.MediaItems )
        {
          // Clears data from earlier runs so each item is processed again from the queued state.
          m.DeleteDataIntfs( false );
          m.State = ProcessState.Queued;
        }

        ParallelOptions options = new ParallelOptions() { MaxDegreeOfParallelism = this.DegreeOfParallelism, CancellationToken = job.CancellationToken };

        OrderablePartitioner<IMediaItem> rangePartitioner = Partitioner.Create( job.MediaItems );
        ParallelLoopResult res = new ParallelLoopResult();
        try
        {
          // Use the IEnumerable custom partitioner together with Parallel.ForEach.
          res = Parallel.ForEach( rangePartitioner, options, ( m ) =>
          {
            _proceedingIntf.WorkWithMediaItem( job, m );
            // Only items that end with a result are counted, and that count is what gets billed.
            if( m.GetDataIntf<IResult>() != null )
              Interlocked.Increment( ref mediaItemsParallel );
          } );
        }
        catch( Exception )
        {
        }

        // The album phase runs only after every item finished and only when album mode is enabled
        // in the settings.
        if( res.IsCompleted && ALDATO.Properties.ModelSettings.Default.AlbumModeActive )
        {
          IAlbumItem[] albums = GetAlbumItems( job ).ToArray();

          foreach( IAlbumItem a in albums )
            a.PrepareTag();
          // start deferred collection of album data
          job.JobProgress.Clear();
          // Progress is reset so it counts albums rather than media items.
          job.JobProgress.ItemsAll = albums.Count();
          try
          {
            res = Parallel.ForEach( albums, options, ( a ) =>
            {
              _proceedingIntf.WorkWithMediaItem( job, a );
            } );
          }
          catch
          {
            // we'll continue with the other parts if ended with an exception
          }
        }

        if( Cache != null )
          Cache.Save();

        // finally store the old files file
        this.SaveOldFiles();

        // at the end do job done that will bill the user
        if( jobDone )
          LicenseManager.JobDone( mediaItemsParallel );
        this.SaveOldFiles();

        job.JobProgress.Stop();
      }
      finally
      {
        updateTimer.Change( Timeout.Infinite, Timeout.Infinite );
        updateTimer.Dispose();
      }
      Log<ProcessWorker>.LogInfo( "ConnectionLimiter.CurrentConnections={0}", ConnectionLimiter.CurrentConnections );
      Log<ProcessWorker>.LogInfo( "MediaItems:{0} done in {1} seconds. Useful results:{2} of expected:{3}", job.MediaItems.Count(), stopWatch.ElapsedSecondsExact(), mediaItemsParallel, numMeds );
    }

    /// <summary>
    /// Yields album items for tracks with a non-empty album tag whose group, keyed by folder plus
    /// "@" plus album, has more than five members; for example six tracks of one album in one
    /// folder qualify, five do not, and items whose album item has no checks left are skipped.
    /// </summary>
    private IEnumerable<IAlbumItem> GetAlbumItems( IJob job )
    {
      // sort out all albums containing at least 6 titles
      var filteredItems = from m in job.MediaItems
                          where m._TagOriginal != null
                          select new
                          {
                            MediaItem = m,
                            FileDir = m is IMediaFile ? Path.GetDirectoryName( ( (IMediaFile)m ).FilePath ) : null,
                            AlbumTag = m._TagOriginal.Album,
                            ArtistTag = m._TagOriginal.Artist
                          };
      var itemsByAlbum = from m in filteredItems
                         where !string.IsNullOrEmpty( m.AlbumTag )
                         group m by m.FileDir + "@" + m.AlbumTag;
      var albumTracks = from m in itemsByAlbum
                        where m.Count() > 5
                        from mc in m
                        select mc.MediaItem;

      foreach( IMediaItem mi in albumTracks )
      {
        IAlbumItem ai = mi.CreateAlbumItem();
        if( ai != null )
        {
          if( ai.ChecksLeft > 0 )
            yield return ai;
        }
      }
    }

    public static void HandleClosing()
    {
      if( s_Instance != null )
        s_Instance.HandleClosingPriv();
    }

    /// <summary>
    /// For an unregistered user, meaning an empty RegKey or one equal to UniqueID, who still has
    /// exactly 50 credits and has not started a job, a message asks them to keep the program
    /// running.
    /// </summary>
    private void HandleClosingPriv()
    {
      Log<ProcessWorker>.LogInfo( "JobStarted={0},RegKey={1},UniqueId={2},CreditsForInfo={3}", m_JobStarted, ALDATO.Licensing.LicenseManager.RegKey, ALDATO.Licensing.LicenseManager.UniqueID, ALDATO.Licensing.LicenseManager.Instance.CreditsForInfo );
      if( string.IsNullOrEmpty( ALDATO.Licensing.LicenseManager.RegKey ) || ALDATO.Licensing.LicenseManager.RegKey == ALDATO.Licensing.LicenseManager.UniqueID )
      {
        if( ALDATO.Licensing.LicenseManager.Instance.CreditsForInfo == 50 && !m_JobStarted )
        {
          MessageToGuiProxy.DoMessage(false, "Thanks for testing - please keep running this little program until you end this session and you are invited for a week!", null);
        }
      }
    }

    /// <summary>
    /// Runs on a timer thread; the job is cancelled only if it is still running, developer state is
    /// off and the server check fails, and the cancellation flag is read again after the check
    /// because the check is a network call.
    /// </summary>
    private void TimerElapsed( object state )
    {
      try
      {
        Log<ProcessWorker>.LogInfo( "\nDoing reference timer" );
        if( !((IJob)state).CancellationToken.IsCancellationRequested && !this.IsDeveloperState )
          if( !ServerStatus.Check( false ) )
            if (!((IJob) state).CancellationToken.IsCancellationRequested)
            {
                ((IJob) state).Cancel();
                // Checks again with messages on so the user sees why the job was cancelled.
                ServerStatus.Check(true);
            }
      }
      catch( Exception ex )
      {
        // Errors are logged and never escape the timer callback; even a failing log call is
        // swallowed.
        try
        {
          Log<ProcessWorker>.LogException( ex, "Error in Worker.TimerElapsed", TraceEventType.Error );
        }
        catch
        {
        }
      }
    }
    public string oldFilesFilename = Path.Combine( ToolBox.PathEx.GetUserAppDataPath( true ), "FilesOld.bin" );

    /// <summary>
    /// Keeps the empty dictionary when the file does not exist yet.
    /// </summary>
    public void FillOldFiles()
    {
      if( File.Exists( oldFilesFilename ) )
        m_oldFilesDict = Serialization.FromBinXml<Dictionary<string, DateTime>>( File.ReadAllBytes( oldFilesFilename ) );
    }

    public void SaveOldFiles()
    {
      File.WriteAllBytes( oldFilesFilename, Serialization.ToBinXml( m_oldFilesDict ) );
    }

    /// <summary>
    /// Keys are MD5 hex hashes of the UTF-8 path; the first call for a path records the current UTC
    /// time and returns false, later calls return true, and the lock makes check-and-add one step
    /// for concurrent callers.
    /// </summary>
    public bool IsFileInOldFilesDict( string path )
    {
      string hash = Toolbox.CalcMD5Hex( path, Encoding.UTF8 );

      DateTime date;

      lock( m_oldFilesDict )
      {
        bool in_dict = m_oldFilesDict.TryGetValue( hash, out date );
        if( !in_dict )
          m_oldFilesDict.Add( hash, DateTime.UtcNow );
        return in_dict;
      }
    }


    /// <summary>
    /// Same discovery as for workers, using ProceedingAttribute; ProcessJob looks up the proceeding
    /// to use by its ID.
    /// </summary>
    private void _FillProceedings()
    {
      Assembly currentAsm = this.GetType().Assembly;
      foreach( Type managerType in currentAsm.GetTypesWith<ProceedingAttribute>( true ) )
      {
        // Get the attribute that holds all other names of the sub string.
        ProceedingAttribute atr = managerType.GetCustomAttributes( typeof( ProceedingAttribute ), true ).Cast<ProceedingAttribute>().FirstOrDefault();

        this.m_Proceedings.Add( atr.ID, (IProceeding)Activator.CreateInstance( managerType, new[] { this } ) );
      }
    }

    public IProceeding GetProceedingIntf( Guid proceedingID, bool errorIfNotFound = true )
    {
      IProceeding toRet;

      m_Proceedings.TryGetValue( proceedingID, out toRet );

      if( toRet == null )
      {
        if( errorIfNotFound )
          throw new Exception( string.Format( "Proceeding ID '{0}' not found!", proceedingID.ToString() ) );
      }

      return toRet;
    }


    #region Member
    /// <summary>
    /// MD5 hex of the key data last decrypted; null until UpdateSecureKeys first runs.
    /// </summary>
    private string m_hashCode;

    private Dictionary<Guid, IProceeding> m_Proceedings = new Dictionary<Guid, IProceeding>();
    private Dictionary<Guid, IBaseWorker> m_Worker = new Dictionary<Guid, IBaseWorker>();

    private string m_UserAgentProduct;
    private string m_UserAgentFrom;
    private string m_UserAgentVersion;

    private bool m_JobStarted;

    Dictionary<string, DateTime> m_oldFilesDict = new Dictionary<string, DateTime>();

    #endregion // Member

  }
}
