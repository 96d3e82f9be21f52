/*
 * String helpers: null-or-empty tests, invariant-culture formatting, and simple suffix rules for
 * English plurals and singulars. The rules look only at word endings, so irregular words are not
 * handled, and the casing of the stem is kept because matching uses a lowered copy while the
 * result slices the original word.
 */
namespace SaaS.Shared.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNotNullOrEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        public static string F(this string format, params object[] args)
        {
            // Invariant culture formats numbers and dates the same whatever the thread culture,
            // e.g. 1.5 stays "1.5" rather than "1,5".
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args);
        }

        public static string GetValueOrNullIfEmpty(this string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        public static T WithNotNullOrEmpty<T>(this string value, System.Func<string, T> func, System.Func<T> otherwise)
        {
            return string.IsNullOrEmpty(value) ? otherwise() : func(value);
        }

        public static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static string Pluralize(this string word)
        {
            if (string.IsNullOrEmpty(word))
            {
                return word;
            }
            var lower = word.ToLowerInvariant();
            // A consonant before y gives ies, as city to cities, while a vowel before y keeps
            // plain s, as day to days.
            if (lower.EndsWith("y") && lower.Length > 1 && "aeiou".IndexOf(lower[lower.Length - 2]) < 0)
            {
                return word.Substring(0, word.Length - 1) + "ies";
            }
            if (lower.EndsWith("s") || lower.EndsWith("x") || lower.EndsWith("z") || lower.EndsWith("ch") || lower.EndsWith("sh"))
            {
                return word + "es";
            }
            return word + "s";
        }

        public static string Singularize(this string word)
        {
            if (string.IsNullOrEmpty(word))
            {
                return word;
            }
            var lower = word.ToLowerInvariant();
            // E.g. parties becomes party, with the original casing of "part" kept.
            if (lower.EndsWith("ies") && word.Length > 3)
            {
                return word.Substring(0, word.Length - 3) + "y";
            }
            // The ases exclusion lets cases fall to the later rule and become case, while boxes
            // loses "es" and becomes box.
            if ((lower.EndsWith("ses") || lower.EndsWith("xes") || lower.EndsWith("zes") || lower.EndsWith("ches") || lower.EndsWith("shes")) && !lower.EndsWith("ases"))
            {
                return word.Substring(0, word.Length - 2);
            }
            if (lower.EndsWith("s") && !lower.EndsWith("ss") && word.Length > 1)
            {
                return word.Substring(0, word.Length - 1);
            }
            return word;
        }
    }
}
