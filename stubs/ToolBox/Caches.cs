// Stand-in for the maker's ToolBox library: the binary caches (IBinaryCache, BinaryCacheFiles on disk, TwoStepBinaryCache) and the cache validation periods.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Logging;
using Newtonsoft.Json;

namespace ToolBox
{
	public interface IBinaryCache
	{
		/// <summary>True when a live entry exists; its data may be null (a null was stored).</summary>
		bool Get(string type, string key, out byte[] data);
		void Add(string type, string key, byte[] data);
		bool GetString(string type, string key, out string data);
		void AddString(string type, string key, string data);
		bool GetStream(string type, string key, out MemoryStream data);
		/// <summary>Stores the stream's whole buffer, whatever its position.</summary>
		void AddStream(string type, string key, MemoryStream data);
		/// <summary>How long entries of this type live from when they are added (instead of the cache's ValidPeriod).</summary>
		void SetValidPeriod(string type, TimeSpan period);
		void Init();
		void Save();
		void Done();
	}

	/// <summary>The string and stream forms over Get/Add.</summary>
	public abstract class BinaryCacheBase : IBinaryCache
	{
		public abstract bool Get(string type, string key, out byte[] data);
		public abstract void Add(string type, string key, byte[] data);
		public abstract void SetValidPeriod(string type, TimeSpan period);

		public bool GetString(string type, string key, out string data)
		{
			bool found = Get(type, key, out byte[] bytes);
			data = bytes == null ? null : Encoding.UTF8.GetString(bytes);
			return found;
		}

		public void AddString(string type, string key, string data)
		{
			Add(type, key, data == null ? null : Encoding.UTF8.GetBytes(data));
		}

		public bool GetStream(string type, string key, out MemoryStream data)
		{
			bool found = Get(type, key, out byte[] bytes);
			data = bytes == null ? null : new MemoryStream(bytes, false);
			return found && data != null;
		}

		public void AddStream(string type, string key, MemoryStream data)
		{
			Add(type, key, data?.ToArray());
		}

		public virtual void Init() { }
		public virtual void Save() { }
		public virtual void Done() { Save(); }
	}

	/// <summary>Expiry periods and compression of the caches that store entries themselves.</summary>
	public abstract class ExpiringBinaryCache : BinaryCacheBase
	{
		readonly Dictionary<string, TimeSpan> periods = new Dictionary<string, TimeSpan>();
		readonly HashSet<string> nonCompressable = new HashSet<string>();

		/// <summary>How long entries live when their type has no period of its own.</summary>
		public TimeSpan ValidPeriod { get; set; } = TimeSpan.FromDays(30);
		public bool Compressed { get; set; }

		public override void SetValidPeriod(string type, TimeSpan period)
		{
			lock (periods)
				periods[type] = period;
		}

		public void RegisterNonCompressableType(string type)
		{
			lock (nonCompressable)
				nonCompressable.Add(type);
		}

		protected TimeSpan PeriodOf(string type)
		{
			lock (periods)
				return periods.TryGetValue(type, out TimeSpan p) ? p : ValidPeriod;
		}

		protected bool Compress(string type)
		{
			lock (nonCompressable)
				return Compressed && !nonCompressable.Contains(type);
		}

		protected static byte[] Pack(byte[] data, bool compress)
		{
			if (data == null || !compress)
				return data;
			using (var ms = new MemoryStream())
			{
				using (var gz = new GZipStream(ms, CompressionMode.Compress))
					gz.Write(data, 0, data.Length);
				return ms.ToArray();
			}
		}

		protected static byte[] Unpack(byte[] data, bool compressed)
		{
			if (data == null || !compressed)
				return data;
			using (var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
			using (var ms = new MemoryStream())
			{
				gz.CopyTo(ms);
				return ms.ToArray();
			}
		}
	}

	/// <summary>Storage kinds of the index; both keep it in a file in the cache folder here.</summary>
	public enum CacheListStorageType
	{
		File,
		SqlServer
	}

	/// <summary>
	/// Entries as files in a folder, with an index file (index.json) holding type, key, expiry and
	/// size. Save writes the index; Done saves too.
	/// </summary>
	public class BinaryCacheFiles : ExpiringBinaryCache
	{
		class Entry
		{
			public string Type;
			public string Key;
			public DateTime Expires;
			public DateTime LastUsed;
			public long Size;
			public bool IsNull;
			public bool Compressed;
		}

		readonly object sync = new object();
		Dictionary<string, Entry> index;

		public BinaryCacheFiles(string path, CacheListStorageType storageType)
		{
			Filepath = path;
		}

		public string Filepath { get; }
		/// <summary>Upper bound of the stored data in bytes that Reorganize trims to; null = no bound.</summary>
		public long? CacheDataSize { get; set; }
		/// <summary>Not used here: the file operations are not limited.</summary>
		public Throttle Throttle { get; set; }

		string IndexFile => Path.Combine(Filepath, "index.json");

		string FileOf(string id) => Path.Combine(Filepath, id + ".bin");

		static string IdOf(string type, string key) => Toolbox.CalcMD5Hex(type + "\n" + key, Encoding.UTF8);

		/// <summary>Loads the index (once); the other members call it when needed.</summary>
		public override void Init()
		{
			lock (sync)
			{
				if (index != null)
					return;
				Directory.CreateDirectory(Filepath);
				index = new Dictionary<string, Entry>();
				if (File.Exists(IndexFile))
				{
					try
					{
						index = JsonConvert.DeserializeObject<Dictionary<string, Entry>>(File.ReadAllText(IndexFile)) ?? index;
					}
					catch (Exception ex)
					{
						Log<BinaryCacheFiles>.LogWarning("Cache index {0} unreadable, starting empty: {1}", IndexFile, ex.Message);
					}
				}
			}
		}

		Dictionary<string, Entry> Index
		{
			get
			{
				if (index == null)
					Init();
				return index;
			}
		}

		public override bool Get(string type, string key, out byte[] data)
		{
			data = null;
			string id = IdOf(type, key);
			Entry entry;
			lock (sync)
			{
				if (!Index.TryGetValue(id, out entry))
					return false;
				if (entry.Expires < DateTime.UtcNow)
				{
					Remove(id);
					return false;
				}
				entry.LastUsed = DateTime.UtcNow;
				if (entry.IsNull)
					return true;
			}
			try
			{
				data = Unpack(File.ReadAllBytes(FileOf(id)), entry.Compressed);
				return true;
			}
			catch (Exception ex)
			{
				Log<BinaryCacheFiles>.LogWarning("Cache entry {0}/{1} unreadable: {2}", type, key, ex.Message);
				lock (sync)
					Remove(id);
				data = null;
				return false;
			}
		}

		public override void Add(string type, string key, byte[] data)
		{
			string id = IdOf(type, key);
			bool compress = Compress(type);
			byte[] stored = Pack(data, compress);
			try
			{
				Directory.CreateDirectory(Filepath);
				if (stored != null)
					File.WriteAllBytes(FileOf(id), stored);
				else
					File.Delete(FileOf(id));
				lock (sync)
				{
					Index[id] = new Entry
					{
						Type = type,
						Key = key,
						Expires = DateTime.UtcNow + PeriodOf(type),
						LastUsed = DateTime.UtcNow,
						Size = stored?.Length ?? 0,
						IsNull = data == null,
						Compressed = compress
					};
				}
			}
			catch (Exception ex)
			{
				Log<BinaryCacheFiles>.LogWarning("Cache entry {0}/{1} not stored: {2}", type, key, ex.Message);
			}
		}

		public override void Save()
		{
			lock (sync)
			{
				if (index == null)
					return;
				try
				{
					Directory.CreateDirectory(Filepath);
					string temp = IndexFile + ".tmp";
					File.WriteAllText(temp, JsonConvert.SerializeObject(index));
					if (File.Exists(IndexFile))
						File.Delete(IndexFile);
					File.Move(temp, IndexFile);
				}
				catch (Exception ex)
				{
					Log<BinaryCacheFiles>.LogWarning("Cache index {0} not saved: {1}", IndexFile, ex.Message);
				}
			}
		}

		/// <summary>Drops expired entries, then the least recently used ones until the data fits CacheDataSize, and saves.</summary>
		public void Reorganize()
		{
			lock (sync)
			{
				DateTime now = DateTime.UtcNow;
				foreach (var pair in Index.Where(p => p.Value.Expires < now).ToList())
					Remove(pair.Key);
				if (CacheDataSize.HasValue)
				{
					long total = Index.Values.Sum(e => e.Size);
					foreach (var pair in Index.OrderBy(p => p.Value.LastUsed).ToList())
					{
						if (total <= CacheDataSize.Value)
							break;
						total -= pair.Value.Size;
						Remove(pair.Key);
					}
				}
				Save();
			}
		}

		void Remove(string id)
		{
			index.Remove(id);
			try
			{
				File.Delete(FileOf(id));
			}
			catch (IOException)
			{
			}
		}
	}

	/// <summary>
	/// A local cache in front of a second one: reads try the local first and copy hits from the
	/// second into the local; writes go to both.
	/// </summary>
	public class TwoStepBinaryCache : BinaryCacheBase
	{
		readonly IBinaryCache local;
		readonly IBinaryCache second;

		public TwoStepBinaryCache(IBinaryCache local, IBinaryCache second)
		{
			this.local = local;
			this.second = second;
		}

		/// <summary>Not used here: local hits are not copied into the second cache.</summary>
		public bool LearnFromLocal { get; set; }

		public override bool Get(string type, string key, out byte[] data)
		{
			if (local.Get(type, key, out data))
				return true;
			if (!second.Get(type, key, out data))
				return false;
			local.Add(type, key, data);
			return true;
		}

		public override void Add(string type, string key, byte[] data)
		{
			local.Add(type, key, data);
			second.Add(type, key, data);
		}

		public override void SetValidPeriod(string type, TimeSpan period)
		{
			local.SetValidPeriod(type, period);
			second.SetValidPeriod(type, period);
		}

		public override void Init() { local.Init(); second.Init(); }
		public override void Save() { local.Save(); second.Save(); }
		public override void Done() { local.Done(); second.Done(); }
	}

	/// <summary>
	/// Base of the attributes that give cache types their validity. With a CacheType it gives that
	/// type's period; without one the type's public static methods returning
	/// IEnumerable&lt;KeyValuePair&lt;string, TimeSpan&gt;&gt; give the periods.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public abstract class CacheValidationAttribute : Attribute
	{
		protected CacheValidationAttribute()
		{
		}

		protected CacheValidationAttribute(string cacheType, int validDays)
		{
			CacheType = cacheType;
			ValidDays = validDays;
		}

		public string CacheType { get; }
		public int ValidDays { get; }
	}

	public static class CacheValidationPeriod
	{
		/// <summary>Sets the cache's period for each cache type that a TAttr in the loaded assemblies declares; name labels the log.</summary>
		public static void RegisterCacheValidationPeriods<TAttr>(IBinaryCache cache, string name) where TAttr : CacheValidationAttribute
		{
			int count = 0;
			string attributeAssembly = typeof(TAttr).Assembly.GetName().Name;
			IEnumerable<Assembly> assemblies = AppDomain.CurrentDomain.GetAssemblies()
				.Where(a => a == typeof(TAttr).Assembly || a.GetReferencedAssemblies().Any(n => n.Name == attributeAssembly));
			foreach (Type type in assemblies.SelectMany(a => a.LoadableTypes()))
			{
				foreach (TAttr attribute in type.GetCustomAttributes(typeof(TAttr), false).Cast<TAttr>())
				{
					IEnumerable<KeyValuePair<string, TimeSpan>> periods = attribute.CacheType != null
						? new[] { new KeyValuePair<string, TimeSpan>(attribute.CacheType, TimeSpan.FromDays(attribute.ValidDays)) }
						: type.GetMethods(BindingFlags.Public | BindingFlags.Static)
							.Where(m => m.GetParameters().Length == 0 && !m.ContainsGenericParameters && typeof(IEnumerable<KeyValuePair<string, TimeSpan>>).IsAssignableFrom(m.ReturnType))
							.SelectMany(m => (IEnumerable<KeyValuePair<string, TimeSpan>>)m.Invoke(null, null) ?? Enumerable.Empty<KeyValuePair<string, TimeSpan>>());
					foreach (var period in periods)
					{
						cache.SetValidPeriod(period.Key, period.Value);
						count++;
					}
				}
			}
			Log<IBinaryCache>.LogInfo("{0}: {1} cache validation periods from {2}", name, count, typeof(TAttr).Name);
		}
	}
}
