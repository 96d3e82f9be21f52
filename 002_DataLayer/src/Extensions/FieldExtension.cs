/*
 * Classifies field reference strings: a related reference starts with '[' or contains "->", and a
 * link reference starts with "[link:"; null or empty strings are neither.
 */
using System;

namespace DataLayer.Extensions
{
    public static class FieldExtension
    {
        public static bool IsRelatedFieldReference(this string fieldRef)
        {
            return (!string.IsNullOrEmpty(fieldRef) && (fieldRef[0] == '[' || fieldRef.Contains("->")));
        }

        public static bool IsLinkFieldReference(this string fieldRef)
        {
            return (!string.IsNullOrEmpty(fieldRef) && fieldRef[0] == '[' && fieldRef.StartsWith("[link:"));
        }
    }
}
