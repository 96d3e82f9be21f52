/*
 * Sorts field reference strings by whether they begin with the "(other)" prefix, which marks a
 * field on a second record rather than the current one. The ChooseRecord overloads and the If...
 * helpers strip that prefix and then pick which record to use, or which callback to run. The In...
 * enumerators split an expression's field references into the two groups. ToOtherRecord adds the
 * prefix and ToThisRecord removes it, so a plain name survives the round trip.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer
{
    public static class FieldRefOrigin
    {
        public enum Kind
        {
            AutoFillRule
        }

        /// <summary>
        /// If the reference carries the prefix, thisRecord is replaced by otherRecord and the
        /// prefix is cut from fieldRef in place, so "(other)Name" becomes "Name". Otherwise both
        /// stay unchanged, and a null otherRecord is not checked.
        /// </summary>
        public static void ChooseRecord<T> (ref string fieldRef, ref T thisRecord, T otherRecord)
        {
            if (IsOtherObjectField(fieldRef))
            {
                thisRecord = otherRecord;
                fieldRef = fieldRef.Substring("(other)".Length);
            }
        }

        /// <summary>
        /// Unlike the other overloads, a prefixed reference with a null otherRecord throws here
        /// instead of passing null to the callback. The result is whatever a returns.
        /// </summary>
        public static T ChooseRecord<T, R>(string fr, R thisRecord, R otherRecord, Func<string, R, T> a)
        {
            R r = thisRecord;
            if (IsOtherObjectField(fr))
            {
                if (otherRecord == null)
                {
                    throw new InvalidOperationException(S._S("Invalid reference to (other) object without other object available in this context. Offending field rule: {0}", fr));
                }
                r = otherRecord;
                fr = fr.Substring("(other)".Length);
            }
            return a(fr, r);
        }

        public static void ChooseRecord<R>(string fr, R thisRecord, R otherRecord, Action<string, R> a)
        {
            R r = thisRecord;
            if (IsOtherObjectField(fr))
            {
                r = otherRecord;
                fr = fr.Substring("(other)".Length);
            }
            a(fr, r);
        }

        /// <summary>
        /// A null reference is skipped silently rather than passed to a.
        /// </summary>
        public static void IfInThisRecord(this string fr, Action<string> a)
        {
            if (fr != null && !IsOtherObjectField(fr))
            {
                a(fr);
            }
        }

        /// <summary>
        /// There is no null guard here, so a null fr reaches StartsWith and throws.
        /// </summary>
        public static void IfInThisRecord(this string fr, Action<string> a, Action<string> e)
        {
            if (IsOtherObjectField(fr))
            {
                e(fr.Substring("(other)".Length));
            }
            else
            {
                a(fr);
            }
        }

        public static void IfInOtherRecord(this string fr, Action<string> a)
        {
            if (fr != null && IsOtherObjectField(fr))
            {
                a(fr.Substring("(other)".Length));
            }
        }

        /// <summary>
        /// Distinct drops duplicate references before filtering. A null expression or a null
        /// FieldRefs gives an empty sequence.
        /// </summary>
        public static IEnumerable<string> InThisRecord(IExpressionMetaData e)
        {
            if (e is null || e.FieldRefs is null)
            {
                yield break;
            }
            foreach (string fr in e.FieldRefs.Distinct())
            {
                if (!IsOtherObjectField(fr))
                {
                    yield return fr;
                }
            }
        }

        public static IEnumerable<string> InOtherRecord(IExpressionMetaData e)
        {
            if (e is null || e.FieldRefs is null)
            {
                yield break;
            }
            foreach (string fr in e.FieldRefs.Distinct())
            {
                if (IsOtherObjectField(fr))
                {
                    yield return fr.Substring("(other)".Length);
                }
            }
        }

        /// <summary>
        /// Also yields the text after the first "]" for references that start with "[", so
        /// "[Orders]Total" yields "Total".
        /// </summary>
        public static IEnumerable<string> InOtherOrRelatedRecord(IExpressionMetaData e)
        {
            if (e is null || e.FieldRefs is null)
            {
                yield break;
            }
            foreach (string fr in e.FieldRefs.Distinct())
            {
                if (IsOtherObjectField(fr))
                {
                    yield return fr.Substring("(other)".Length);
                }
                if (fr.StartsWith("[") && fr.Contains("]"))
                {
                    yield return fr.Substring(fr.IndexOf("]") + 1);
                }
            }
        }

        public static string ToThisRecord(this string fr)
        {
            if (fr is null)
            {
                return null;
            }
            if (IsOtherObjectField(fr))
            {
                return fr.Substring("(other)".Length);
            }
            return fr;
        }

        /// <summary>
        /// This does not check for an existing prefix, so applying it twice gives
        /// "(other)(other)Name".
        /// </summary>
        public static string ToOtherRecord(this string fr)
        {
            if (fr is null)
            {
                return null;
            }
            return "(other)"+fr;
        }

        /// <summary>
        /// This throws on null; the callers above that accept null check for it before calling.
        /// </summary>
        public static bool IsOtherObjectField(this string fieldRef)
        {
            return fieldRef.StartsWith("(other)");
        }
    }
}
