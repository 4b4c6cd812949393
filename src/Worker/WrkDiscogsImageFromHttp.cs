using System;
using System.Net.Http;
using System.Threading;
using Logging;
using ToolBox;

namespace ALDATO.Worker
{
	/// <summary>
	/// Downloads Discogs images from their image host over plain HTTP (the API no longer hands
	/// them out).
	/// </summary>
	public static class WrkDiscogsImageFromHttp
	{
		static readonly HttpClient httpClient = new HttpClient();

		/// <summary>
		/// The image's bytes; null when the host answers with an error or with something that is
		/// no image. Transport errors and cancellation throw.
		/// </summary>
		public static byte[] GetDiscogsImageByFileNameViaHttp(string url, CancellationToken ct)
		{
			var request = new HttpRequestMessage(HttpMethod.Get, url);
			if (WrkBase.UserAgent != null)
				request.Headers.TryAddWithoutValidation("User-Agent", WrkBase.UserAgent.ToString());
			using (var response = httpClient.SendLimited(request, ct))
			{
				var contentType = response.Content.Headers.ContentType;
				if (!response.IsSuccessStatusCode || contentType == null || contentType.MediaType == null
					|| !contentType.MediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
				{
					Log<WrkDiscogsImageFromWebApi>.LogWarning("Discogs image {0} not delivered: {1} {2}", url, (int)response.StatusCode, contentType);
					return null;
				}
				return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
			}
		}
	}
}
