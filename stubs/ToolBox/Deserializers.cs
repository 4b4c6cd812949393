// Stand-in for the maker's Ixrolia.REST library: the XML and JSON deserializers that map response documents onto plain model classes.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Ixrolia.REST.Deserialize
{
	public interface IDeserializer
	{
		T Deserialize<T>(string content);
	}

	/// <summary>
	/// Maps an XML document onto T by reflection; the root element maps onto T itself. A member
	/// takes the child element of its name (case ignored, '-' and '_' ignored), else the attribute
	/// of that name; a complex member not found among the children is looked for among the
	/// descendants (the shallowest match). Lists come from the children of a wrapper element named
	/// like the member, or from directly repeated children named like the member, its singular or
	/// the item type. A member named Value or Text takes the text of a leaf element.
	/// </summary>
	public class XmlDeserializer : IDeserializer
	{
		protected virtual bool AttributesFirst => false;

		public T Deserialize<T>(string content)
		{
			if (string.IsNullOrWhiteSpace(content))
				return default(T);
			var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
			using (var reader = XmlReader.Create(new StringReader(content.Trim().TrimStart('\uFEFF')), settings))
			{
				object value;
				return TryMap(XDocument.Load(reader).Root, typeof(T), out value) ? (T)value : default(T);
			}
		}

		bool TryMap(XElement element, Type type, out object value)
		{
			if (ModelMembers.IsSimple(type))
				return ModelMembers.TryConvert(element.Value, type, out value);
			Type itemType = ModelMembers.ItemType(type);
			if (itemType != null)
			{
				value = MakeList(itemType, element.Elements());
				return true;
			}
			value = ModelMembers.Create(type);
			if (value == null)
				return false;
			foreach (ModelMembers.Member member in ModelMembers.Of(type))
				Fill(value, member, element);
			return true;
		}

		object MakeList(Type itemType, IEnumerable<XElement> elements)
		{
			var items = new List<object>();
			foreach (XElement e in elements)
			{
				object item;
				if (TryMap(e, itemType, out item))
					items.Add(item);
			}
			return ModelMembers.MakeList(itemType, items);
		}

		void Fill(object target, ModelMembers.Member member, XElement element)
		{
			object value;
			Type itemType = ModelMembers.ItemType(member.Type);
			if (itemType != null)
			{
				IEnumerable<XElement> items = FindItems(element, member, itemType);
				if (items != null)
					member.Set(target, MakeList(itemType, items));
			}
			else if (ModelMembers.IsSimple(member.Type))
			{
				string text = FindText(element, member);
				if (text != null && ModelMembers.TryConvert(text, member.Type, out value))
					member.Set(target, value);
			}
			else
			{
				XElement child = Named(element.Elements(), member.Names).FirstOrDefault() ?? Shallowest(element, e => member.Names.Contains(Norm(e)));
				if (child != null && TryMap(child, member.Type, out value))
					member.Set(target, value);
			}
		}

		string FindText(XElement element, ModelMembers.Member member)
		{
			XElement child = Named(element.Elements(), member.Names).FirstOrDefault();
			XAttribute attribute = element.Attributes().FirstOrDefault(a => member.Names.Contains(ModelMembers.Norm(a.Name.LocalName)));
			string text = AttributesFirst ? attribute?.Value ?? child?.Value : child?.Value ?? attribute?.Value;
			if (text == null && !element.HasElements && (member.Names.Contains("value") || member.Names.Contains("text")))
				text = element.Value;
			return text;
		}

		IEnumerable<XElement> FindItems(XElement element, ModelMembers.Member member, Type itemType)
		{
			var itemNames = new HashSet<string>(ModelMembers.Singulars(member.Names));
			if (!ModelMembers.IsSimple(itemType))
				itemNames.Add(ModelMembers.Norm(itemType.Name));

			List<XElement> wrappers = Named(element.Elements(), member.Names).ToList();
			IEnumerable<XElement> items = ItemsOfWrappers(wrappers.Where(w => w.HasElements), itemNames);
			if (items != null)
				return items;
			List<XElement> direct = element.Elements().Where(e => itemNames.Contains(Norm(e)) || member.Names.Contains(Norm(e)) && !IsEmpty(e)).ToList();
			if (direct.Count > 0)
				return direct;
			return wrappers.Count > 0 ? Enumerable.Empty<XElement>() : null;
		}

		static IEnumerable<XElement> ItemsOfWrappers(IEnumerable<XElement> wrappers, HashSet<string> itemNames)
		{
			List<XElement> children = wrappers.SelectMany(w => w.Elements()).ToList();
			List<XElement> named = children.Where(c => itemNames.Contains(Norm(c))).ToList();
			if (named.Count > 0)
				return named;
			bool wrapperIsItem = wrappers.Any(w => itemNames.Contains(Norm(w)));
			if (!wrapperIsItem && children.Count > 0 && children.Select(Norm).Distinct().Count() == 1)
				return children;
			return null;
		}

		static bool IsEmpty(XElement e)
		{
			return !e.HasElements && !e.HasAttributes && string.IsNullOrWhiteSpace(e.Value);
		}

		static IEnumerable<XElement> Named(IEnumerable<XElement> elements, ICollection<string> names)
		{
			return elements.Where(e => names.Contains(Norm(e)));
		}

		static XElement Shallowest(XElement element, Func<XElement, bool> match)
		{
			var level = element.Elements().ToList();
			while (level.Count > 0)
			{
				XElement found = level.FirstOrDefault(match);
				if (found != null)
					return found;
				level = level.SelectMany(e => e.Elements()).ToList();
			}
			return null;
		}

		static string Norm(XElement e)
		{
			return ModelMembers.Norm(e.Name.LocalName);
		}
	}

	/// <summary>Like XmlDeserializer, but a simple member prefers an attribute of its name to a child element.</summary>
	public class XmlAttributeDeserializer : XmlDeserializer
	{
		protected override bool AttributesFirst => true;
	}

	/// <summary>Newtonsoft.Json with the same name matching as the XML deserializers ('-' and '_' ignored, case ignored).</summary>
	public class JsonDeserializer : IDeserializer
	{
		static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
		{
			ContractResolver = new NormalizingResolver(),
			Culture = CultureInfo.InvariantCulture,
			MissingMemberHandling = MissingMemberHandling.Ignore,
			Error = (sender, e) => e.ErrorContext.Handled = true
		});

		public T Deserialize<T>(string content)
		{
			if (string.IsNullOrWhiteSpace(content))
				return default(T);
			using (var reader = new JsonTextReader(new StringReader(content)) { DateParseHandling = DateParseHandling.None })
				return Normalize(JToken.ReadFrom(reader)).ToObject<T>(Serializer);
		}

		static JToken Normalize(JToken token)
		{
			if (token is JArray array)
				return new JArray(array.Select(Normalize));
			if (!(token is JObject obj))
				return token;
			var result = new JObject();
			foreach (JProperty p in obj.Properties())
			{
				string name = ModelMembers.Norm(p.Name);
				if (result[name] == null)
					result[name] = Normalize(p.Value);
			}
			return result;
		}

		class NormalizingResolver : DefaultContractResolver
		{
			protected override string ResolvePropertyName(string propertyName)
			{
				return ModelMembers.Norm(propertyName);
			}
		}
	}

	/// <summary>Reflection over the plain model classes, shared by the deserializers and the table entity wrapper.</summary>
	internal static class ModelMembers
	{
		internal class Member
		{
			public string Name;
			public HashSet<string> Names;
			public Type Type;
			public Action<object, object> Set;
			public Func<object, object> Get;
		}

		static readonly ConcurrentDictionary<Type, Member[]> Cache = new ConcurrentDictionary<Type, Member[]>();

		internal static string Norm(string name)
		{
			return new string(name.Where(c => c != '-' && c != '_' && c != ' ' && c != '.').Select(char.ToLowerInvariant).ToArray());
		}

		internal static IEnumerable<string> Singulars(IEnumerable<string> names)
		{
			foreach (string n in names)
			{
				if (n.EndsWith("list") && n.Length > 4)
					yield return n.Substring(0, n.Length - 4);
				if (n.EndsWith("ies"))
					yield return n.Substring(0, n.Length - 3) + "y";
				if (n.EndsWith("es"))
					yield return n.Substring(0, n.Length - 2);
				if (n.EndsWith("s"))
					yield return n.Substring(0, n.Length - 1);
			}
		}

		/// <summary>Settable public instance properties (setter of any visibility) and public fields.</summary>
		internal static Member[] Of(Type type)
		{
			return Cache.GetOrAdd(type, t =>
				t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
					.Where(p => p.GetSetMethod(true) != null && p.GetIndexParameters().Length == 0)
					.Select(p => Make(p, p.PropertyType, p.SetValue, p.GetValue))
				.Concat(t.GetFields(BindingFlags.Public | BindingFlags.Instance)
					.Where(f => !f.IsInitOnly)
					.Select(f => Make(f, f.FieldType, f.SetValue, f.GetValue)))
				.ToArray());
		}

		static Member Make(MemberInfo info, Type type, Action<object, object> set, Func<object, object> get)
		{
			return new Member { Name = info.Name, Names = new HashSet<string> { Norm(info.Name) }, Type = type, Set = set, Get = get };
		}

		internal static object Create(Type type)
		{
			try
			{
				return Activator.CreateInstance(type, true);
			}
			catch (Exception)
			{
				return null;
			}
		}

		internal static bool IsSimple(Type type)
		{
			Type u = Nullable.GetUnderlyingType(type) ?? type;
			return u.IsPrimitive || u == typeof(string) || u == typeof(decimal);
		}

		/// <summary>The item type of a List&lt;T&gt;, else null.</summary>
		internal static Type ItemType(Type type)
		{
			return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
		}

		internal static object MakeList(Type itemType, IList<object> items)
		{
			var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
			foreach (object item in items)
				list.Add(item);
			return list;
		}

		/// <summary>Parses text invariantly into a simple type; false when it does not parse.</summary>
		internal static bool TryConvert(string text, Type type, out object value)
		{
			value = null;
			Type u = Nullable.GetUnderlyingType(type) ?? type;
			if (u == typeof(string))
			{
				value = text;
				return true;
			}
			text = text?.Trim();
			if (string.IsNullOrEmpty(text))
				return !type.IsValueType || u != type;
			CultureInfo ic = CultureInfo.InvariantCulture;
			try
			{
				if (u == typeof(bool))
					value = text == "1" || text.Equals("yes", StringComparison.OrdinalIgnoreCase) ? true
						: text == "0" || text.Equals("no", StringComparison.OrdinalIgnoreCase) ? false
						: (object)bool.Parse(text);
				else if (u == typeof(double) || u == typeof(float))
					value = Convert.ChangeType(double.Parse(text, NumberStyles.Float | NumberStyles.AllowThousands, ic), u, ic);
				else if (u.IsPrimitive || u == typeof(decimal))
					value = Convert.ChangeType(decimal.Parse(text, NumberStyles.Float | NumberStyles.AllowThousands, ic), u, ic);
				return value != null;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
