/*
 * String constants naming rule definition types; being const, their values compile into each
 * caller.
 */
namespace DataLayer
{
    public class RuleDefTypeTags
    {
        public const string Required = "Required";
        public const string ReadOnly = "ReadOnly";
        public const string AutoFill = "AutoFill";
        public const string BeforeSave = "BeforeSave";
        public const string FinalState = "FinalState";
    }
}
