// Stand-in for the maker's Ixrolia.REST and ToolBox libraries: RestClient and friends, and ToolBox's HttpClient.SendLimited that every request goes through (with the WEB_STANDIN redirection).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using Ixrolia.REST.Deserialize;
using Logging;
using ToolBox;
using Dispatcher = global::ToolBox.ConnectionLimiterDispatcher;
using RestDispatcher = Ixrolia.REST.ToolBox.ConnectionLimiterDispatcher;

namespace ToolBox
{
	public static class HttpClientExtensions
	{
		/// <summary>
		/// Sends the request (redirected by <see cref="StandIn"/>) and raises both connection
		/// dispatchers' events around it, with one connection id.
		/// </summary>
		public static HttpResponseMessage SendLimited(this HttpClient client, HttpRequestMessage request, CancellationToken ct)
		{
			request.RequestUri = StandIn(request.RequestUri);
			long id = ConnectionEvents.NewId();
			try
			{
				Dispatcher.Events.RaiseStarting(id, ct);
				RestDispatcher.Events.RaiseStarting(id, ct);
				return client.SendAsync(request, ct).GetAwaiter().GetResult();
			}
			finally
			{
				RestDispatcher.Events.RaiseDone(id);
				Dispatcher.Events.RaiseDone(id);
			}
		}

		/// <summary>
		/// The stand-in setting: when the environment variable WEB_STANDIN holds a base address, a
		/// request for scheme://host/path?query goes to WEB_STANDIN/host/path?query instead.
		/// </summary>
		internal static Uri StandIn(Uri uri)
		{
			string standIn = Environment.GetEnvironmentVariable("WEB_STANDIN");
			if (string.IsNullOrWhiteSpace(standIn) || uri == null || !uri.IsAbsoluteUri)
				return uri;
			return new Uri(standIn.Trim().TrimEnd('/') + "/" + uri.Host + uri.GetComponents(UriComponents.PathAndQuery, UriFormat.UriEscaped));
		}
	}
}

namespace Ixrolia.REST.Http
{
	public class UserAgentInfo
	{
		/// <summary>A new instance each time, named after the entry assembly.</summary>
		public static UserAgentInfo Default
		{
			get
			{
				AssemblyName name = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName();
				return new UserAgentInfo { Product = name.Name, Version = name.Version.ToString() };
			}
		}

		public string Product { get; set; }
		public string Version { get; set; }
		/// <summary>Contact e-mail address, sent as the From header.</summary>
		public string From { get; set; }
		public string Comment { get; set; }

		/// <summary>The User-Agent header value: "Product/Version (Comment)".</summary>
		public override string ToString()
		{
			string ua = string.IsNullOrEmpty(Version) ? Product : Product + "/" + Version;
			if (!string.IsNullOrEmpty(Comment))
				ua = string.IsNullOrEmpty(ua) ? Comment : ua + " (" + Comment + ")";
			return ua ?? string.Empty;
		}
	}

	public class ParameterList : List<KeyValuePair<string, object>>
	{
		public void Add(string name, object value)
		{
			Add(new KeyValuePair<string, object>(name, value));
		}

		internal string Encode()
		{
			return string.Join("&", this.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(Convert.ToString(p.Value, CultureInfo.InvariantCulture) ?? string.Empty)));
		}
	}

	public class RestRequest
	{
		/// <summary>The address without the parameters; they are added when the request is sent.</summary>
		public Uri RequestUri { get; set; }
		public ParameterList Parameters { get; } = new ParameterList();
	}

	public class RestResponse<T>
	{
		public T Data { get; internal set; }
		public string Content { get; internal set; }
		public HttpResponseMessage HttpMessage { get; internal set; }
		internal string Url { get; set; }
	}

	public class RestClient : IDisposable
	{
		static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate });

		readonly Uri baseUri;
		readonly string name;
		UserAgentInfo userAgent = UserAgentInfo.Default;
		bool disposed;

		public RestClient(Uri baseUri, string name = null)
		{
			this.baseUri = baseUri;
			this.name = name ?? baseUri.Host;
		}

		public RestClient(string url, string name = null) : this(new Uri(url), name)
		{
		}

		public HttpMethod Method { get; set; } = HttpMethod.Get;
		public bool HeaderAcceptXml { get; set; }
		public bool HeaderAcceptJson { get; set; }
		/// <summary>Sent in the query string (GET) or as a form body (POST) of every request made from this client.</summary>
		public ParameterList Parameters { get; } = new ParameterList();
		/// <summary>Statuses besides 2xx whose bodies are deserialized.</summary>
		public List<HttpStatusCode> ExpectedStatusCodes { get; } = new List<HttpStatusCode>();
		/// <summary>Deserializer type by response content type (full or media type only).</summary>
		public Dictionary<string, Type> DeserializerTypes { get; } = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
		/// <summary>Used for every response whatever its content type, when set.</summary>
		public Type DeserializerTypeForced { get; set; }

		public void SetUserAgent(UserAgentInfo info)
		{
			userAgent = info;
		}

		public void SetUserAgentComment(string comment)
		{
			userAgent = new UserAgentInfo { Product = userAgent?.Product, Version = userAgent?.Version, From = userAgent?.From, Comment = comment };
		}

		public RestRequest GetNewRequest(string resource)
		{
			var request = new RestRequest { RequestUri = string.IsNullOrEmpty(resource) ? baseUri : new Uri(baseUri, resource) };
			request.Parameters.AddRange(Parameters);
			return request;
		}

		/// <summary>
		/// Data stays null when the status is neither 2xx nor expected, or when the body does not
		/// deserialize; transport failures and cancellation throw.
		/// </summary>
		public RestResponse<T> Execute<T>(CancellationToken ct, RestRequest request = null)
		{
			string url;
			HttpResponseMessage message = Send(request ?? GetNewRequest(null), ct, out url);
			var response = new RestResponse<T> { Url = url, HttpMessage = message, Content = message.Content?.ReadAsStringAsync().GetAwaiter().GetResult() };
			if (!message.IsSuccessStatusCode && !ExpectedStatusCodes.Contains(message.StatusCode))
				return response;
			Type deserializerType = DeserializerTypeForced ?? ChooseDeserializer(message.Content?.Headers.ContentType);
			if (deserializerType == null || string.IsNullOrWhiteSpace(response.Content))
				return response;
			try
			{
				response.Data = ((IDeserializer)Activator.CreateInstance(deserializerType)).Deserialize<T>(response.Content);
			}
			catch (Exception ex)
			{
				Log<RestClient>.LogVerbose("{0}: {1} does not deserialize to {2}: {3}", name, url, typeof(T).Name, ex.Message);
			}
			return response;
		}

		/// <summary>Like Execute, and logs a failed status, a body that gave no data, or a transport failure (which is rethrown).</summary>
		public RestResponse<T> ExecuteWithErrLog<T>(CancellationToken ct, RestRequest request, string errText)
		{
			RestResponse<T> response;
			try
			{
				response = Execute<T>(ct, request);
			}
			catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
			{
				Log<RestClient>.LogError(errText, ex.GetCompleteMessage());
				throw;
			}
			if (!response.HttpMessage.IsSuccessStatusCode && !ExpectedStatusCodes.Contains(response.HttpMessage.StatusCode))
				Log<RestClient>.LogError(errText, string.Format("{0} {1} from {2}", (int)response.HttpMessage.StatusCode, response.HttpMessage.ReasonPhrase, response.Url));
			else if (response.Data == null)
				Log<RestClient>.LogError(errText, "no data in the response from " + response.Url);
			return response;
		}

		/// <summary>The response body whatever the status; <paramref name="url"/> is the address asked for (with its parameters).</summary>
		public string SendReceiveResponseString(out string url, CancellationToken ct, RestRequest request = null)
		{
			HttpResponseMessage message = Send(request ?? GetNewRequest(null), ct, out url);
			if (!message.IsSuccessStatusCode)
				Log<RestClient>.LogWarning("{0} answered {1}", url, (int)message.StatusCode);
			return message.Content?.ReadAsStringAsync().GetAwaiter().GetResult();
		}

		public void Dispose()
		{
			disposed = true;
		}

		HttpResponseMessage Send(RestRequest request, CancellationToken ct, out string url)
		{
			if (disposed)
				throw new ObjectDisposedException(nameof(RestClient));
			string parameters = request.Parameters.Encode();
			bool post = Method == HttpMethod.Post;
			var uri = new UriBuilder(request.RequestUri);
			string query = uri.Query.TrimStart('?');
			if (!post && parameters.Length > 0)
				query = query.Length > 0 ? query + "&" + parameters : parameters;
			uri.Query = query;
			url = uri.Uri.AbsoluteUri;

			var message = new HttpRequestMessage(Method, uri.Uri);
			if (post)
				message.Content = new StringContent(parameters, Encoding.UTF8, "application/x-www-form-urlencoded");
			if (HeaderAcceptXml)
				message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
			if (HeaderAcceptJson)
				message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			if (userAgent != null)
			{
				message.Headers.TryAddWithoutValidation("User-Agent", userAgent.ToString());
				if (!string.IsNullOrEmpty(userAgent.From))
					message.Headers.TryAddWithoutValidation("From", userAgent.From);
			}
			return Http.SendLimited(message, ct);
		}

		Type ChooseDeserializer(MediaTypeHeaderValue contentType)
		{
			if (contentType == null)
				return null;
			string full = contentType.ToString().Replace(" ", "");
			foreach (var pair in DeserializerTypes)
				if (string.Equals(pair.Key.Replace(" ", ""), full, StringComparison.OrdinalIgnoreCase))
					return pair.Value;
			foreach (var pair in DeserializerTypes)
				if (string.Equals(pair.Key.Split(';')[0].Trim(), contentType.MediaType, StringComparison.OrdinalIgnoreCase))
					return pair.Value;
			string media = contentType.MediaType?.ToLowerInvariant() ?? string.Empty;
			if (media.Contains("xml"))
				return typeof(XmlDeserializer);
			if (media.Contains("json"))
				return typeof(JsonDeserializer);
			return null;
		}
	}

	public static class RestHelper
	{
		public static RestResponse<T> ExecuteWithErrLog<T>(RestClient client, CancellationToken ct)
		{
			return client.ExecuteWithErrLog<T>(ct, null, "Request failed: {0}");
		}
	}
}
