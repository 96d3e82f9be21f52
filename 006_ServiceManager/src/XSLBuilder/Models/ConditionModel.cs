/*
 * Mutable implementation of IConditionModel holding a use flag, a property, a value, a prefix and
 * an operator that may be null.
 */
using ServiceManager.XSLBuilder.Enums;
using ServiceManager.XSLBuilder.Interfaces;

namespace ServiceManager.XSLBuilder.Models
{
    public class ConditionModel : IConditionModel
    {
        public bool UseCondition { get; set; }

        public string Property { get; set; }

        public string Value { get; set; }

        public ConditionOperator? Operator { get; set; }

        public string Prefix { get; set; }
    }
}
