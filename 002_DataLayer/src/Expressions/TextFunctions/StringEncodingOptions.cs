/*
 * Names the uppercase options that the string-encoding functions switch on.
 */
using System.Collections.Generic;

namespace DataLayer.Expressions.TextFunctions
{
    public class StringEncodingOptions
    {
        public const string Base64 = "BASE64";
        public const string BackslashCrlf = "BACKSLASHCRLF";
        /// <summary>
        /// This is a second name for the same value, so AllOptions lists it only once.
        /// </summary>
        public const string BackslashCRLF = BackslashCrlf;
        public const string BackslashQuote = "BACKSLASHQUOTE";
        public const string DoubleQuote = "DOUBLEQUOTE";

        public static List<string> AllOptions { get; } = new List<string>
        {
            Base64,
            BackslashCrlf,
            BackslashQuote,
            DoubleQuote,
        };
    }
}
