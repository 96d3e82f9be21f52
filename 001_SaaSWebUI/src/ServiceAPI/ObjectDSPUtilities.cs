using System.Web;
using System.Web.SessionState;

namespace SaaS.WebUI.ServiceAPI
{
    /// <summary>
    /// Utilities library for helping map between ServiceDesk and OData Business Objects
    /// </summary>
    public static class ObjectDSPUtilities
    {
        public const string FusionLinksKey = "FusionLinks";
        public const string InternalExtensionObjectDelimiter = "#";
        public const string ExternalExtensionObjectDelimiter = "__";

        /// <summary>
        /// Converts the Business Object Name (e.g. CI) to the TableRefName (e.g. CI#)
        /// </summary>
        public static string GetTableRef(this string businessObjectName)
        {
            string tableRef;
            if (businessObjectName.EndsWith(ObjectDSPUtilities.InternalExtensionObjectDelimiter))
            {
                // If the name already ends in '#', it is already in a good form and we can simply use it
                tableRef = businessObjectName;
            }
            else if (businessObjectName.Contains(ObjectDSPUtilities.ExternalExtensionObjectDelimiter))
            {
                // Extension Objects (i.e. Incident__Catalog) cannot have the '#' character appear on a URL freely because it marks the Fragment.
                // Therefore, for Extension Objects, we will define the '__' as the External Object Delimiter to be translated to the internal '#' for proper usage in ServiceDesk
                tableRef = businessObjectName.Replace(ObjectDSPUtilities.ExternalExtensionObjectDelimiter, ObjectDSPUtilities.InternalExtensionObjectDelimiter);
            }
            else
            {
                tableRef = businessObjectName + ObjectDSPUtilities.InternalExtensionObjectDelimiter;
            }

            return tableRef;
        }

        /// <summary>
        /// Converts the TableRefName (e.g. Incident#Catalog) to the Business Object Name (e.g. Incident__Catalog) by replacing every '#' with '__'.
        /// </summary>
        public static string GetBusinessObjectName(this string tableRef)
        {
            return tableRef.Replace(ObjectDSPUtilities.InternalExtensionObjectDelimiter, ObjectDSPUtilities.ExternalExtensionObjectDelimiter);
        }

        public static string GetBusinessObjectNameFromUri(this HttpContext httpContext)
        {
            string businessObjectName;
            string pathInfo = httpContext.Request.PathInfo;
            if (pathInfo.StartsWith("/"))
            {
                businessObjectName = pathInfo.Substring(1);
            }
            else
            {
                businessObjectName = pathInfo;
            }

            int indexOfParentheses = businessObjectName.IndexOf("(");
            if(indexOfParentheses != -1)
            {
                businessObjectName = businessObjectName.Substring(0, indexOfParentheses);
            }

            return businessObjectName;
        }

        public static string GetRecIdFromUri(this HttpContext httpContext)
        {
            string recId = string.Empty;
            string pathInfo = httpContext.Request.PathInfo;

            int indexOfParentheses = pathInfo.IndexOf("(");
            int indexOfCloseParentheses = pathInfo.IndexOf(")");
            if((indexOfCloseParentheses - indexOfParentheses) == 35)
            {
                recId = pathInfo.Substring(indexOfParentheses + 2, (indexOfCloseParentheses - indexOfParentheses) - 3);
            }

            return recId;
        }
    }
}
