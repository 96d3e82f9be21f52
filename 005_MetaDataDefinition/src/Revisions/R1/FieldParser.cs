/*
 * Splits a delimited list string into trimmed, non-empty entries, using a delimiter chosen from
 * EnumeratedDelimiter.
 */
using System;
using System.Linq;

namespace MetaDataDefinition.Revisions.R1
{
	public static class FieldParser
	{
		public enum EnumeratedDelimiter
		{
			None,
			Semicolon,
			Comma,
			Pipe,
			NewLine
		}

		/// <summary>
		/// Null or empty input gives no entries, and None keeps the string whole and untrimmed.
		/// Otherwise "a; b;; " with Semicolon gives just "a" and "b".
		/// </summary>
		public static string[] SplitEnumerated(string value, EnumeratedDelimiter delimiter)
		{
			if (string.IsNullOrEmpty(value))
			{
				return new string[0];
			}

			if (delimiter == EnumeratedDelimiter.None)
			{
				return new[] { value };
			}

			return value.Split(new[] { ToChar(delimiter) }, StringSplitOptions.RemoveEmptyEntries)
				.Select(v => v.Trim())
				.Where(v => v.Length > 0)
				.ToArray();
		}

		/// <summary>
		/// None, and any value not named here, fall back to ';'.
		/// </summary>
		public static char ToChar(EnumeratedDelimiter delimiter)
		{
			switch (delimiter)
			{
				case EnumeratedDelimiter.Comma: return ',';
				case EnumeratedDelimiter.Pipe: return '|';
				case EnumeratedDelimiter.NewLine: return '\n';
				default: return ';';
			}
		}
	}
}
