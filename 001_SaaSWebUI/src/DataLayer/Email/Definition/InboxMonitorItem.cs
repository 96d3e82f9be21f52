namespace DataLayer.Email.Definition
{
    using System;
    using System.Collections.Generic;
    using System.Linq.Expressions;

    using ServiceManager.XSLBuilder.Enums;
    using ServiceManager.XSLBuilder.Interfaces;
    using ServiceManager.XSLBuilder.Models;

    /// <summary>
    /// The inbox monitor item.
    /// </summary>
    public class InboxMonitorItem
    {
        /// <summary>
        /// Gets the RecId
        /// Rec Id
        /// </summary>
        public string RecId { get; internal set; }
        /// <summary>
        /// Gets the monitor item name
        /// The name of the Inbox Monitor Item.
        /// </summary>
        public string MonitorItemName { get; internal set; }
        /// <summary>
        /// Gets the monitor item description
        /// The description of the Inbox Monitor Item.
        /// </summary>
        public string MonitorItemDescription { get; internal set; }
        /// <summary>
        /// Gets the execution order.
        /// Execution Order for the rules
        /// </summary>
        public short? ExecutionOrder { get; internal set; }
        /// <summary>
        /// Gets the ParentTenantMailboxID RecID
        /// </summary>
        public string ParentTenantMailboxID_RecID { get; internal set; }
        /// <summary>
        /// Gets the ExecuteIfRecordFound.
        /// The rule should be executed if a Request/Incident has been matched.
        /// </summary>
        public bool? ExecuteIfRecordFound { get; internal set; }
        /// <summary>
        /// Gets the ExecuteIfExpressionTrue.
        /// The rule should be executed if the condition entered here is satisfied.
        /// </summary>
        public bool? ExecuteIfExpressionTrue { get; internal set; }
        /// <summary>
        /// Gets the ExecuteIfCustomerFound.
        /// The rule should be executed if an existing Customer has been found.
        /// </summary>
        public bool? ExecuteIfCustomerFound { get; internal set; }
        /// <summary>
        /// Gets or sets the use action condition 1.
        /// This property determine whether the condition 1 shall be used to filter inbox monitor actions
        /// </summary>
        public bool? UseActionCondition1 { get; set; }
        /// <summary>
        /// Gets or sets the action condition 1 email property.
        /// This property set the email property that be used in condition 1
        /// </summary>
        public string ActionCondition1EmailProperty { get; set; }
        /// <summary>
        /// Gets or sets the action condition 1 operator.
        /// This property set the operator that be used in condition 1
        /// </summary>
        public string ActionCondition1Operator { get; set; }
        /// <summary>
        /// Gets or sets the action condition 1 criteria.
        /// This property set the criteria, compare email property with operator in condition 1
        /// </summary>
        public string ActionCondition1Criteria { get; set; }
        /// <summary>
        /// Gets or sets the use action condition 2.
        /// This property determine whether the condition 2 shall be used to filter inbox monitor actions
        /// </summary>
        public bool? UseActionCondition2 { get; set; }
        /// <summary>
        /// Gets or sets the action condition 2 email property.
        /// This property set the email property that be used in condition 2
        /// </summary>
        public string ActionCondition2EmailProperty { get; set; }
        /// <summary>
        /// Gets or sets the action condition 2 operator.
        /// This property set the operator that be used in condition 2
        /// </summary>
        public string ActionCondition2Operator { get; set; }
        /// <summary>
        /// Gets or sets the action condition 2 criteria.
        /// This property set the criteria, compare email property with operator in condition 2
        /// </summary>
        public string ActionCondition2Criteria { get; set; }
        /// <summary>
        /// Gets or sets the use action condition 3.
        /// This property determine whether the condition 3 shall be used to filter inbox monitor actions
        /// </summary>
        public bool? UseActionCondition3 { get; set; }
        /// <summary>
        /// Gets or sets the action condition 3 email property.
        /// This property set the email property that be used in condition 3
        /// </summary>
        public string ActionCondition3EmailProperty { get; set; }
        /// <summary>
        /// Gets or sets the action condition 3 operator.
        /// This property set the operator that be used in condition 3
        /// </summary>
        public string ActionCondition3Operator { get; set; }
        /// <summary>
        /// Gets or sets the action condition 3 criteria.
        /// This property set the criteria, compare email property with operator in condition 3
        /// </summary>
        public string ActionCondition3Criteria { get; set; }
        /// <summary>
        /// Gets or sets the use action condition 4.
        /// This property determine whether the condition 4 shall be used to filter inbox monitor actions
        /// </summary>
        public bool? UseActionCondition4 { get; set; }
        /// <summary>
        /// Gets or sets the action condition 4 email property.
        /// This property set the email property that be used in condition 4
        /// </summary>
        public string ActionCondition4EmailProperty { get; set; }
        /// <summary>
        /// Gets or sets the action condition 4 operator.
        /// This property set the operator that be used in condition 4
        /// </summary>
        public string ActionCondition4Operator { get; set; }
        /// <summary>
        /// Gets or sets the action condition 4 criteria.
        /// This property set the criteria, compare email property with operator in condition 4
        /// </summary>
        public string ActionCondition4Criteria { get; set; }
        /// <summary>
        /// Gets and sets the last modified by
        /// </summary>
        public string LastModBy { get; internal set; }
        /// <summary>
        /// Gets and sets the created by
        /// </summary>
        public string CreatedBy { get; internal set; }
        /// <summary>
        /// Gets and sets the last modified date (UTC)
        /// </summary>
        public DateTime LastModDateTime { get; internal set; }
        /// <summary>
        /// Gets and sets the created date (UTC)
        /// </summary>
        public DateTime CreatedDateTime { get; internal set; }

        public virtual IEnumerable<IConditionModel> GetConditionsList()
        {
            return new List<IConditionModel>
                       {
                           this.GetConditionModel(() => this.UseActionCondition1, () => this.ActionCondition1EmailProperty, () => this.ActionCondition1Criteria, () => this.ActionCondition1Operator),
                           this.GetConditionModel(() => this.UseActionCondition2, () => this.ActionCondition2EmailProperty, () => this.ActionCondition2Criteria, () => this.ActionCondition2Operator),
                           this.GetConditionModel(() => this.UseActionCondition3, () => this.ActionCondition3EmailProperty, () => this.ActionCondition3Criteria, () => this.ActionCondition3Operator),
                           this.GetConditionModel(() => this.UseActionCondition4, () => this.ActionCondition4EmailProperty, () => this.ActionCondition4Criteria, () => this.ActionCondition4Operator),
                       };
        }

        private ConditionModel GetConditionModel(Expression<Func<bool?>> useConditionProperty, Expression<Func<string>> emailProperty, Expression<Func<string>> valueProperty, Expression<Func<string>> operatorProperty)
        {
            return new ConditionModel {
                    UseCondition = this.GetPropertyValue(useConditionProperty).GetValueOrDefault(),
                    Property = this.GetPropertyValue(emailProperty),
                    Value = this.GetPropertyValue(valueProperty),
                    Operator = this.GetPropertyValue(operatorProperty) != null && Enum.IsDefined(typeof(ConditionOperator), this.GetPropertyValue(operatorProperty)) ? (ConditionOperator?)Enum.Parse(typeof(ConditionOperator), this.GetPropertyValue(operatorProperty)) : null,
                    Prefix = "Email-"
                };
        }

        /// <summary>
        /// Helper method for getting the value of the provided property.
        /// </summary>
        /// <typeparam name="T">The property type.</typeparam>
        /// <param name="propertySelector">The lambda expression used for accessing the property value.</param>
        /// <returns>The value of the property.</returns>
        private T GetPropertyValue<T>(Expression<Func<T>> propertySelector)
        {
            return (T)((System.Reflection.PropertyInfo)((System.Linq.Expressions.MemberExpression)propertySelector.Body).Member).GetValue(this);
        }
    }
}
