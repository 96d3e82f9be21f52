/*
 * Singleton facade that forwards to JsonObject and so shares its settings and converters; inside
 * this namespace the name hides Newtonsoft's JsonSerializer.
 */
using System;

namespace JsonReadWrite
{
	public sealed class JsonSerializer
	{
		private static readonly JsonSerializer _instance = new JsonSerializer();

		public static JsonSerializer Instance
		{
			get { return _instance; }
		}

		public string Serialize(object value)
		{
			return JsonObject.ObjectToJson(value);
		}

		public T Deserialize<T>(string json)
		{
			return JsonObject.JsonToObject<T>(json);
		}

		public object Deserialize(string json, Type type)
		{
			return JsonObject.JsonToObject(type, json);
		}
	}
}
