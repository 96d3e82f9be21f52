/*
 * Static front for messages through a settable IStringLocalizator: with none set it formats the
 * text itself with string.Format, otherwise it passes the text, plus any arguments turned into
 * strings, to the localizator's matching method.
 */
using System.Linq;

namespace SaaS.Shared
{
    public static class SMString
    {
        public static IStringLocalizator StringLocalizator { get; set; }

        public static string _S(string str, params object[] args)
        {
            if (StringLocalizator == null)
            {
                // With no arguments the text is returned untouched, so braces in it are not parsed
                // as format items.
                return args == null || args.Length == 0 ? str : string.Format(str, args);
            }

            return args == null || args.Length == 0 ? StringLocalizator._S(str) : StringLocalizator._S(str, ToStrings(args));
        }

        public static ExceptionMessage _E(string str, params object[] args)
        {
            if (StringLocalizator == null)
            {
                return new ExceptionMessage(args == null || args.Length == 0 ? str : string.Format(str, args));
            }

            return args == null || args.Length == 0 ? StringLocalizator._E(str) : StringLocalizator._E(str, ToStrings(args));
        }

        private static string[] ToStrings(object[] args)
        {
            return args.Select(a => a?.ToString()).ToArray();
        }
    }
}
