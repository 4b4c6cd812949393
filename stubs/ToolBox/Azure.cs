// Stand-in for the maker's ToolBox library (ToolBox.Azure): storage objects, the speed test, the table entity wrapper and the blob cache, over WindowsAzure.Storage.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Ixrolia.REST.Deserialize;
using Logging;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;

namespace ToolBox
{
	/// <summary>The project's storage account objects (in namespace ToolBox: WrkBase names it with only that using).</summary>
	public class StorageObjects
	{
		readonly CloudStorageAccount account;

		public StorageObjects(string connectionString)
		{
			account = CloudStorageAccount.Parse(connectionString);
		}

		public CloudBlobContainer Blob_Maintenance(bool createIfNotExists)
		{
			CloudBlobContainer container = account.CreateCloudBlobClient().GetContainerReference("maintenance");
			if (createIfNotExists)
				container.CreateIfNotExists();
			return container;
		}

		public CloudTable Table_AmazonUrlInfo(bool createIfNotExists)
		{
			return Table("AmazonUrlInfo", createIfNotExists);
		}

		public CloudTable Table_DiscogsUrlInfo(bool createIfNotExists)
		{
			return Table("DiscogsUrlInfo", createIfNotExists);
		}

		CloudTable Table(string name, bool createIfNotExists)
		{
			CloudTable table = account.CreateCloudTableClient().GetTableReference(name);
			if (createIfNotExists)
				table.CreateIfNotExists();
			return table;
		}
	}
}

namespace ToolBox.Azure
{
	public static class AzureToolbox
	{
		const int TestSize = 1024 * 1024;

		public static byte[] DownloadByteArray(this ICloudBlob blob)
		{
			using (var ms = new MemoryStream())
			{
				blob.DownloadToStream(ms);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Uploads and downloads a 1 MiB test blob in the container and rates the speed (MB/s over
		/// both transfers): below 0.5 → 0, 1 → 1, 2 → 2, 5 → 3, else 4.
		/// </summary>
		public static int AzureSpeedTest(CloudBlobContainer container, out double mbPerSecond)
		{
			var data = new byte[TestSize];
			new Random().NextBytes(data);
			CloudBlockBlob blob = container.GetBlockBlobReference("speedtest/" + Guid.NewGuid().ToString("N"));
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				blob.UploadFromByteArray(data, 0, data.Length);
				byte[] back = blob.DownloadByteArray();
				if (back.Length != data.Length)
					throw new InvalidDataException("Speed test blob came back with another size.");
			}
			finally
			{
				sw.Stop();
				blob.DeleteIfExists();
			}
			mbPerSecond = 2.0 * TestSize / 1e6 / Math.Max(sw.Elapsed.TotalSeconds, 1e-6);
			return mbPerSecond < 0.5 ? 0 : mbPerSecond < 1 ? 1 : mbPerSecond < 2 ? 2 : mbPerSecond < 5 ? 3 : 4;
		}
	}

	/// <summary>
	/// A table entity holding a plain object of string members: they are stored as the Base64 of
	/// their UTF-8 (as filters built with ToUtf8Base64 expect); the partition and row keys are the
	/// Base64 of the members named in DefineTableKeys. Reading decodes them.
	/// </summary>
	public class TableEntityWrapper<T> : ITableEntity where T : new()
	{
		static string partitionKeyProperty;
		static string rowKeyProperty;

		public TableEntityWrapper()
		{
			WrappedObject = new T();
		}

		public TableEntityWrapper(T wrapped)
		{
			WrappedObject = wrapped;
		}

		public static void DefineTableKeys(string partitionKeyProperty, string rowKeyProperty)
		{
			TableEntityWrapper<T>.partitionKeyProperty = partitionKeyProperty;
			TableEntityWrapper<T>.rowKeyProperty = rowKeyProperty;
		}

		public T WrappedObject { get; set; }

		public string PartitionKey
		{
			get { return Key(partitionKeyProperty); }
			set { SetKey(partitionKeyProperty, value); }
		}

		public string RowKey
		{
			get { return Key(rowKeyProperty); }
			set { SetKey(rowKeyProperty, value); }
		}

		public DateTimeOffset Timestamp { get; set; }
		public string ETag { get; set; }

		static ModelMembers.Member MemberNamed(string name)
		{
			return name == null ? null : ModelMembers.Of(typeof(T)).FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		string Key(string property)
		{
			return Convert.ToString(MemberNamed(property)?.Get(WrappedObject))?.ToUtf8Base64() ?? string.Empty;
		}

		void SetKey(string property, string value)
		{
			ModelMembers.Member member = MemberNamed(property);
			if (member != null && !string.IsNullOrEmpty(value))
				member.Set(WrappedObject, Decode(value));
		}

		static string Decode(string value)
		{
			try
			{
				return value.FromUtf8Base64();
			}
			catch (FormatException)
			{
				return value;
			}
		}

		public void ReadEntity(IDictionary<string, EntityProperty> stored, OperationContext operationContext)
		{
			var properties = new Dictionary<string, EntityProperty>(stored, StringComparer.OrdinalIgnoreCase);
			foreach (ModelMembers.Member member in ModelMembers.Of(typeof(T)))
			{
				EntityProperty property;
				if (properties.TryGetValue(member.Name, out property) && property.StringValue != null)
					member.Set(WrappedObject, Decode(property.StringValue));
			}
		}

		public IDictionary<string, EntityProperty> WriteEntity(OperationContext operationContext)
		{
			var result = new Dictionary<string, EntityProperty>();
			foreach (ModelMembers.Member member in ModelMembers.Of(typeof(T)))
			{
				if (member.Get(WrappedObject) is string s)
					result[member.Name] = new EntityProperty(s.ToUtf8Base64());
			}
			return result;
		}
	}

	/// <summary>
	/// Entries as blobs in the container "binarycache" (name: type/MD5 of the key), the expiry and
	/// flags in the blob's metadata. Ignored types are neither stored nor read. Storage errors are
	/// logged and count as a miss.
	/// </summary>
	public class BinaryCacheAzure : ExpiringBinaryCache
	{
		const string ContainerName = "binarycache";
		readonly HashSet<string> ignored = new HashSet<string>();
		CloudBlobContainer container;

		public string ConnectionString { get; set; }

		public void RegisterIgnoredType(string type)
		{
			lock (ignored)
				ignored.Add(type);
		}

		bool Ignored(string type)
		{
			lock (ignored)
				return ignored.Contains(type);
		}

		public override void Init()
		{
			try
			{
				Container();
			}
			catch (Exception ex)
			{
				Log<BinaryCacheAzure>.LogWarning("Azure cache container not reachable: {0}", ex.Message);
			}
		}

		CloudBlobContainer Container()
		{
			if (container == null)
			{
				CloudBlobContainer c = CloudStorageAccount.Parse(ConnectionString).CreateCloudBlobClient().GetContainerReference(ContainerName);
				c.CreateIfNotExists();
				container = c;
			}
			return container;
		}

		CloudBlockBlob Blob(string type, string key)
		{
			return Container().GetBlockBlobReference(type + "/" + Toolbox.CalcMD5Hex(key, Encoding.UTF8));
		}

		public override bool Get(string type, string key, out byte[] data)
		{
			data = null;
			if (Ignored(type))
				return false;
			try
			{
				CloudBlockBlob blob = Blob(type, key);
				byte[] stored;
				using (var ms = new MemoryStream())
				{
					blob.DownloadToStream(ms);
					stored = ms.ToArray();
				}
				if (!blob.Metadata.TryGetValue("expires", out string expires) || new DateTime(long.Parse(expires), DateTimeKind.Utc) < DateTime.UtcNow)
				{
					blob.DeleteIfExists();
					return false;
				}
				if (!blob.Metadata.ContainsKey("isnull"))
					data = Unpack(stored, blob.Metadata.ContainsKey("compressed"));
				return true;
			}
			catch (StorageException ex) when (ex.RequestInformation?.HttpStatusCode == (int)HttpStatusCode.NotFound)
			{
				return false;
			}
			catch (Exception ex)
			{
				Log<BinaryCacheAzure>.LogWarning("Azure cache read {0}/{1} failed: {2}", type, key, ex.Message);
				return false;
			}
		}

		public override void Add(string type, string key, byte[] data)
		{
			if (Ignored(type))
				return;
			try
			{
				bool compress = Compress(type);
				byte[] stored = Pack(data, compress) ?? new byte[0];
				CloudBlockBlob blob = Blob(type, key);
				blob.Metadata["expires"] = (DateTime.UtcNow + PeriodOf(type)).Ticks.ToString();
				if (compress)
					blob.Metadata["compressed"] = "1";
				if (data == null)
					blob.Metadata["isnull"] = "1";
				blob.UploadFromByteArray(stored, 0, stored.Length);
			}
			catch (Exception ex)
			{
				Log<BinaryCacheAzure>.LogWarning("Azure cache write {0}/{1} failed: {2}", type, key, ex.Message);
			}
		}
	}
}
