/*
 * Lets Json.NET read a List<T> property from either a JSON array or a single value, e.g. [1,2]
 * gives two items and 5 gives a one-item list, while writing is left to the default serializer.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq; 

namespace SaaS.WebUI.RestAPI.Helpers
{
    public class CustomArrayConverterHelper<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(List<T>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken token = JToken.Load(reader);

            if (token.Type == JTokenType.Array)
                return token.ToObject<List<T>>();

            return new List<T> { token.ToObject<T>() };
        }

        /// <summary>
        /// Returning false makes Json.NET serialize the list normally, so it never calls WriteJson
        /// below.
        /// </summary>
        public override bool CanWrite { get { return false; } }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

}
