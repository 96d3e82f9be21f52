/*
 * Merges two lists into one ordered list without duplicates. Items common to both in the same
 * relative order, their longest common subsequence, keep that order. The runs of other items
 * between them are inserted from the first list, then from the second. An item that would appear
 * twice, such as one both lists hold in different positions, aborts the merge with
 * ListMergeException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer
{
	public class ListMergeException : Exception
	{
		public ListMergeException(string message) : base(message)
		{
		}
	}

	public class ListMerge
	{
		/// <summary>
		/// Copies both lists to List&lt;object&gt; and starts with an empty merged set.
		/// </summary>
		public static List<Object> MergeUnique(System.Collections.IList s1, System.Collections.IList s2)
		{
            return MergeUnique<object>(s1.Cast<Object>().ToList(), s2.Cast<Object>().ToList(), new List<object>());
		}

        /// <summary>
        /// For s1 = [A,B,C] and s2 = [A,D,C] the LCS is [A,C]. The first pass adds A, the second
        /// adds B, D, then C, and the final pass adds nothing, giving [A,B,D,C]. For [A,B] and
        /// [B,A] the LCS is [A]: B comes from s2's first gap, reappears in s1's trailing gap, and
        /// the merge throws. The caller's alreadyMerged receives every gap item.
        /// </summary>
        public static List<T> MergeUnique<T>(List<T> s1, List<T> s2, List<T> alreadyMerged)
        {
			// adopted from http://en.wikipedia.org/wiki/Longest_common_subsequence_problem
			// everything in the longest common subsequence is added to the resulting list
			// everything not in the longest common subsequence is appended to the result list
			// in the order they were added to the input lists
			// with no duplicates
            List<T> toReturn = new List<T>();

            List<T> lcs = LongestCommonSubsequence<T>(s1, s2);
            int lastIndexOf1 = -1;
            int lastIndexOf2 = -1;
            for (int i = 0; i <= lcs.Count; i++)
            {
                int currIndexOf1;
                int currIndexOf2;
                if (i < lcs.Count)
                {
                    // IndexOf returns the first occurrence by Equals, so each list's items are
                    // expected to be distinct.
                    currIndexOf1 = s1.IndexOf(lcs[i]);
                    currIndexOf2 = s2.IndexOf(lcs[i]);
                }
                else
                {
                    // The extra pass uses the list lengths as end markers so the items after the
                    // last LCS element are collected.
                    currIndexOf1 = s1.Count();
                    currIndexOf2 = s2.Count();
                }

                // Each gap holds the items strictly between the previous and current LCS
                // positions; the start value of -1 covers each list's head.
                List<T> diff1 = s1.Skip(lastIndexOf1 + 1).Take(currIndexOf1 - lastIndexOf1 - 1).ToList();
                List<T> diff2 = s2.Skip(lastIndexOf2 + 1).Take(currIndexOf2 - lastIndexOf2 - 1).ToList();

                if (!diff1.Any())
                {
                    if (diff2.Any())
                    {
                        // Only gap items are tracked, so this catches an item placed twice from
                        // gaps.
                        if (diff2.Intersect(alreadyMerged).Any()) 
                            throw new ListMergeException(S._S("Cannot merge: list would contain duplicate items"));
						toReturn.AddRange(diff2); 
                        alreadyMerged.AddRange(diff2);
                    }
                }
                else if (!diff2.Any())
                {
                    if (diff1.Intersect(alreadyMerged).Any()) 
                        throw new ListMergeException(S._S("Cannot merge: list would contain duplicate items"));
                    toReturn.AddRange(diff1); 
                    alreadyMerged.AddRange(diff1);
                }
                else
                {
                    // there are some items both in list 1 and list 2 since the last item of the LCS
                    // take one & then the other; tiebreak goes to list 1
                    if (diff1.Intersect(alreadyMerged).Any()) 
                        throw new ListMergeException(S._S("Cannot merge: list would contain duplicate items"));
                    toReturn.AddRange(diff1); 
                    alreadyMerged.AddRange(diff1);
                    if (diff2.Intersect(alreadyMerged).Any()) 
                        throw new ListMergeException(S._S("Cannot merge: list would contain duplicate items"));
                    toReturn.AddRange(diff2); 
                    alreadyMerged.AddRange(diff2);
                }

                if (i < lcs.Count())
                    toReturn.Add(lcs[i]);

                lastIndexOf1 = currIndexOf1;
                lastIndexOf2 = currIndexOf2;
            }

            return toReturn;
        }

        /// <summary>
        /// Cell [i,j] holds the LCS length of the first i items of s1 and the first j items of s2;
        /// the traceback starts at the bottom-right corner.
        /// </summary>
        private static List<T> LongestCommonSubsequence<T>(List<T> s1, List<T> s2)
        {
            int[,] scoreMatrix = new int[s1.Count + 1, s2.Count + 1];
            for (int i = 1; i <= s1.Count; i++)
            {
                for (int j = 1; j <= s2.Count; j++)
                {
                    if (s1[i - 1].Equals(s2[j - 1]))
                        scoreMatrix[i, j] = scoreMatrix[i - 1, j - 1] + 1;
                    else
                        scoreMatrix[i, j] = Math.Max(scoreMatrix[i - 1, j], scoreMatrix[i, j - 1]);
                }
            }

            return BackTraceElements<T>(scoreMatrix, s1, s2, s1.Count, s2.Count);
        }

        /// <summary>
        /// A match steps diagonally and appends the item after the shorter prefixes are traced, so
        /// the result comes out in list order. Otherwise the walk moves to the larger neighbour,
        /// dropping an s1 item on a tie. Recursion depth is at most s1.Count + s2.Count.
        /// </summary>
        private static List<T> BackTraceElements<T>(int[,] scoreMatrix, List<T> s1, List<T> s2, int i, int j)
        {
            if (i == 0 || j == 0)
                return new List<T>();
            else
            {
                if (s1[i - 1].Equals(s2[j - 1]))
                {
                    List<T> diagonalStep = BackTraceElements<T>(scoreMatrix, s1, s2, i - 1, j - 1);
                    diagonalStep.Add(s1[i - 1]);
                    return diagonalStep;
                }
                else
                {
                    if (scoreMatrix[i, j - 1] > scoreMatrix[i - 1, j])
                        return BackTraceElements<T>(scoreMatrix, s1, s2, i, j - 1);
                    else
                        return BackTraceElements<T>(scoreMatrix, s1, s2, i - 1, j);
                }
            }
        }
	}
}
