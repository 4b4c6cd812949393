// Stand-in for the maker's ToolBox library: the extension methods that the back end calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;

namespace ToolBox
{
	/// <summary>Thrown inside a ForEach body to end the loop quietly.</summary>
	public class ExitEnumerationException : Exception
	{
	}

	public static class Extensions
	{
		/// <summary>
		/// With an error handler each item's exception goes to it and the loop goes on; without one
		/// exceptions propagate. ExitEnumerationException ends the loop either way.
		/// </summary>
		public static void ForEach<T>(this IEnumerable<T> source, Action<T> action, Action<Exception> onError = null)
		{
			source.ForEach((item, i) => action(item), onError);
		}

		public static void ForEach<T>(this IEnumerable<T> source, Action<T, int> action, Action<Exception> onError = null)
		{
			int i = 0;
			foreach (T item in source)
			{
				try
				{
					action(item, i++);
				}
				catch (ExitEnumerationException)
				{
					return;
				}
				catch (Exception ex) when (onError != null)
				{
					onError(ex);
				}
			}
		}

		public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> key)
		{
			var seen = new HashSet<TKey>();
			return source.Where(e => seen.Add(key(e)));
		}

		public static bool IsNotNullOrEmpty<T>(this IEnumerable<T> source)
		{
			return source != null && source.Any();
		}

		/// <summary>The messages of the exception and all its inner exceptions, optionally with the stack trace.</summary>
		public static string GetCompleteMessage(this Exception ex, bool withStackTrace = false)
		{
			var sb = new StringBuilder();
			var pending = new Queue<Exception>();
			pending.Enqueue(ex);
			while (pending.Count > 0)
			{
				Exception e = pending.Dequeue();
				if (e == null)
					continue;
				if (sb.Length > 0)
					sb.Append(" --> ");
				sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
				if (e is AggregateException ae)
					ae.InnerExceptions.ToList().ForEach(pending.Enqueue);
				else
					pending.Enqueue(e.InnerException);
			}
			if (withStackTrace && ex != null)
				sb.AppendLine().Append(ex.StackTrace);
			return sb.ToString();
		}

		public static double ElapsedSecondsExact(this Stopwatch sw)
		{
			return sw.Elapsed.TotalSeconds;
		}

		public static double ElapsedmsExact(this Stopwatch sw)
		{
			return sw.Elapsed.TotalMilliseconds;
		}

		/// <summary>The non-abstract types of the assembly that carry TAttr.</summary>
		public static IEnumerable<Type> GetTypesWith<TAttr>(this Assembly assembly, bool inherit) where TAttr : Attribute
		{
			return assembly.LoadableTypes().Where(t => !t.IsAbstract && t.IsDefined(typeof(TAttr), inherit));
		}

		internal static IEnumerable<Type> LoadableTypes(this Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException ex)
			{
				return ex.Types.Where(t => t != null);
			}
		}

		public static string ToUtf8Base64(this string text)
		{
			return text == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
		}

		internal static string FromUtf8Base64(this string base64)
		{
			return base64 == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(base64));
		}

		public static string UrlDecode(this string text)
		{
			return WebUtility.UrlDecode(text);
		}

		/// <summary>
		/// Takes the URL out of a piece of text such as <c>imgurl=http://x/y.jpg"&gt;Save</c> (drops a
		/// leading "name=", cuts at a quote, bracket or white space) and makes it absolute against
		/// <paramref name="otherUrl"/>. Null when nothing usable is left.
		/// </summary>
		public static string ParseUrlFromOtherUrl(this string text, string otherUrl)
		{
			if (string.IsNullOrWhiteSpace(text))
				return null;
			string s = text.Trim();
			int eq = s.IndexOf('=');
			if (eq > 0 && s.IndexOfAny(new[] { ':', '/' }, 0, eq) < 0)
				s = s.Substring(eq + 1);
			int end = s.IndexOfAny(new[] { '"', '\'', '<', '>', ' ', '\t', '\r', '\n' });
			if (end >= 0)
				s = s.Substring(0, end);
			if (s.Length == 0)
				return null;
			Uri result;
			if (Uri.TryCreate(s, UriKind.Absolute, out result) && (result.Scheme == Uri.UriSchemeHttp || result.Scheme == Uri.UriSchemeHttps))
				return result.AbsoluteUri;
			Uri baseUri;
			if (Uri.TryCreate(otherUrl, UriKind.Absolute, out baseUri) && Uri.TryCreate(baseUri, s, out result))
				return result.AbsoluteUri;
			return null;
		}
	}
}
