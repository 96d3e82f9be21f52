/*
 * Operators a template condition can apply; Equals also serves when no operator is set.
 */
namespace ServiceManager.XSLBuilder.Enums
{
    public enum ConditionOperator
    {
        Equals,
        NotEquals,
        Contains,
        NotContains,
        StartsWith,
        EndsWith
    }
}
