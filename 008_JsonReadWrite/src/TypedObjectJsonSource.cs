/*
 * Serializes a value with JsonObject's serializer, turning null into JSON null, and replays the
 * resulting token into a sink.
 */
using Newtonsoft.Json.Linq;

namespace JsonReadWrite
{
	public static class TypedObjectJsonSource
	{
		public static void WriteTo(IJsonSink sink, object value)
		{
			JToken token = value == null ? JValue.CreateNull() : JToken.FromObject(value, JsonObject.CreateSerializer());
			JsonTokenSource.WriteTo(token, sink);
		}
	}
}
