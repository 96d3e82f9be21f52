namespace DataLayer.Extensions
{
    using DataLayer.Html;
    using HtmlAgilityPack;

    /// <summary>
    /// The HTML helper extensions.
    /// </summary>
    public static class HtmlHelperExtensions
    {
        #region Methods

        /// <summary>
        /// Limit tags (only allow required to automatically produce paragraphs)
        /// </summary>
        /// <param name="doc">
        /// The node.
        /// </param>
        /// <returns>
        /// the cleaned HtmlDocument
        /// </returns>
        internal static HtmlDocument RemoveBlacklistTags(
            this HtmlDocument doc, ref bool isChanged)
        {
            return HtmlHelper.RemoveBlacklistTags(doc, ref isChanged, HtmlHelper.BlacklistTagsXpath);
        }

        /// <summary>
        /// Remove some attributes of all tags immediately, not `include' and `require' attributes.
        /// </summary>
        /// <param name="doc">
        /// The node document.
        /// </param>
        /// <returns>
        /// The <see cref="HtmlDocument"/>.
        /// </returns>
        internal static HtmlDocument RemoveBlacklistAttributes(
            this HtmlDocument doc, ref bool isChanged)
        {
            return HtmlHelper.RemoveBlacklistAttributes(doc, ref isChanged, HtmlHelper.BlacklistAttributesXpath, HtmlHelper.BlacklistAttributes);
        }

        /// <summary>
        /// Remove some attribute keywords of all tags immediately, not `src' and `href' attributes.
        /// </summary>
        /// <param name="doc">
        /// The node document.
        /// </param>
        /// <returns>
        /// The <see cref="HtmlDocument"/>.
        /// </returns>
        internal static HtmlDocument RemoveBlacklistAttributeKeywords(this HtmlDocument doc, ref bool isChanged)
        {
            return HtmlHelper.RemoveBlacklistAttributeKeywords(doc, ref isChanged, HtmlHelper.BlacklistAttributeKeywordsXpath,
                                                              HtmlHelper.BlacklistAttributeKeywords);
        }

        /// <summary>
        /// Remove leading two space and one \r\n, and replace \r\n with <BR />.
        /// </summary>
        /// <param name="doc">
        /// The node document.
        /// </param>
        /// <param name="isChanged">
        /// The is changed.
        /// </param>
        /// <param name="replacement">
        /// the replacement string.
        /// </param>
        /// <returns>
        /// The <see cref="HtmlDocument"/>.
        /// </returns>
        internal static HtmlDocument ReplaceLineBreaks(
            this HtmlDocument doc, ref bool isChanged, string replacement)
        {
            return HtmlHelper.ReplaceLineBreaks(doc, ref isChanged, replacement);
        }

        /// <summary>
        /// Check the data validity of head tag and table tags.
        /// Don't output tables if rows don't meet three tags.
        /// </summary>
        /// <param name="doc">
        /// The node document.
        /// </param>
        /// <param name="isChanged">
        /// The is changed.
        /// </param>
        /// <returns>
        /// The <see cref="HtmlDocument"/>.
        /// </returns>
        internal static HtmlDocument SanitizeSpecialTags(this HtmlDocument doc, ref bool isChanged)
        {
            return HtmlHelper.SanitizeSpecialTags(doc, ref isChanged);
        }

        /// <summary>
        /// The encode HTML.
        /// </summary>
        /// <param name="html">
        /// The HTML.
        /// </param>
        /// <returns>
        /// The encode HTML.
        /// </returns>
        public static string EncodeHtml(this string html)
        {
            return HtmlHelper.EncodeHtml(html);
        }

        /// <summary>
        /// The decode HTML.
        /// </summary>
        /// <param name="html">
        /// The HTML.
        /// </param>
        /// <returns>
        /// The decode HTML.
        /// </returns>
        public static string DecodeHtml(this string html)
        {
            return HtmlHelper.DecodeHtml(html);
        }

        /// <summary>
        /// The convert text to html.
        /// </summary>
        /// <param name="html">
        /// The HTML.
        /// </param>
        /// <param name="isChanged">
        /// The is changed.
        /// </param>
        /// <returns>
        /// The convert text to html.
        /// </returns>
        public static string ConvertTextToHtml(this string html, out bool isChanged)
        {
            return HtmlHelper.ConvertTextToHtml(html, out isChanged);
        }

        #endregion
    }
}
