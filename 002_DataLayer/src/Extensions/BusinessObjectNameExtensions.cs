/*
 * Checks a business object type name against one pattern and converts it between two spellings.
 * The table reference spelling always contains a '#', and the metadata name spelling uses '.' and
 * has no trailing '#'. Both methods validate first and throw the same shared exception on a
 * mismatch.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace DataLayer.Extensions
{
    public static class BusinessObjectNameExtensions
    {
        /// <summary>
        /// The name is one run of letters or underscores, or two runs joined by '.' or '#', with an
        /// optional trailing '#'. Digits and spaces never match.
        /// </summary>
        private static readonly Regex s_validBusObTypePattern = new Regex(@"^[a-zA-Z_]+#?$|^[a-zA-Z_]+[\.#][a-zA-Z_]+#?$", RegexOptions.Compiled);
        private static readonly Exception s_invalidNameException = new InvalidOperationException("The business object type name is invalid");

        public static string ToTableRef(this string busObType)
        {
            if(!s_validBusObTypePattern.IsMatch(busObType))
            {
                throw s_invalidNameException;
            }

            busObType = busObType.Replace('.', '#');
            busObType = busObType.TrimEnd('#');

            // For example, "Incident" becomes "Incident#", "CI.Service" becomes "CI#Service", and
            // "CI#Service#" is trimmed to "CI#Service".
            busObType = busObType.Contains('#') ? busObType : busObType + "#";

            return busObType;
        }

        public static string ToMetaDataName(this string busObType)
        {
            if(!s_validBusObTypePattern.IsMatch(busObType))
            {
                throw s_invalidNameException;
            }

            busObType = busObType.TrimEnd('#');

            // For example, "CI#Service#" is trimmed to "CI#Service" and then becomes "CI.Service".
            busObType = busObType.Replace('#', '.');

            return busObType;
        }

    }
}
