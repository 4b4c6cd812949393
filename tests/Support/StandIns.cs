using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ALDATO.Tests
{
	/// <summary>
	/// Starts the stand-in web services (stubs/WebStandIn) and, unless one runs already, Azurite
	/// (stubs/azurite), points WEB_STANDIN at the former and stops both at the end.
	/// </summary>
	public sealed class StandIns : IDisposable
	{
		public const string Storage = "UseDevelopmentStorage=true";
		readonly Process standIn, azurite;

		public StandIns()
		{
			Directory.CreateDirectory(TestEnv.Temp);
			standIn = Start("mono", "\"" + Path.Combine(TestEnv.BaseDir, "WebStandIn.exe") + "\" 0");
			string line = standIn.StandardOutput.ReadLine() ?? "";
			Environment.SetEnvironmentVariable("WEB_STANDIN", line.Substring(line.IndexOf("http://")).TrimEnd('/'));

			if (!Listening(10000))
			{
				string root = TestEnv.BaseDir;
				while (!File.Exists(Path.Combine(root, "Backend.sln")))
					root = Path.GetDirectoryName(root.TrimEnd('/'));
				azurite = Start("node", "\"" + Path.Combine(root, "stubs/azurite/node_modules/.bin/azurite") + "\" --inMemoryPersistence --skipApiVersionCheck --disableTelemetry --silent --blobHost 127.0.0.1 --tableHost 127.0.0.1 --queueHost 127.0.0.1");
				for (int i = 0; i < 300 && !(Listening(10000) && Listening(10002)); i++)
					Thread.Sleep(100);
			}
		}

		/// <summary>
		/// Runs the action with the web services out of reach, or with WEB_STANDIN at the given address.
		/// </summary>
		public static void Offline(Action action, string address = "http://127.0.0.1:9")
		{
			string standIn = Environment.GetEnvironmentVariable("WEB_STANDIN");
			Environment.SetEnvironmentVariable("WEB_STANDIN", address);
			try
			{
				action();
			}
			finally
			{
				Environment.SetEnvironmentVariable("WEB_STANDIN", standIn);
			}
		}

		/// <summary>
		/// Runs the action with every service answering 404 with a text page.
		/// </summary>
		public static void ErrorPages(Action action)
		{
			Offline(action, Environment.GetEnvironmentVariable("WEB_STANDIN") + "/nowhere");
		}

		static Process Start(string file, string arguments)
		{
			return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true });
		}

		static bool Listening(int port)
		{
			try
			{
				using (var client = new TcpClient("127.0.0.1", port))
					return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}

		public void Dispose()
		{
			foreach (var process in new[] { standIn, azurite })
			{
				if (process != null && !process.HasExited)
				{
					process.Kill();
					process.WaitForExit(5000);
				}
			}
		}
	}

	[CollectionDefinition("stand-ins")]
	public class StandInsCollection : ICollectionFixture<StandIns>
	{
	}
}
