/*
 * Turns a small filter language into a list of IndexCondition objects. Parse pulls tokens from
 * GetNextToken, which shares a position index passed by ref, and tracks only two things: the
 * condition being built and a bracket depth. A bracketed identifier opens a condition, and IS NOT
 * NULL, =, <> or IN completes it, after which Validate is called and the condition is added. For
 * example "[A] = 'x' AND ([B] IS NOT NULL)" yields an Equal condition on A with value 'x', quotes
 * kept, and an IsNotNull condition on B. Malformed input throws rather than returning a partial
 * list.
 */
using MetaDataDefinition.Revisions.R1;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ConditionList = System.Collections.Generic.List<MetaDataDefinition.Revisions.R1.IndexCondition>;
namespace DataLayer.DbMaintenance
{
	/// <summary>
	/// This class provides a function to parse IndexCondition query.
	/// </summary>
	public static class IndexFilterDefinitionParser
	{
		/// <summary>
		/// Parse IndexCondition query and get a collection of IndexCondition.
		/// </summary>
		/// <param name="statement">
		/// IndexCondition query string to be parsed
		/// </param>
		/// <returns>
		/// IEnumerable of IndexCondition
		/// </returns>
		public static IEnumerable<IndexCondition> Parse(string statement)
		{
			if (string.IsNullOrEmpty(statement))
			{
				// Null or empty input returns an empty array; whitespace-only input gets no token
				// from GetNextToken and returns an empty list.
				return new IndexCondition[0];
			}
			var result = new ConditionList();
			// Grouping brackets are only counted, not turned into structure: the depth may never
			// drop below zero and must end at zero. The brackets of an IN list are read separately
			// and do not touch this count.
			int bracketCount = 0;
			int pos = 0;
			var token = GetNextToken(statement, ref pos);
			// Null between conditions, set when an identifier is read, and reset to null once an
			// operator completes it.
			IndexCondition condition = null;
			while (token != null)
			{
				if (string.Equals(token, "(", StringComparison.OrdinalIgnoreCase))
				{
					bracketCount++;
				}
				else if (string.Equals(token, ")", StringComparison.OrdinalIgnoreCase))
				{
					bracketCount--;
					if (bracketCount < 0)
					{
						throw new ArgumentException(") is unexpected.");
					}
				}
				else if (token[0] == '[')
				{
					if (condition != null)
					{
						throw new ArgumentException(
							string.Format(
							CultureInfo.InvariantCulture, "Identifier {0} is unexpected.", token));
					}
					if (!token.EndsWith("]", StringComparison.OrdinalIgnoreCase))
					{
						throw new ArgumentException(
							string.Format(
							CultureInfo.InvariantCulture, "Identifier {0} malformed.", token));
					}
					// The brackets are stripped, so [Status] gives FieldRef Status.
					condition = new IndexCondition()
					{
						FieldRef = token.Substring(1, token.Length - 2)
					};
				}
				else if (string.Equals(token, "AND", StringComparison.OrdinalIgnoreCase))
				{
					// AND is only rejected inside a condition and is otherwise skipped, so it is
					// neither required between conditions nor counted.
					if (condition != null)
					{
						throw new ArgumentException("AND token is unexpected.");
					}
				}
				else
				{
					if (condition == null)
					{
						throw new ArgumentException(
							string.Format(CultureInfo.InvariantCulture, "{0} is unexpected.", token));
					}
					if (string.Equals(token, "IS NOT NULL", StringComparison.OrdinalIgnoreCase))
					{
						condition.Operation = IndexConditionOperation.IsNotNull;
						condition.Validate();
						result.Add(condition);
						condition = null;
					}
					else if (string.Equals(token, "=", StringComparison.OrdinalIgnoreCase)
						|| string.Equals(token, "<>", StringComparison.OrdinalIgnoreCase))
					{
						condition.Operation = string.Equals(token, "=", StringComparison.OrdinalIgnoreCase)
							? IndexConditionOperation.Equal
							: IndexConditionOperation.NotEqual;
						token = GetNextToken(statement, ref pos);
						// A value must be a quoted literal; an unquoted number or the end of input
						// throws here.
						if (string.IsNullOrEmpty(token) || token[0] != '\'')
						{
							throw new InvalidOperationException(
								string.Format(CultureInfo.InvariantCulture, "Value expected, got {0}.", token));
						}
						// The literal keeps its surrounding quotes, so = 'x' stores the three
						// characters 'x'.
						condition.Value = token;
						condition.Validate();
						result.Add(condition);
						condition = null;
					}
					else if (string.Equals(token, "IN", StringComparison.OrdinalIgnoreCase))
					{
						condition.Operation = IndexConditionOperation.In;
						token = GetNextToken(statement, ref pos);
						if (!string.Equals(token, "(", StringComparison.OrdinalIgnoreCase))
						{
							throw new InvalidOperationException(
								string.Format(CultureInfo.InvariantCulture, "( expected, got {0}.", token));
						}
						// The IN list is rebuilt as a comma-joined string. A quoted literal is
						// copied as is, and a number is accepted only inside its own brackets, so
						// IN ('a', (5)) gives 'a',5. An empty list or a trailing comma throws,
						// because the item after ( or , must be a literal or (.
						var sb = new StringBuilder();
						while (!string.Equals(token, ")", StringComparison.OrdinalIgnoreCase))
						{
							token = GetNextToken(statement, ref pos);
							if (token == "(")
							{
								token = GetNextToken(statement, ref pos);
								decimal value;
								if (!decimal.TryParse(token, out value))
								{
									throw new InvalidOperationException(
										string.Format(
											CultureInfo.InvariantCulture, "Number expected after (, got {0}.", token));
								}
								sb.Append(token);
								token = GetNextToken(statement, ref pos);
								if (token != ")")
								{
									throw new InvalidOperationException(
										string.Format(
											CultureInfo.InvariantCulture, ") expected after number, got {0}.", token));
								}
							}
							else
							{
								if (string.IsNullOrEmpty(token) || token[0] != '\'')
								{
									throw new InvalidOperationException(
										string.Format(
											CultureInfo.InvariantCulture, "Value expected, got {0}.", token));
								}
								sb.Append(token);
							}
							// After each item only a comma or the closing bracket may follow, and
							// the closing bracket ends the loop.
							token = GetNextToken(statement, ref pos);
							if (string.Equals(token, ",", StringComparison.OrdinalIgnoreCase))
							{
								sb.Append(",");
							}
							else if (!string.Equals(token, ")", StringComparison.OrdinalIgnoreCase))
							{
								throw new InvalidOperationException(
									string.Format(
										CultureInfo.InvariantCulture, "{0} is not expected.", token));
							}
						}
						condition.Value = sb.ToString();
						condition.Validate();
						result.Add(condition);
						condition = null;
					}
				}
				token = GetNextToken(statement, ref pos);
			}
			// Input that stops after an identifier, or leaves brackets open, is rejected here.
			if (condition != null)
			{
				throw new ArgumentException("End of statement is unexpected.");
			}
			if (bracketCount > 0)
			{
				throw new InvalidOperationException("Brackets mismatch.");
			}
			return result;
		}

		/// <summary>
		/// Skips whitespace, reads one token at pos and moves pos past it, or returns null at the
		/// end of input. Identifiers and literals keep their delimiters, and keywords come back in
		/// upper case whatever case was written.
		/// </summary>
		private static string GetNextToken(string statement, ref int pos)
		{
			while (pos < statement.Length && char.IsWhiteSpace(statement[pos]))
			{
				pos++;
			}
			if (pos == statement.Length)
			{
				return null;
			}
			int index;
			string value;
			switch (statement[pos])
			{
				case '(':
					pos++;
					return "(";
				case ')':
					pos++;
					return ")";
				case '[':
					// An identifier runs to the first ] after the opening one, so ] cannot appear
					// inside it.
					index = statement.IndexOf("]", pos + 1, StringComparison.Ordinal);
					if (index == -1)
					{
						throw new ArgumentException(
							string.Format(
							CultureInfo.InvariantCulture, "] (identifier) is expected.",
								statement.Substring(pos, Math.Min(20, statement.Length - pos))));
					}
					value = statement.Substring(pos, index - pos + 1);
					pos += value.Length;
					return value;
				case '=':
					pos++;
					return "=";
				case ',':
					pos++;
					return ",";
				case '\'':
					// A literal ends at the next quote, so a quote cannot appear inside it.
					index = statement.IndexOf("'", pos + 1, StringComparison.Ordinal);
					if (index == -1)
					{
						throw new ArgumentException(
							string.Format(
							CultureInfo.InvariantCulture, "' (literal) is expected.",
							statement.Substring(pos, Math.Min(20, statement.Length - pos))));
					}
					value = statement.Substring(pos, index - pos + 1);
					pos += value.Length;
					return value;
				default:
					// Digits, optionally followed by a dot and at least one more digit: 12 and
					// 12.5 are tokens, and 12. throws.
					if (char.IsNumber(statement[pos]))
					{
						int start = pos;
						while (pos < statement.Length && char.IsNumber(statement[pos]))
						{
							pos++;
						}
						if (pos < statement.Length && statement[pos] == '.')
						{
							pos++;
							if (pos >= statement.Length || !char.IsNumber(statement[pos]))
							{
								throw new ArgumentException(
									string.Format(
									CultureInfo.InvariantCulture, "Number is expected.",
									statement.Substring(pos, Math.Min(20, statement.Length - pos))));
							}
							while (pos < statement.Length && char.IsNumber(statement[pos]))
							{
								pos++;
							}
						}
						return statement.Substring(start, pos - start);

					}
					// Keywords match as a case-insensitive prefix at pos, with no check on the
					// following character. IS NOT NULL must be written with single spaces.
					if (statement.IndexOf("IN", pos, StringComparison.OrdinalIgnoreCase) == pos)
					{
						pos += 2;
						return "IN";
					}
					else if (statement.IndexOf("IS NOT NULL", pos, StringComparison.OrdinalIgnoreCase) == pos)
					{
						pos += "IS NOT NULL".Length;
						return "IS NOT NULL";
					}
					else if (statement.IndexOf("AND", pos, StringComparison.OrdinalIgnoreCase) == pos)
					{
						pos += 3;
						return "AND";
					}
					else if (statement.IndexOf("<>", pos, StringComparison.OrdinalIgnoreCase) == pos)
					{
						pos += 2;
						return "<>";
					}
					else if (statement.IndexOf("''", pos, StringComparison.OrdinalIgnoreCase) == pos)
					{
						pos += 2;
						return "''";
					}
					else
					{
						// Anything else, such as a bare word, throws with up to 20 characters of
						// context taken from pos.
						throw new NotSupportedException(
							string.Format(
								CultureInfo.InvariantCulture, "Statement {0} is unknown. Try to enquote if it is a string",
								statement.Substring(pos, Math.Min(20, statement.Length - pos)))
						);
					}
			}

		}
	}
}
