/*
 * Turns a free-text feed search entry into a full-text search condition string. ParseCriteria
 * splits the input into terms and keeps double-quoted phrases together. GetOptimizedSearchCriteria
 * then walks those terms and builds two conditions in step: one of FORMSOF(INFLECTIONAL, ...)
 * inflection matches and one of prefix matches, with OR/AND between terms. TrimOperator is called
 * before each operator is appended and again at the end, so neither condition ends with a dangling
 * operator.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SaaS.WebUI.SocialIT
{
    public static class FeedSearchUtil
    {
        /// <summary>
        /// Splits on single spaces and returns the terms in input order, with '*' and '"' stripped
        /// from each. A token that opens with a quote marks where a phrase starts. Later tokens are
        /// not added on their own; the token that ends with a quote turns the joined run into one
        /// term. Example: foo "big cat" bar* gives tokens foo, "big, cat", bar* and the terms foo,
        /// big cat, bar. A null criteria throws at Split.
        /// </summary>
        private static List<string> ParseCriteria(string criteria)
        {
            var criteriaTokens = criteria.Split(' ');
            var terms = new List<string>();
            // -1 means no phrase is open; otherwise it holds the index in criteriaTokens where the
            // open phrase began.
            int firstQuotedTokenIndex = -1;

            for (int i = 0; i < criteriaTokens.Length; i++)
            {
                var token = criteriaTokens[i].Trim();
                // Consecutive spaces leave empty tokens from Split, and those are skipped here.
                if (!string.IsNullOrEmpty(token.Trim()))
                {
                    if (token.StartsWith("\""))
                    {
                        firstQuotedTokenIndex = i;
                    }
                    else
                    {
                        if (!token.EndsWith("\"") && firstQuotedTokenIndex == -1)
                        {
                            token = Regex.Replace(token, "[*]", string.Empty);
                            terms.Add(token.Trim().Replace("\"", string.Empty));
                        }
                    }

                    // This also runs for a token that both starts and ends with a quote, such as
                    // "cat", which becomes a one-word phrase from i to i.
                    if (token.EndsWith("\""))
                    {
                        var searchString = "";
                        for (int j = Math.Max(firstQuotedTokenIndex, 0); j <= i; ++j)
                        {
                            // Rebuilds the phrase from the raw tokens; Trim below removes the
                            // leading space this adds.
                            searchString = searchString + " " + criteriaTokens[j];
                        }
                        searchString = Regex.Replace(searchString, "[*]", string.Empty);
                        terms.Add(searchString.Trim().Replace("\"",""));
                        // Closing the phrase lets the unquoted tokens that follow be added as
                        // single terms again.
                        firstQuotedTokenIndex = -1;
                    }
                }
            }
            return terms;
        }

        /// <summary>
        /// Returns an empty string when there are no terms. Each word term goes into both
        /// conditions. An or/and term, in any case, becomes the operator between its neighbours,
        /// and two adjacent words are joined by AND. Example: foo or bar gives
        /// (FORMSOF(INFLECTIONAL, "foo") OR FORMSOF(INFLECTIONAL, "bar")) OR ("foo*" OR "bar*").
        /// </summary>
        public static string GetOptimizedSearchCriteria(string criteria)
        {
            string tableSearchCondition = "";
            string columnSearchCondition = "";
            string[] operators = new string[] { "OR", "AND" };

            //parse search criteria
            var terms = ParseCriteria(criteria);
            if (terms.Count == 0)
                return tableSearchCondition;

            for (int i = 0; i < terms.Count; ++i)
            {
                //prepare a query per term
                string term = terms[i];
                if (!string.IsNullOrEmpty(term.Trim()))
                {
                    // An operator is written only when the column condition already holds
                    // something and the previous term was not itself or/and. So a leading operator
                    // is dropped, and in foo or and bar the second operator is ignored.
                    if (!string.IsNullOrEmpty(columnSearchCondition) && i > 0 && !terms[i - 1].Trim().ToLower().Equals("or")
                        && !terms[i - 1].Trim().ToLower().Equals("and"))
                    {
                        // A term of or writes OR; any other term, including and or a plain word
                        // after a plain word, writes AND.
                        if (term.Trim().ToLower().Equals("or"))
                        {
                            //table search doesn't support number search,ignore it
                            if (!Regex.IsMatch(term, "[0-9]"))
                            {
                                // Terms with a digit never enter the table condition, so it may
                                // lag behind the column condition or stay empty; an operator is
                                // added there only once it holds a term.
                                if (!string.IsNullOrEmpty(tableSearchCondition))
                                {
                                    tableSearchCondition = TrimOperator(tableSearchCondition, operators) + " OR ";
                                }
                            }

                            columnSearchCondition = TrimOperator(columnSearchCondition, operators) + " OR ";
                        }
                        else
                        {
                            //table search doesn't support number search,ignore it
                            if (!Regex.IsMatch(term, "[0-9]"))
                            {
                                if (!string.IsNullOrEmpty(tableSearchCondition))
                                {
                                    tableSearchCondition = TrimOperator(tableSearchCondition, operators) + " AND ";
                                }
                            }

                            columnSearchCondition = TrimOperator(columnSearchCondition, operators) + " AND ";
                        }
                    }

                    // The words or and and are used up as operators above and never become search
                    // terms.
                    if (!term.Trim().ToLower().Equals("or") && !term.Trim().ToLower().Equals("and"))
                    {
                        //table search doesn't support number search,ignore it
                        if (!Regex.IsMatch(term, "[0-9]"))
                        {
                            tableSearchCondition += "FORMSOF(INFLECTIONAL, \"" + term.Trim() + "\")";
                        }

                        // The * inside the quotes makes this a full-text prefix term, so foo also
                        // matches football.
                        columnSearchCondition += "\"" + term.Trim() + "*\"";
                    }
                }
            }

            // If no term reached the inflectional condition, as with 123 alone, only the prefix
            // condition "123*" is returned.
            if (!string.IsNullOrEmpty(tableSearchCondition))
            {
                tableSearchCondition = "(" + TrimOperator(tableSearchCondition, operators) + ") OR ("
                    + TrimOperator(columnSearchCondition, operators) + ")";
            }
            else
            {
                tableSearchCondition = TrimOperator(columnSearchCondition, operators);
            }

            // Doubles single quotes, which is how T-SQL escapes them, so the condition can sit
            // inside a quoted string literal.
            return tableSearchCondition.Replace("'", "''");
        }

        /// <summary>
        /// Removes one trailing OR and then one trailing AND, in that order, together with
        /// surrounding whitespace, so "x AND OR " becomes "x". A string with no trailing operator
        /// comes back unchanged and untrimmed. The match is case-sensitive, so a lower-case or/and
        /// is not removed.
        /// </summary>
        private static string TrimOperator(string queryStr, IEnumerable<string> operators)
        {
            foreach (string ope in operators)
            {
                if (queryStr.Trim().EndsWith(ope))
                {
                    queryStr = queryStr.Trim();
                    queryStr = queryStr.Substring(0, queryStr.Length - ope.Length).Trim();
                }
            }

            return queryStr;
        }
    }
}
