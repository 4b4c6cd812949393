using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ALDATO.Data;
using ALDATO.EcoSystem;
using Logging;
using ToolBox;

namespace ALDATO.Worker
{
	/// <summary>
	/// A cover found by an image search: the image and the page that shows it.
	/// </summary>
	public class WebImageInfo
	{
		public string ImageUrl { get; set; }
		public string RefererUrl { get; set; }
	}

	/// <summary>
	/// Base of the workers that find covers with a web image search for the item's tags.
	/// </summary>
	public abstract class WrkSearchImageBase : WrkBase
	{
		public WrkSearchImageBase(IProcessWorker processWorker)
			: base(processWorker) { }

		/// <summary>
		/// Plain words instead of quoted phrases in the query.
		/// </summary>
		protected virtual bool UseNonStrictQuery => false;

		/// <summary>
		/// The image links for a query; the function reads and fills the cache itself.
		/// </summary>
		public delegate IEnumerable<WebImageInfo> GetCoverImageLinksdelegate(string query, IBinaryCache cache, IJob job);

		/// <summary>
		/// Searches images for the item's tag proposals, best scored first (the item's own tag
		/// included), each giving one query: artist and album, or artist and title when there is
		/// no album. Each downloaded image becomes a picture proposal of infoSource linked to the
		/// tag proposal of its query and to the page it was found on.
		/// </summary>
		/// <param name="maxPictures">the most pictures added to the item</param>
		/// <param name="maxQueries">the most tag proposals (distinct queries) searched for</param>
		/// <param name="catchException">false: a failed search or download ends the call with its
		/// exception; true: it is logged and the next image or query is tried</param>
		protected void ProcessSpecial<T>(IJob job, IMediaItem mediaItem, int maxPictures, int maxQueries, bool catchException,
			InfoSource infoSource, GetCoverImageLinksdelegate getCoverImageLinksFunc,
			Func<string, CancellationToken, byte[]> downloadImageFunc = null) where T : class
		{
			var queries = mediaItem.GetDataIntfs<ITagProposal>()
				.OrderByDescending(e => e._ScoreRelease != null ? e._ScoreRelease.ScoreValue : 0)
				.Select(e => new { tagProposal = e, query = BuildQuery(e) })
				.Where(e => e.query != null)
				.DistinctBy(e => e.query)
				.Take(maxQueries)
				.ToList();

			var usedUrls = new HashSet<string>();
			int added = 0;
			foreach (var q in queries)
			{
				if (added >= maxPictures)
					break;
				job.CancellationToken.ThrowIfCancellationRequested();
				IEnumerable<WebImageInfo> links;
				try
				{
					links = getCoverImageLinksFunc(q.query, processWorker.Cache, job) ?? Enumerable.Empty<WebImageInfo>();
				}
				catch (OperationCanceledException)
				{
					throw;
				}
				catch (Exception ex)
				{
					Log<T>.LogError("Image search for '{0}' failed: {1}", q.query, ex.GetCompleteMessage());
					if (!catchException)
						throw;
					continue;
				}

				foreach (var link in links.Where(e => e != null && !string.IsNullOrEmpty(e.ImageUrl) && usedUrls.Add(e.ImageUrl)))
				{
					if (added >= maxPictures)
						break;
					job.CancellationToken.ThrowIfCancellationRequested();
					byte[] image = GetImage<T>(job, processWorker, mediaItem, link.ImageUrl, infoSource, downloadImageFunc, catchException);
					if (image == null)
						continue;

					var pictureProposal = new PictureProposal(PictureType.FrontCover, image, infoSource, link.ImageUrl) { DebugOut = q.query };
					pictureProposal.AddDataIntf(q.tagProposal);
					pictureProposal.AddDataIntf(new WebLink(infoSource, link.RefererUrl ?? link.ImageUrl, true, true));
					mediaItem.AddDataIntf(pictureProposal);
					added++;
					Log<T>.LogInfo("Reading '{0}', found cover for '{1}' at {2} ({3}k)", mediaItem.DebugDisplayName, q.query, link.ImageUrl, image.Length / 1024);
				}
			}
		}

		/// <summary>
		/// Null when the tag has neither artist nor album/title.
		/// </summary>
		private string BuildQuery(ITagProposal tag)
		{
			string second = !string.IsNullOrWhiteSpace(tag.Album) ? tag.Album : tag.Title;
			var parts = new[] { tag.Artist, second }.Where(e => !string.IsNullOrWhiteSpace(e)).Select(e => e.Trim()).ToArray();
			if (parts.Length == 0)
				return null;
			return UseNonStrictQuery
				? string.Join(" ", parts)
				: string.Join(" ", parts.Select(e => "\"" + e.Replace("\"", string.Empty) + "\""));
		}
	}
}
