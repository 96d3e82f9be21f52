/*
 * Rebuilds a dictionary from an object whose properties expose a Dictionary's KeyCollection and
 * ValueCollection, pairing keys and values by position.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public static class ObjectToDictionaryHelper
    {
        /// <summary>
        /// Creates a dictionary by enumerating the KeyCollection and ValueCollection
        /// assuming they are in matching order.
        /// </summary>
        public static Dictionary<TKey, TValue> ToDictionary<TKey, TValue>(object source)
        {
            Dictionary<TKey, TValue> result = new Dictionary<TKey, TValue>();
            TKey[] keys = new TKey[0];
            TValue[] values = new TValue[0];
            bool hasKeys = false;
            bool hasValues = false;
            // The search stops once both collections have been seen; until then, a later property
            // of the same kind replaces an earlier one.
            foreach (PropertyDescriptor prop in TypeDescriptor.GetProperties(source))
            {
                object val = prop.GetValue(source);
                if (val is Dictionary<TKey, TValue>.KeyCollection)
                {
                    keys = ((Dictionary<TKey, TValue>.KeyCollection)val).ToArray();
                    hasKeys = true;
                }
                if (val is Dictionary<TKey, TValue>.ValueCollection)
                {
                    values = ((Dictionary<TKey, TValue>.ValueCollection)val).ToArray();
                    hasValues = true;
                }
                if (hasKeys & hasValues)
                {
                    break;
                }
            }
            // When no KeyCollection is found, keys stays empty and an empty dictionary is
            // returned.
            for (int i = 0; i < keys.Length; i++)
            {
                result.Add(keys[i], values[i]);
            }
            return result;
        }
    }
}
