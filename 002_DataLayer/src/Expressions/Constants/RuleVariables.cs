/*
 * Names used by rule expressions: a single constant, a three-valued TriState enum, and function
 * names tied to context information.
 */
namespace DataLayer.Expressions.Constants
{
    public static class RuleVariables
    {
        public const string CurrentlyLinkedField = "CurrentlyLinkedField";

        /// <summary>
        /// Unknown comes first, so it is the default(TriState) value.
        /// </summary>
        public enum TriState
        {
            Unknown,
            True,
            False
        }

        /// <summary>
        /// Values can differ from the constant names: ContextInfo holds "GetContextInfo".
        /// </summary>
        public static class ContextInformationRelatedVariables
        {
            public const string ContextInfo = "GetContextInfo";
            public const string ContextInfoTables = "GetContextInfoTables";
            public const string ContextInfoActions = "GetContextInfoActions";
            public const string GetContextInfoField = "GetContextInfoField";
            public const string GetRemoteFieldValue = "GetRemoteFieldValue";
            public const string GetDashboardValue = "GetDashboardValue";
        }
    }
}
