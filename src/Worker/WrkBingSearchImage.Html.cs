using System;
using System.Collections.Generic;
using HtmlAgilityPack;
using Logging;
using Newtonsoft.Json.Linq;

namespace ALDATO.Worker
{
	public partial class WrkBingSearchImage
	{
		/// <summary>
		/// Reads Bing's image result page: each result link (a.iusc) carries JSON in its attribute
		/// "m" with the image ("murl") and the page showing it ("purl"). Relative URLs are taken
		/// against requestUrl; results whose image is one of Bing's own links are left out.
		/// </summary>
		internal static List<WebImageInfo> ParseHtml(string html, string requestUrl)
		{
			var webInfos = new List<WebImageInfo>();
			if (string.IsNullOrEmpty(html))
				return webInfos;

			var document = new HtmlDocument();
			document.LoadHtml(html);
			var links = document.DocumentNode.SelectNodes("//a[contains(concat(' ', normalize-space(@class), ' '), ' iusc ')]");
			if (links == null)
				return webInfos;

			foreach (HtmlNode link in links)
			{
				try
				{
					string m = HtmlEntity.DeEntitize(link.GetAttributeValue("m", string.Empty));
					if (string.IsNullOrWhiteSpace(m))
						continue;
					JObject json = JObject.Parse(m);
					string imageUrl = AbsoluteUrl((string)json["murl"], requestUrl);
					if (imageUrl == null || BingRegex.IsMatch(imageUrl))
						continue;

					webInfos.Add(new WebImageInfo { ImageUrl = imageUrl, RefererUrl = AbsoluteUrl((string)json["purl"], requestUrl) });
				}
				catch (Exception ex)
				{
					Log<WrkBingSearchImage>.LogWarning("Unreadable Bing result: {0}", ex.Message);
				}
			}
			return webInfos;
		}

		static string AbsoluteUrl(string url, string requestUrl)
		{
			if (string.IsNullOrWhiteSpace(url))
				return null;
			Uri uri;
			if (Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
				return uri.AbsoluteUri;
			Uri baseUri;
			if (Uri.TryCreate(requestUrl, UriKind.Absolute, out baseUri) && Uri.TryCreate(baseUri, url.Trim(), out uri))
				return uri.AbsoluteUri;
			return null;
		}
	}
}
