/*
 * Reads the service status from a ServerStatus.xml blob in the maintenance container and turns it
 * into a yes-or-no answer, optionally telling the user why. Check fails when the blob cannot be
 * read, when the state is not Available, or when the running assembly is older than the minimum
 * app version in the file. WriteSampleFile writes a file in the same format with state Available.
 */
using System;
using System.IO;

using ALDATO.Properties;

using ToolBox;
using ToolBox.Azure;

namespace ALDATO.EcoSystem
{
  public static class ServerStatus
  {
    #region Inner Types

    public enum State
    {
      Available,
      NotAvailable,
      Maintenance
    }

    #endregion

    #region Methods

    /// <summary>
    /// Downloads and parses the blob on every access, so each Check makes a network call; errors
    /// are logged and rethrown.
    /// </summary>
    public static ServerStatusConfig Config
    {
      get
      {
        try
        {
          var container = ProcessWorker.Instance( true ).SO.Blob_Maintenance( false );
          var blob = container.GetBlobReferenceFromServer( @"ServerStatus.xml" );
          return Serialization.FromXml<ServerStatusConfig>( blob.DownloadByteArray() );
        }
        catch( Exception ex )
        {
          Logging.Log<ServerStatusConfig>.LogError( ex.GetCompleteMessage(false) );
          throw;
        }
      }
    }

    public static bool Check( bool showMessages )
    {
      ServerStatusConfig serverStatus;
      try
      {
        serverStatus = Config;
      }
      catch( Exception ex )
      {
        // OperationCanceledException comes from ProcessWorker.Instance after it has already shown
        // its own message, so no second message is shown.
        if( showMessages && !( ex is OperationCanceledException ) )
          MessageToGuiProxy.DoMessage( true, "Check of server failed : {0}", ex.Message );

        return false;
      }

      bool retVal;
      // Any state value outside the three named ones throws instead of returning.
      switch (serverStatus.State)
      {
          case State.Available:
            retVal = true;
            break;
          case State.NotAvailable:
            retVal = false;
            if (showMessages)
              MessageToGuiProxy.DoMessage(true, "Check of server failed : {0}", String.Empty);
            break;
          case State.Maintenance:
            retVal = false;
            if (showMessages)
              MessageToGuiProxy.DoMessage(false, "Ixrolia service will be unavailable shortly due to maintenance work {0}.", serverStatus);
            break;
          default:
          throw new ArgumentOutOfRangeException();
      }

      // is my version up-to-date?
      Version currVersion = typeof(ServerStatus).Assembly.GetName().Version;
      if (serverStatus.MinAppVersion > currVersion)
      {
        retVal = false;
        if (showMessages)
          MessageToGuiProxy.DoMessage(false, "This version is deprecated. Please update to a new version >= {0}.", serverStatus.MinAppVersion);
      }

      return retVal;
    }

    public static string WriteSampleFile( string dir )
    {
      string toRet = Path.Combine(dir, @"ServerStatus.xml");

      byte[] outData = Serialization.ToXml( new ServerStatusConfig() { State = State.Available } );
      File.WriteAllBytes(toRet, outData);

      return toRet;
    }

    #endregion

  }
}
