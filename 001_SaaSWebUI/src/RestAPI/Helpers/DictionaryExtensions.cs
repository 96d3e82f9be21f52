/*
 * Adds TryAdd to any IDictionary: it inserts only when the key is absent, returns false for an
 * existing key and leaves that key's value unchanged.
 */
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public static class DictionaryExtensions
    {
        public static bool TryAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (dictionary == null)
                throw new ArgumentNullException(nameof(dictionary));
            if (dictionary.ContainsKey(key))
                return false;
            dictionary.Add(key, value);
            return true;
        }
    }
}
