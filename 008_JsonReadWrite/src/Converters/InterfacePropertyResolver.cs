/*
 * Makes the serializer read a member declared as TInterface by deserializing TImplementation from
 * the same reader, with JSON null giving null; writing falls back to the default serializer.
 */
using System;
using Newtonsoft.Json;

namespace JsonReadWrite.Converters
{
	public class InterfacePropertyResolver<TInterface, TImplementation> : JsonConverter
		where TImplementation : TInterface
	{
		public override bool CanWrite
		{
			get { return false; }
		}

		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(TInterface);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
			{
				return null;
			}
			return serializer.Deserialize<TImplementation>(reader);
		}

		public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}
	}
}
