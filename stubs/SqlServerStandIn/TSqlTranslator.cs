// Stands in for SQL Server: translates the T-SQL that the data layer writes into PostgreSQL at execute time.
// [x] and "x" become lower-case "x"; N'..' becomes '..'; the dbo. prefix and an empty schema part (into .t), table hints (WITH (NOLOCK), (NOLOCK),
// UPDLOCK, ROWLOCK, READPAST ...; a SELECT's UPDLOCK or XLOCK table is locked as SQL Server locks it: FOR UPDATE OF it), join hints (INNER MERGE JOIN), OPTION (...) and SET NOCOUNT/XACT_ABORT/ANSI_*/
// TRANSACTION ISOLATION LEVEL statements are dropped; TOP n / TOP (n) becomes LIMIT at the end of its SELECT;
// DATEADD/DATEDIFF/DATEPART/DATENAME get their date part quoted; CONVERT(type, x) and CAST(x AS type) get PostgreSQL
// types; COUNT(..) is an int as in SQL Server; CONTAINS/FREETEXT and CONTAINSTABLE/FREETEXTTABLE become a substring
// match (tsql_fulltext_match in 01-compat.sql); words that only PostgreSQL reserves (LIMIT, WINDOW ...) are quoted as
// column names, as is OFFSET where no count follows it, and a name with # after its first letter; ORDER BY items get SQL Server's NULL order (NULLS FIRST ascending,
// NULLS LAST descending); @@IDENTITY is lastval(). In CREATE TABLE and ALTER TABLE .. ADD / ALTER COLUMN the column types become
// PostgreSQL's (MapType) and ALTER COLUMN c type [NOT] NULL becomes ALTER COLUMN c TYPE type, ALTER COLUMN c SET/DROP NOT NULL;
// CLUSTERED / NONCLUSTERED and the ASC/DESC of a key's columns are dropped; IF [NOT] EXISTS (query) statement (the schema
// code's conditional DDL, without parameters) runs as DO $$ BEGIN IF [NOT] EXISTS (query) THEN statement; END IF; END $$; constraint and
// index names keep their case as written (ADD CONSTRAINT x, CREATE INDEX x) and are dropped without case (KeepNameCase). ISNULL, GETUTCDATE, LEN, CHARINDEX, string '+', bit = 0/1 and the
// OFFSET .. FETCH NEXT and ROW_NUMBER() OVER (ORDER BY (SELECT 1)) paging forms run as they are (PostgreSQL and
// 01-compat.sql accept them).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
	public static class TSqlTranslator
	{
		private const int CacheLimit = 10000;
		private static readonly ConcurrentDictionary<string, TranslatedSql> _cache = new ConcurrentDictionary<string, TranslatedSql>();

		private static readonly HashSet<string> _tableHints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"NOLOCK", "READUNCOMMITTED", "UPDLOCK", "ROWLOCK", "READPAST", "HOLDLOCK", "NOWAIT", "PAGLOCK", "TABLOCK",
			"TABLOCKX", "XLOCK", "READCOMMITTED", "READCOMMITTEDLOCK", "REPEATABLEREAD", "SERIALIZABLE", "SNAPSHOT",
			"FORCESEEK", "FORCESCAN", "NOEXPAND", "INDEX", "KEEPIDENTITY", "KEEPDEFAULTS", "IGNORE_CONSTRAINTS", "IGNORE_TRIGGERS"
		};

		private static readonly HashSet<string> _onOffOptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"NOCOUNT", "XACT_ABORT", "ANSI_NULLS", "ANSI_WARNINGS", "ANSI_PADDING", "ANSI_NULL_DFLT_ON", "QUOTED_IDENTIFIER",
			"ARITHABORT", "ARITHIGNORE", "CONCAT_NULL_YIELDS_NULL", "NUMERIC_ROUNDABORT", "IMPLICIT_TRANSACTIONS", "FMTONLY"
		};

		private static readonly HashSet<string> _valueOptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"DEADLOCK_PRIORITY", "LOCK_TIMEOUT", "DATEFIRST", "DATEFORMAT", "LANGUAGE"
		};

		// words that PostgreSQL reserves and T-SQL doesn't: as column names they are quoted ("limit")
		private static readonly HashSet<string> _postgresReserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"LIMIT", "WINDOW", "ANALYSE", "ANALYZE", "ARRAY", "ASYMMETRIC", "BOTH", "LATERAL", "LEADING", "PLACING", "RETURNING",
			"SYMMETRIC", "TRAILING", "VARIADIC", "VERBOSE", "FREEZE", "ILIKE", "NOTNULL", "SIMILAR", "TABLESAMPLE",
			"CONCURRENTLY", "OVERLAPS", "COLLATION", "LOCALTIME", "LOCALTIMESTAMP", "DO"
		};

		private static readonly HashSet<string> _datePartFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"DATEADD", "DATEDIFF", "DATEDIFF_BIG", "DATEPART", "DATENAME"
		};

		/// <summary>The statement in PostgreSQL; the parameters named in nullParameters (NULL values) become NULL literals.</summary>
		public static TranslatedSql Translate(string sql, ISet<string> nullParameters = null)
		{
			if (string.IsNullOrEmpty(sql))
				return new TranslatedSql(sql, new string[0]);
			if (nullParameters == null && _cache.TryGetValue(sql, out var cached))
				return cached;
			var tokens = TSqlLexer.Tokenize(sql);
			DropDboPrefix(tokens);
			DropSetOptions(tokens);
			DropHints(tokens);
			RewriteDdlColumnTypes(tokens);
			RewriteFullText(tokens);
			RewriteFunctions(tokens);
			QuoteReservedWords(tokens);
			AddNullsOrder(tokens);
			RewriteTop(tokens);
			KeepNameCase(tokens);
			RewriteIfExists(tokens);
			var likeParameters = RewriteLikePatterns(tokens);
			foreach (var t in tokens)
				if (nullParameters != null && t.Kind == TSqlTokenKind.Parameter && nullParameters.Contains(t.Text))
					t.Text = "NULL";
			var result = new TranslatedSql(Render(tokens), likeParameters);
			if (nullParameters != null)
				return result;
			if (_cache.Count > CacheLimit)
				_cache.Clear();
			_cache[sql] = result;
			return result;
		}

		/// <summary>T-SQL LIKE pattern to PostgreSQL's: [x] escapes of one character become \x, a backslash is escaped.</summary>
		public static string ConvertLikePattern(string pattern)
		{
			if (pattern == null || (pattern.IndexOf('[') < 0 && pattern.IndexOf('\\') < 0))
				return pattern;
			var sb = new StringBuilder(pattern.Length + 8);
			for (int i = 0; i < pattern.Length; i++)
			{
				char c = pattern[i];
				if (c == '[' && i + 2 < pattern.Length && pattern[i + 2] == ']')
				{
					char x = pattern[i + 1];
					if (x == '%' || x == '_' || x == '\\')
						sb.Append('\\');
					sb.Append(x);
					i += 2;
				}
				else if (c == '\\')
				{
					sb.Append("\\\\");
				}
				else
				{
					sb.Append(c);
				}
			}
			return sb.ToString();
		}

		private static string Render(List<TSqlToken> tokens)
		{
			var sb = new StringBuilder();
			foreach (var t in tokens)
			{
				if (sb.Length > 0 && t.SpaceBefore)
					sb.Append(' ');
				sb.Append(t.Text);
			}
			return sb.ToString();
		}

		private static void Remove(List<TSqlToken> tokens, int start, int count)
		{
			if (count <= 0)
				return;
			bool space = tokens[start].SpaceBefore;
			tokens.RemoveRange(start, count);
			if (start < tokens.Count && space)
				tokens[start].SpaceBefore = true;
		}

		private static TSqlToken Word(string text, bool space = true)
		{
			return new TSqlToken(TSqlTokenKind.Word, text, space);
		}

		private static TSqlToken Symbol(string text, bool space = true)
		{
			return new TSqlToken(TSqlTokenKind.Symbol, text, space);
		}

		private static int FindClose(List<TSqlToken> tokens, int open)
		{
			int depth = 0;
			for (int i = open; i < tokens.Count; i++)
			{
				if (tokens[i].IsSymbol("(")) depth++;
				else if (tokens[i].IsSymbol(")") && --depth == 0) return i;
			}
			return -1;
		}

		/// <summary>Argument ranges [start, end) of the call whose parentheses are at open and close.</summary>
		private static List<KeyValuePair<int, int>> SplitArguments(List<TSqlToken> tokens, int open, int close)
		{
			var args = new List<KeyValuePair<int, int>>();
			int depth = 0, start = open + 1;
			for (int i = open + 1; i < close; i++)
			{
				if (tokens[i].IsSymbol("(")) depth++;
				else if (tokens[i].IsSymbol(")")) depth--;
				else if (depth == 0 && tokens[i].IsSymbol(","))
				{
					args.Add(new KeyValuePair<int, int>(start, i));
					start = i + 1;
				}
			}
			if (close > open + 1)
				args.Add(new KeyValuePair<int, int>(start, close));
			return args;
		}

		private static bool IsCall(List<TSqlToken> tokens, int i, string name)
		{
			return tokens[i].IsWord(name) && i + 1 < tokens.Count && tokens[i + 1].IsSymbol("(")
				&& (i == 0 || !tokens[i - 1].IsSymbol("."));
		}

		private static void DropDboPrefix(List<TSqlToken> tokens)
		{
			for (int i = 0; i + 2 < tokens.Count; i++)
			{
				var t = tokens[i];
				if ((t.IsWord("dbo") || (t.Kind == TSqlTokenKind.QuotedIdentifier && t.Text == "\"dbo\""))
					&& tokens[i + 1].IsSymbol(".") && (i == 0 || !tokens[i - 1].IsSymbol(".")))
				{
					Remove(tokens, i, 2);
				}
				else if (t.IsSymbol(".") && i > 0 && tokens[i + 1].Kind != TSqlTokenKind.Symbol
					&& (tokens[i - 1].IsWord("INTO") || tokens[i - 1].IsWord("FROM") || tokens[i - 1].IsWord("UPDATE") || tokens[i - 1].IsWord("JOIN")))
				{
					// a name whose empty schema part SQL Server takes as the default (.table)
					Remove(tokens, i, 1);
					tokens[i].SpaceBefore = true;
				}
				else if ((t.IsWord("INFORMATION_SCHEMA") || (t.Kind == TSqlTokenKind.QuotedIdentifier && t.Text == "\"information_schema\""))
					&& tokens[i + 1].IsSymbol("."))
				{
					// SQL Server compares catalog names without case: the compat schema's views hold them as citext
					tokens[i] = new TSqlToken(TSqlTokenKind.Word, "tsql_information_schema", t.SpaceBefore);
				}
			}
		}

		private static void DropSetOptions(List<TSqlToken> tokens)
		{
			for (int i = 0; i + 1 < tokens.Count; i++)
			{
				if (!tokens[i].IsWord("SET") || tokens[i + 1].Kind != TSqlTokenKind.Word)
					continue;
				string option = tokens[i + 1].Text;
				int count = 0;
				if (_onOffOptions.Contains(option) || _valueOptions.Contains(option))
				{
					count = 3;
				}
				else if (option.Equals("TRANSACTION", StringComparison.OrdinalIgnoreCase)
					&& i + 3 < tokens.Count && tokens[i + 2].IsWord("ISOLATION") && tokens[i + 3].IsWord("LEVEL"))
				{
					count = 5;
					if (i + 5 < tokens.Count && (tokens[i + 4].IsWord("READ") || tokens[i + 4].IsWord("REPEATABLE")))
						count = 6;
				}
				if (count == 0)
					continue;
				count = Math.Min(count, tokens.Count - i);
				if (i + count < tokens.Count && tokens[i + count].IsSymbol(";"))
					count++;
				Remove(tokens, i, count);
				i--;
			}
			while (tokens.Count > 0 && tokens[0].IsSymbol(";"))
				tokens.RemoveAt(0);
		}

		private static bool IsHintList(List<TSqlToken> tokens, int open, int close)
		{
			if (close <= open + 1)
				return false;
			for (int i = open + 1; i < close; i++)
			{
				var t = tokens[i];
				if (t.IsSymbol(","))
					continue;
				if (t.Kind == TSqlTokenKind.Word && _tableHints.Contains(t.Text))
				{
					if (t.IsWord("INDEX") && i + 1 < close && tokens[i + 1].IsSymbol("("))
						i = FindClose(tokens, i + 1);
					else if (t.IsWord("INDEX") && i + 2 < close && tokens[i + 1].IsSymbol("="))
						i += 2;
					continue;
				}
				return false;
			}
			return true;
		}

		private static void DropHints(List<TSqlToken> tokens)
		{
			TSqlToken lockOf = null;
			for (int i = 0; i < tokens.Count; i++)
			{
				var t = tokens[i];
				int open = -1, start = i;
				if (t.IsWord("WITH") && i + 1 < tokens.Count && tokens[i + 1].IsSymbol("("))
				{
					open = i + 1;
				}
				else if (t.IsSymbol("(") && i > 0
					&& (tokens[i - 1].Kind == TSqlTokenKind.Word || tokens[i - 1].Kind == TSqlTokenKind.QuotedIdentifier))
				{
					open = i;
				}
				else if (t.IsWord("OPTION") && i + 1 < tokens.Count && tokens[i + 1].IsSymbol("(") && i > 0 && !tokens[i - 1].IsSymbol("."))
				{
					int end = FindClose(tokens, i + 1);
					if (end > 0)
					{
						Remove(tokens, i, end - i + 1);
						i--;
					}
					continue;
				}
				else if ((t.IsWord("MERGE") || t.IsWord("HASH") || t.IsWord("LOOP") || t.IsWord("REMOTE"))
					&& i > 0 && i + 1 < tokens.Count && tokens[i + 1].IsWord("JOIN")
					&& (tokens[i - 1].IsWord("INNER") || tokens[i - 1].IsWord("OUTER") || tokens[i - 1].IsWord("LEFT")
						|| tokens[i - 1].IsWord("RIGHT") || tokens[i - 1].IsWord("FULL")))
				{
					Remove(tokens, i, 1);
					i--;
					continue;
				}
				if (open < 0)
					continue;
				int close = FindClose(tokens, open);
				if (close > 0 && IsHintList(tokens, open, close))
				{
					// UPDLOCK / XLOCK on a SELECT's table: its rows are locked until the transaction ends (FOR UPDATE OF it)
					if (lockOf == null && start > 0 && tokens[0].IsWord("SELECT")
						&& tokens.Skip(open + 1).Take(close - open - 1).Any(h => h.IsWord("UPDLOCK") || h.IsWord("XLOCK")))
						lockOf = new TSqlToken(tokens[start - 1].Kind, tokens[start - 1].Text) { Name = tokens[start - 1].Name };
					Remove(tokens, start, close - start + 1);
					i--;
				}
			}
			if (lockOf != null)
			{
				int end = tokens.Count > 0 && tokens[tokens.Count - 1].IsSymbol(";") ? tokens.Count - 1 : tokens.Count;
				tokens.InsertRange(end, new[] { Word("FOR"), Word("UPDATE"), Word("OF"), lockOf });
			}
		}

		private static List<TSqlToken> Slice(List<TSqlToken> tokens, int start, int end)
		{
			var slice = tokens.GetRange(start, end - start).Select(t => new TSqlToken(t.Kind, t.Text, t.SpaceBefore)).ToList();
			if (slice.Count > 0)
				slice[0].SpaceBefore = true;
			return slice;
		}

		/// <summary>The searched text of a CONTAINS column list: (a, b) → concat_ws(' ', a, b), x.* → CAST(x AS text).</summary>
		private static List<TSqlToken> FullTextDocument(List<TSqlToken> column, string rowAlias)
		{
			var doc = new List<TSqlToken>();
			if (column.Count == 1 && column[0].IsSymbol("*"))
			{
				doc.AddRange(new[] { Word("CAST"), Symbol("(", false), Word(rowAlias, false), Word("AS"), Word("text"), Symbol(")", false) });
			}
			else if (column.Count == 3 && column[1].IsSymbol(".") && column[2].IsSymbol("*"))
			{
				doc.AddRange(new[] { Word("CAST"), Symbol("(", false), new TSqlToken(column[0].Kind, column[0].Text, false), Word("AS"), Word("text"), Symbol(")", false) });
			}
			else
			{
				doc.AddRange(new[] { Word("concat_ws"), Symbol("(", false), new TSqlToken(TSqlTokenKind.String, "' '", false), Symbol(",", false) });
				var inner = column;
				if (column.Count > 1 && column[0].IsSymbol("(") && FindClose(column, 0) == column.Count - 1)
					inner = column.GetRange(1, column.Count - 2);
				foreach (var t in inner)
				{
					if (rowAlias != null && (t.Kind == TSqlTokenKind.Word || t.Kind == TSqlTokenKind.QuotedIdentifier))
					{
						doc.Add(Word(rowAlias));
						doc.Add(Symbol(".", false));
						doc.Add(new TSqlToken(t.Kind, t.Text, false));
					}
					else
					{
						doc.Add(t);
					}
				}
				doc.Add(Symbol(")", false));
			}
			return doc;
		}

		private static void RewriteFullText(List<TSqlToken> tokens)
		{
			for (int i = 0; i < tokens.Count; i++)
			{
				bool table = IsCall(tokens, i, "CONTAINSTABLE") || IsCall(tokens, i, "FREETEXTTABLE");
				bool predicate = IsCall(tokens, i, "CONTAINS") || IsCall(tokens, i, "FREETEXT");
				if (!table && !predicate)
					continue;
				bool matchAll = tokens[i].IsWord("CONTAINSTABLE") || tokens[i].IsWord("CONTAINS");
				int close = FindClose(tokens, i + 1);
				if (close < 0)
					continue;
				var args = SplitArguments(tokens, i + 1, close);
				var replacement = new List<TSqlToken>();
				if (table && args.Count >= 3)
				{
					var tableName = Slice(tokens, args[0].Key, args[0].Value);
					var doc = FullTextDocument(Slice(tokens, args[1].Key, args[1].Value), "tsql_ft");
					replacement.AddRange(new[] { Symbol("("), Word("SELECT", false), Word("tsql_ft"), Symbol(".", false), Word("recid", false),
						Word("AS"), new TSqlToken(TSqlTokenKind.QuotedIdentifier, "\"key\""), Symbol(",", false), Word("1000"), Word("AS"), Word("rank"), Word("FROM") });
					replacement.AddRange(tableName);
					replacement.AddRange(new[] { Word("AS"), Word("tsql_ft"), Word("WHERE"), Word("tsql_fulltext_match"), Symbol("(", false) });
					replacement.AddRange(doc);
					replacement.Add(Symbol(",", false));
					replacement.AddRange(Slice(tokens, args[2].Key, args[2].Value));
					replacement.AddRange(new[] { Symbol(",", false), Word(matchAll ? "true" : "false"), Symbol(")", false), Symbol(")", false) });
				}
				else if (predicate && args.Count >= 2)
				{
					replacement.AddRange(new[] { Word("tsql_fulltext_match"), Symbol("(", false) });
					replacement.AddRange(FullTextDocument(Slice(tokens, args[0].Key, args[0].Value), null));
					replacement.Add(Symbol(",", false));
					replacement.AddRange(Slice(tokens, args[1].Key, args[1].Value));
					replacement.AddRange(new[] { Symbol(",", false), Word(matchAll ? "true" : "false"), Symbol(")", false) });
				}
				else
				{
					continue;
				}
				replacement[0].SpaceBefore = tokens[i].SpaceBefore;
				tokens.RemoveRange(i, close - i + 1);
				tokens.InsertRange(i, replacement);
				i += replacement.Count - 1;
			}
		}

		/// <summary>A T-SQL type name (with its length) as the PostgreSQL type of the tenant database.</summary>
		public static string MapType(string name, string size)
		{
			switch (name.ToLowerInvariant())
			{
				case "nvarchar":
				case "varchar":
				case "nchar":
				case "char":
				case "ntext":
				case "text":
				case "sysname":
				case "uniqueidentifier":
				case "xml":
				case "sql_variant":
					return "citext";
				case "bit":
					return "boolean";
				case "datetime":
				case "datetime2":
				case "smalldatetime":
					return "timestamp";
				case "datetimeoffset":
					return "timestamptz";
				case "money":
				case "smallmoney":
					return "numeric(19,4)";
				case "tinyint":
					return "tinyint";
				case "float":
					return "double precision";
				case "varbinary":
				case "binary":
				case "image":
				case "rowversion":
					return "bytea";
				case "decimal":
				case "numeric":
					return name + (size ?? "");
				default:
					return name;
			}
		}

		/// <summary>Replaces the type tokens [start, end) by the mapped PostgreSQL type.</summary>
		private static void ReplaceType(List<TSqlToken> tokens, int start, int end)
		{
			if (end <= start || tokens[start].Kind != TSqlTokenKind.Word)
				return;
			string size = end > start + 1 ? string.Concat(tokens.GetRange(start + 1, end - start - 1).Select(t => t.Text)) : null;
			var type = Word(MapType(tokens[start].Text, size));
			tokens.RemoveRange(start, end - start);
			tokens.Insert(start, type);
		}

		private static readonly HashSet<string> _tableConstraintWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK", "INDEX"
		};

		/// <summary>The column types of CREATE TABLE t (c type ..., ...), ALTER TABLE t ADD c type ..., ... and
		/// ALTER TABLE t ALTER COLUMN c type [NOT] NULL as PostgreSQL's.</summary>
		private static void RewriteDdlColumnTypes(List<TSqlToken> tokens)
		{
			for (int i = 1; i < tokens.Count; i++)
			{
				// PRIMARY KEY / UNIQUE [NON]CLUSTERED (c ASC, ..) and CREATE .. [NON]CLUSTERED INDEX: PostgreSQL has neither
				if ((tokens[i].IsWord("CLUSTERED") || tokens[i].IsWord("NONCLUSTERED"))
					&& (tokens[i - 1].IsWord("KEY") || tokens[i - 1].IsWord("UNIQUE") || tokens[i - 1].IsWord("CREATE")))
				{
					Remove(tokens, i, 1);
					if (tokens[i - 1].IsWord("KEY") || tokens[i - 1].IsWord("UNIQUE") && !(i < tokens.Count && tokens[i].IsWord("INDEX")))
					{
						int keyClose = i < tokens.Count && tokens[i].IsSymbol("(") ? FindClose(tokens, i) : -1;
						for (int k = keyClose - 1; k > i; k--)
						{
							if (tokens[k].IsWord("ASC") || tokens[k].IsWord("DESC"))
								tokens.RemoveAt(k);
						}
					}
					i--;
					continue;
				}
				if (!tokens[i].IsWord("TABLE"))
					continue;
				if (tokens[i - 1].IsWord("CREATE"))
				{
					int open = i + 1;
					while (open < tokens.Count && !tokens[open].IsSymbol("(") && !tokens[open].IsSymbol(";"))
						open++;
					int close = open < tokens.Count && tokens[open].IsSymbol("(") ? FindClose(tokens, open) : -1;
					if (close < 0)
						continue;
					var columns = SplitArguments(tokens, open, close);
					for (int c = columns.Count - 1; c >= 0; c--)
						ReplaceColumnType(tokens, columns[c].Key, columns[c].Value);
				}
				else if (tokens[i - 1].IsWord("ALTER"))
				{
					int j = i + 1;
					while (j < tokens.Count && !tokens[j].IsWord("ADD") && !tokens[j].IsWord("ALTER") && !tokens[j].IsSymbol(";"))
						j++;
					if (j >= tokens.Count || tokens[j].IsSymbol(";"))
						continue;
					int end = j + 1;
					while (end < tokens.Count && !tokens[end].IsSymbol(";"))
						end++;
					if (tokens[j].IsWord("ADD"))
					{
						var columns = SplitArguments(tokens, j, end);
						for (int c = columns.Count - 1; c >= 0; c--)
							ReplaceColumnType(tokens, columns[c].Key, columns[c].Value);
					}
					else if (j + 3 < end && tokens[j + 1].IsWord("COLUMN"))
					{
						var column = tokens[j + 2];
						bool? nullable = tokens[end - 1].IsWord("NULL") ? !tokens[end - 2].IsWord("NOT") : (bool?)null;
						int typeEnd = nullable == null ? end : nullable.Value ? end - 1 : end - 2;
						var change = new List<TSqlToken> { Word("TYPE") };
						change.AddRange(Slice(tokens, j + 3, typeEnd));
						ReplaceType(change, 1, change.Count);
						if (nullable != null)
						{
							change.AddRange(new[] { Symbol(",", false), Word("ALTER"), Word("COLUMN"), new TSqlToken(column.Kind, column.Text),
								Word(nullable.Value ? "DROP" : "SET"), Word("NOT"), Word("NULL") });
						}
						tokens.RemoveRange(j + 3, end - (j + 3));
						tokens.InsertRange(j + 3, change);
					}
				}
			}
		}

		/// <summary>Replaces the type of the column definition [start, end) (name type[(size)] ...).</summary>
		private static void ReplaceColumnType(List<TSqlToken> tokens, int start, int end)
		{
			if (end - start < 2 || _tableConstraintWords.Contains(tokens[start].Text) || tokens[start + 1].Kind != TSqlTokenKind.Word)
				return;
			int typeEnd = start + 2;
			if (typeEnd < end && tokens[typeEnd].IsSymbol("("))
				typeEnd = FindClose(tokens, typeEnd) + 1;
			ReplaceType(tokens, start + 1, typeEnd);
		}

		/// <summary>
		/// SQL Server keeps the case of a constraint's or index's name and finds it without case: ADD CONSTRAINT name and
		/// CREATE [UNIQUE] INDEX name get the name quoted as written; ALTER TABLE t DROP CONSTRAINT name and DROP INDEX name ON t
		/// drop the table's one whose name equals it without case (the one written so first, as a name made unquoted before is
		/// lower case).
		/// </summary>
		private static void KeepNameCase(List<TSqlToken> tokens)
		{
			for (int i = 1; i + 1 < tokens.Count; i++)
			{
				var name = tokens[i + 1];
				if (name.Kind != TSqlTokenKind.Word && name.Kind != TSqlTokenKind.QuotedIdentifier)
					continue;
				string written = name.Name ?? name.Text.Trim('"');
				if ((tokens[i].IsWord("CONSTRAINT") && tokens[i - 1].IsWord("ADD"))
					|| (tokens[i].IsWord("INDEX") && (tokens[i - 1].IsWord("CREATE") || tokens[i - 1].IsWord("UNIQUE")) && !name.IsWord("ON")))
				{
					// an index name is its table's own in SQL Server, the schema's in PostgreSQL: the index is stored as name$table (sys.indexes reads name)
					int t = i + 3;
					while (t + 2 < tokens.Count && tokens[t + 1].IsSymbol("."))
						t += 2;
					if (tokens[i].IsWord("INDEX") && t < tokens.Count && tokens[i + 2].IsWord("ON"))
						written += "$" + (tokens[t].Name ?? tokens[t].Text.Trim('"'));
					tokens[i + 1] = new TSqlToken(TSqlTokenKind.QuotedIdentifier, "\"" + written.Replace("\"", "\"\"") + "\"", name.SpaceBefore);
					continue;
				}
				int start, end, tableStart, tableEnd;
				string drop;
				if (tokens[i].IsWord("CONSTRAINT") && tokens[i - 1].IsWord("DROP"))
				{
					start = i - 2;
					while (start > 0 && !tokens[start].IsWord("TABLE"))
						start--;
					if (start < 1 || !tokens[start - 1].IsWord("ALTER"))
						continue;
					tableStart = start + 1;
					tableEnd = i - 1;
					start--;
					end = i + 2;
					drop = "PERFORM tsql_alter_table(format('ALTER TABLE %s DROP CONSTRAINT %I', '{0}', coalesce((SELECT conname FROM pg_constraint"
						+ " WHERE conrelid = to_regclass('{0}') AND lower(conname) = lower('{1}') ORDER BY conname = '{1}' DESC LIMIT 1), '{1}')))";
				}
				else if (tokens[i].IsWord("INDEX") && tokens[i - 1].IsWord("DROP") && i + 3 < tokens.Count && tokens[i + 2].IsWord("ON"))
				{
					start = i - 1;
					tableStart = i + 3;
					tableEnd = tableStart + 1;
					while (tableEnd + 1 < tokens.Count && tokens[tableEnd].IsSymbol("."))
						tableEnd += 2;
					end = tableEnd;
					drop = "EXECUTE format('DROP INDEX %I', coalesce((SELECT i.relname FROM pg_index x JOIN pg_class i ON i.oid = x.indexrelid"
						+ " WHERE x.indrelid = to_regclass('{0}') AND lower(split_part(i.relname, '$', 1)) = lower('{1}') ORDER BY split_part(i.relname, '$', 1) = '{1}' DESC LIMIT 1), '{1}'))";
				}
				else
				{
					continue;
				}
				string table = Render(tokens.GetRange(tableStart, tableEnd - tableStart)).Trim().Replace("'", "''");
				var block = Word("DO $tsqlname$ BEGIN " + string.Format(drop, table, written.Replace("'", "''")) + "; END $tsqlname$", tokens[start].SpaceBefore);
				tokens.RemoveRange(start, end - start);
				tokens.Insert(start, block);
				i = start;
			}
		}

		/// <summary>IF [NOT] EXISTS (query) statement, a whole statement without parameters, as a DO block.</summary>
		private static void RewriteIfExists(List<TSqlToken> tokens)
		{
			for (int i = 0; i < tokens.Count; i++)
			{
				if (!tokens[i].IsWord("IF") || (i > 0 && !tokens[i - 1].IsSymbol(";")))
					continue;
				int exists = i + 1 < tokens.Count && tokens[i + 1].IsWord("NOT") ? i + 2 : i + 1;
				if (exists + 1 >= tokens.Count || !tokens[exists].IsWord("EXISTS") || !tokens[exists + 1].IsSymbol("("))
					continue;
				int close = FindClose(tokens, exists + 1);
				int end = close + 1;
				while (end < tokens.Count && !tokens[end].IsSymbol(";"))
					end++;
				if (close < 0 || close + 1 >= end || tokens.Skip(i).Take(end - i).Any(t => t.Kind == TSqlTokenKind.Parameter))
					continue;
				bool space = tokens[i].SpaceBefore;
				tokens[i].SpaceBefore = true;
				tokens.InsertRange(end, new[] { Symbol(";", false), Word("END"), Word("IF"), Symbol(";", false), Word("END"), Word("$$") });
				tokens.Insert(close + 1, Word("THEN"));
				tokens.InsertRange(i, new[] { Word("DO", space), Word("$$"), Word("BEGIN") });
				i = end + 9;
			}
		}

		private static void RewriteFunctions(List<TSqlToken> tokens)
		{
			for (int i = 0; i < tokens.Count; i++)
			{
				var t = tokens[i];
				// @@IDENTITY: the last identity value this session made
				if ((t.Kind == TSqlTokenKind.Parameter && string.Equals(t.Text, "@@IDENTITY", StringComparison.OrdinalIgnoreCase))
					|| (t.Kind == TSqlTokenKind.QuotedIdentifier && t.Text == "\"@@identity\""))
					tokens[i] = new TSqlToken(TSqlTokenKind.Word, "lastval()", t.SpaceBefore);
				if (t.Kind != TSqlTokenKind.Word || i + 1 >= tokens.Count || !tokens[i + 1].IsSymbol("(") || (i > 0 && tokens[i - 1].IsSymbol(".")))
					continue;
				int close = FindClose(tokens, i + 1);
				if (close < 0)
					continue;
				if (_datePartFunctions.Contains(t.Text))
				{
					if (t.IsWord("DATEDIFF_BIG"))
						t.Text = "datediff";
					if (tokens[i + 2].Kind == TSqlTokenKind.Word && i + 3 < close && tokens[i + 3].IsSymbol(","))
						tokens[i + 2] = new TSqlToken(TSqlTokenKind.String, "'" + tokens[i + 2].Text.ToLowerInvariant() + "'", tokens[i + 2].SpaceBefore);
				}
				else if (t.IsWord("CONVERT") || t.IsWord("TRY_CONVERT"))
				{
					var args = SplitArguments(tokens, i + 1, close);
					if (args.Count < 2)
						continue;
					var type = Slice(tokens, args[0].Key, args[0].Value);
					var value = Slice(tokens, args[1].Key, args[1].Value);
					var cast = new List<TSqlToken> { Word("CAST", t.SpaceBefore), Symbol("(", false) };
					cast.AddRange(value);
					cast.Add(Word("AS"));
					int typeStart = cast.Count;
					cast.AddRange(type);
					ReplaceType(cast, typeStart, cast.Count);
					cast.Add(Symbol(")", false));
					tokens.RemoveRange(i, close - i + 1);
					tokens.InsertRange(i, cast);
				}
				else if (t.IsWord("CAST") || t.IsWord("TRY_CAST"))
				{
					t.Text = "CAST";
					int depth = 0, asIndex = -1;
					for (int j = i + 2; j < close; j++)
					{
						if (tokens[j].IsSymbol("(")) depth++;
						else if (tokens[j].IsSymbol(")")) depth--;
						else if (depth == 0 && tokens[j].IsWord("AS")) asIndex = j;
					}
					if (asIndex > 0)
						ReplaceType(tokens, asIndex + 1, close);
				}
				else if (t.IsWord("COUNT_BIG"))
				{
					t.Text = "count";
				}
				else if (t.IsWord("COUNT") && !(close + 1 < tokens.Count && tokens[close + 1].IsWord("OVER")))
				{
					tokens.Insert(close + 1, Word("AS"));
					tokens.Insert(close + 2, Word("integer"));
					tokens.Insert(close + 3, Symbol(")", false));
					tokens.Insert(i, Word("CAST", t.SpaceBefore));
					tokens.Insert(i + 1, Symbol("(", false));
					t.SpaceBefore = false;
					i += 2;
				}
			}
		}

		private static void QuoteReservedWords(List<TSqlToken> tokens)
		{
			for (int i = 0; i < tokens.Count; i++)
			{
				var t = tokens[i];
				// OFFSET is the paging keyword when a count follows it (OFFSET 10 / @p / (expr) ROWS), else a column name
				bool offsetColumn = t.IsWord("OFFSET") && !(i + 1 < tokens.Count && (tokens[i + 1].Kind == TSqlTokenKind.Number
					|| tokens[i + 1].Kind == TSqlTokenKind.Parameter || tokens[i + 1].IsSymbol("(")));
				// a name with # after its first letter (T-SQL's regular identifiers allow it, such as a table named by its table ref) is quoted
				if (t.Kind == TSqlTokenKind.Word && (_postgresReserved.Contains(t.Text) || offsetColumn || t.Text.IndexOf('#') > 0))
				{
					t.Kind = TSqlTokenKind.QuotedIdentifier;
					t.Text = "\"" + t.Text.ToLowerInvariant() + "\"";
				}
				// a column alias written as a string (AS 'name') is a quoted identifier in PostgreSQL
				else if (t.Kind == TSqlTokenKind.String && i > 0 && tokens[i - 1].IsWord("AS") && t.Text.Length > 2 && t.Text.IndexOf('"') < 0)
				{
					t.Kind = TSqlTokenKind.QuotedIdentifier;
					t.Text = "\"" + t.Text.Substring(1, t.Text.Length - 2).ToLowerInvariant() + "\"";
				}
			}
		}

		/// <summary>
		/// SQL Server sorts NULLs first ascending and last descending, PostgreSQL the other way round: each ORDER BY item
		/// (also in OVER (...) and aggregates) without NULLS FIRST/LAST gets SQL Server's order.
		/// </summary>
		private static void AddNullsOrder(List<TSqlToken> tokens)
		{
			for (int i = tokens.Count - 2; i >= 0; i--)
			{
				if (!tokens[i].IsWord("ORDER") || !tokens[i + 1].IsWord("BY"))
					continue;
				var itemEnds = new List<int>();
				int depth = 0, j = i + 2;
				for (; j < tokens.Count; j++)
				{
					var t = tokens[j];
					if (t.IsSymbol("(")) depth++;
					else if (t.IsSymbol(")")) { if (depth-- == 0) break; }
					else if (depth == 0 && t.IsSymbol(",")) itemEnds.Add(j);
					else if (depth == 0 && (t.IsSymbol(";") || t.IsWord("OFFSET") || t.IsWord("FETCH") || t.IsWord("LIMIT") || t.IsWord("FOR")
						|| t.IsWord("UNION") || t.IsWord("EXCEPT") || t.IsWord("INTERSECT") || t.IsWord("ROWS") || t.IsWord("RANGE")
						|| t.IsWord("OPTION") || t.IsWord("SELECT") || t.IsWord("INSERT") || t.IsWord("UPDATE") || t.IsWord("DELETE")))
						break;
				}
				itemEnds.Add(j);
				for (int k = itemEnds.Count - 1; k >= 0; k--)
				{
					int end = itemEnds[k], start = k == 0 ? i + 2 : itemEnds[k - 1] + 1;
					if (end <= start || (end - start >= 2 && tokens[end - 2].IsWord("NULLS")))
						continue;
					tokens.InsertRange(end, new[] { Word("NULLS"), Word(tokens[end - 1].IsWord("DESC") ? "LAST" : "FIRST") });
				}
			}
		}

		private static void RewriteTop(List<TSqlToken> tokens)
		{
			for (int i = tokens.Count - 1; i > 0; i--)
			{
				if (!tokens[i].IsWord("TOP"))
					continue;
				int select = i - 1;
				if (tokens[select].IsWord("DISTINCT") || tokens[select].IsWord("ALL"))
					select--;
				if (select < 0 || !tokens[select].IsWord("SELECT"))
					continue;

				// the count: TOP n, TOP @p, TOP (expr); PERCENT and WITH TIES are dropped
				List<TSqlToken> count;
				int after;
				if (i + 1 < tokens.Count && tokens[i + 1].IsSymbol("("))
				{
					int close = FindClose(tokens, i + 1);
					if (close < 0)
						continue;
					count = Slice(tokens, i + 1, close + 1);
					after = close + 1;
				}
				else if (i + 1 < tokens.Count)
				{
					count = Slice(tokens, i + 1, i + 2);
					after = i + 2;
				}
				else
				{
					continue;
				}
				bool percent = false;
				if (after < tokens.Count && tokens[after].IsWord("PERCENT"))
				{
					percent = true;
					after++;
				}
				if (after + 1 < tokens.Count && tokens[after].IsWord("WITH") && tokens[after + 1].IsWord("TIES"))
					after += 2;
				Remove(tokens, i, after - i);
				if (percent)
					continue;

				// the end of this SELECT: a closing parenthesis, ';', UNION/EXCEPT/INTERSECT at its depth, or the end
				int depth = 0, end = tokens.Count;
				bool union = false;
				for (int j = i; j < tokens.Count; j++)
				{
					var t = tokens[j];
					if (t.IsSymbol("(")) depth++;
					else if (t.IsSymbol(")"))
					{
						if (depth == 0) { end = j; break; }
						depth--;
					}
					else if (depth == 0 && t.IsSymbol(";")) { end = j; break; }
					else if (depth == 0 && (t.IsWord("UNION") || t.IsWord("EXCEPT") || t.IsWord("INTERSECT"))) { end = j; union = true; break; }
				}
				var limit = new List<TSqlToken> { Word("LIMIT") };
				count[0].SpaceBefore = true;
				limit.AddRange(count);
				if (union)
					limit.Add(Symbol(")", false));
				tokens.InsertRange(end, limit);
				if (union)
				{
					tokens.Insert(select, Symbol("(", tokens[select].SpaceBefore));
					tokens[select + 1].SpaceBefore = false;
				}
			}
		}

		private static List<string> RewriteLikePatterns(List<TSqlToken> tokens)
		{
			var parameters = new List<string>();
			for (int i = 0; i + 1 < tokens.Count; i++)
			{
				if (!tokens[i].IsWord("LIKE"))
					continue;
				if (i + 3 < tokens.Count && tokens[i + 2].IsWord("ESCAPE"))
					continue;
				var pattern = tokens[i + 1];
				if (pattern.Kind == TSqlTokenKind.Parameter)
				{
					parameters.Add(pattern.Text);
				}
				else if (pattern.Kind == TSqlTokenKind.String && pattern.Text.Length >= 2)
				{
					string inner = pattern.Text.Substring(1, pattern.Text.Length - 2);
					pattern.Text = "'" + ConvertLikePattern(inner) + "'";
				}
			}
			return parameters;
		}
	}
}
