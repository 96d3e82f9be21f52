/*
 * Feeds JSON from a TextReader into an IJsonSink and offers a small hand scanner for single
 * values. WriteTo parses the whole value with Json.NET and replays it through JsonTokenSource.
 * ReadSingleValue and ReadString work on a lookahead character passed by ref, with -1 meaning end
 * of input, and they leave it on the first character after the value.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JsonReadWrite
{
	public static class TextReaderJsonSource
	{
		/// <summary>
		/// A bare word other than true, false or null, kept apart from a quoted string with the
		/// same text.
		/// </summary>
		public sealed class Token
		{
			public Token(string text)
			{
				Text = text;
			}

			public string Text { get; private set; }

			public override string ToString()
			{
				return Text;
			}
		}

		public static void WriteTo(TextReader reader, IJsonSink sink)
		{
			if (reader == null)
			{
				throw new ArgumentNullException(nameof(reader));
			}
			if (sink == null)
			{
				throw new ArgumentNullException(nameof(sink));
			}

			JToken token;
			// CloseInput false leaves the caller's reader open after parsing.
			using (var jsonReader = new JsonTextReader(reader) { CloseInput = false, FloatParseHandling = FloatParseHandling.Decimal, DateTimeZoneHandling = DateTimeZoneHandling.Utc })
			{
				token = JToken.ReadFrom(jsonReader);
			}
			JsonTokenSource.WriteTo(token, sink);
		}

		public static object ReadSingleValue(TextReader reader, ref int c, string extraWordChars)
		{
			if (c == '"' || c == '\'')
			{
				return ReadString(reader, ref c);
			}

			if (c == '-' || c == '+' || c == '.' || char.IsDigit((char)c))
			{
				var number = new StringBuilder();
				// Characters are gathered greedily and then tried as int, long and decimal: "42"
				// gives int, "3000000000" gives long and "1.5e3" gives decimal 1500. Text such as
				// "1-2" makes decimal.Parse throw FormatException.
				while (c != -1 && (char.IsDigit((char)c) || c == '.' || c == '-' || c == '+' || c == 'e' || c == 'E'))
				{
					number.Append((char)c);
					c = reader.Read();
				}
				string text = number.ToString();
				int i;
				if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
				{
					return i;
				}
				long l;
				if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
				{
					return l;
				}
				return decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
			}

			var word = new StringBuilder();
			// extraWordChars widens what a bare word may contain. Matching true, false and null is
			// case-sensitive.
			while (c != -1 && (char.IsLetterOrDigit((char)c) || (extraWordChars != null && extraWordChars.IndexOf((char)c) >= 0)))
			{
				word.Append((char)c);
				c = reader.Read();
			}

			string value = word.ToString();
			if (value.Length == 0)
			{
				throw new FormatException("Unexpected character '" + (c == -1 ? "EOF" : ((char)c).ToString()) + "'.");
			}

			switch (value)
			{
				case "true":
					return true;
				case "false":
					return false;
				case "null":
					return null;
				default:
					return new Token(value);
			}
		}

		/// <summary>
		/// Accepts either quote character and ends only at the same one, so 'say "hi"' keeps its
		/// inner quotes. n, r, t, b and f escapes map to control characters, u takes the next four
		/// characters as hex, and any other escaped character stands for itself, e.g. \' gives '.
		/// </summary>
		private static string ReadString(TextReader reader, ref int c)
		{
			int quote = c;
			var result = new StringBuilder();
			c = reader.Read();
			while (c != quote)
			{
				if (c == -1)
				{
					throw new FormatException("Unterminated string literal.");
				}
				if (c == '\\')
				{
					c = reader.Read();
					switch (c)
					{
						case 'n': result.Append('\n'); break;
						case 'r': result.Append('\r'); break;
						case 't': result.Append('\t'); break;
						case 'b': result.Append('\b'); break;
						case 'f': result.Append('\f'); break;
						case 'u':
							var hex = new char[4];
							for (int i = 0; i < 4; i++)
							{
								hex[i] = (char)reader.Read();
							}
							result.Append((char)int.Parse(new string(hex), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
							break;
						case -1:
							throw new FormatException("Unterminated string literal.");
						default:
							result.Append((char)c);
							break;
					}
				}
				else
				{
					result.Append((char)c);
				}
				c = reader.Read();
			}
			c = reader.Read();
			return result.ToString();
		}
	}
}
