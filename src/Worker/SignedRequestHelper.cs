using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Logging;

namespace ALDATO.Worker.Amazon
{
	/// <summary>
	/// Signs Product Advertising API requests (signature version 2, HMAC-SHA256).
	/// </summary>
	public class SignedRequestHelper
	{
		const string RequestMethod = "GET";
		const string RequestPath = "/onca/xml";

		readonly string accessKeyId;
		readonly byte[] secretKey;
		readonly string destination;

		/// <param name="destination">the API host, e.g. "webservices.amazon.de"</param>
		public SignedRequestHelper(string accessKeyId, string secretKey, string destination)
		{
			this.accessKeyId = accessKeyId;
			this.secretKey = Encoding.UTF8.GetBytes(secretKey);
			this.destination = destination.ToLowerInvariant();
		}

		/// <summary>
		/// The signed request URL: the parameters with AWSAccessKeyId and Timestamp added, in byte
		/// order of their names, RFC 3986 encoded, followed by the Signature.
		/// </summary>
		/// <param name="request">the request's parameters (not changed)</param>
		/// <param name="imageServer">the Amazon image server that the product's link points to
		/// (WrkAmazonImageBase.GetAmazonURL), or "Unknown_Path"; it is only logged, since the
		/// request always goes to the destination host and every parameter sent is signed</param>
		public string Sign(IDictionary<string, string> request, string imageServer)
		{
			var parameters = new SortedDictionary<string, string>(request, StringComparer.Ordinal);
			parameters["AWSAccessKeyId"] = accessKeyId;
			parameters["Timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

			string canonicalQuery = string.Join("&", parameters.Select(e => PercentEncode(e.Key) + "=" + PercentEncode(e.Value)));
			string stringToSign = RequestMethod + "\n" + destination + "\n" + RequestPath + "\n" + canonicalQuery;
			string signature;
			using (var hmac = new HMACSHA256(secretKey))
			{
				signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
			}

			Log<SignedRequestHelper>.LogVerbose("Signed {0} for {1} (image server {2})", request.ContainsKey("Operation") ? request["Operation"] : "request", destination, imageServer);
			return "http://" + destination + RequestPath + "?" + canonicalQuery + "&Signature=" + PercentEncode(signature);
		}

		/// <summary>
		/// RFC 3986: the UTF-8 bytes, all but A-Z a-z 0-9 - _ . ~ as %XX (upper-case hex).
		/// </summary>
		static string PercentEncode(string value)
		{
			var sb = new StringBuilder();
			foreach (byte b in Encoding.UTF8.GetBytes(value ?? string.Empty))
			{
				if ((b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') || b == '-' || b == '_' || b == '.' || b == '~')
					sb.Append((char)b);
				else
					sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
			}
			return sb.ToString();
		}
	}
}
