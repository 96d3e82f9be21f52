using System;
using System.Runtime.Serialization;
using SaaS.Mobile.Model.Models;

namespace SaaS.Mobile.Model.Metadata {
    [Serializable]
    public abstract class ObjectFilterCondition {
        /// <summary>The function that this condition makes up</summary>
        protected abstract bool FilterObject(BusinessObject bo);

        /// <summary>Creates a function out of this filter condition</summary>
        /// <returns>The requested function</returns>
        public Func<BusinessObject, bool> CreateFilterFunction() {
            return FilterObject;
        }
    }

    /// <summary>Represents a condition that filters objects by comparing a target field with a filter value
    /// </summary>
    [DataContract]
    [Serializable]
    public class FilteredFieldCondition : ObjectFilterCondition {

        [DataMember]
        public string SourceField;

        [DataMember]
        public string TargetField;

        [DataMember]
        public FilterOperator Operator;

        [IgnoreDataMember]
        public object FilterValue;

        public FilteredFieldCondition() { }

        public FilteredFieldCondition(string sourceField, string targetField, FilterOperator binaryOp) {
            this.SourceField = sourceField;
            this.TargetField = targetField;
            this.Operator = binaryOp;
        }

        protected override bool FilterObject(BusinessObject bo) {
            string fieldName = this.TargetField;
            object filterValue = this.FilterValue;
            var operatorFunc = FilteredFieldConditionUtils.GetOperatorFunc(this.Operator, (filterValue != null) ? filterValue.GetType() : typeof(object));

            object fldValue = bo.GetValue(fieldName);

            // For relationship fields
            object[] values = fldValue as object[];
            if (values == null) {
                values = new object[] { fldValue };
            }

            foreach (object value in values) {
                if (operatorFunc(value, filterValue)) {
                    return true;
                }
            }

            // If there are no items in object that match then return false
            return false;
        }

    }
}
