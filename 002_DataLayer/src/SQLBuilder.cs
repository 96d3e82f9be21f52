/*
 * Turns query-syntax fragments (SQLText token lists and QuerySyntax.Field objects) into one SQL
 * string. The Add* methods append tokens to a shared result list. Along the way they bracket
 * "table.column" fields, add "AS" aliases, and swap parameter values for named "@p" parameters.
 * Subqueries write into the same builder, so they share its parameter numbering and unique-name
 * set. CollectFunctionAliases must run before AddAlias, AddOrderByAlias or AddGroupByExpression,
 * or those methods find no function aliases to use. ToString renders the tokens with spacing rules
 * and replaces each unique-placeholder token with a "U_n" name that avoids every name registered
 * through AvoidUnique.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq.Expressions;
using MetaDataDefinition.Revisions.R1;

namespace DataLayer
{
    /// <summary>
    /// Accepts SQLText objects and builds queryable results
    /// </summary>
    public class SQLBuilder
    {
        private string _parameterPrefix = String.Empty;

        /// <summary>
        /// Finds a whole-word DESC, so AddOrderByAlias can carry the sort direction over when it
        /// swaps a field for its alias.
        /// </summary>
        static readonly Regex _rexSortOrder = new Regex(@"\b(?<sortOrder>DESC)\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// Requires the parenthesis straight after the name, so "COUNT(" matches and "COUNT (" does
        /// not.
        /// </summary>
        static readonly Regex _rexAggregationFunction = new Regex(@"(COUNT|SUM|MIN|MAX|AVG)\(", RegexOptions.IgnoreCase);
        static readonly Regex _rexHasWildcard = new Regex(@"\*", RegexOptions.IgnoreCase);

        /// <summary>
        /// Matches AS at the start of a token or right after a closing parenthesis. "COUNT(E0.x) AS
        /// F1" and a lone "AS F1" token match; "E0.x AS y" does not.
        /// </summary>
        static readonly Regex _rexFunctionAlias = new Regex(@"(^|\))\s*AS\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Any word of three or more characters followed by "(" counts as a function call, so
        /// "MAX(" matches and "IN(" does not.
        /// </summary>
        static readonly Regex _rexFunction = new Regex(@"\b\w{3,}\(");
        static readonly Regex _rexAlias = new Regex(@"\b\s*AS\s+(?<alias>\w+)\b", RegexOptions.IgnoreCase);
        static readonly Regex _rexWhereAlias = new Regex(@"\b(?<alias>E\d+)\b");

        /// <summary>
        /// Lazy ".*?" takes the first "table.column" or "*" inside the call. For example
        /// "COUNT(E0.question_id) AS F1" gives field E0.question_id and alias F1.
        /// </summary>
        static readonly Regex _rexFunctionFieldAndAlias =
            new Regex(@"\w{3,}\(.*?(?<field>\w+\.\w+|\*).*\)\s*AS\s+(?<alias>\w+)",
                    RegexOptions.Compiled);

        /// <summary>
        /// Cheap test for ") AS " that gates the longer pattern in CollectFunctionAliases.
        /// </summary>
        static readonly Regex _rexFunctionFieldAndAlias_precheck =
            new Regex(@"\)\s*AS\s+",
                    RegexOptions.Compiled);

        /// <summary>
        /// Same capture as the aliased function pattern, but the alias group may be missing;
        /// TryGetFieldAndAlias uses it for fragments of more than two tokens.
        /// </summary>
        static readonly Regex _rexFunctionFieldAndOptionalAlias =
            new Regex(@"\w{3,}\(.*?(?<field>\w+\.\w+|\*).*\)(\s*AS\s+(?<alias>\w+))?");

        /// <summary>
        /// A "word.word" reference such as E0.name; every field detection and bracketing step in
        /// this class uses it.
        /// </summary>
        static readonly Regex _rexField = new Regex(@"(?<field>\w+\.\w+)");

        /// <summary>
        /// Also treats a bare "*" as a field, so ORDER BY fragments can be bracketed or
        /// alias-mapped.
        /// </summary>
        static readonly Regex _rexFieldOrWildcard = new Regex(@"(?<field>\w+\.\w+|\*)");

        static readonly Regex _rexRank = new Regex(@"(?<rank>\bRank\b)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Output tokens in append order; only ToString reads them back as text.
        /// </summary>
        SQLText _result;
        /// <summary>
        /// Case-insensitive set of names a generated "U_n" must not take. ToString also adds each
        /// name it picks.
        /// </summary>
        HashSet<string> _uniqueAvoid;

        /// <summary>
        /// Maps an inner field such as E0.question_id to the alias of the function that wraps it.
        /// It is created lazily through FunctionAlias, and the first alias recorded for a field
        /// wins.
        /// </summary>
        Dictionary<string, string> _functionAlias;

        // maps a parameter value to its SQL parameter
        Dictionary<object, SQLParameter> _sqlParameterDictionary;

        /// <summary>
        /// Constructor
        /// </summary>
        public SQLBuilder()
        {
            _result = new SQLText();
            // Keys use the value's own equality, so repeated equal values share one parameter: two
            // tokens carrying the boxed int 5 both render as the same "@p" name.
            _sqlParameterDictionary = new Dictionary<object, SQLParameter>();
            _uniqueAvoid = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        internal Dictionary<string, string> FunctionAlias
        {
            get
            {
                if (_functionAlias == null)
                {
                    _functionAlias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }

                return _functionAlias;
            }
        }

        internal IEnumerable<SQLParameter> Parameters
        {
            get { return _sqlParameterDictionary.Values; }
        }

        internal void SetParameterPrefix(string prefix)
        {
            _parameterPrefix = prefix;
        }

        internal void AvoidUnique(string alias)
        {
            if (_uniqueAvoid.Contains(alias)) return;
            _uniqueAvoid.Add(alias);
        }

        /// <summary>
        /// Adds all function-with-alias fields to a list
        /// </summary>
        /// <param name="fields"></param>
        internal void CollectFunctionAliases(IEnumerable<QuerySyntax.Field> fields)
        {
            // first collect all functions 
            foreach (QuerySyntax.Field func in fields
                .Where(f => f.SQL.Any(t => t.IsText && _rexFunctionAlias.IsMatch(t.Text))))
            {
                // The Where filter picks fields with any token that ends a function or starts with
                // AS; the checks below then require the full "func(... field ...) AS alias" shape
                // across the field's whole text.
                var txt = func.SQL.ToString();
                var m = _rexFunctionFieldAndAlias_precheck.Match(txt);
                if (m.Success) // must contain " AS [something]"
                {
                    m = _rexFunctionFieldAndAlias.Match(txt);
                    if (m.Success)
                    {
                        // FunctionAlias dictionary maps field name E0.question_id to F1 e.g.
                        var field = m.Groups["field"].Value;
                        // A field already mapped keeps its first alias; later functions over the
                        // same field are ignored.
                        if (!FunctionAlias.ContainsKey(field))
                        {
                            FunctionAlias.Add(field, m.Groups["alias"].Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Goes through AddToken, so parameters and subqueries inside the fragment are expanded
        /// rather than copied.
        /// </summary>
        internal void AddText(SQLText text)
        {
            foreach (SQLToken token in text)
            {
                AddToken(token);
            }
        }

        /// <summary>
        /// Splits an SQLText string with a field and alias back into the two parts
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="field"></param>
        /// <param name="alias"></param>
        /// <returns></returns>
        internal static bool TryGetFieldAndAlias(SQLText sql, out SQLToken field, out SQLToken alias)
        {
            // Fragments of one or two tokens are treated as a plain field with an optional alias:
            // ["E0.name", "AS N"] gives field E0.name and alias N, while ["E0.name"] gives alias
            // "[E0.name]". Longer fragments are matched as a function call. "MAX(E0.score) AS F2"
            // gives field E0.score and alias F2, so only the inner column comes back, never the
            // function.
            field = alias = null;

            if (sql.Count <= 2)
            {
                field = sql[0];
                if (field.IsText && _rexField.IsMatch(field.Text))
                {
                    // The alias is searched across the whole fragment text, not just the second
                    // token.
                    var m = _rexAlias.Match(sql.ToString());
                    alias = (m.Success && m.Groups["alias"].Success)
                        ? new SQLToken() { Text = m.Groups["alias"].Value } // has alias of form AS xyz - use alias (without the "AS")
                        : new SQLToken() { Text = "[" + field.Text + "]" }; // use as is with space delimiters and brackets
                    return true;
                }
                else
                {
                    return false;
                }
            }

            Match match = _rexFunctionFieldAndOptionalAlias.Match(sql.ToString());
            // No field inside a function-shaped fragment means false, and callers then emit the
            // fragment unchanged.
            if (match.Groups["field"].Success)
            {
                field = new SQLToken() { Text = match.Groups["field"].Value };
                alias = (!match.Groups["alias"].Success)
                    ? new SQLToken() { Text = "[" + field.Text + "]" } // use as is with space delimiters and brackets
                    : new SQLToken() { Text = match.Groups["alias"].Value };// has alias of form AS xyz - use alias (without the "AS")

                return true;
            }
            return false;
        }

        internal static bool IsAggregationFunction(SQLText sqlText)
        {
            return sqlText.Any(t => t.IsText && _rexAggregationFunction.IsMatch(t.Text));
        }

        internal static bool IsWildcardField(SQLText sqlText)
        {
            return sqlText.Any(t => t.IsText && _rexHasWildcard.IsMatch(t.Text));
        }

        internal static bool IsFunctionWithAlias(SQLText sqlText)
        {
            return _rexFunctionFieldAndAlias.IsMatch(sqlText.ToString());
        }

        internal static bool IsTypeSelectorWhere(SQLText sqlText, string typeSeletorField)
        {
            return sqlText.Any(t => t.IsText && t.Text.IndexOf(typeSeletorField, StringComparison.OrdinalIgnoreCase) > -1);
        }

        /// <summary>
        /// Returns the first "table.column" found in any text token, or null when none exists.
        /// </summary>
        internal static string GetField(SQLText sqlText)
        {
            return sqlText
                .Where(t => t.IsText && _rexField.IsMatch(t.Text))
                .Select(t => _rexField.Match(t.Text).Groups["field"].Value)
                .FirstOrDefault();
        }

        internal static IEnumerable<string> GetFields(SQLText sqlText)
        {
            return sqlText
                .Where(t => t.IsText && _rexField.IsMatch(t.Text))
                .Select(t => _rexField.Match(t.Text).Groups["field"].Value);
        }

        /// <summary>
        /// Reads the alias from the first token that looks like a function alias; that token
        /// without "AS word" yields an empty string rather than null.
        /// </summary>
        internal static string GetAlias(SQLText sqlText)
        {
            return sqlText
                .Where(t => t.IsText && _rexFunctionAlias.IsMatch(t.Text))
                .Select(t => _rexAlias.Match(t.Text).Groups["alias"].Value)
                .FirstOrDefault();
        }


        /// <summary>
        /// Adds a fragment with brackets around each field that it finds
        /// </summary>
        /// <param name="sqlText">syntax fragment</param>
        internal void AddWithQuotedField(SQLText sqlText)
        {
            foreach (var token in sqlText)
            {
                if (token.IsText && _rexField.IsMatch(token.Text))
                {
                    // Brackets every field in the token, so "E0.a = E1.b" becomes "[E0.a] =
                    // [E1.b]".
                    AddString(_rexField.Replace(token.Text, m => "[" + m.Groups["field"].Value + "]"));
                }
                else
                {
                    AddToken(token);
                }
            }
        }

        internal void AddQuotedField(SQLText sqlText)
        {
            AddWithQuotedField(sqlText);
        }

        /// <summary>
        /// Adds the field's fragment and aliases it
        /// </summary>
        /// <param name="f"></param>
        internal void AddFieldAndAlias(QuerySyntax.Field f)
        {
            AddFieldAndAlias(f.SQL);
        }

        /// <summary>
        /// Adds a fragment as it is, and aliases it
        /// </summary>
        /// <param name="sql">syntax fragment</param>
        internal void AddFieldAndAlias(SQLText sql)
        {
            // Emits "field AS alias". For a function fragment only the inner column survives, so
            // "MAX(E0.s) AS F2" becomes "E0.s AS F2".
            SQLToken field, alias;
            if (TryGetFieldAndAlias(sql, out field, out alias))
            {
                AddToken(field);
                AddString("AS ");
                AddToken(alias);
            }
            else
            {
                AddText(sql);
            }
        }

        internal void AddSubstitutedFieldAndAlias(SQLText sql, string substitutedName)
        {
            SQLToken field, alias;
            if (TryGetFieldAndAlias(sql, out field, out alias))
            {
                // Produces "ISNULL(field,substitutedName) AS alias". The substitute goes in
                // verbatim, so it must already be valid SQL.
                AddString("ISNULL(");
                AddToken(field);
                AddString(",");
                AddString(substitutedName);
                AddString(") AS ");
                AddToken(alias);
            }
            else
            {
                AddText(sql);
            }
        }

        /// <summary>
        /// Adds a fragment as it is, and aliases it with a quoted alias
        /// </summary>
        /// <param name="f">syntax fragment</param>
        internal void AddFieldAndQuotedAlias(QuerySyntax.Field f)
        {
            // With a unique reference, emits "<ref>.<sql> AS [<ref>.<first token>]". Only the
            // first SQL token goes into the bracketed alias, and the reference renders later as a
            // "U_n" name if it is a unique placeholder.
            if (f.UniqueReference != null)
            {
                AddText(f.UniqueReference);
                AddString(".");
                AddText(f.SQL);
                AddString("AS [");
                AddText(f.UniqueReference);
                AddString("." + f.SQL.First().Text + "]");
            }
            else
            {
                AddFieldAndQuotedAlias(f.SQL);
            }
        }

        /// <summary>
        /// Adds a fragment as it is, and aliases it with a quoted alias
        /// </summary>
        /// <param name="sql">fragment</param>
        internal void AddFieldAndQuotedAlias(SQLText sql)
        {
            SQLToken field, alias;
            if (TryGetFieldAndAlias(sql, out field, out alias))
            {
                AddToken(field);
                AddString("AS ");
                // Ignores any alias the fragment had and always uses the bracketed field, so
                // "MAX(E0.s) AS F2" becomes "E0.s AS [E0.s]".
                AddString("[" + field.Text + "]");
            }
            else
            {
                AddText(sql);
            }
        }

        /// <summary>
        /// Adds the alias of a fragment, preferring a collected function alias
        /// </summary>
        /// <param name="sql"></param>
        internal void AddAlias(SQLText sql)
        {
            SQLToken field, alias;
            if (TryGetFieldAndAlias(sql, out field, out alias))
            {
                string functionAlias;
                // A collected function alias takes priority: after E0.question_id was mapped to
                // F1, this writes F1 instead of the fragment's own alias.
                if (FunctionAlias.TryGetValue(field.Text, out functionAlias))
                {
                    AddString(functionAlias);
                }
                else
                {
                    AddToken(alias);
                }
            }
            else
            {
                AddText(sql);
            }
        }

        /// <summary>
        /// Adds an order by fragment, using function aliases where collected
        /// </summary>
        /// <param name="sql"></param>
        internal void AddOrderByAlias(SQLText sql)
        {
            // Goes through the tokens. The first field that has a collected function alias ends
            // the method with that alias plus the DESC token, if there is one, and all other
            // tokens are dropped. A token holding Rank and no field ends it with "Rank DESC".
            // Otherwise each token is kept, with its fields bracketed, so "E0.name DESC" becomes
            // "[E0.name] DESC".
            var quoted = new SQLText();
            foreach (var token in sql)
            {
                var output = token;
                if (token.IsText)
                {
                    Match match = _rexFieldOrWildcard.Match(token.Text);
                    if (match.Success)
                    {
                        for (; match.Success; match = match.NextMatch())
                        {
                            string aliasName = null;
                            if (FunctionAlias.TryGetValue(match.Value, out aliasName))
                            {
                                AddString(aliasName);
                                var order = sql
                                    .SingleOrDefault(t => t.IsText && _rexSortOrder.IsMatch(t.Text));
                                if (order != null)
                                {
                                    AddToken(order);
                                }
                                return;
                            }
                        }
                        // Reached only when no field in this token had a function alias.
                        output = new SQLToken() { Text = _rexFieldOrWildcard.Replace(token.Text, m => "[" + m.Value + "]") };
                    }
                    else if ((match = _rexRank.Match(token.Text)).Success)
                    {
                        // Rank is sorted descending i.e sort by most possible first.
                        AddString(match.Groups["rank"].Value);
                        AddString("DESC");
                        return;
                    }
                }
                quoted.Add(output);
            }

            // If there are no functions with alias to expand, use the sql with its fields quoted
            AddText(quoted);
        }

        /// <summary>
        /// A unique reference always sorts descending on "[&lt;ref&gt;.&lt;first token&gt;]",
        /// whatever the fragment says.
        /// </summary>
        internal void AddOrderByAlias(QuerySyntax.Field f)
        {
            if (f.UniqueReference != null)
            {
                AddString("[");
                AddText(f.UniqueReference);
                AddString("." + f.SQL.First().Text + "] DESC");
            }
            else
            {
                AddOrderByAlias(f.SQL);
            }
        }

        /// <summary>
        /// Adds a group by fragment, using function aliases where collected
        /// </summary>
        /// <param name="sql"></param>
        internal void AddGroupByExpression(SQLText sql)
        {
            // Non-function fragments are just bracketed. Function fragments split three ways: a
            // wildcard fragment goes in unchanged; an aggregate gets its fields bracketed; any
            // other function becomes its collected alias when one exists.
            if (sql.Any(t => t.IsText && _rexFunction.IsMatch(t.Text)))
            {
                if (IsWildcardField(sql))
                {
                    AddText(sql);
                }
                else if (IsAggregationFunction(sql))
                {
                    AddWithQuotedField(sql);
                }
                else
                {
                    SQLToken field, alias;
                    string functionAlias;
                    if (TryGetFieldAndAlias(sql, out field, out alias)
                        && FunctionAlias.TryGetValue(field.Text, out functionAlias))
                    {
                        AddString(functionAlias);
                    }
                    else
                    {
                        AddWithQuotedField(sql);
                    }
                }
            }
            else
            {
                AddQuotedField(sql);
            }
        }

        /// <summary>
        /// Dispatch on what the token carries. Currency and bool parameters throw. DatePart values,
        /// and expressions yielding DatePart or int, are evaluated and written as literal text. Any
        /// other parameter value becomes a named parameter. Subquery tokens build themselves into
        /// this builder. Everything else, including unique-placeholder tokens with no text, is
        /// stored as is for ToString.
        /// </summary>
        internal void AddToken(SQLToken t)
        {
            if (t.Parameter != null)
            {
                if (t.Parameter is Currency)
                {
                    // This is a bug - Currency objects must only be used in the API surface
                    throw new Exception(S._S("SQLBuilder.AddToken: bug: Currency parameters cannot be used in SQLText."));
                }
                else if (t.Parameter is bool)
                {
                    // All bool values should be treated as parameters and not included directly in the generated SQL
                    throw new Exception(S._S("SQLBuilder.AddToken: bug: bool parameters should have not slipped in through here"));
                }
                else if (t.Parameter is DatePart)
                {
                    // SQL date/time functions require keywords not quoted string parameters
                    _result.AddText(((DatePart)t.Parameter).ToString());
                }
                else if (t.Parameter is Expression && ((Expression)t.Parameter).Type == typeof(DatePart))
                {
                    // SQL date/time functions require keywords not quoted string parameters
                    var datepart = (DatePart)ExpressionConversion.GetExpressionValue((Expression)t.Parameter);
                    _result.AddText(datepart.ToString());
                }
                else if (t.Parameter is Expression && ((Expression)t.Parameter).Type == typeof(int))
                {
                    // Convert to string
                    var number = (int)ExpressionConversion.GetExpressionValue((Expression)t.Parameter);
                    _result.AddText(number.ToString());
                }
                else
                {
                    SQLParameter param;
                    // With an empty prefix, the third distinct value becomes "@p2", because the
                    // count is taken before the add.
                    if (!_sqlParameterDictionary.TryGetValue(t.Parameter, out param))
                    {
                        // build paramater names, ignoring potential for name collissions
                        param = new SQLParameter
                        {
                            Name = "@p" + _parameterPrefix + _sqlParameterDictionary.Count,
                            Value = t.Parameter
                        };
                        _sqlParameterDictionary.Add(t.Parameter, param);
                    }
                    _result.AddText(param.Name);
                }
            }
            else if (t.Subquery != null)
            {
                // add the subquery
                t.Subquery.BuildSQL(this);
            }
            else
            {
                _result.Add(t);
            }
        }

        /// <summary>
        /// Generates a text fragment
        /// </summary>
        /// <param name="s">string to add verbatim</param>
        public void AddString(string s)
        {
            _result.AddText(s);
        }

        /// <summary>
        /// Tokens with text are written as is. Tokens with no text become a "U_n" name when they
        /// carry a unique placeholder, or the literal "null" otherwise. Placeholders with the same
        /// string form share one name within a call.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            char lastChar = ' ';

            var uniqueSubstitute = new Dictionary<string, string>();
            foreach (SQLToken token in _result)
            {
                if (token.Text == null)
                {
                    if (token.Unique != null)
                    {
                        var key = token.Unique.ToString();
                        string unique;
                        if (!uniqueSubstitute.TryGetValue(key, out unique))
                        {
                            // Numbering starts at 1 and skips names already taken: with U_1
                            // registered through AvoidUnique, the first placeholder becomes U_2.
                            int suffix = 1;
                            unique = "U_" + suffix;
                            while (_uniqueAvoid.Contains(unique))
                            {
                                suffix++;
                                unique = "U_" + suffix;
                            }
                            _uniqueAvoid.Add(unique);
                            uniqueSubstitute.Add(key, unique);
                        }
                        StringToSB(sb, unique, ref lastChar);
                    }
                    else
                    {
                        if (token.Parameter != null || token.Subquery != null)
                        {
                            throw new Exception(S._S("can't happen at this time"));
                        }
                        StringToSB(sb, "null", ref lastChar);
                    }
                }
                else
                {
                    string text = token.Text;
                    StringToSB(sb, text, ref lastChar);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Appends a string with space if space required.
        /// </summary>
        /// <param name="sb">StringBuilder object</param>
        /// <param name="s">string to add</param>
        /// <param name="lastChar">Last char in the sb</param>
        private void StringToSB(StringBuilder sb, string s, ref char lastChar)
        {
            // Null or empty strings add nothing and leave lastChar unchanged.
            if (string.IsNullOrEmpty(s))
                return;

            // No space goes after a space or dot, or before a dot, comma or closing parenthesis. A
            // "(" or "[" gets a space unless it follows a comma, "(" or "[". Tokens "MAX", "(",
            // "E0.s", ")" render as "MAX (E0.s)". The first token gets no space because lastChar
            // starts as a space.
            bool space = true;
            if (lastChar == ' ' || lastChar == '.') space = false;
            else if (s[0] == '.' || s[0] == ',') space = false;
            else if (s[0] == '(' || s[0] == '[') space = (lastChar != ',' && lastChar != '(' && lastChar != '[');
            else if (s[0] == ')') space = false;
            else if (lastChar == '(' || lastChar == '[' || lastChar == ']') space = false;

            if (space) sb.Append(' ');
            sb.Append(s);
            lastChar = s[s.Length - 1];
        }


    }
}
