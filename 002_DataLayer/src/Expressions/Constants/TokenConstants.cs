/*
 * Category names for the designer and for functions; FunctionCategoryNumericFunction has the same
 * text as FunctionInternalCategory.NumericFunctions.
 */
namespace DataLayer.Expressions.Constants
{
    public static class TokenConstants
    {
        public const string DesignerCategoryDateTimeValues = "Date and Time Values";
        public const string DesignerCategoryServiceRequests = "Service Requests";
        public const string FunctionCategoryConstantStringsAndValues = "Constant Strings and Values";
        public const string FunctionCategoryNumericFunction = "Numeric Functions";
    }
}
