/*
 * Reads a named global constant as a boolean. A null collection, a missing name or an unparsable
 * value all give false.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.Extensions
{
    public static class GlobalConstantExtensions
    {
        public static bool AsBool(this IEnumerable<GlobalConstant> globalConstants, string name)
        {
            // Names are matched case-sensitively, and the first match wins if there are
            // duplicates.
            var globalConstant = globalConstants?.FirstOrDefault(i => i.Name == name);

            if (globalConstant == null)
                return false;

            bool.TryParse(globalConstant.Value, out var result);

            return result;
        }
    }
}
