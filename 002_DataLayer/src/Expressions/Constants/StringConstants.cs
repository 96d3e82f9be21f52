/*
 * Lowercase keyword strings, three for date parts and two for end-of-period words.
 */
namespace DataLayer.Expressions.Constants
{
    public static class StringConstants
    {
        public const string tok = "year";
        public const string tom = "month";
        public const string tod = "day";
        public const string eom = "endofmonth";
        public const string eoy = "endofyear";
    }
}
