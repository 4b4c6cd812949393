// Stand-in for the maker's ToolBox library: Serialization (DataContract XML, binary XML, JSON).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using Newtonsoft.Json;

namespace ToolBox
{
	/// <summary>
	/// Turns objects into bytes and back in three forms: indented DataContract XML in UTF-8 without
	/// a byte-order mark, binary DataContract XML, and Newtonsoft JSON in UTF-8.
	/// </summary>
	public static class Serialization
	{
		public static byte[] ToXml(object value)
		{
			using (var ms = new MemoryStream())
			{
				using (var writer = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
					new DataContractSerializer(value.GetType()).WriteObject(writer, value);
				return ms.ToArray();
			}
		}

		public static T FromXml<T>(byte[] data)
		{
			using (var reader = XmlDictionaryReader.CreateTextReader(data, XmlDictionaryReaderQuotas.Max))
				return (T)Serializer(typeof(T)).ReadObject(reader);
		}

		public static byte[] ToBinXml(object value)
		{
			using (var ms = new MemoryStream())
			{
				using (var writer = XmlDictionaryWriter.CreateBinaryWriter(ms))
					new DataContractSerializer(value.GetType()).WriteObject(writer, value);
				return ms.ToArray();
			}
		}

		public static T FromBinXml<T>(byte[] data)
		{
			using (var reader = XmlDictionaryReader.CreateBinaryReader(data, XmlDictionaryReaderQuotas.Max))
				return (T)Serializer(typeof(T)).ReadObject(reader);
		}

		/// <summary>IEnumerable&lt;X&gt; is read as X[], the form ToBinXml/ToXml write for an array or list of X.</summary>
		static DataContractSerializer Serializer(Type type)
		{
			if (type.IsInterface && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
				type = type.GetGenericArguments()[0].MakeArrayType();
			return new DataContractSerializer(type);
		}

		/// <summary>UTF-8 JSON (Newtonsoft).</summary>
		public static byte[] ToJson(this object value)
		{
			return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
		}

		public static T FromJson<T>(this byte[] data)
		{
			return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
		}
	}
}
