/*
 * Calls methods of the SharePoint search web service through SharePointSoapClient and turns each
 * result element into plain values. Every call posts to search.asmx under the site's _vti_bin path
 * and reads the element named after the method plus Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SaaS.WebUI.Search.SharePointSearch
{
    public static class SearchController
    {
        private const string SearchServiceFile = "search.asmx";
        private static readonly XNamespace SearchNamespace = "urn:Microsoft.Search";

        public static bool IsOnline(string url, AuthentificationParameters parameters)
        {
            XElement status = CallSearchService(url, "Status", parameters);
            // A missing result element gives false; otherwise the status text must equal ONLINE,
            // ignoring case.
            return status != null && string.Equals(status.Value, "ONLINE", StringComparison.OrdinalIgnoreCase);
        }

        public static List<string> GetPortalSearchInfo(string url, AuthentificationParameters parameters)
        {
            XElement result = CallSearchService(url, "GetPortalSearchInfo", parameters);
            // The result holds XML as escaped text, so its value is parsed a second time and the
            // text of every non-empty leaf element is returned in document order.
            if (result == null || string.IsNullOrEmpty(result.Value))
            {
                return new List<string>();
            }
            return XElement.Parse(result.Value).Descendants()
                .Where(e => !e.HasElements && !string.IsNullOrEmpty(e.Value))
                .Select(e => e.Value)
                .ToList();
        }

        public static List<SearchProperty> GetProperties(string url, AuthentificationParameters parameters)
        {
            XElement result = CallSearchService(url, "GetSearchMetadata", parameters);
            if (result == null)
            {
                return new List<SearchProperty>();
            }
            // Only Properties elements with a Name child become entries; Type is null when that
            // child is missing, and Value stays unset.
            return result.Descendants()
                .Where(e => e.Name.LocalName == "Properties" && e.Elements().Any(c => c.Name.LocalName == "Name"))
                .Select(e => new SearchProperty
                {
                    Name = e.Elements().First(c => c.Name.LocalName == "Name").Value,
                    Type = e.Elements().Where(c => c.Name.LocalName == "Type").Select(c => c.Value).FirstOrDefault()
                })
                .ToList();
        }

        public static string Query(string url, AuthentificationParameters parameters, string queryText)
        {
            // The query text goes in as element content, so XML inside it is escaped; the raw
            // result text, or null, is returned, which SearchResponse(string) can parse.
            XElement result = CallSearchService(url, "Query", parameters, new XElement(SearchNamespace + "queryXml", queryText));
            return result == null ? null : result.Value;
        }

        private static XElement CallSearchService(string url, string method, AuthentificationParameters parameters, params XElement[] arguments)
        {
            return SharePointSoapClient.Call(SharePointSoapClient.GetServiceUrl(url, SearchServiceFile), SearchNamespace, method, parameters, arguments);
        }
    }
}
