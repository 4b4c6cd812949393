// Stand-in for the maker's Logging library: Log<T> writes through System.Diagnostics.Trace, warnings and errors also to stderr.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using ToolBox;

namespace Logging
{
	public static class Log<T>
	{
		static readonly string Source = typeof(T).Name;

		public static void Enter([CallerMemberName] string member = null)
		{
			Write(TraceEventType.Verbose, "Enter " + member);
		}

		public static void Leave([CallerMemberName] string member = null)
		{
			Write(TraceEventType.Verbose, "Leave " + member);
		}

		public static void SystemInfo(string label, TraceEventType level)
		{
			Write(level, string.Format(CultureInfo.InvariantCulture, "{0}: OS={1}, CLR={2}, 64bit={3}, Processors={4}, Culture={5}",
				label, Environment.OSVersion, Environment.Version, Environment.Is64BitProcess, Environment.ProcessorCount, CultureInfo.CurrentCulture.Name));
		}

		public static void LogVerbose(string format, params object[] args) { Write(TraceEventType.Verbose, Format(format, args)); }
		public static void LogInfo(string format, params object[] args) { Write(TraceEventType.Information, Format(format, args)); }
		public static void LogWarning(string format, params object[] args) { Write(TraceEventType.Warning, Format(format, args)); }
		public static void LogError(string format, params object[] args) { Write(TraceEventType.Error, Format(format, args)); }

		public static void LogException(Exception ex, string message, TraceEventType level)
		{
			Write(level, message + ": " + ex.GetCompleteMessage(true));
		}

		// The name is often itself a format ("Webresponse ({0})") or a message id ("TBD4567_CON").
		public static void Data(string name, object value, TraceEventType level)
		{
			Write(level, Format(name, new[] { value }));
		}

		public static void DataVerbose(string name, object value)
		{
			Data(name, value, TraceEventType.Verbose);
		}

		// A format without placeholders (a message id such as "B737EE5C") or one that string.Format
		// rejects is logged as it is, with the arguments appended.
		static string Format(string format, object[] args)
		{
			if (args == null || args.Length == 0)
				return format;
			if (format != null && format.IndexOf('{') >= 0)
			{
				try
				{
					return string.Format(CultureInfo.InvariantCulture, format, args);
				}
				catch (FormatException)
				{
				}
			}
			return format + " " + string.Join(" | ", args.Select(a => a == null ? "(null)" : Convert.ToString(a, CultureInfo.InvariantCulture)));
		}

		static void Write(TraceEventType level, string message)
		{
			string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, level, Source, message);
			Trace.WriteLine(line);
			if (level <= TraceEventType.Warning)
				Console.Error.WriteLine(line);
		}
	}
}
