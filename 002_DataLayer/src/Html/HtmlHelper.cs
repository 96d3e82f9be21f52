namespace DataLayer.Html {
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DataLayer.Extensions;
using DataLayer.Html.Parser;
using HtmlAgilityPack;
using SaaS.Exceptions;

/// <summary>
/// Provides utility methods for handling HTML and URL text encoding/decoding operations.
/// </summary>
public static class HtmlHelper {
	
	
	/// <summary>
	/// the common html tags
	/// </summary>
	private static readonly string[] CommonHtmlTags = {
		// FROM W3Schools Tags
		"a", "b", "body", "br", "button", "div", "dl", "dt", "em", "embed",
		"fieldset", "footer", "font", "form", "h1", "h2", "h3", "h4", "h5",
		"h6", "head", "header", "hr", "html", "i", "iframe", "img", "input",
		"label", "li", "main", "menu", "meta", "object", "ol", "option", "p",
		"param", "pre", "s", "script", "section", "select", "small", "span",
		"strong", "style", "sub", "sup", "table", "tbody", "textarea", "td",
		"tfoot", "th", "thead", "title", "tr", "tt", "u", "ul"
	};

	/// <summary>
	/// HTML text regex.
	/// Example match: &lt;p&gt;
	/// </summary>
	private static readonly Regex HtmlRegex = new Regex(HTML_PATTERN,
										RegexOptions.Compiled | RegexOptions.IgnoreCase,
										TimeSpan.FromMilliseconds(RegexTimeOutMilliSeconds));

	/// <summary>
	/// Unclosed HTML text regex
	/// Example match: &lt;p data-test1=&quot;test2&quot;
	/// </summary>
	private static readonly Regex HtmlRegexUnclosed = new Regex(HTML_UNCLOSED,
										RegexOptions.Compiled | RegexOptions.IgnoreCase,
										TimeSpan.FromMilliseconds(RegexTimeOutMilliSeconds));

	/// <summary>
	/// URL regex.
	/// Example match: &lt;https://www.google.com&gt;
	/// </summary>
	private static readonly Regex UrlRegex = new Regex(URL_PATTERN,
										RegexOptions.Compiled | RegexOptions.IgnoreCase,
										TimeSpan.FromMilliseconds(RegexTimeOutMilliSeconds));
	
	/// <summary>
	/// mail regex.
	/// Example match: &lt;mailt@mail.com&gt;
	/// </summary>
	private static readonly Regex MailRegex = new Regex(MAILTO_PATTERN,
									RegexOptions.Compiled | RegexOptions.IgnoreCase,
									TimeSpan.FromMilliseconds(RegexTimeOutMilliSeconds));

	/// <summary>
	/// "onclick" and window.Workspace.Show attachment/article regex.
	/// This regex excludes functions from each other.
	/// </summary>
	private static readonly Regex KnowledgeLinkAttributeRegex = new Regex(KNOWLEDGE_LINKATTRIBUTE_PATTERN,
								RegexOptions.Compiled | RegexOptions.IgnoreCase,
									TimeSpan.FromMilliseconds(RegexTimeOutMilliSeconds));

	/// <summary>
	/// Strict version of HtmlTest. Requires that the HTML string contains a known html tag.
	/// </summary>
	private static readonly Regex HtmlRegexStrict = new Regex(string.Format(HTML_STRICT_TEMPLATE_PATTERN,
								string.Join("|", CommonHtmlTags)),
										RegexOptions.Compiled | RegexOptions.IgnoreCase,
										TimeSpan.FromMilliseconds(RegexTimeOutMilliSeconds));

	/// <summary>
	/// Simple regular expression to detect html wrapping tags.
	/// </summary>
	private static readonly Regex HtmlWrappingRegex = new Regex(@"(<html.*?>)|(<body.*?>)|(<head\b.*?>)|(</body.*?>)|(</head\b.*?>)|(</html.*?>)",  RegexOptions.IgnoreCase);

	/// <summary>
	/// List of tags which are not permitted in the SPARE CKEditor.
	/// </summary>
	internal static readonly string[] BlacklistTags = { "style", "base", "xml", "script", "applet", "embed", "iframe" };

	/// <summary>
	/// List of attributes which are not permitted in the SPARE CKEditor.
	/// </summary>
	internal static readonly string[] BlacklistAttributes;

	/// <summary>
	/// List of attribute values which are not permitted in the SPARE CKEditor.
	/// </summary>
	internal static readonly string[] BlacklistAttributeKeywords = { "javascript", "jscript", "vbscript", "expression" };

	/// <summary>
	/// XPath selector which contains blacklisted attributes (e.g. style).
	/// </summary>
	internal static readonly string BlacklistAttributesXpath;

	/// <summary>
	/// XPath selector which contains blacklisted tags (e.g. script).
	/// </summary>
	internal static readonly string BlacklistTagsXpath;

	/// <summary>
	/// XPath selector string which contains blacklisted keywords as attribute value (e.g. javascript).
	/// For example, //*[@*[contains(.,'keyword1') or contains(.,'keyword2')]]
	/// </summary>
	internal static readonly string BlacklistAttributeKeywordsXpath;

	/// <summary>
	/// Initializes the <see cref="HtmlHelper"/> class.
	/// </summary>
	static HtmlHelper() {
		BlacklistTagsXpath = string.Format("//{0}", string.Join(" | //", BlacklistTags));
		BlacklistAttributeKeywordsXpath = string.Format("//*[@*[{0}]]", string.Join(" or ", BlacklistAttributeKeywords.Select(k => "contains(translate(.,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'" + k.ToLowerInvariant() + "')")));
		var defaultBlacklistAttributes = new[] {
			"onclick", "ondblclick", "onmousedown", "onmousemove", "onmouseout",
			"onmouseover", "onmouseup", "onkeydown", "onkeypress", "onkeyup",
			"onabort", "onerror", "onload", "onunload", "onresize", "onscroll",
			"onblur", "onchange", "onfocus", "onreset", "onselect", "onsubmit",
			"onpointerover"
		};

		var blacklistAttributes = new System.Collections.Generic.List<string>(defaultBlacklistAttributes.Length * 2);
		blacklistAttributes.AddRange(defaultBlacklistAttributes);
		foreach (var attr in defaultBlacklistAttributes)
		{
			blacklistAttributes.Add(attr.Substring(1));
		}

		BlacklistAttributes = blacklistAttributes.ToArray();
		BlacklistAttributesXpath = string.Format("//*[@{0} or @*[starts-with(name(),'on')]]", string.Join(" or @", BlacklistAttributes));
		HtmlNode.ElementsFlags.Remove("form");

		// Add tags which don't have closing tag by HTML specification, cases 528493 and 528495
		HtmlNode.ElementsFlags["circle"] = HtmlElementFlag.Empty | HtmlElementFlag.Closed;
		HtmlNode.ElementsFlags["p"] = HtmlElementFlag.Closed;
	}

	/// <summary>
	/// Indicates whether the string is a has HTML content.
	/// </summary>
	/// <param name="html">The string.</param>
	public static bool IsHtmlText(string html) {
		return !string.IsNullOrWhiteSpace(html) && HtmlRegex.IsMatch(html);
	}

	/// <summary>
	/// Indicates whether the string has unclosed HTML tags (e.g. &lt;p style="color: red"&gt;, &lt;p align="center"&gt;)
	/// </summary>
	/// <param name="html">The string.</param>
	public static bool IsHtmlUnclosedText(string html) {
		return !string.IsNullOrWhiteSpace(html) && HtmlRegexUnclosed.IsMatch(html);
	}

	/// <summary>
	/// Indicates whether the string is strictly a valid HTML content (containing a known html tag).
	/// </summary>
	/// <param name="html">The string.</param>
	public static bool IsHtmlTextStrict(string html) {
		return !string.IsNullOrWhiteSpace(html) && HtmlRegexStrict.IsMatch(html);
	}

	/// <summary>
	/// Indicates whether the string has HTML encoded tags.
	/// </summary>
	/// <param name="html">The string.</param>
	public static bool IsHtmlEncodedText(string html) {
		return !string.IsNullOrEmpty(html) && html.Contains("&lt;") && html.Contains("&gt;");
	}

	/// <summary>
	/// Removes the HTML tags from the specified text.
	/// </summary>
	/// <param name="html">The HTML text.</param>
	/// <param name="spaces">Indicates whether to append spaces. Optional, defaults to false</param>
	public static string StripHtml(string html, bool spaces = false) {
		if (!IsHtmlText(html)) {
			return html;
		}

		var sb = new StringBuilder();
		var doc = CreateHtmlDocument(html);
		var allNodes = doc.DocumentNode.SelectNodes("//text()");
		if (allNodes != null) {
			foreach (var node in allNodes) {
				// do not trim nodes that contain newlines
				var nodeValue = node.InnerText.Contains(Environment.NewLine) || node.InnerText.Contains("\n")
					? node.InnerText
					: node.InnerText.Trim();

				if (spaces) {
					sb.Append(nodeValue + " ");
				} else {
					sb.Append(nodeValue);
				}
			}
		}

		return sb.ToString();
	}

	/// <summary>
	/// Encodes an input string which contains HTML tags or angle braces surrounded URL-s.
	/// </summary>
	/// <param name="html">The input string which possibly contains HTML tags or angle braces surrounded URL-s..</param>
	public static string EncodeHtml(string html) {
		return string.IsNullOrEmpty(html)
			? html
			: WebUtility.HtmlEncode(html);
	}

	/// <summary>
	/// Encodes the input string (i) if it has HTML content.
	/// </summary>
	/// <param name="html">The input string.</param>
	public static string EncodeHtmlIfAny(string html) {
		return IsHtmlText(html) ? WebUtility.HtmlEncode(html) : html;
	}
	
	/// <summary>
	/// Decodes the input string if it is encoded.
	/// </summary>
	/// <param name="html">string to be decoded</param>
	/// <returns>decoded string</returns>
	public static string DecodeHtml(string html) {
		return string.IsNullOrEmpty(html) ? html : WebUtility.HtmlDecode(html);
	}

	/// <summary>
	/// Decodes the input string if it has encoded HTML tags.
	/// </summary>
	/// <param name="html">The input string.</param>
	public static string DecodeHtmlIfAny(string html) {
		return IsHtmlEncodedText(html) ? WebUtility.HtmlDecode(html) : html;
	}

	/// <summary>
	/// Eliminates the contents of dangerous or forbidden tags, attributes and values.
	/// </summary>
	/// <param name="html">The HTML input string.</param>
	public static string Sanitize(string html) {
		if (string.IsNullOrWhiteSpace(html)) {
			return html;
		}

		var isChanged = false;
		var doc = CreateHtmlDocument(html)
			.RemoveBlacklistTags(ref isChanged)
			.RemoveBlacklistAttributes(ref isChanged)
			.RemoveBlacklistAttributeKeywords(ref isChanged)
			.SanitizeSpecialTags(ref isChanged);
		return isChanged ? doc.DocumentNode.InnerHtml : html;
	}

	/// <summary>
	/// Sanitizes the special tags in a html string.
	/// </summary>
	/// <param name="html">The input string which may contain a blacklisted html tags</param>
	/// <returns>The sanitized string</returns>
	public static string SanitizeSpecialTags(string html) {
		if (string.IsNullOrWhiteSpace(html) || !IsHtmlText(html)) {
			return html;
		}

		var isChanged = false;
		var doc = CreateHtmlDocument(html).SanitizeSpecialTags(ref isChanged);
		return isChanged ? doc.DocumentNode.InnerHtml : html;
	}

	/// <summary>
	/// Sanitizes the string (i) if it has unclosed HTML tags (e.g. &lt;p style="color: red"&gt;, &lt;p align="center"&gt;).
	/// </summary>
	/// <param name="text">The input string.</param>
	public static string SanitizeHtmlIfAny(string text) {
		return IsHtmlUnclosedText(text) ? Sanitize(text) : text;
	}

	/// <summary>
	/// Transforms a text to HTML format by using line breaks (i.e. /n)
	/// </summary>
	/// <param name="text">The input string.</param>
	/// <param name="isChanged">Indicates the <see cref="text"/> is converted to Html</param>
	public static string ConvertTextToHtml(string text, out bool isChanged) {
		isChanged = false;

		if (string.IsNullOrEmpty(text) || IsHtmlTextStrict(text)) {
			return text;
		}
		
		text = EncodeHtml(text);
		var doc = CreateHtmlDocument(text)
			.ReplaceLineBreaks(ref isChanged, "<br />");
		text = isChanged ? doc.DocumentNode.InnerHtml : text;
		text = DecodeHtml(text);

		return text;
	}
	
	/// <summary>
	/// Unwraps estra Html, Body and Head Tags. 
	/// </summary>
	/// <param name="value">The inner HTML</param>
	/// <returns></returns>
	public static string UnwrapHtml(string value) {
		var sanitizedvalue = HtmlWrappingRegex.Replace(value,string.Empty);
		return sanitizedvalue;
	}

	#region Sanitization OF Known Security Vulnerabilities

	/// <summary>
	/// Remove blacklisted tags from the HTML content.
	/// </summary>
	internal static HtmlDocument RemoveBlacklistTags(HtmlDocument doc, ref bool isChanged, string xpath) {
		var nodes = doc.DocumentNode.SelectNodes(xpath);
		if (nodes == null) {
			return doc;
		}

		foreach (var node in nodes) {
			node.Remove();
		}

		isChanged = true;
		return doc;
	}

	/// <summary>
	/// Remove blacklisted attributes from the HTML content.
	/// </summary>
	internal static HtmlDocument RemoveBlacklistAttributes(HtmlDocument doc, ref bool isChanged, string xpath, string[] blacklistAttributes) {
		var nodes = doc.DocumentNode.SelectNodes(xpath);
		if (nodes == null) {
			return doc;
		}

		var blacklistAttributeSet = new System.Collections.Generic.HashSet<string>(blacklistAttributes, System.StringComparer.OrdinalIgnoreCase);

		foreach (var node in nodes) {
			node.Attributes
				.Where(a => (blacklistAttributeSet.Contains(a.Name) || a.Name.StartsWith("on", StringComparison.OrdinalIgnoreCase))
							&& (!"onclick".Equals(a.Name, StringComparison.OrdinalIgnoreCase) || !KnowledgeLinkAttributeRegex.IsMatch(a.Value)))
				.ToList()
				.ForEach(a => a.Value = string.Empty);
		}
		isChanged = true;
		return doc;
	}


	/// <summary>
	/// Remove blacklisted attribute keywords from the HTML content.
	/// </summary>
	internal static HtmlDocument RemoveBlacklistAttributeKeywords(HtmlDocument doc, ref bool isChanged, string xpath, params string[] blacklistAttributeKeywords) {
		var nodes = doc.DocumentNode.SelectNodes(xpath);
		if (nodes == null) {
			return doc;
		}
		foreach (var node in nodes) {
			node.Attributes
				.Where(a => blacklistAttributeKeywords.Any(k => a.Value.IndexOf(k, StringComparison.OrdinalIgnoreCase) != -1))
				.ToList()
				.ForEach(a => a.Value = string.Empty);
		}
		isChanged = true;
		return doc;
	}

	/// <summary>
	/// Replaces line breaks with the specified string.
	/// </summary>
	internal static HtmlDocument ReplaceLineBreaks(HtmlDocument doc, ref bool isChanged, string replacement) {
		if (replacement == null) {
			return doc;
		}

		var textNodes = doc.DocumentNode.ChildNodes.OfType<HtmlTextNode>().Where(n => n.Text.Contains(Environment.NewLine) || n.Text.Contains("\n"));
		foreach (var textNode in textNodes) {
			textNode.Text = textNode.Text.Replace(Environment.NewLine, replacement).Replace("\n", replacement);
			isChanged = true;
		}

		return doc;
	}

	internal static HtmlDocument SanitizeSpecialTags(HtmlDocument doc, ref bool isChanged) {
		var nodes = doc.DocumentNode.SelectNodes("//object");
		if (nodes == null) {
			return doc;
		}

		foreach (var node in nodes) {
			HtmlAttribute attribute = node.Attributes.FirstOrDefault(x => x.Name == "data");
			if (attribute != null) {
				var base64PrefixEndIndex = attribute.Value.IndexOf("base64,");
				if (attribute.Value.Contains("base64,") && base64PrefixEndIndex != -1) {
					var base64Suffix = attribute.Value.Substring(base64PrefixEndIndex + "base64,".Length);
					var base64Prefix = attribute.Value.Substring(0, base64PrefixEndIndex + "base64,".Length);
					try {
						base64Suffix = base64Suffix.PadRight(base64Suffix.Length + ((4 - base64Suffix.Length % 4) % 4), '=');
						var sanitized = SanitizeHtmlIfAny(Encoding.UTF8.GetString(Convert.FromBase64String(base64Suffix)));
						attribute.Value = base64Prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(sanitized));
					} catch (Exception) {
						// SanitizeHtmlIfAny returns the previous value of the attribute,
						// in the event that the content was not sanitized due to some error
						continue;
					}
				}
			}
		}
		isChanged = true;
		return doc;
	}

	#endregion


	#region Helpers

	/// <summary>
	/// Creates a new <see cref="HtmlDocument"/> instance containing the specified html.
	/// </summary>
	/// <param name="html">The HTML input.</param>
	/// <exception cref="System.ArgumentNullException">html</exception>
	private static HtmlDocument CreateHtmlDocument(string html) {
		if (html == null) {
			throw new ArgumentNullException("html");
		}

		PreloadHtml(html);
		
		var htmlDocument = new HtmlDocument {
			OptionWriteEmptyNodes = true
		};
		htmlDocument.LoadHtml(html);
		return htmlDocument;
	}

	#endregion

	/// <summary>
	/// Preloads the specifed HTML string to perform basic checks, such as maximum depth level.
	/// </summary>
	/// <param name="html">The HTML string.</param>
	[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Swallow exceptions explicitly")]
	private static void PreloadHtml(string html) {
		new HtmlParser(MaxDepthLevel).CheckDepth(html);
	}

	/// <summary>
	/// Encodes URL-surrounded text with the angle-braces.
	/// </summary>
	private static string EncodeAngleBracketUrls(string text) {
		if (!IsHtmlText(text)) {
			return text;
		}

		text = UrlRegex.Replace(text, m => EncodeHtmlIfAny(m.Value));
		text = MailRegex.Replace(text, m => EncodeHtmlIfAny(m.Value));

		return text;
	}

	#region Constants

	/// <summary>
	/// The maximum amount of time a processing regex is done without timing out
	/// </summary>
	private const int RegexTimeOutMilliSeconds = 200;

	private const string GETALLNODES_SELECTOR = "//*";

	/// <summary>
	/// tag limit to prevent stackoverflow exception
	/// </summary>
	private const int MaxDepthLevel = 1000;

	/// <summary>
	/// Pattern to detect HTML strings according to &lt; and &gt; pairs).
	/// </summary>
	private const string HTML_PATTERN = "<[^>]+>";

	/// <summary>
	/// Pattern to detect HTML strings which do not have matching closing tag and do not contain attribute value closing quotations.
	/// </summary>
	private const string HTML_UNCLOSED = "<[^>]+";

	/// <summary>
	/// Pattern to detect HTML strictly (requiring a known tag name).
	/// </summary>
	private const string HTML_STRICT_TEMPLATE_PATTERN = @"<\b(?:{0})\b[^>]*>";

	/// <summary>
	/// Pattern to detect URL-s surrounded by angle-braces
	/// </summary>
	private const string URL_PATTERN = @"<(?:https?|ftp)://[\w\d-._~:/?&=+%#$@!'*,;]+>";

	/// <summary>
	/// Pattern to detect mail-s surrounded by angle-braces
	/// </summary>
	private const string MAILTO_PATTERN = @"<mailto:[\w\d-._]+@[\w-]+\.[\w]{2,3}>";


	/// <summary>
	/// Pattern to detect an attribute value consisting only of a window.Workspace.Show attachment/article call
	/// </summary>
	private const string KNOWLEDGE_LINKATTRIBUTE_PATTERN = @"^\s*window\.Workspace\.(ShowAttachment|ShowArticle)\(\s*(?:(?:'[^'""&\\<>]*'|""[^'""&\\<>]*""|[\w.-]+)\s*(?:,\s*(?:'[^'""&\\<>]*'|""[^'""&\\<>]*""|[\w.-]+)\s*)*)?\)\s*;?\s*(?:return\s+false\s*;?\s*)?$";


	#endregion

}
}
