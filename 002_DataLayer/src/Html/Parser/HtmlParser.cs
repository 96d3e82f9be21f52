namespace DataLayer.Html.Parser {
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using SaaS.Exceptions;
using SaaS.Shared;


/// <summary>
/// Html Parser
/// </summary>
public sealed class HtmlParser {
	private ElementType CurrentElementType { get; set; }
	private char currentChar;
	private char? previousChar;
	private char? nextChar;
	private Tag currentTag;
	private List<Tag> tags;
	private Attribute currentAttribute;
	private ICollection<Attribute> currentAttributes;

	/// <summary>
	/// Gets or sets depth level limit to prevent stackoverflow exception
	/// </summary>
	public int MaxDepthLevel { get; set; } = int.MaxValue;

	/// <summary>
	/// Initializes a new instance of the <see cref="HtmlParser"/> class.
	/// </summary>
	/// <param name="maxDepthLevel">The maximum depth level.</param>
	public HtmlParser(int maxDepthLevel) {
		tags = new List<Tag>();
		currentAttributes = new List<Attribute>();
		MaxDepthLevel = maxDepthLevel;
	}

	/// <summary>
	/// Checks depth of tags of a Html document.
	/// </summary>
	/// <param name="html">The Html string.</param>
	[SuppressMessage("Microsoft.Usage","CA2201:DoNotRaiseReservedExceptionTypes", Justification = "Cleaner approach to handle exceptions explicitly")]
	public void CheckDepth(string html) {
		ParseInternal(html, false);
	}

	/// <summary>
	/// Parses the specified Html string.
	/// </summary>
	/// <param name="html">The Html string.</param>
	/// <returns>All parsed tags.</returns>
	[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "html", Justification = "Self-explanatory"), SuppressMessage("Microsoft.Usage","CA2201:DoNotRaiseReservedExceptionTypes", Justification = "Cleaner approach to handle exceptions explicitly")]
	public IEnumerable<Tag> Parse(string html) {
		return ParseInternal(html, true);
	}

	/// <summary>
	/// Parses the specified HTML string.
	/// </summary>
	/// <param name="html">The HTML string.</param>
	/// <param name="collectTags">Whether to populate tag objects or just check maximum depth level</param>
	/// <returns>All parsed tags.</returns>
	[SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly", MessageId = "0")]
	[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "html", Justification = "Self-explanatory")]
	private IEnumerable<Tag> ParseInternal(string html, bool collectTags = false) {
		if (html == null) throw new ArgumentNullException(nameof(html));

		if (string.IsNullOrEmpty(html)) { return collectTags ? Enumerable.Empty<Tag>() : null; }
		Reset();
		if (html[0] == '<') CurrentElementType = ElementType.Tag;
		
		for (var i = 0; i < html.Length; i++) {
			currentChar = html[i];
			previousChar = i > 0 ? html[i - 1] : (char?) null;
			nextChar = i < html.Length - 1 ? html[i + 1] : (char?)null;

			switch (CurrentElementType) {
				case ElementType.Text:
					ProcessText();
					break;

				case ElementType.Tag:
					ProcessTag(collectTags);
					break;

				case ElementType.Space:
					ProcessSpace(collectTags);
					break;

				case ElementType.AttributeName:
					ProcessAttributeName(collectTags);
					break;

				case ElementType.AttributeSpace:
					var decrement = false;
					ProcessAttributeSpace(out decrement);
					if (decrement) i--;
					break;

				case ElementType.AttributeEquals:
					ProcessAttributeEquals(collectTags);
					break;

				case ElementType.AttributeValue:
					ProcessAttributeValue(collectTags);
					break;

				default:
					throw new InvalidEnumArgumentException();
			}
		}

		return collectTags ? tags.ToList() : null;
	}

	/// <summary>
	/// Processes text token
	/// </summary>
	private void ProcessText() {
		if (currentChar == '<') {
			CurrentElementType = ElementType.Tag;
		}
	}

	/// <summary>
	/// Processes a tag token
	/// </summary>
	/// <param name="ignoreDepth">Whether to perform maximum depth checking before tokenizing or not</param>
	private void ProcessTag(bool ignoreDepth = false) {
		if (currentChar == ' ') {
			CurrentElementType = currentTag != null && !currentTag.IsEmpty()
				? ElementType.Space
				: ElementType.Text;
		} else if (currentChar == '/') {
			if (previousChar != null && previousChar == '<') {
				currentTag = new Tag { Type = TagType.Closing };
			} else if (nextChar != null && nextChar == '>' && currentTag != null) {
				currentTag.SelfClosing = true;
			}
		} else if (currentChar == '>') {
			if (currentTag != null && !currentTag.IsEmpty()) {
				PushCurrentTag(ignoreDepth);
			}
			currentTag = null;
			CurrentElementType = ElementType.Text;
		} else if ((currentChar >= 'A' && currentChar <= 'Z') || (currentChar >= 'a' && currentChar <= 'z') || (currentChar >= '0' && currentChar <= '9')) {
			currentTag = currentTag ?? new Tag();
			currentTag.AppendName(currentChar);
		}
	}

	/// <summary>
	/// Processes a space token.
	/// </summary>
	/// <param name="ignoreDepth">Whether to perform maximum depth checking before tokenizing or not</param>
	private void ProcessSpace(bool ignoreDepth = false) {
		if (currentChar == ' ') {
			return;
		}

		if (currentChar == '/') {
			if (nextChar != null && nextChar == '>') {
				currentTag.SelfClosing = true;
			}
		} else if (currentChar == '>') {
			PushCurrentTag(ignoreDepth);
			CurrentElementType = ElementType.Text;
		} else {
			currentAttribute = currentAttribute ?? new Attribute();
			currentAttribute.AppendName(currentChar);
			CurrentElementType = ElementType.AttributeName;
		}
	}

	/// <summary>
	/// Processes an attribute name token.
	/// </summary>
	/// <param name="ignoreDepth">Whether to perform maximum depth checking before tokenizing or not</param>
	private void ProcessAttributeName(bool ignoreDepth = false) {
		if (currentChar == '=') {
			CurrentElementType = ElementType.AttributeEquals;
		} else if (currentChar == ' ') {
			CurrentElementType = ElementType.AttributeSpace;
		} else if (currentChar == '/') {
			if (nextChar != null && nextChar == '>') {
				currentTag.SelfClosing = true;
			}
		} else if (currentChar == '>') {
			currentAttribute.Empty = true;
			PushCurrentAttribute();
			PushCurrentTag(ignoreDepth);
			CurrentElementType = ElementType.Text;
		} else {
			currentAttribute.AppendName(currentChar);
		}
	}

	/// <summary>
	/// Processes an attribute space token.
	/// </summary>
	/// <param name="decrement">static indicator to decrement html index to let space be processed later on.</param>
	private void ProcessAttributeSpace(out bool decrement) {
		decrement = false;
		if (currentChar == ' ') {
			return;
		}

		if (currentChar == '=') {
			CurrentElementType = ElementType.AttributeEquals;
		} else {
			currentAttribute.Empty = true;
			PushCurrentAttribute();
			CurrentElementType = ElementType.Space;
			decrement = true;
		}
	}

	/// <summary>
	/// Processes an attribute equals token.
	/// </summary>
	/// <param name="ignoreDepth">Whether to perform maximum depth checking before tokenizing or not</param>
	private void ProcessAttributeEquals(bool ignoreDepth = false) {
		if (currentChar == ' ') {
			return;
		}

		if (currentChar == '"' || currentChar == '\'') {
			currentAttribute.Quote = currentChar;
			CurrentElementType = ElementType.AttributeValue;
		} else if (currentChar == '>') {
			PushCurrentAttribute();
			PushCurrentTag(ignoreDepth);
			CurrentElementType = ElementType.Text;
		} else if (currentChar == '=')  {
			PushCurrentAttribute();
			CurrentElementType = ElementType.Space;
		} else {
			currentAttribute.Quote = null;
			currentAttribute.AppendValue(currentChar);
			CurrentElementType = ElementType.AttributeValue;
		}
	}

	/// <summary>
	/// Processes an attribute value token.
	/// </summary>
	/// <param name="ignoreDepth">Whether to perform maximum depth checking before tokenizing or not</param>
	private void ProcessAttributeValue(bool ignoreDepth = false) {
		if (currentChar == currentAttribute.Quote) {
			PushCurrentAttribute();
			CurrentElementType = ElementType.Space;
		} else if (currentAttribute.Quote == null) {
			if (currentChar == ' ' || currentChar == '"' || currentChar == '\'' || currentChar == '=' || currentChar == '`') {
				PushCurrentAttribute();
				CurrentElementType = ElementType.Space;
			} else if (currentChar == '>') {
				PushCurrentAttribute();
				PushCurrentTag(ignoreDepth);
				CurrentElementType = ElementType.Text;
			} else {
				currentAttribute.AppendValue(currentChar);
			}
		} else {
			currentAttribute.AppendValue(currentChar);
		}
	}

	/// <summary>
	/// Resets all internal variable to their initial value.
	/// </summary>
	private void Reset() {
		CurrentElementType = ElementType.Text;
		tags.Clear();
		currentAttributes.Clear();
		currentTag = null;
		currentAttribute = null;
	}

	/// <summary>
	/// Pushes the current tag.
	/// </summary>
	/// <param name="ignoreDepth">Indicates whether depth should be omitted.</param>
	[SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly", MessageId = "0")]
	private void PushCurrentTag(bool ignoreDepth = false) {
		if (ignoreDepth) {
			currentTag.Attributes = currentAttributes.ToList();
			tags.Add(currentTag);
		} else if (currentTag.Type == TagType.Opening) {
			if (!currentTag.SelfClosing && !HtmlAgilityPack.HtmlNode.IsEmptyElement(currentTag.Name.ToString())) {
				if (tags.Count == MaxDepthLevel) { throw new HtmlParserException(S._E("HTML string exceeds maximum depth level {0}, parsing failed.", this.MaxDepthLevel)); }
				currentTag.Attributes = currentAttributes.ToList();
				tags.Add(currentTag);
			}
		} else if (tags.Any()) {
			var currTag = tags[tags.Count - 1];
			if (currTag.Name.Equals(currentTag.Name)) {
				tags.Remove(currTag);
			} else {
				var lastIndex = tags.FindLastIndex(t => t.Name.Equals(currentTag.Name));
				if (lastIndex > -1) {
					tags.RemoveRange(lastIndex, tags.Count - lastIndex);
				}
			}
		}

		currentTag = null;
		currentAttributes.Clear();
	}

	/// <summary>
	/// Pushes the current attribute.
	/// </summary>
	private void PushCurrentAttribute() {
		currentAttributes.Add(currentAttribute);
		currentAttribute = null;
	}
}
}
