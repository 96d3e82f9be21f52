/*
 * Adds a JToken extension that returns the token's reader with MaxDepth set, 64 by default, so
 * reading deeper nesting throws JsonReaderException.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JsonReadWrite.Extensions
{
    public static class JTokenExtensions
    {
        public const int DefaultMaxDepth = 64;

        public static JsonReader CreateMaxDepthReader(this JToken token, int maxDepth = DefaultMaxDepth)
        {
            var reader = token.CreateReader();
            reader.MaxDepth = maxDepth;
            return reader;
        }
    }
}
