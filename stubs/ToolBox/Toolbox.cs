// Stand-in for the maker's ToolBox library: Toolbox, PathEx, FileSizeFormatProvider, and the plain stand-ins ErrorModeContext and CryptedDictionary.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ToolBox
{
	public static class Toolbox
	{
		public static string CalcMD5Hex(byte[] data)
		{
			using (MD5 md5 = MD5.Create())
			{
				var sb = new StringBuilder(32);
				foreach (byte b in md5.ComputeHash(data))
					sb.Append(b.ToString("x2"));
				return sb.ToString();
			}
		}

		public static string CalcMD5Hex(string text, Encoding encoding)
		{
			return CalcMD5Hex(encoding.GetBytes(text));
		}

		/// <summary>A relative name is taken relative to the program's folder (the AppDomain base directory, else the entry assembly's folder).</summary>
		public static string ExpandRelativeFilenameToStartupDir(string fileName)
		{
			if (Path.IsPathRooted(fileName))
				return fileName;
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			if (string.IsNullOrEmpty(dir))
				dir = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location ?? string.Empty);
			return Path.GetFullPath(Path.Combine(dir ?? string.Empty, fileName));
		}

		/// <summary>Runs the tool and returns its exit code; on timeout it is killed and TimeoutException is thrown.</summary>
		public static int ExecCmdLineTool(string exe, string args, TimeSpan timeout, out string stdout, out string stderr)
		{
			var info = new ProcessStartInfo(exe, args)
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				StandardOutputEncoding = Encoding.UTF8,
				StandardErrorEncoding = Encoding.UTF8
			};
			using (Process process = Process.Start(info))
			{
				var outTask = process.StandardOutput.ReadToEndAsync();
				var errTask = process.StandardError.ReadToEndAsync();
				if (!process.WaitForExit((int)Math.Min(int.MaxValue, timeout.TotalMilliseconds)))
				{
					try
					{
						process.Kill();
					}
					catch (InvalidOperationException)
					{
					}
					throw new TimeoutException(string.Format("{0} did not end within {1}.", exe, timeout));
				}
				process.WaitForExit();
				stdout = outTask.Result;
				stderr = errTask.Result;
				return process.ExitCode;
			}
		}

		/// <summary>The program's data folder, created if missing; see PathEx.GetUserAppDataPath.</summary>
		public static string GetBasicPath()
		{
			return PathEx.GetUserAppDataPath(true);
		}
	}

	public static class PathEx
	{
		/// <summary>
		/// A folder named after the entry assembly under the user's application-data folder. Under
		/// Mono that folder is $XDG_CONFIG_HOME, else $HOME/.config, so a test can redirect it by
		/// setting XDG_CONFIG_HOME (or HOME) before the process starts.
		/// </summary>
		public static string GetUserAppDataPath(bool create)
		{
			string name = Assembly.GetEntryAssembly()?.GetName().Name ?? Process.GetCurrentProcess().ProcessName;
			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), name);
			if (create)
				Directory.CreateDirectory(path);
			return path;
		}

		/// <summary>Plain stand-in: 8.3 short names do not exist here, so the path itself.</summary>
		public static string GetShortPath(string path)
		{
			return path;
		}
	}

	/// <summary>Formats a byte count (format "fs") as e.g. "1.2 KB".</summary>
	public class FileSizeFormatProvider : IFormatProvider, ICustomFormatter
	{
		static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

		public object GetFormat(Type formatType)
		{
			return formatType == typeof(ICustomFormatter) ? this : null;
		}

		public string Format(string format, object arg, IFormatProvider formatProvider)
		{
			double size = Convert.ToDouble(arg, CultureInfo.InvariantCulture);
			int unit = 0;
			while (Math.Abs(size) >= 1024 && unit < Units.Length - 1)
			{
				size /= 1024;
				unit++;
			}
			return unit == 0 ? string.Format(CultureInfo.CurrentCulture, "{0:0} {1}", size, Units[0]) : string.Format(CultureInfo.CurrentCulture, "{0:0.0} {1}", size, Units[unit]);
		}
	}

	[Flags]
	public enum ErrorModes : uint
	{
		FailCriticalErrors = 0x0001,
		NoGpFaultErrorBox = 0x0002
	}

	/// <summary>Plain stand-in for the Windows error-mode switch (SetErrorMode): there is nothing to switch here.</summary>
	public sealed class ErrorModeContext : IDisposable
	{
		public ErrorModeContext(ErrorModes mode)
		{
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// Plain stand-in: it would decrypt the secure keys that the licence delivers. No decoder is
	/// written; DecryptDict always throws NotSupportedException.
	/// </summary>
	public class CryptedDictionary<TKey, TValue>
	{
		public CryptedDictionary(string secret)
		{
		}

		public Dictionary<TKey, TValue> DecryptDict(byte[] data)
		{
			throw new NotSupportedException("The ToolBox stand-in decrypts nothing: no secure keys are available.");
		}
	}
}
