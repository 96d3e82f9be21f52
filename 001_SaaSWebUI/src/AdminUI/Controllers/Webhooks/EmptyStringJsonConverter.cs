/*
 * Newtonsoft.Json converter for string members that turns blank text into null in both directions.
 * Reading yields null for JSON null, empty or whitespace-only values and trims everything else, so
 * "  abc " becomes "abc". Writing emits JSON null for null or empty strings and writes other
 * strings unchanged.
 */
using System;
using Newtonsoft.Json;

namespace SaaS.WebUI.AdminUI.Controllers.Webhooks
{
    public class EmptyStringJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            var value = reader.Value == null ? null : reader.Value.ToString();
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var text = value as string;
            if (string.IsNullOrEmpty(text))
            {
                writer.WriteNull();
            }
            else
            {
                writer.WriteValue(text);
            }
        }
    }
}
