/*
 * Builds the end of an error message for a name in an expression that was not found: either "." or
 * a suggestion that lists candidate names in code tags. DoYouMean normalizes the missing name and
 * splits each candidate into words. It compares every reordering of those words against the name
 * with a bounded optimal string alignment distance, which runs in reusable row buffers. When
 * nothing is close, it also tries reorderings with one or two words left out. If no candidate is
 * within five edits, it falls back to scoring prefix runs, while ChoicesOrDoYouMean and Choices
 * list small candidate sets outright.
 */
using SaaS.Shared.Collections.Extensions;
using SaaS.Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DataLayer.Expressions
{
    /// <summary>
    /// Generates suggestions for names when the precise name in an expression fails to be found
    /// </summary>
    public class ExpressionSuggestions
    {
        private const int DEFAULT_LENGTH = 255;
        /// <summary>
        /// Three rows of the distance table, indexed by position in the shorter string. They
        /// persist between GetDistance calls and grow there when a longer string arrives, so one
        /// instance should not serve two calls at once.
        /// </summary>
        private int[] _currentRow;
        private int[] _previousRow;
        private int[] _transpositionRow;

        public ExpressionSuggestions()
            : this(DEFAULT_LENGTH)
        {
        }
        /// <summary>
        /// Sizes the rows for a shorter string of up to maxLength characters; GetDistance
        /// reallocates them for longer ones.
        /// </summary>
        public ExpressionSuggestions(int maxLength)
        {
            // Allocate buffers for the distance calculation:
            _currentRow = new int[maxLength + 1];
            _previousRow = new int[maxLength + 1];
            _transpositionRow = new int[maxLength + 1];
        }

        /// <summary>
        /// Splitting on this pattern breaks a name at underscores and around each word made of a
        /// letter followed by lowercase letters or digits. Because the word is a capture group,
        /// Regex.Split keeps it, so "customerName_ID" yields pieces including "customer", "Name"
        /// and "ID", plus empty strings.
        /// </summary>
        private static Regex _re1 = new Regex(@"_|([A-Za-z][a-z0-9]+)");
        /// <summary>
        /// Returns the edit distance with inserts, deletes, substitutions and swaps of adjacent
        /// characters, computing only cells within max+1 of the diagonal. Callers only test the
        /// result against max, so any value above it just means too far. For example, "ab" against
        /// "ba" gives 1 through the swap step.
        /// </summary>
        private int GetDistance(string first, string second, int max)
        {
            int first_length = first.Length;
            int second_length = second.Length;
            // An empty string is as far from the other as the other's length, with no cap applied.
            if (first_length == 0)
            {
                return second_length;
            }
            if (second_length == 0)
            {
                return first_length;
            }
            // swap the input strings to consume less memory
            if (first_length > second_length)
            {
                // Swapping keeps first the shorter string, so the rows are sized by it.
                var tmp = first; first = second; second = tmp;
                first_length = second_length; second_length = second.Length;
            }

            // If max is negative, then use the length of the longer string
            if (max < 0)
                max = second_length;

            // Lengths that differ by more than max need at least that many inserts, so max+1 is
            // returned without building the table; lengths 2 and 8 with max 5 return 6.
            if (second_length - first_length > max)
                return max + 1;

            // A row needs first_length+1 cells, so it is too small once first_length reaches its
            // length.
            if (first_length >= _currentRow.Length)
            {
                // maximum string length changed - allocate new buffers for OSA 
                // distance calculation:
                _currentRow = new int[first_length + 1];
                _previousRow = new int[first_length + 1];
                _transpositionRow = new int[first_length + 1];
            }

            // prepare the rows
            for (int i = 0; i <= first_length; ++i)
            {
                // Row zero: i characters of first against an empty prefix cost i edits.
                _previousRow[i] = i;
            }
            // Holds the character of second from the previous row, used to detect a swapped pair.
            char firstChar = (char)0;
            for (int j = 1; j <= second_length; ++j)
            {
                // Calculate one row for the string inserts
                char secondChar = second[j - 1];
                // Column zero: j characters of second against an empty prefix of first cost j.
                _currentRow[0] = j;

                // Only columns within max+1 of diagonal j are computed; cells outside the band
                // keep whatever an earlier row left there.
                int startColumn = Math.Max(j - max - 1, 1);
                int endColumn = Math.Min(j + max + 1, first_length);
                char firstPrevChar = (char)0;
                for (int i = startColumn; i <= endColumn; ++i)
                {
                    char firstCurrentChar = first[i - 1];

                    int cost = (firstCurrentChar == secondChar) ? 0 : 1;
                    int insert = _currentRow[i - 1] + 1;
                    int delete = _previousRow[i] + 1;
                    int substitute = _previousRow[i - 1] + cost;
                    int value = Math.Min(Math.Min(insert, delete), substitute);

                    // Calculate one value within the row for string transpositions
                    if (firstCurrentChar.Equals(firstChar) && secondChar == firstPrevChar)
                    {
                        // First has "xy" where second has "yx", so the cell two rows and two
                        // columns back, plus cost, is a candidate value.
                        value = Math.Min(value, _transpositionRow[i - 2] + cost);
                    }

                    _currentRow[i] = value;
                    firstPrevChar = firstCurrentChar;
                }

                firstChar = secondChar;

                // Rotate the 3 rows for the next run
                var tmp = _transpositionRow;
                // Rotation puts the row two steps back into _transpositionRow and the finished row
                // into _previousRow, and it reuses the oldest buffer as the next current row.
                _transpositionRow = _previousRow;
                _previousRow = _currentRow;
                _currentRow = tmp;
            }

            // After the last rotation the final row is in _previousRow, and its last cell compares
            // all of first with all of second.
            return _previousRow[first_length];
        }

        /// <summary>
        /// Candidates and the missing value share one type, and ToString gives both the compared
        /// text and the shown text.
        /// </summary>
        public static string DoYouMean<T>(T value, IEnumerable<T> possibilities, ExpressionStatus.Status status)
        {
            return DoYouMean<T, T>(value, possibilities, status, v => v, t => t?.ToString(), v => v?.ToString());
        }
        /// <summary>
        /// Value maps a candidate to the key type, Image turns a key into comparable text, and
        /// Choice gives the text shown for a candidate. Returns "." when suggestions are off, the
        /// key has no text, or nothing qualifies.
        /// </summary>
        public static string DoYouMean<T, V>(T value, IEnumerable<V> possibilities, ExpressionStatus.Status status, Func<V, T> Value, Func<T, string> Image, Func<V, string> Choice)
        {
            // The comparison count is shared by all candidates and caps the factorial growth of
            // word reorderings.
            const int MAX_DISTANCE = 5;
            const int MAX_COMPARISONS = 30000;

            if (!status.doSuggestions)
            {
                return ".";
            }

            var key = Image(value);
            if (key == null)
            {
                return ".";
            }

            // remove underscore, period and hash characters and compare in lower case
            var keyA = key.Replace("_", "").Replace(".", "").Replace("#", "").ToLower();
            // Candidate words get the same normalization, so "Order_Total" and "order.total"
            // compare equal. A new instance per call keeps the row buffers from being shared
            // between calls.
            ExpressionSuggestions es = new ExpressionSuggestions();
            var values = new List<Tuple<int, V>>();
            // Tracks the best distance over all candidates so far; once any candidate is within
            // one edit, later candidates skip the left-out-word searches.
            int minDistance = int.MaxValue;

            var comparisons = 0;

            foreach (var choice in possibilities.Take(1000))
            {
                var choiceA = Image(Value(choice));
                if (choiceA == null)
                {
                    continue;
                }

                // Lowercase words with separators removed and empty pieces dropped; "customerName"
                // becomes customer and name, so "namecustomer" also matches at distance 0.
                var splitId = _re1.Split(choiceA).Select(a => a.Replace("_", "").Replace(".", "").Replace("#", "").ToLower()).Where(x => !string.IsNullOrEmpty(x)).ToList();
                var parts = splitId.Count;
                // Permute reorders splitId in place; a candidate with no words is never compared.
                foreach (var possibility in Permute(splitId).Select(x => string.Join(null, x)))
                {
                    var distance = es.GetDistance(keyA, possibility, MAX_DISTANCE);
                    if (distance <= MAX_DISTANCE)
                    {
                        if (minDistance > distance)
                        {
                            minDistance = distance;
                        }

                        // close enough, keep it
                        values.Add(Tuple.Create(distance, choice));
                    }
                    // After the cap is passed, the later passes are skipped and each remaining
                    // candidate gets only one comparison before breaking here.
                    if (++comparisons > MAX_COMPARISONS)
                    {
                        break;
                    }
                }

                // With several words and no candidate within one edit yet, every ordering with one
                // word left out is tried; Omit1 yields nothing for two words.
                if (parts > 1 && minDistance > 1 && comparisons <= MAX_COMPARISONS)
                {
                    foreach (var possibility in Omit1(splitId, parts).
                        SelectMany(y => Permute(y).Select(a => string.Join(null, a))))
                    {
                        var distance = es.GetDistance(keyA, possibility, MAX_DISTANCE);
                        if (distance <= MAX_DISTANCE)
                        {
                            if (minDistance > distance)
                            {
                                minDistance = distance;
                            }

                            // close enough, keep it
                            values.Add(Tuple.Create(distance, choice));
                        }
                        if (++comparisons > MAX_COMPARISONS)
                        {
                            break;
                        }
                    }
                }

                // With more than three words, orderings with two words left out are tried too;
                // this pass does not lower minDistance.
                if (parts > 3 && minDistance > 1 && comparisons <= MAX_COMPARISONS)
                {
                    foreach (var possibility in Omit2(splitId, parts).
                        SelectMany(z => Permute(z).Select(a => string.Join(null, a))))
                    {
                        var distance = es.GetDistance(keyA, possibility, MAX_DISTANCE);
                        if (distance <= MAX_DISTANCE)
                        {
                            // close enough, keep it
                            values.Add(Tuple.Create(distance, choice));
                        }
                        if (++comparisons > MAX_COMPARISONS)
                        {
                            break;
                        }
                    }
                }
            }

            var l = keyA.Length;
            // Fallback when nothing was close: look for the typed text as a run of leading
            // characters anywhere inside each candidate.
            if (values.Count == 0)
            {
                foreach (var choice in possibilities.Take(1000))
                {
                    var choiceA = Image(Value(choice));
                    if (choiceA == null)
                    {
                        continue;
                    }

                    // see if the first characters of the value are a match
                    int lastRun = 0;
                    int cl = choiceA.Length;
                    int minLength = Math.Min(l, choiceA.Length);
                    // For each start offset i, count how many leading characters of keyA match
                    // from there. minLength shrinks to cl - i once the candidate runs short, which
                    // keeps j + i in range.
                    for (int i = 0; i < cl; i++)
                    {
                        if (minLength + i > cl)
                        {
                            minLength--;
                        }

                        int run = 0;
                        for (int j = 0; j < minLength; j++)
                        {
                            if (keyA[j] == Char.ToLower(choiceA[j + i]))
                            {
                                run++;
                            }
                            else
                            {
                                break;
                            }
                        }
                        // Each matched character is worth 20 and each position of offset costs 1;
                        // key "tot" against "SubTotal" matches three characters at offset 3, for a
                        // score of 57.
                        var score = (run * 20) - i;
                        if (score > lastRun)
                        {
                            lastRun = score;
                        }
                    }
                    // A score above 19 needs at least one matched character. Storing int.MaxValue
                    // minus the score makes higher scores sort first.
                    if (lastRun > 19)
                    {
                        values.Add(Tuple.Create(int.MaxValue - lastRun, choice));
                    }
                }
            }
            if (values.Count == 0)
            {
                return ".";
            }

            // Sorted by distance, with ties kept in discovery order since OrderBy is stable.
            // Duplicates from several orderings of one candidate are removed, and at most ten are
            // shown.
            return S._S("; do you mean {0}?", values.OrderBy(t => t.Item1).Select(x => Choice(x.Item2)).Distinct().Take(10).
                Select(x => "<code>" + x + "</code>").JoinAsTextualList(",", "or"));
        }

        public static string ChoicesOrDoYouMean<T>(T value, IEnumerable<T> possibilities, ExpressionStatus.Status status)
        {
            return ChoicesOrDoYouMean<T, T>(value, possibilities, status, v => v, t => t?.ToString(), v => v?.ToString());
        }
        /// <summary>
        /// Picks the message by candidate count: one is offered directly, two to twenty are listed
        /// sorted, and more go to the fuzzy search. The sequence is enumerated several times.
        /// </summary>
        public static string ChoicesOrDoYouMean<T, V>(T value, IEnumerable<V> possibilities, ExpressionStatus.Status status, Func<V, T> Value, Func<T, string> Image, Func<V, string> Choice)
        {
            // An empty sequence gives default(V), so whether this returns "." then depends on what
            // Value and Image make of that default.
            var v1 = Image(Value(possibilities.FirstOrDefault()));
            if (v1 == null)
            {
                return ".";
            }

            if (possibilities.Skip(1).Any() == false)
            {
                return S._S("; do you mean <code>{0}</code>?", DisplayValue(v1));
            }
            // Skip(20) checks for a 21st item without counting the whole sequence.
            if (possibilities.Skip(20).Any() == false)
            {
                var choices = possibilities.Select(v => Choice(v)).Where(v => v != null).OrderBy(t => t).Select(x => "<code>" + DisplayValue(x) + "</code>").JoinAsTextualList(",", "and");
                // Empty when every Choice result was null.
                if (string.IsNullOrEmpty(choices))
                {
                    return ".";
                }
                return S._S("; the choices are {0}.", choices);
            }
            // this function is less useful in the cases that work above.
            return DoYouMean<T, V>(value, possibilities, status, Value, Image, Choice);
        }
        /// <summary>
        /// Reads at most 21 items: the 21st only decides between "are" and "include", and at most
        /// 20 are shown, sorted.
        /// </summary>
        public static string Choices<T>(T value, IEnumerable<T> possibilities, ExpressionStatus.Status status)
        {
            var choices = possibilities.Take(21).ToList();
            if (choices.Any() == false)
            {
                return ".";
            }
            if (choices.Count == 1)
            {
                return S._S("; use <code>{0}</code> instead.", DisplayValue(choices[0].ToString()));
            }

            var listofchoices = possibilities.Take(20).Select(v => v.ToString()).OrderBy(t => t).Select(x => "<code>" + DisplayValue(x) + "</code>").JoinAsTextualList(",", "and");
            if (choices.Count <= 20)
            {
                return S._S("; the choices are {0}.", listofchoices);
            }
            return S._S("; the choices include {0}.", listofchoices);
        }

        /// <summary>
        /// Null becomes the word null, and strings the IsNullOrWhiteSpace extension matches are
        /// wrapped in double quotes so they remain visible; other text is unchanged.
        /// </summary>
        public static string DisplayValue(string choice)
        {
            if (choice == null)
            {
                return "null";
            }
            if (choice.IsNullOrWhiteSpace())
            {
                return "\"" + choice + "\"";
            }
            return choice;
        }

        /// <summary>
        /// Moves the item at count-1 to the front and shifts the first count-1 items right, leaving
        /// items past count alone; [a,b,c,d] with count 3 becomes [c,a,b,d].
        /// </summary>
        private static void RotateRight<T>(IList<T> sequence, int count)
        {
            var tmp = sequence[count - 1];
            sequence.RemoveAt(count - 1);
            sequence.Insert(0, tmp);
        }

        private static IEnumerable<IList<T>> Permute<T>(IList<T> sequence)
        {
            return PermuteHelper(sequence, sequence.Count);
        }
        /// <summary>
        /// Yields the same list object each time, reordered between yields, so each result must be
        /// used before the next is requested. The count rotations at each level restore the first
        /// count items, so a full enumeration leaves the list as it was. A count of zero yields
        /// nothing.
        /// </summary>
        private static IEnumerable<IList<T>> PermuteHelper<T>(IList<T> sequence, int count)
        {
            if (count == 1)
            {
                yield return sequence;
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    foreach (var perm in PermuteHelper(sequence, count - 1))
                        yield return perm;
                    RotateRight(sequence, count);
                }
            }
        }

        /// <summary>
        /// Yields new lists with one item left out by taking the first count-1 items and then
        /// rotating; [a,b,c] yields [a,b], [c,a], [b,c]. These copies can be permuted without
        /// disturbing the source.
        /// </summary>
        private static IEnumerable<IList<T>> Omit1<T>(IList<T> sequence,int count)
        {
            if (sequence.Count > 2)
            {
                for (int i = 0; i < count; i++)
                {
                    yield return sequence.Take(count - 1).ToList();
                    RotateRight(sequence, count);
                }
            }
        }

        /// <summary>
        /// Yields count*(count-1)/2 copies of the first count-2 items, rotating the first count-1
        /// items after each and the whole list after each outer step; [a,b,c,d] first yields [d,a].
        /// </summary>
        private static IEnumerable<IList<T>> Omit2<T>(IList<T> sequence, int count)
        {
            if (sequence.Count > 2)
            {
                for (int i = 0; i < count; i++)
                {
                    for (int j = 0; j < i; j++)
                    {
                        yield return sequence.Take(count - 2).ToList();
                        RotateRight(sequence, count - 1);
                    }
                    RotateRight(sequence, count);
                }
            }
        }
    }
}
