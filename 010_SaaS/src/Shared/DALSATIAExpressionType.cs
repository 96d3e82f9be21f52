/*
 * Lists the value types an expression can be typed as, from Any to List.
 */
namespace SaaS.Shared
{
    public enum DALSATIAExpressionType
    {
        Any,
        Text,
        Number,
        Currency,
        Boolean,
        DateTime,
        Guid,
        List
    }
}
