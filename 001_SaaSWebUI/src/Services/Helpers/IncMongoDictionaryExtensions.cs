/*
 * Adds ContainsAnyKeys, which is true when the dictionary holds at least one given key and false
 * when none are given.
 */
using System.Collections.Generic;
using SaaS.Shared;
using System.Linq;
namespace SaaS.WebUI.Services.Helpers
{
    public static class IncMongoDictionaryExtensions
    {
        public static bool ContainsAnyKeys(this Dictionary<string, object> dictionary, params string[] keys)
        {
            return keys.Any(key => dictionary.ContainsKey(key));
        }
    }
}
