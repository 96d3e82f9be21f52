/*
 * Parses the XML text of a search result into a status and a list of documents, each a list of
 * name, type and value properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SaaS.WebUI.Search.SharePointSearch
{
    [Serializable]
    public class SearchResponse
    {
        public SearchResponse()
        {
            Documents = new List<SearchDocument>();
        }

        public SearchResponse(string responseText) : this()
        {
            // Empty or null text gives no documents and a null Status; non-empty text that is not
            // XML makes Parse throw.
            if (string.IsNullOrEmpty(responseText))
            {
                return;
            }

            XDocument packet = XDocument.Parse(responseText);
            // Elements are matched by local name, so any namespace is accepted; Status comes from
            // the first Status element anywhere in the packet.
            XElement status = packet.Descendants().FirstOrDefault(e => e.Name.LocalName == "Status");
            Status = status == null ? null : status.Value;

            foreach (XElement document in packet.Descendants().Where(e => e.Name.LocalName == "Document"))
            {
                var item = new SearchDocument();
                // Descendants, not direct children, so Property elements at any depth under a
                // Document are collected.
                foreach (XElement property in document.Descendants().Where(e => e.Name.LocalName == "Property"))
                {
                    item.Properties.Add(new SearchProperty
                    {
                        Name = ChildValue(property, "Name"),
                        Type = ChildValue(property, "Type"),
                        Value = ChildValue(property, "Value")
                    });
                }
                Documents.Add(item);
            }
        }

        public string Status { get; set; }

        public List<SearchDocument> Documents { get; set; }

        private static string ChildValue(XElement element, string localName)
        {
            // Only direct children count; a missing child gives null, not an empty string.
            XElement child = element.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
            return child == null ? null : child.Value;
        }
    }
}
