/*
 * Comparison operators a mobile filter condition can use, including prefix, substring and list
 * membership.
 */
namespace SaaS.Mobile.Model.Metadata
{
    public enum FilterOperator
    {
        Equal,
        NotEqual,
        Less,
        LessOrEqual,
        Greater,
        GreaterOrEqual,
        StartsWith,
        ContainsString,
        InList
    }
}
