/*
 * Formats text with the current culture.
 */
using System.Globalization;

namespace DataLayer
{
	public static class TR
	{
		public static string Get(string text, params object[] args)
		{
			// With no arguments the text is returned untouched, so "{0}" stays literal and no
			// format error occurs.
			if (text == null || args == null || args.Length == 0)
			{
				return text;
			}
			return string.Format(CultureInfo.CurrentCulture, text, args);
		}
	}
}
