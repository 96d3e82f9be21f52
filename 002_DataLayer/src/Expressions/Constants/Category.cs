/*
 * Display names for function categories, kept as constant strings.
 */
namespace DataLayer.Expressions.Constants
{
    public static class Category
    {
        public const string AllFunctions = "All Functions";
        public const string SystemAndOtherTools = "System and Other Tools";
    }
}
