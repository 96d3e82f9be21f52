/*
 * Parses a string as exactly one JSON object nested at most 128 deep, with date-like strings kept
 * as strings.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JsonReadWrite
{
	public static class JObjectCustomWrapper
	{
		public const int MaxDepth = 128;

		public static JObject Parse(string json, JsonLoadSettings settings = null)
		{
			using (var reader = new JsonTextReader(new StringReader(json ?? string.Empty)) { MaxDepth = MaxDepth, DateParseHandling = DateParseHandling.None })
			{
				JObject result = JObject.Load(reader, settings);
				// Reading past the object lets only comments through, so trailing text such as a
				// second object throws.
				while (reader.Read())
				{
					if (reader.TokenType != JsonToken.Comment)
					{
						throw new JsonReaderException("Additional text encountered after finished reading JSON content.");
					}
				}
				return result;
			}
		}
	}
}
