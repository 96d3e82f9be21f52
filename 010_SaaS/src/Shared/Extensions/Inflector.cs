/*
 * Static forwarders to the English pluralizing and singularizing rules in StringExtensions.
 */
namespace SaaS.Shared.Extensions
{
    public static class Inflector
    {
        public static string Pluralize(string word)
        {
            return StringExtensions.Pluralize(word);
        }

        public static string Singularize(string word)
        {
            return StringExtensions.Singularize(word);
        }
    }
}
