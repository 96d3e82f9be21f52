using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using DataLayer.Expressions;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.Mobile.Model.Metadata {
    
	[DataContract]
	[Serializable]
    [KnownType(typeof(ReadOnlyConstantFieldListRule))]
    [KnownType(typeof(FinalStateFieldDependency))]
    [KnownType(typeof(RequiredConstantFieldListRule))]
    [KnownType(typeof(ExpressionNode))]
    [KnownType(typeof(BinaryNode))]
    [KnownType(typeof(ConditionNode))]
    [KnownType(typeof(FieldNode))]
    [KnownType(typeof(FunctionNode))]
    [KnownType(typeof(LiteralNode))]
    [KnownType(typeof(PlaceHolderNode))]
    [KnownType(typeof(UnaryNode))]
    public abstract class MobileFieldRule {
        public abstract void Execute(IDependencyExecutionContext executor, bool isInitial);
    }

	/// <summary>Represents a field that has some links to another field from mobile perspective.
	/// This means that if a field has this attribute, whenever it gets changed in a mobile, the new values are sent to the server
	/// in order to get their new values using their corresponding dependencies</summary>
	[DataContract]
	[Serializable]
    [KnownType(typeof(ValidationListDependency))]
    [KnownType(typeof(ControlVisibilityDependency))]
    [KnownType(typeof(ReadOnlyFieldDependency))]
    [KnownType(typeof(RequiredFieldDependency))]
    [KnownType(typeof(CalculatedFieldDependency))]
    public class FieldDependency : MobileFieldRule {

		/// <summary>Name of the field having dependency</summary>
		[DataMember]
		public string TargetFieldName;

		/// <summary>List of all the fields that the target field depends on</summary>
		[DataMember]
		public string[] MasterFields;

		public FieldDependency() {
		}
		public FieldDependency(string targetFieldName, IEnumerable<string> masterFields) {
			this.TargetFieldName = targetFieldName;
			if (masterFields != null) {
				this.MasterFields = masterFields.ToArray();
			}
		}

		public override void Execute(IDependencyExecutionContext executor, bool isInitial) {
			//do nothing by default; this allows subtypes to not implement the Execute method if that particular template type is ignored client side
		}
		
		/// <summary>
		/// Dependencies are equal if the target field name is the same
		/// </summary>
		public override bool Equals(object obj) {
			FieldDependency other = obj as FieldDependency;
			if (other == null)
				return false;
			return this.TargetFieldName == other.TargetFieldName;
		}
		/// <summary>
		/// Hashcode is simply the hash of the target field name
		/// </summary>
		public override int GetHashCode() {
			return TargetFieldName != null ? TargetFieldName.GetHashCode() : base.GetHashCode();
		}
        
        /// <summary>
        /// Builds the data structure for use by the dependency execution context (can be shared between instances).
        /// </summary>
        public static Dictionary<string, List<MobileFieldRule>> GetDependenciesByField(IEnumerable<MobileFieldRule> dependencyData) {
            Dictionary<string, List<MobileFieldRule>> dependenciesByMasterField = new Dictionary<string, List<MobileFieldRule>>();
            if (dependencyData != null) {
                foreach (FieldDependency dep in dependencyData.OfType<FieldDependency>()) {
                    if (dep.MasterFields == null || dep.MasterFields.Length == 0) {
                        // Empty / Null masterfield is allowed in field dependency
                        dep.MasterFields = new[] { "" };
                    }
                    foreach (string masterField in dep.MasterFields) {
                        List<MobileFieldRule> depList;
                        if (!dependenciesByMasterField.TryGetValue(masterField, out depList)) {
                            dependenciesByMasterField[masterField] = depList = new List<MobileFieldRule>();
                        }
                        depList.Add(dep);
                    }
                }
            }

            return dependenciesByMasterField;
        }
	}

	[DataContract]
	[Serializable]
	public class ValidationListDependency : FieldDependency {
		public ValidationListDependency() {
		}
		public ValidationListDependency(string validatedFieldName, IEnumerable<string> masterFields) : base(validatedFieldName, masterFields) {
		}

		public override void Execute(IDependencyExecutionContext executor, bool isInitial) {
            executor.AddValidationList(TargetFieldName);
            if (!isInitial) {
                // clear out the selected value when other fields change
                executor.SetFieldValue(TargetFieldName, string.Empty);
            }
        }

		/// <summary>
		/// Dependencies are equal if the target field name is the same
		/// </summary>
		public override bool Equals(object obj) {
			if (!(obj is ValidationListDependency)) { return false; }
			return base.Equals(obj);
		}
		/// <summary>
		/// Hashcode is simply the hash of the target field name
		/// </summary>
		public override int GetHashCode() {
			return base.GetHashCode();
		}
	}

    /// <summary>Represents binary visibility dependency of a field</summary>
    [DataContract]
    [Serializable]
    public class ControlVisibilityDependency : FieldDependency {

        /// <summary>Name of metadata control, currently validationLists, fields </summary>
        [DataMember]
        public string ControlName;

        [DataMember]
        public string Expression;
        public ControlVisibilityDependency() {
        }

        public ControlVisibilityDependency(string controlName, IExpressionMetaData expression)
            : base(null, expression == null ? null : expression.FieldRefs) {
            this.ControlName = controlName;
            Expression = ExpressionPrinter.ExpressionToString(expression);
        }

        public override void Execute(IDependencyExecutionContext executor, bool isInitial) {
            // EffectiveDynamicDescriptor uses Convert.ToBoolean to convert expression result to boolean; mimick that in mobile code
            bool result = Convert.ToBoolean(executor.CalculateExpression(Expression, null), CultureInfo.InvariantCulture);

            executor.SetControlVisible(ControlName, result);
        }
        /// <summary>
        /// Dependencies are equal if the Control name is the same
        /// </summary>
        public override bool Equals(object obj) {
            ControlVisibilityDependency other = obj as ControlVisibilityDependency;
            if (other == null)
                return false;
            return this.ControlName == other.ControlName;
        }

        /// <summary>
        /// Hashcode is simply the hash of the Control name
        /// </summary>
        public override int GetHashCode() {
            return ControlName.GetHashCode();
        }
    }

	/// <summary>Represents the dependency of fields whose status of read-only is determined by a binary expression</summary>
	[DataContract]
	[Serializable]
	public class ReadOnlyFieldDependency : FieldDependency {
		[DataMember]
		public string Expression;

		public ReadOnlyFieldDependency() {
		}

		public ReadOnlyFieldDependency(string fieldName, IExpressionMetaData expression)
			: base(fieldName, expression == null ? null : expression.FieldRefs) {
			Expression = ExpressionPrinter.ExpressionToString(expression);
		}

		public override void Execute(IDependencyExecutionContext executor, bool isInitial) {
            bool result;

            if (IsAlwaysReadOnly) {
                result = true;
            }
            else {
                // EffectiveDynamicDescriptor uses Convert.ToBoolean to convert expression result to boolean; mimick that in mobile code
                result = Convert.ToBoolean(executor.CalculateExpression(Expression, null), CultureInfo.InvariantCulture);
            }

            executor.SetFieldReadOnly(TargetFieldName, result);
        }

        /// <summary>True if this field is read only whatsoever (used for semi-static dependencies)</summary>
        [IgnoreDataMember]
        public bool IsAlwaysReadOnly {
            get { return Expression == null; }
        }

    }

    /// <summary>
    /// Represents read-only constant field 
    /// </summary>
    [DataContract]
    [Serializable]
    public class ReadOnlyConstantFieldListRule : MobileFieldRule {
        [DataMember]
        public List<string> TargetFields;

        public ReadOnlyConstantFieldListRule() {
        }

        public ReadOnlyConstantFieldListRule(List<string> readOnlyFields) {
            this.TargetFields = readOnlyFields;
        }

        public override void Execute(IDependencyExecutionContext executor, bool isInitial) {
            foreach (string targetField in TargetFields) {
                executor.SetFieldReadOnly(targetField, true);
            }
        }
    }

    /// <summary>
    /// Represents readonly dependency of fields when the current state is final
    /// </summary>
    [DataContract]
    [Serializable]
    public class FinalStateFieldDependency : MobileFieldRule {
        [DataMember]
        public List<string> TargetFields;

        [DataMember]
        public string Expression;

        public FinalStateFieldDependency() {
        }

        public FinalStateFieldDependency(List<string> readOnlyFields, IExpressionMetaData expression) {
            this.TargetFields = readOnlyFields;
            Expression = ExpressionPrinter.ExpressionToString(expression);
        }

        public override void Execute(IDependencyExecutionContext executor, bool isInitial) {
            var readOnlyValue = executor.GetFieldValue("ReadOnly", false);
            bool result = false;
            if (readOnlyValue != null)
            {
                result = Convert.ToBoolean(readOnlyValue, CultureInfo.InvariantCulture);
            }
            else
            { 
                // EffectiveDynamicDescriptor uses Convert.ToBoolean to convert expression result to boolean; mimick that in mobile code
                result = Convert.ToBoolean(executor.CalculateExpression(Expression, null), CultureInfo.InvariantCulture);
            }

            if (result) {
                foreach (string targetField in TargetFields) {
                    executor.SetFieldReadOnly(targetField, true);
                }
            }
        }
    }


    /// <summary>Represents the dependency of fields whose status of required is determined by a binary expression</summary>
    [DataContract]
    [Serializable]
    public class RequiredFieldDependency : FieldDependency {

        [DataMember]
        public string Expression;
        public RequiredFieldDependency() {
        }

        public RequiredFieldDependency(string fieldName, IExpressionMetaData expression)
            : base(fieldName, expression == null ? null : expression.FieldRefs) {
            Expression = ExpressionPrinter.ExpressionToString(expression);
        }

        public override void Execute(IDependencyExecutionContext executor, bool isInitial) {
            bool result;
            if (IsAlwaysRequired) {
                result = true;
            }
            else {
                // EffectiveDynamicDescriptor uses Convert.ToBoolean to convert expression result to boolean; mimick that in mobile code
                result = Convert.ToBoolean(executor.CalculateExpression(Expression, null), CultureInfo.InvariantCulture);
            }

            executor.SetFieldRequired(TargetFieldName, result);
        }

        /// <summary>True if this field is required whatsoever (used for semi-static dependencies)</summary>
        [IgnoreDataMember]
        public bool IsAlwaysRequired {
            get { return Expression == null; }
        }

    }

    
    /// <summary>
    /// Represents static required constant field
    /// </summary>
    [DataContract]
    [Serializable]
    public class RequiredConstantFieldListRule : MobileFieldRule {
        [DataMember]
        public List<string> TargetFields;

        public RequiredConstantFieldListRule() {
        }

        public RequiredConstantFieldListRule(List<string> requiredFields) {
            this.TargetFields = requiredFields;
        }

        public override void Execute(IDependencyExecutionContext executor, bool isInitial) {
            foreach (string targetField in TargetFields) {
                executor.SetFieldRequired(targetField, true);
            }
        }
    }
    /// <summary>
    /// Represents a field that has expression defined instead of value
    /// Expression result is assigned to the field value at the end of each onchange
    /// </summary>
    [DataContract]
    [Serializable]
    public class CalculatedFieldDependency : FieldDependency {
        [DataMember]
        public string Expression;

        public CalculatedFieldDependency() {
        }

        // Used by BusinessRules parser
        public CalculatedFieldDependency(string fieldName, IExpressionMetaData expression)
            : this(fieldName, expression == null ? null : expression.FieldRefs, expression) {
        }

        public CalculatedFieldDependency(string fieldName, string masterField, IExpressionMetaData expression)
            : this(fieldName, new List<string> {masterField}, expression) {
        }

        private CalculatedFieldDependency(string fieldName, IEnumerable<string> masterFields, IExpressionMetaData expression)
            : base(fieldName, masterFields) {
            Expression = ExpressionPrinter.ExpressionToString(expression);
        }

        public override void Execute(IDependencyExecutionContext executor, bool isInitial) {
            if (!isInitial) {
                object result = executor.CalculateExpression(Expression, TargetFieldName);
                executor.SetFieldValue(TargetFieldName, result);
            }
        }
    }
}
