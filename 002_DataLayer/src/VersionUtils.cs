/*
 * Parses a leading version number out of free text. It accepts optional leading whitespace, an
 * optional "v" or "V", and one to four dot-separated numbers, and ignores everything after them.
 */
using System;
using System.Text.RegularExpressions;

namespace DataLayer
{
	public static class VersionUtils
	{
		/// <summary>
		/// Only the start of the text must match. For example, "1.2.3-beta" yields 1.2.3, and
		/// "1.2.3.4.5" yields 1.2.3.4.
		/// </summary>
		private static readonly Regex VersionPrefix = new Regex(@"^\s*v?(\d+(?:\.\d+){0,3})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

		public static bool TryParse(string text, out Version version)
		{
			version = null;
			if (string.IsNullOrWhiteSpace(text))
			{
				return false;
			}

			var match = VersionPrefix.Match(text);
			if (!match.Success)
			{
				return false;
			}

			var digits = match.Groups[1].Value;
			// Version.TryParse needs at least two parts, so a single number gets ".0": "v7"
			// becomes "7.0".
			if (digits.IndexOf('.') < 0)
			{
				digits += ".0";
			}

			// Returns false when a part overflows an int.
			return Version.TryParse(digits, out version);
		}
	}
}
