/*
 * Maps four text-type codes to display names and returns any other code, or null, unchanged. The
 * lookup is case-sensitive, so "su01" stays "su01" while "SU01" gives "Description".
 */
using System.Collections.Generic;

namespace SaaS.SAPShared
{
    public static class SAPTextType
    {
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            { "SU01", "Description" },
            { "SU04", "Reply" },
            { "SU99", "Additional Information" },
            { "SUSO", "Solution" }
        };

        public static string GetText(string textType)
        {
            string name;
            return textType != null && Names.TryGetValue(textType, out name) ? name : textType;
        }
    }
}
