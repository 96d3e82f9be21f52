// Stand-in for .NET Framework's System.Web.Security.AntiXss.AntiXssEncoder, which Mono's System.Web lacks:
// characters of the charts marked safe stay as they are, all others become character references.
using System;
using System.Collections.Generic;
using System.Text;

namespace System.Web.Security.AntiXss
{
	public static class AntiXssEncoder
	{
		private static readonly object SyncRoot = new object();
		private static List<KeyValuePair<int, int>> safeRanges = new List<KeyValuePair<int, int>> { Range(0x20, 0x7E) };

		/// <summary>
		/// lowerMidCodeCharts, midCodeCharts and upperCodeCharts are ignored in this stub, and of
		/// the other two arguments only the flags declared here count, unlike the library, which
		/// marks as safe every chart named in all five arguments.
		/// </summary>
		public static void MarkAsSafe(LowerCodeCharts lowerCodeCharts, LowerMidCodeCharts lowerMidCodeCharts, MidCodeCharts midCodeCharts,
			UpperMidCodeCharts upperMidCodeCharts, UpperCodeCharts upperCodeCharts)
		{
			var ranges = new List<KeyValuePair<int, int>>();
			Add(ranges, lowerCodeCharts.HasFlag(LowerCodeCharts.BasicLatin), 0x20, 0x7E);
			Add(ranges, lowerCodeCharts.HasFlag(LowerCodeCharts.C1ControlsAndLatin1Supplement), 0xA0, 0xFF);
			Add(ranges, lowerCodeCharts.HasFlag(LowerCodeCharts.LatinExtendedA), 0x100, 0x17F);
			Add(ranges, lowerCodeCharts.HasFlag(LowerCodeCharts.LatinExtendedB), 0x180, 0x24F);
			Add(ranges, lowerCodeCharts.HasFlag(LowerCodeCharts.IpaExtensions), 0x250, 0x2AF);
			Add(ranges, lowerCodeCharts.HasFlag(LowerCodeCharts.SpacingModifierLetters), 0x2B0, 0x2FF);
			Add(ranges, lowerCodeCharts.HasFlag(LowerCodeCharts.CombiningDiacriticalMarks), 0x300, 0x36F);
			Add(ranges, lowerCodeCharts.HasFlag(LowerCodeCharts.Cyrillic), 0x400, 0x4FF);
			Add(ranges, lowerCodeCharts.HasFlag(LowerCodeCharts.CyrillicSupplement), 0x500, 0x52F);
			Add(ranges, upperMidCodeCharts.HasFlag(UpperMidCodeCharts.CyrillicExtendedA), 0x2DE0, 0x2DFF);
			Add(ranges, upperMidCodeCharts.HasFlag(UpperMidCodeCharts.CjkRadicalsSupplement), 0x2E80, 0x2EFF);
			Add(ranges, upperMidCodeCharts.HasFlag(UpperMidCodeCharts.CjkSymbolsAndPunctuation), 0x3000, 0x303F);
			Add(ranges, upperMidCodeCharts.HasFlag(UpperMidCodeCharts.Hiragana), 0x3040, 0x309F);
			Add(ranges, upperMidCodeCharts.HasFlag(UpperMidCodeCharts.Katakana), 0x30A0, 0x30FF);
			Add(ranges, upperMidCodeCharts.HasFlag(UpperMidCodeCharts.KatakanaPhoneticExtensions), 0x31F0, 0x31FF);
			Add(ranges, upperMidCodeCharts.HasFlag(UpperMidCodeCharts.CjkUnifiedIdeographs), 0x4E00, 0x9FFF);
			Add(ranges, upperMidCodeCharts.HasFlag(UpperMidCodeCharts.CyrillicExtendedB), 0xA640, 0xA69F);
			Add(ranges, upperMidCodeCharts.HasFlag(UpperMidCodeCharts.ModifierToneLetters), 0xA700, 0xA71F);
			Add(ranges, upperMidCodeCharts.HasFlag(UpperMidCodeCharts.LatinExtendedD), 0xA720, 0xA7FF);
			lock (SyncRoot)
			{
				safeRanges = ranges;
			}
		}

		public static string HtmlEncode(string input, bool useNamedEntities)
		{
			if (string.IsNullOrEmpty(input))
			{
				return input;
			}

			var ranges = safeRanges;
			var sb = new StringBuilder(input.Length);
			foreach (var c in input)
			{
				switch (c)
				{
					case '<': sb.Append(useNamedEntities ? "&lt;" : "&#60;"); continue;
					case '>': sb.Append(useNamedEntities ? "&gt;" : "&#62;"); continue;
					case '&': sb.Append(useNamedEntities ? "&amp;" : "&#38;"); continue;
					case '"': sb.Append(useNamedEntities ? "&quot;" : "&#34;"); continue;
					case '\'': sb.Append("&#39;"); continue;
				}

				if (IsSafe(ranges, c))
				{
					sb.Append(c);
				}
				else
				{
					sb.Append("&#").Append((int)c).Append(';');
				}
			}

			return sb.ToString();
		}

		private static bool IsSafe(List<KeyValuePair<int, int>> ranges, char c)
		{
			foreach (var range in ranges)
			{
				if (c >= range.Key && c <= range.Value)
				{
					return true;
				}
			}

			return false;
		}

		private static void Add(List<KeyValuePair<int, int>> ranges, bool marked, int first, int last)
		{
			if (marked)
			{
				ranges.Add(Range(first, last));
			}
		}

		private static KeyValuePair<int, int> Range(int first, int last)
		{
			return new KeyValuePair<int, int>(first, last);
		}
	}
}
