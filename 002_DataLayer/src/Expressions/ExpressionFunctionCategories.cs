/*
 * Holds the fixed display labels used to group expression functions into categories. Each constant
 * is a plain string such as Control Functions.
 */
namespace DataLayer.Expressions
{
    /// <summary>
    /// Current categories that expression functions are categorized with.
    /// </summary>
    public static class ExpressionFunctionCategories
    {
        public const string Control = "Control Functions";

        public const string CurrentUser = "Current User Functions";

        public const string Date = "Date Functions";

        public const string DefaultUser = "Default User Functions";

        public const string Email = "Email Functions";

        public const string HopSchedule = "HOP Schedule Functions";

        public const string Json = "JSON Functions";

        public const string KnowledgeStatistics = "Knowledge Statistics";

        public const string Ldap = "LDAP Functions";

        public const string NumericAndCurrency = "Numeric and Currency Functions";

        public const string RegularExpression = "Regular Expression Functions";

        public const string Sql = "SQL Functions";

        /// <summary>
        /// Inside this class the simple name System binds to this constant, so any namespace
        /// reference written here needs global::System.
        /// </summary>
        public const string System = "System Functions";

        public const string Text = "Text Functions";

        /// <summary>
        /// Labels are exact strings, and Knowledge Statistics, Type Conversions, Variables and
        /// Collections do not end in Functions.
        /// </summary>
        public const string TypeConversion = "Type Conversions";

        public const string Variables = "Variables";

        public const string Xml = "XML Functions";

        public const string Collections = "Collections";
    }
}
