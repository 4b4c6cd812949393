using ALDATO.Data;
using ALDATO.EcoSystem;
using Logging;

namespace ALDATO.Worker
{
  public partial class WrkAmazonImageFromWebApi
  {
    /// <summary>
    /// Placeholders: the real credentials are not part of the project.
    /// </summary>
    const string AWSAccessKeyID = "AWS_ACCESS_KEY_ID_PLACEHOLDER";
    const string AWSSecretKey = "AWS_SECRET_KEY_PLACEHOLDER";
    const string DestinationHost = "webservices.amazon.de";

    /// <summary>
    /// Looks up the image of the hint's ASIN and proposes it for the hint's tag proposal.
    /// </summary>
    void _ProcessProduct(IJob job, IMediaItem mediaItem, ICoverArtHint hint)
    {
      job.CancellationToken.ThrowIfCancellationRequested();
      if (string.IsNullOrEmpty(hint.Value))
      {
        Log<WrkAmazonImageFromWebApi>.LogWarning("Amazon hint without ASIN for {0}: {1}", mediaItem.DebugDisplayName, hint.Url);
        return;
      }

      string imageUrl = GetImageUriFromWebApi(hint);
      if (string.IsNullOrEmpty(imageUrl))
      {
        Log<WrkAmazonImageFromWebApi>.LogInfo("No Amazon image for {0}: {1}", mediaItem.DebugDisplayName, hint.Value);
        return;
      }

      CreatePictureProposal(job, mediaItem, imageUrl, hint.Url, hint.GetDataIntf<ITagProposal>());
    }
  }
}
