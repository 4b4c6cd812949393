using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using ALDATO.Data;
using ALDATO.EcoSystem;
using ALDATO.Worker;
using Ixrolia.REST.Http;
using ToolBox;

namespace ALDATO.Tests
{
	/// <summary>
	/// The engine's part for tests that begin behind the licence: its own cache, its own keys for
	/// the stand-ins, and the workers registered as ProcessWorker registers them.
	/// </summary>
	public class TestProcessWorker : IProcessWorker
	{
		readonly Dictionary<Guid, IBaseWorker> workers = new Dictionary<Guid, IBaseWorker>();

		public TestProcessWorker(bool withCache = false, bool useFullCache = false)
		{
			Directory.CreateDirectory(TestEnv.Temp);
			if (withCache)
			{
				Cache = new BinaryCacheFiles(TestEnv.NewDir("cache"), CacheListStorageType.File);
				Cache.Init();
			}
			UseFullCache = useFullCache;
			foreach (Type type in typeof(WrkBase).Assembly.GetTypesWith<WorkerAttribute>(true))
				workers[type.GetCustomAttribute<WorkerAttribute>().ID] = (IBaseWorker)Activator.CreateInstance(type, this);
		}

		public IBinaryCache Cache { get; set; }
		public bool UseFullCache { get; set; }
		public TraceSwitch Tracelevel { get; } = new TraceSwitch("Tests", "Trace level of the tests");

		public Dictionary<string, string> SecureKeys { get; } = new Dictionary<string, string>
		{
			{ "ReleaseMinorVersion", "1.0" },
			{ SecureKeyTag.LastfmKeyTag, "STANDIN_LASTFM_KEY" }
		};

		public UserAgentInfo UserAgent()
		{
			return new UserAgentInfo() { Product = "ALDATO.Tests", Version = "1.0" };
		}

		public IBaseWorker GetWorkerIntf(Guid workerID, bool errorIfNotFound = true)
		{
			IBaseWorker worker;
			if (!workers.TryGetValue(workerID, out worker) && errorIfNotFound)
				throw new Exception("Worker ID not found: " + workerID);
			return worker;
		}

		public T Worker<T>() where T : IBaseWorker
		{
			return workers.Values.OfType<T>().Single();
		}

		/// <summary>
		/// Registers a worker in place of the one with that id; null removes it.
		/// </summary>
		public void Register(Guid workerID, IBaseWorker worker)
		{
			workers.Remove(workerID);
			if (worker != null)
				workers[workerID] = worker;
		}

		/// <summary>
		/// A job of copies of the given files, read as a caller reads them.
		/// </summary>
		public static Job JobOf(params string[] files)
		{
			var items = files.Select(f => new MediaItemFile(TestEnv.Copy(f))).ToList();
			items.ForEach(i => i.ReadMediaInfos());
			return new Job(items);
		}
	}
}
