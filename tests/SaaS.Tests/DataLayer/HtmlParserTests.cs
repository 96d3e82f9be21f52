/*
 * Exercises the tag parser, its nesting-depth check and the HTML helpers that sanitize, unwrap and
 * strip markup. The HtmlParser constructor takes the nesting limit that CheckDepth enforces. Parse
 * yields opening and closing tags in order, together with their attributes.
 */
using System.Linq;
using DataLayer.Html;
using DataLayer.Html.Parser;
using Xunit;

namespace SaaS.Tests.DataLayer
{
	public class HtmlParserTests
	{
		[Fact]
		public void ParseReadsTagsAndQuotedOrBareAttributes()
		{
			var tags = new HtmlParser(10).Parse("<div class=\"note big\"><img src='a.png' alt=x /></div>").ToList();

			Assert.Equal(new[] { "div", "img", "div" }, tags.Select(t => t.Name.ToString()));
			Assert.Equal(TagType.Closing, tags[2].Type);
			Assert.True(tags[1].SelfClosing);
			var div = tags[0].Attributes.Single();
			Assert.Equal("class", div.Name.ToString());
			Assert.Equal("note big", div.Value.ToString());
			// Quotes are removed from values, whether they were double, single or absent.
			Assert.Equal(new[] { "src=a.png", "alt=x" }, tags[1].Attributes.Select(a => a.Name + "=" + a.Value));
		}

		[Fact]
		public void CheckDepthRefusesNestingBeyondTheLimitButCountsClosedTagsOut()
		{
			var parser = new HtmlParser(2);

			// Each document nests at most two deep, and closing tags bring the depth back down, so
			// the second <p> starts again at one.
			parser.CheckDepth("<p><b>x</b></p><p><i>y</i></p>");
			// <p><b><i> reaches depth three, one past the limit of 2.
			Assert.Throws<HtmlParserException>(() => parser.CheckDepth("<p><b><i>deep</i></b></p>"));
		}

		[Fact]
		public void CheckDepthDoesNotCountLineBreaksAndImagesAsNesting()
		{
			// If the unclosed <br> and <img> tags counted as nesting, they would pass the limit of
			// 2 inside the <p>.
			Assert.Null(Record.Exception(() => new HtmlParser(2).CheckDepth("<p>one<br>two<br>three<img src='a.png'></p>")));
		}

		[Fact]
		public void AnEmptyClosingTagLeavesTheNextTagOpening()
		{
			// <!/> and </> give no tags, and the div after them is still read as an opening tag.
			var tags = new HtmlParser(10).Parse("<!/></><div>x</div>").ToList();

			Assert.Equal(new[] { "div:Opening", "div:Closing" }, tags.Select(t => t.Name + ":" + t.Type));
		}

		[Fact]
		public void SanitizeDropsScriptsAndEmptiesEventHandlersButKeepsMarkup()
		{
			var clean = HtmlHelper.Sanitize("<p onclick=\"steal()\">Hello <b>you</b></p><script>alert(1)</script>");

			Assert.DoesNotContain("script", clean);
			Assert.DoesNotContain("steal", clean);
			// The onclick attribute stays but its value is emptied, while the script element is
			// dropped together with its content.
			Assert.Contains("<p onclick=\"\">Hello <b>you</b></p>", clean);
		}

		[Fact]
		public void UnwrapHtmlKeepsHeaderTags()
		{
			// Only the html, head and body wrappers go, and header is not taken for head.
			Assert.Equal("<header>Title</header><p>x</p>", HtmlHelper.UnwrapHtml("<html><head></head><body><header>Title</header><p>x</p></body></html>"));
		}

		[Fact]
		public void StripHtmlKeepsOnlyTheTrimmedTextNodes()
		{
			Assert.Equal("Helloyou", HtmlHelper.StripHtml("<p>Hello <b>you</b></p>"));
			// Each text node is trimmed, and with spaces each one is followed by a single space:
			// "Hello" + " " + "you" + " " gives "Hello you ".
			Assert.Equal("Hello you ", HtmlHelper.StripHtml("<p>Hello <b>you</b></p>", spaces: true));
			Assert.Equal("plain", HtmlHelper.StripHtml("plain"));
		}
	}
}
