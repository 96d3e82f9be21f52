/*
 * Replays a parsed JToken into an IJsonSink depth-first. A root object is bracketed by StartJson
 * and EndJson, which open and close it, so only its members are listed; any other root goes
 * straight to WriteValue. Nulls and undefined become PutValue(null), and other leaves pass their
 * raw CLR value.
 */
using Newtonsoft.Json.Linq;

namespace JsonReadWrite
{
	internal static class JsonTokenSource
	{
		public static void WriteTo(JToken token, IJsonSink sink)
		{
			if (token is JObject)
			{
				sink.StartJson();
				WriteMembers((JObject)token, sink);
				sink.EndJson();
				return;
			}
			WriteValue(token, sink);
		}

		private static void WriteMembers(JObject json, IJsonSink sink)
		{
			foreach (JProperty property in json.Properties())
			{
				sink.StartAttribute(property.Name);
				WriteValue(property.Value, sink);
			}
		}

		private static void WriteValue(JToken token, IJsonSink sink)
		{
			switch (token.Type)
			{
				case JTokenType.Object:
					sink.StartObject();
					WriteMembers((JObject)token, sink);
					sink.EndObject();
					break;
				case JTokenType.Array:
					sink.StartArray();
					foreach (JToken item in (JArray)token)
					{
						WriteValue(item, sink);
					}
					sink.EndArray();
					break;
				case JTokenType.Null:
				case JTokenType.Undefined:
					sink.PutValue(null);
					break;
				default:
					sink.PutValue(((JValue)token).Value);
					break;
			}
		}
	}
}
