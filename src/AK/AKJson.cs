/*
 * Encodes and decodes JSON through one shared Newtonsoft setup: a contract resolver picks members
 * by their class's Serializable mode and keys them by member name, and two read-only converters
 * fill object- and string-typed targets. Decode<T>, DecodeOrNull<T> and Encode call JsonConvert
 * with those settings, while TransformObject writes a value to a JToken and reads it back with the
 * serializer built from them. The untyped Decode reads a token tree with its own reader options
 * and turns it into dictionaries, lists and primitives through ToPlain. Callers then take that
 * result apart with Node.Match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

/// <summary>
/// JSON of the server and of the settings. The keys are the members' names; a class's mode says which
/// of its members take part. Dates stay text, untyped members become dictionaries and lists.
/// </summary>
public static class AKJson
{
	public enum SerializableModes
	{
		/// <summary>only the members marked Serializable</summary>
		WhiteList,
		/// <summary>the public properties</summary>
		PublicProperties,
		/// <summary>the public fields and properties</summary>
		Public
	}

	/// <summary>
	/// On a class or struct it sets the mode; on a field or property it marks that member for
	/// inclusion. Inherited is false, so a subclass does not take its base's mode.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field | AttributeTargets.Property, Inherited = false)]
	public sealed class SerializableAttribute : Attribute
	{
		public SerializableAttribute() : this(SerializableModes.WhiteList) { }

		public SerializableAttribute(SerializableModes mode)
		{
			Mode = mode;
		}

		public SerializableModes Mode { get; private set; }
	}

	/// <summary>
	/// A decoded object or array
	/// </summary>
	public sealed class Node
	{
		readonly object value;

		internal Node(object value)
		{
			this.value = value;
		}

		public void Match(Action<IDictionary<string, object>> onObject, Action<IList<object>> onArray)
		{
			// Any other top-level value, such as a bare number, string or null, throws here.
			if (value is IDictionary<string, object>)
				onObject((IDictionary<string, object>)value);
			else if (value is IList<object>)
				onArray((IList<object>)value);
			else
				throw new FormatException("JSON object or array expected");
		}
	}

	class Resolver : DefaultContractResolver
	{
		protected override List<MemberInfo> GetSerializableMembers(Type objectType)
		{
			// Without the attribute a class defaults to Public, not WhiteList.
			var mode = objectType.GetCustomAttribute<SerializableAttribute>(false)?.Mode ?? SerializableModes.Public;
			var members = new List<MemberInfo>();
			foreach (var member in objectType.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				var field = member as FieldInfo;
				var property = member as PropertyInfo;
				if (field == null && property == null)
					continue;
				if (field != null && field.IsDefined(typeof(CompilerGeneratedAttribute), false))
					continue;
				if (property != null && property.GetIndexParameters().Length > 0)
					continue;
				// A property's visibility is judged by its getter alone, so a setter-only property
				// never counts as public.
				var isPublic = field != null ? field.IsPublic : property.GetMethod?.IsPublic == true;
				// A marked member is taken in any mode, even if private. PublicProperties also
				// needs a setter of any visibility, so "public int X { get; }" is kept under
				// Public but dropped under PublicProperties.
				if (member.IsDefined(typeof(SerializableAttribute), false)
					|| (mode == SerializableModes.PublicProperties && property != null && isPublic && property.SetMethod != null)
					|| (mode == SerializableModes.Public && isPublic))
					members.Add(member);
			}
			return members;
		}

		protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
		{
			var property = base.CreateProperty(member, memberSerialization);
			// The key is the exact member name, replacing whatever name the base resolver derived.
			property.PropertyName = member.Name;
			var info = member as PropertyInfo;
			// Readability and writability follow only whether the accessors exist, so private
			// getters and setters are used. Readonly fields are written out but never set.
			property.Readable = info == null || info.GetMethod != null;
			property.Writable = info != null ? info.SetMethod != null : !((FieldInfo)member).IsInitOnly;
			return property;
		}
	}

	/// <summary>
	/// Untyped members take plain dictionaries, lists, longs, doubles, booleans and strings
	/// </summary>
	class PlainObjectConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType) { return objectType == typeof(object); }

		public override bool CanWrite { get { return false; } }

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			return ToPlain(JToken.ReadFrom(reader));
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { throw new NotSupportedException(); }
	}

	/// <summary>
	/// Text members take any value: numbers and booleans as invariant text, objects and arrays as JSON
	/// </summary>
	class LenientStringConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType) { return objectType == typeof(string); }

		public override bool CanWrite { get { return false; } }

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// Start tokens fall to the default branch, which reads the whole subtree and stores it
			// as compact text, so {"a": 1} becomes the string {"a":1}.
			switch (reader.TokenType)
			{
				case JsonToken.Null:
				case JsonToken.Undefined:
					return null;
				case JsonToken.String:
					return (string)reader.Value;
				case JsonToken.Boolean:
					return (bool)reader.Value ? "true" : "false";
				case JsonToken.Integer:
				case JsonToken.Float:
					// Invariant culture keeps the decimal point, giving "1.5" and never "1,5".
					return Convert.ToString(reader.Value, CultureInfo.InvariantCulture);
				default:
					return JToken.ReadFrom(reader).ToString(Formatting.None);
			}
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { throw new NotSupportedException(); }
	}

	static readonly JsonSerializerSettings settings = new JsonSerializerSettings
	{
		ContractResolver = new Resolver(),
		DateParseHandling = DateParseHandling.None,
		FloatParseHandling = FloatParseHandling.Double,
		Culture = CultureInfo.InvariantCulture,
		Formatting = Formatting.None,
		Converters = { new PlainObjectConverter(), new LenientStringConverter() },
	};

	static readonly JsonSerializer serializer = JsonSerializer.Create(settings);

	static object ToPlain(JToken token)
	{
		switch (token.Type)
		{
			case JTokenType.Object:
				return ((JObject)token).Properties().ToDictionary(it => it.Name, it => ToPlain(it.Value));
			case JTokenType.Array:
				return token.Select(ToPlain).ToList();
			case JTokenType.Null:
			case JTokenType.Undefined:
				return null;
			default:
				// Remaining tokens are values and give their stored primitive: an integer as a
				// long and a float as a double.
				return ((JValue)token).Value;
		}
	}

	/// <summary>
	/// Throws on malformed JSON or on a value the type can't take
	/// </summary>
	public static T Decode<T>(this string json)
	{
		return JsonConvert.DeserializeObject<T>(json, settings);
	}

	public static Node Decode(string json)
	{
		// This path does not use the shared settings, so neither the resolver nor the converters
		// take part. It sets the date and float options itself.
		using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
			return new Node(ToPlain(JToken.ReadFrom(reader)));
	}

	/// <summary>
	/// Gives default(T) for empty or malformed JSON
	/// </summary>
	public static T DecodeOrNull<T>(this string json)
	{
		// Null and "" return early. Any other text goes through Decode<T>.
		if (string.IsNullOrEmpty(json))
			return default(T);
		try
		{
			return Decode<T>(json);
		}
		catch (Exception)
		{
			// Every failure, including a type mismatch, lands here. For value types the result is
			// their default, such as 0, not null.
			return default(T);
		}
	}

	public static string Encode(object value)
	{
		return JsonConvert.SerializeObject(value, settings);
	}

	/// <summary>
	/// Converts an object, or a graph decoded into dictionaries and lists, into T
	/// </summary>
	public static T TransformObject<T>(this object source)
	{
		if (source == null)
			return default(T);
		// The source is first written with the resolver's member selection and names, then read
		// back into T with the same rules.
		return JToken.FromObject(source, serializer).ToObject<T>(serializer);
	}
}
