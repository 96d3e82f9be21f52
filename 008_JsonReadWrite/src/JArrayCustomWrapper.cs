/*
 * Parses a string as exactly one JSON array, sharing JObjectCustomWrapper's nesting cap.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JsonReadWrite
{
	public static class JArrayCustomWrapper
	{
		public const int MaxDepth = JObjectCustomWrapper.MaxDepth;

		public static JArray Parse(string json, JsonLoadSettings settings = null)
		{
			using (var reader = new JsonTextReader(new StringReader(json ?? string.Empty)) { MaxDepth = MaxDepth, DateParseHandling = DateParseHandling.None })
			{
				JArray result = JArray.Load(reader, settings);
				// Only comments may follow the array, e.g. "[1] [2]" throws. A null string is read
				// as empty, which JArray.Load rejects.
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
