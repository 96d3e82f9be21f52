/*
 * A single template condition; it is skipped unless UseCondition is true and Property is
 * non-empty.
 */
using ServiceManager.XSLBuilder.Enums;

namespace ServiceManager.XSLBuilder.Interfaces
{
    public interface IConditionModel
    {
        bool UseCondition { get; }

        string Property { get; }

        string Value { get; }

        ConditionOperator? Operator { get; }

        string Prefix { get; }
    }
}
