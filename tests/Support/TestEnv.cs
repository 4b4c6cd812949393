using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALDATO.Tests
{
	/// <summary>
	/// Folders of the test run: the program's data path is redirected to a temporary folder, and
	/// every test works on copies of the audio files.
	/// </summary>
	public static class TestEnv
	{
		public static readonly string Temp = Path.Combine(Path.GetTempPath(), "aldato-tests-" + Guid.NewGuid().ToString("N"));

		static TestEnv()
		{
			Directory.CreateDirectory(Temp);
			// Mono's application data folder, under which ToolBox keeps the program's data path.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewDir("config"));
		}

		public static string BaseDir
		{
			get { return AppDomain.CurrentDomain.BaseDirectory; }
		}

		public static string NewDir(string name)
		{
			string dir = Path.Combine(Temp, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// A copy of a catalogue audio file of the stand-in (audio/) or of a file in tests/Data.
		/// </summary>
		public static string Copy(string name)
		{
			string source = Path.Combine(BaseDir, "audio", name);
			if (!File.Exists(source))
				source = Path.Combine(BaseDir, "Data", name);
			string target = Path.Combine(NewDir("file"), name);
			File.Copy(source, target);
			return target;
		}
	}
}
