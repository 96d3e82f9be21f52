/*
 * Lets DataLayer code call SelectNodes on an HtmlNode, forwarding the XPath query to
 * HtmlAgilityPack's instance method.
 */
using HtmlAgilityPack;

namespace DataLayer
{
    internal static class ObjectOpHtmlExtensions
    {
        internal static HtmlNodeCollection SelectNodes(this HtmlNode node, string query)
        {
            return node.SelectNodes(query);
        }
    }
}
