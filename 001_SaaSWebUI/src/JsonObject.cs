using System.Collections.Generic;

namespace SaaS.WebUI
{
    /// <summary>
    /// A JSON object with a single property: the key becomes the property name, the value its value (no property when the key is null).
    /// </summary>
    public class JsonObject<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public JsonObject()
        {
        }

        public JsonObject(TKey key, TValue value)
        {
            if (key != null)
            {
                Add(key, value);
            }
        }
    }
}
