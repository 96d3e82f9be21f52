/*
 * Turns JSON text into typed objects or plain dictionaries and lists, and turns objects back into
 * text, through Newtonsoft serializers built from one settings recipe. CreateSettings fixes
 * culture, UTC dates, decimal floats and the metadata converters. CreateSerializer can add an
 * Error handler that reports unknown attributes and bad values to caller callbacks. The string
 * readers run Parse, then TokenToObject or ToPlainValue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace JsonReadWrite
{
	public static class JsonObject
	{
		/// <summary>
		/// One resolver serves every serializer, so the contracts it caches per type are built
		/// once.
		/// </summary>
		private static readonly JsonReadWriteContractResolver ContractResolver = new JsonReadWriteContractResolver();

		/// <summary>
		/// With ObjectCreationHandling.Replace, a collection or object that is read replaces the
		/// one a constructor put in a member, instead of being merged into it. Unknown members are
		/// skipped unless CreateSerializer changes that.
		/// </summary>
		internal static JsonSerializerSettings CreateSettings()
		{
			return new JsonSerializerSettings
			{
				ContractResolver = ContractResolver,
				Culture = CultureInfo.InvariantCulture,
				DateTimeZoneHandling = DateTimeZoneHandling.Utc,
				FloatParseHandling = FloatParseHandling.Decimal,
				MissingMemberHandling = MissingMemberHandling.Ignore,
				ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
				ObjectCreationHandling = ObjectCreationHandling.Replace,
				// the metadata whose class its JSON names by a member: quick actions by ActionType, form controls by Category, layout views by Type, expression nodes and row conditions by Kind, tree nodes by their members
				Converters = { new Converters.QuickActionMetaDataJsonConverter(), new Converters.FormControlMetaDataJsonConverter(), new Converters.ViewMetaDataJsonConverter(), new Converters.ExpressionNodeJsonConverter(), new Converters.TreeNodeJsonConverter(), new Converters.RowConditionJsonConverter() }
			};
		}

		public static Newtonsoft.Json.JsonSerializer CreateSerializer()
		{
			return CreateSerializer(null, null);
		}

		/// <summary>
		/// The Error handler is wired only when a callback is given. With unrecognizedAttribute,
		/// missing members become errors so that they reach OnError.
		/// </summary>
		internal static Newtonsoft.Json.JsonSerializer CreateSerializer(TypedObjectJsonSink.UnrecognizedAttributeHandler unrecognizedAttribute, EventHandler<TypedObjectJsonSink.InvalidValueTypeEventArgs> invalidValueType)
		{
			JsonSerializerSettings settings = CreateSettings();
			if (unrecognizedAttribute != null)
			{
				settings.MissingMemberHandling = MissingMemberHandling.Error;
			}

			Newtonsoft.Json.JsonSerializer serializer = Newtonsoft.Json.JsonSerializer.Create(settings);
			if (unrecognizedAttribute != null || invalidValueType != null)
			{
				serializer.Error += (sender, e) => OnError(sender, e, unrecognizedAttribute, invalidValueType);
			}
			return serializer;
		}

		/// <summary>
		/// Json.NET raises an error on the object where it arose and again on each enclosing
		/// object, and the ReferenceEquals check handles it only where it arose. An unmatched
		/// member name goes to unrecognizedAttribute, whose Ignore decides whether the error is
		/// swallowed. A matched member goes to invalidValueType, whose replacement Value is
		/// converted to the member's type and stored. A failed conversion is caught and leaves the
		/// error unhandled, so the serializer rethrows it.
		/// </summary>
		private static void OnError(object sender, Newtonsoft.Json.Serialization.ErrorEventArgs e, TypedObjectJsonSink.UnrecognizedAttributeHandler unrecognizedAttribute, EventHandler<TypedObjectJsonSink.InvalidValueTypeEventArgs> invalidValueType)
		{
			object container = e.ErrorContext.OriginalObject;
			string memberName = e.ErrorContext.Member as string;
			if (container == null || memberName == null || !ReferenceEquals(e.CurrentObject, container))
			{
				return;
			}

			MemberInfo member = TypeResolvingConverter.FindMember(container.GetType(), memberName);
			if (member == null)
			{
				if (unrecognizedAttribute != null)
				{
					var args = new TypedObjectJsonSink.UnrecognizedAttributeEventArgs { Container = container, Name = memberName };
					unrecognizedAttribute(sender, args);
					e.ErrorContext.Handled = args.Ignore;
				}
				return;
			}

			if (invalidValueType != null)
			{
				var args = new TypedObjectJsonSink.InvalidValueTypeEventArgs { Field = member, Container = container, Error = e.ErrorContext.Error };
				invalidValueType(sender, args);
				if (args.Value != null)
				{
					try
					{
						Type memberType = TypeResolvingConverter.GetMemberType(member);
						object value = JToken.FromObject(args.Value).ToObject(memberType);
						TypeResolvingConverter.SetMemberValue(member, container, value);
						e.ErrorContext.Handled = true;
					}
					catch (Exception)
					{
					}
				}
			}
		}

		/// <summary>
		/// Object and dictionary targets get plain values instead of LINQ tokens, e.g. {"a":1}
		/// becomes a Dictionary mapping "a" to int 1.
		/// </summary>
		internal static object TokenToObject(Type type, JToken token, TypedObjectJsonSink.UnrecognizedAttributeHandler unrecognizedAttribute, EventHandler<TypedObjectJsonSink.InvalidValueTypeEventArgs> invalidValueType)
		{
			if (token == null || token.Type == JTokenType.Null)
			{
				return null;
			}
			if (type == typeof(object) || type == typeof(Dictionary<string, object>) || type == typeof(IDictionary<string, object>))
			{
				return ToPlainValue(token);
			}
			return token.ToObject(type, CreateSerializer(unrecognizedAttribute, invalidValueType));
		}

		internal static void Populate(object target, JToken token, TypedObjectJsonSink.UnrecognizedAttributeHandler unrecognizedAttribute, EventHandler<TypedObjectJsonSink.InvalidValueTypeEventArgs> invalidValueType)
		{
			using (JsonReader reader = token.CreateReader())
			{
				CreateSerializer(unrecognizedAttribute, invalidValueType).Populate(reader, target);
			}
		}

		/// <summary>
		/// Blank text gives null rather than an error, and only the first JSON value is read.
		/// Fractional numbers become decimal, and ISO date strings, under the reader's default date
		/// handling, become UTC DateTime.
		/// </summary>
		private static JToken Parse(string json)
		{
			if (string.IsNullOrWhiteSpace(json))
			{
				return null;
			}

			using (var reader = new JsonTextReader(new StringReader(json)) { FloatParseHandling = FloatParseHandling.Decimal, DateTimeZoneHandling = DateTimeZoneHandling.Utc })
			{
				return JToken.ReadFrom(reader);
			}
		}

		/// <summary>
		/// A null result becomes default(T), so blank text read as int yields 0.
		/// </summary>
		public static T JsonToObject<T>(this string json, TypedObjectJsonSink.UnrecognizedAttributeHandler unrecognizedAttribute = null)
		{
			object result = JsonToObject(typeof(T), json, unrecognizedAttribute);
			return result == null ? default(T) : (T)result;
		}

		public static object JsonToObject(Type type, string json, TypedObjectJsonSink.UnrecognizedAttributeHandler unrecognizedAttribute = null, EventHandler<TypedObjectJsonSink.InvalidValueTypeEventArgs> invalidValueType = null)
		{
			if (type == null)
			{
				throw new ArgumentNullException(nameof(type));
			}
			return TokenToObject(type, Parse(json), unrecognizedAttribute, invalidValueType);
		}

		/// <summary>
		/// Blank or null JSON gives an empty list, never null.
		/// </summary>
		public static List<T> JsonToTypedList<T>(string json)
		{
			JToken token = Parse(json);
			if (token == null || token.Type == JTokenType.Null)
			{
				return new List<T>();
			}
			return token.ToObject<List<T>>(CreateSerializer());
		}

		/// <summary>
		/// Blank text gives null, but a non-object such as "[1]" throws.
		/// </summary>
		public static Dictionary<string, object> JsonToDictionary(this string json)
		{
			JToken token = Parse(json);
			if (token == null || token.Type == JTokenType.Null)
			{
				return null;
			}
			var result = ToPlainValue(token) as Dictionary<string, object>;
			if (result == null)
			{
				throw new JsonReaderException("JSON object expected.");
			}
			return result;
		}

		/// <summary>
		/// A new serializer and writer are made on each call.
		/// </summary>
		public static string ObjectToJson(this object value)
		{
			var writer = new StringWriter(CultureInfo.InvariantCulture);
			CreateSerializer().Serialize(writer, value);
			return writer.ToString();
		}

		public static string DictionaryToJson(this IEnumerable dictionary)
		{
			return ObjectToJson(dictionary);
		}

		public static string ListToJson(IEnumerable list)
		{
			return ObjectToJson(list);
		}

		public static TypedObjectJsonSink JsonSink(object target)
		{
			return new TypedObjectJsonSink(target);
		}

		/// <summary>
		/// Copies a token recursively into CLR values: objects become a Dictionary keyed by exact
		/// property name, arrays become a List, and integers that fit 32 bits are narrowed to int.
		/// For example, 7 gives int 7 while 3000000000 stays long; decimals, strings and dates come
		/// out as the JValue holds them.
		/// </summary>
		internal static object ToPlainValue(JToken token)
		{
			switch (token.Type)
			{
				case JTokenType.Object:
					var dictionary = new Dictionary<string, object>();
					foreach (JProperty property in ((JObject)token).Properties())
					{
						dictionary[property.Name] = ToPlainValue(property.Value);
					}
					return dictionary;
				case JTokenType.Array:
					var list = new List<object>();
					foreach (JToken item in (JArray)token)
					{
						list.Add(ToPlainValue(item));
					}
					return list;
				case JTokenType.Null:
				case JTokenType.Undefined:
					return null;
				case JTokenType.Integer:
					object value = ((JValue)token).Value;
					if (value is long && (long)value >= int.MinValue && (long)value <= int.MaxValue)
					{
						return (int)(long)value;
					}
					return value;
				default:
					return ((JValue)token).Value;
			}
		}
	}
}
