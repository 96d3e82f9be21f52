// Stands in for SQL Server: splits T-SQL into tokens (strings, N'..' strings, [bracketed] and "quoted" identifiers,
// @parameters, comments) for the translator to PostgreSQL. Bracketed and quoted identifiers come out as lower-case
// PostgreSQL identifiers ("x"), N'..' as '..', comments are dropped.
using System.Collections.Generic;
using System.Text;

namespace SqlServerStandIn
{
	internal static class TSqlLexer
	{
		public static List<TSqlToken> Tokenize(string sql)
		{
			var tokens = new List<TSqlToken>();
			int i = 0, n = sql.Length;
			bool space = false;
			while (i < n)
			{
				char c = sql[i];
				if (char.IsWhiteSpace(c))
				{
					space = true;
					i++;
					continue;
				}
				if (c == '-' && i + 1 < n && sql[i + 1] == '-')
				{
					while (i < n && sql[i] != '\n')
						i++;
					space = true;
					continue;
				}
				if (c == '/' && i + 1 < n && sql[i + 1] == '*')
				{
					int depth = 0;
					// An unclosed block comment swallows the rest of the text, where SQL Server
					// rejects the batch for a missing end comment mark.
					do
					{
						if (sql[i] == '/' && i + 1 < n && sql[i + 1] == '*') { depth++; i += 2; }
						else if (sql[i] == '*' && i + 1 < n && sql[i + 1] == '/') { depth--; i += 2; }
						else i++;
					}
					while (i < n && depth > 0);
					space = true;
					continue;
				}

				int start = i;
				TSqlToken token;
				if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\''))
				{
					if (c != '\'')
						i++;
					int open = i++;
					while (i < n)
					{
						if (sql[i] == '\'')
						{
							if (i + 1 < n && sql[i + 1] == '\'') { i += 2; continue; }
							break;
						}
						i++;
					}
					// An unclosed string runs to the end of the text as one token, where SQL
					// Server fails with an unclosed quotation mark.
					i = System.Math.Min(i + 1, n);
					token = new TSqlToken(TSqlTokenKind.String, sql.Substring(open, i - open));
				}
				else if (c == '[')
				{
					var name = new StringBuilder();
					i++;
					while (i < n)
					{
						if (sql[i] == ']')
						{
							if (i + 1 < n && sql[i + 1] == ']') { name.Append(']'); i += 2; continue; }
							break;
						}
						name.Append(sql[i++]);
					}
					i = System.Math.Min(i + 1, n);
					token = Quoted(name.ToString());
				}
				else if (c == '"')
				{
					var name = new StringBuilder();
					i++;
					while (i < n)
					{
						if (sql[i] == '"')
						{
							if (i + 1 < n && sql[i + 1] == '"') { name.Append('"'); i += 2; continue; }
							break;
						}
						name.Append(sql[i++]);
					}
					i = System.Math.Min(i + 1, n);
					token = Quoted(name.ToString());
				}
				else if (c == '@')
				{
					i++;
					while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$'))
						i++;
					token = new TSqlToken(TSqlTokenKind.Parameter, sql.Substring(start, i - start));
				}
				else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
				{
					while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '.'
						|| ((sql[i] == '+' || sql[i] == '-') && (sql[i - 1] == 'e' || sql[i - 1] == 'E'))))
						i++;
					token = new TSqlToken(TSqlTokenKind.Number, sql.Substring(start, i - start));
				}
				else if (char.IsLetter(c) || c == '_' || c == '#')
				{
					while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '$' || sql[i] == '@'))
						i++;
					token = new TSqlToken(TSqlTokenKind.Word, sql.Substring(start, i - start));
				}
				else
				{
					string two = i + 1 < n ? sql.Substring(i, 2) : null;
					if (two == "<>" || two == "!=" || two == ">=" || two == "<=" || two == "!<" || two == "!>" || two == "::"
						|| two == "+=" || two == "-=" || two == "*=" || two == "/=" || two == "||")
					{
						i += 2;
						token = new TSqlToken(TSqlTokenKind.Symbol, two);
					}
					else
					{
						i++;
						token = new TSqlToken(TSqlTokenKind.Symbol, c.ToString());
					}
				}
				token.SpaceBefore = space;
				space = false;
				tokens.Add(token);
			}
			return tokens;
		}

		private static TSqlToken Quoted(string name)
		{
			// Lower-casing drops the identifier's case, which SQL Server keeps; only Name holds it
			// as written.
			return new TSqlToken(TSqlTokenKind.QuotedIdentifier, "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\"") { Name = name };
		}
	}
}
