/*
 * Converts two user strings, the terms to find and the terms to exclude, into lists of full-text
 * conditions, all in one pass in the constructor. Split tokenizes each string and flags
 * double-quoted text. MakeCondition then drops the words and/or/not and any noise words, quotes
 * what is left, and wraps it in a prefix or inflectional form according to the option flags.
 * NoiseWordsRemoved reports whether either step dropped anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DataLayer
{
    /// <summary>
    /// Turns a user search string into SQL Server CONTAINS conditions: one condition per term that must match (AndExpressions)
    /// and one per term that must not match (NotExpressions).
    /// </summary>
    public class FullTextSearch
    {
        public List<string> AndExpressions { get; } = new List<string>();
        public List<string> NotExpressions { get; } = new List<string>();
        /// <summary>
        /// Set to true whenever a term, or a word inside a phrase, is dropped as noise or as
        /// and/or/not; nothing resets it.
        /// </summary>
        public bool NoiseWordsRemoved { get; private set; }

        private readonly FullTextSearchOptions _options;
        private readonly HashSet<string> _noiseWords;

        public FullTextSearch(string queryString, string notWords, FullTextSearchOptions options, HashSet<string> noiseWords)
        {
            _options = options;
            // The caller's set is copied with a case-insensitive comparer, so The matches a noise
            // entry the; a null set leaves only and/or/not filtered.
            _noiseWords = noiseWords == null ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) : new HashSet<string>(noiseWords, StringComparer.OrdinalIgnoreCase);
            foreach (var term in Split(queryString))
            {
                var condition = MakeCondition(term);
                if (condition != null)
                    AndExpressions.Add(condition);
            }
            foreach (var term in Split(notWords))
            {
                var condition = MakeCondition(term);
                if (condition != null)
                    NotExpressions.Add(condition);
            }
        }

        /// <summary>
        /// Returns (text, quoted) pairs; for example, foo "big cat" (bar) yields foo, then big cat
        /// marked as quoted, then bar.
        /// </summary>
        private IEnumerable<KeyValuePair<string, bool>> Split(string text)
        {
            var terms = new List<KeyValuePair<string, bool>>();
            if (string.IsNullOrWhiteSpace(text))
                return terms;
            var word = new StringBuilder();
            bool inQuotes = false;
            int depth = 0;
            foreach (var ch in text)
            {
                if (ch == '"')
                {
                    // A closing quote emits the collected text as quoted even when it is empty,
                    // and MakeCondition later drops empty terms. An opening quote first ends any
                    // unquoted word, so ab"cd" gives the terms ab and cd.
                    if (inQuotes)
                    {
                        terms.Add(new KeyValuePair<string, bool>(word.ToString(), true));
                        word.Clear();
                    }
                    else
                        Flush(word, terms);
                    inQuotes = !inQuotes;
                }
                else if (inQuotes)
                    word.Append(ch);
                else if (ch == '(' || ch == ')')
                {
                    // Parentheses only separate terms and never group them; depth keeps their net
                    // balance, which is all the check below looks at.
                    depth += ch == '(' ? 1 : -1;
                    Flush(word, terms);
                }
                else if (char.IsWhiteSpace(ch) || ch == ',' || ch == ';')
                    Flush(word, terms);
                else
                    word.Append(ch);
            }
            // Without the matching option, an unclosed quote keeps the rest of the text as one
            // quoted term, and unbalanced parentheses are ignored.
            if (inQuotes && (_options & FullTextSearchOptions.ThrowOnUnbalancedQuotes) != 0)
                throw new ArgumentException(S._S("The search text has an unbalanced quotation mark: {0}", text));
            if (depth != 0 && (_options & FullTextSearchOptions.ThrowOnUnbalancedParens) != 0)
                throw new ArgumentException(S._S("The search text has unbalanced parentheses: {0}", text));
            if (inQuotes)
                terms.Add(new KeyValuePair<string, bool>(word.ToString(), true));
            else
                Flush(word, terms);
            return terms;
        }

        private static void Flush(StringBuilder word, List<KeyValuePair<string, bool>> terms)
        {
            if (word.Length > 0)
                terms.Add(new KeyValuePair<string, bool>(word.ToString(), false));
            word.Clear();
        }

        private string MakeCondition(KeyValuePair<string, bool> term)
        {
            var text = term.Key.Trim();
            // Only quoted text containing whitespace counts as a phrase; a quoted single word such
            // as "not" is handled as an ordinary term and can be dropped.
            bool isPhrase = term.Value && text.Any(char.IsWhiteSpace);
            if (text.Length == 0)
                return null;
            if (!isPhrase)
            {
                if (string.Equals(text, "and", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "or", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(text, "not", StringComparison.OrdinalIgnoreCase) || _noiseWords.Contains(text))
                {
                    NoiseWordsRemoved = true;
                    return null;
                }
            }
            else
            {
                // A null separator array splits on whitespace; inside phrases only noise words are
                // removed, while and/or/not are kept.
                var words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                var kept = words.Where(w => !_noiseWords.Contains(w)).ToArray();
                if (kept.Length != words.Length)
                    NoiseWordsRemoved = true;
                if (kept.Length == 0)
                    return null;
                text = string.Join(" ", kept);
            }
            var quoted = "\"" + text.Replace("\"", "\"\"") + "\"";
            bool stem = isPhrase ? (_options & FullTextSearchOptions.StemPhrases) != 0 : (_options & FullTextSearchOptions.StemTerms) != 0;
            bool prefix = isPhrase ? (_options & FullTextSearchOptions.TrimPrefixPhrases) != 0 : (_options & FullTextSearchOptions.TrimPrefixTerms) != 0;
            // Prefix wins over stemming when both flags apply: with StemTerms alone, run becomes
            // FORMSOF(INFLECTIONAL, "run"); with TrimPrefixTerms as well, it becomes "run*".
            if (prefix)
                return "\"" + text.Replace("\"", "\"\"") + "*\"";
            if (stem)
                return "FORMSOF(INFLECTIONAL, " + quoted + ")";
            return quoted;
        }
    }
}
