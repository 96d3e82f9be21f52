using System.Collections.Generic;

namespace SaaS.WebUI
{
    /// <summary>
    /// A JSON object with a single property: the key becomes the property name, the value its value.
    /// </summary>
    public class JsonObject<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public JsonObject()
        {
        }

        public JsonObject(TKey key, TValue value)
        {
            Add(key, value);
        }
    }
}
