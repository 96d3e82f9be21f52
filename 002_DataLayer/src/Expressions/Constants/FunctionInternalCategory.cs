/*
 * Internal function category names, kept as constant display strings.
 */
namespace DataLayer.Expressions.Constants
{
    public static class FunctionInternalCategory
    {
        public const string Miscellaneous = "Miscellaneous";
        public const string NumericFunctions = "Numeric Functions";
    }
}
