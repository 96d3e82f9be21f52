/*
 * Builds the query packet XML that the search service's Query method takes, from optional
 * parameters and the search words.
 */
using System.Globalization;
using System.Xml.Linq;
using SearchQueryParameters = SaaS.WebUI.Services.SharePointSearch.SearchQueryParameters;

namespace SaaS.WebUI.Search.SharePointSearch
{
    public class SearchRequest
    {
        private static readonly XNamespace QueryNamespace = "urn:Microsoft.Search.Query";

        public SearchQueryParameters SearchRequestParameters { get; set; }

        public string GetRequestText(string searchWords)
        {
            // Missing parameters fall back to a default instance; an empty LanguagePack falls back
            // to the current culture name, such as en-US.
            SearchQueryParameters parameters = SearchRequestParameters ?? new SearchQueryParameters();
            string language = string.IsNullOrEmpty(parameters.LanguagePack) ? CultureInfo.CurrentCulture.Name : parameters.LanguagePack;

            // Booleans are written as lowercase true and false because bool.ToString would give
            // True and False; RequestType is written by its enum name, and null search words
            // become empty text.
            var packet = new XElement(QueryNamespace + "QueryPacket",
                new XAttribute("Revision", "1000"),
                new XElement(QueryNamespace + "Query",
                    new XAttribute("domain", "QDomain"),
                    new XElement(QueryNamespace + "SupportedFormats",
                        new XElement(QueryNamespace + "Format", "urn:Microsoft.Search.Response.Document.Document")),
                    new XElement(QueryNamespace + "Context",
                        new XElement(QueryNamespace + "QueryText",
                            new XAttribute("language", language),
                            new XAttribute("type", parameters.RequestType.ToString()),
                            searchWords ?? string.Empty)),
                    new XElement(QueryNamespace + "Range",
                        new XElement(QueryNamespace + "StartAt", parameters.RangeStartAt),
                        new XElement(QueryNamespace + "Count", parameters.RangeCount)),
                    new XElement(QueryNamespace + "EnableStemming", parameters.EnableStemming ? "true" : "false"),
                    new XElement(QueryNamespace + "TrimDuplicates", parameters.TrimDuplicates ? "true" : "false"),
                    new XElement(QueryNamespace + "IgnoreAllNoiseQuery", parameters.IgnoreAllNoiseQuery ? "true" : "false")));

            // Writes the packet on one line with no indentation.
            return packet.ToString(SaveOptions.DisableFormatting);
        }
    }
}
