namespace SaaS.WebUI.RuleDesigner.src.enitites
{
	using System;
	using System.Collections.Generic;

	public class ValidationOnSaveRuleEntity
	{
		public string ValidationExpression { get; set; }
		public string MessageExpression { get; set; }
		public bool CheckOnUpdate { get; set; }
		public bool CheckOnInsert { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }

		public bool Disable;
	}

	/// <summary>
	/// Base rule entity.
	/// </summary>
	public abstract class RuleEntityBase
	{
		/// <summary>
		/// Rule name.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Rule description.
		/// </summary>
		public string Description { get; set; }

		/// <summary>
		/// Rule expression.
		/// </summary>
		public string Expression { get; set; }
	}

	/// <summary>
	/// Based fields rule, which based on field name.
	/// </summary>
	public abstract class RuleEntityFieldNameBase: RuleEntityBase
	{
		/// <summary>
		/// Field name: for example RequiredUserBriefFullName
		/// </summary>
		private string fieldName;
		public string FieldName
		{
			get
			{
				return fieldName;
			}
			set
			{
				fieldName = value;
			}
		}

		/// <summary>
		/// Display name, which refer correctly to the field on the screen.
		/// </summary>
		private string displayName;
		public string DisplayName
		{
			get
			{
				if (!String.IsNullOrEmpty(fieldName) && String.IsNullOrEmpty(displayName))
				{
					throw new ArgumentNullException("DisplayName is not defined.");
				}

				return displayName;
			}
			set 
			{ 
				displayName = value; 
			}
		}
	}

	/// <summary>
	/// Regular expression check.
	/// </summary>
	public class RegExRuleEntity : RuleEntityFieldNameBase
	{
		public int Order { get; set; }
		public string Message { get; set; }
		public bool Disable { get; set; }
	}

	/// <summary>
	/// Editing rule entity.
	/// </summary>
	public class EditingRuleEntity : RuleEntityBase
	{
		public string ChangedFieldName { get; set; }
		public string SetFieldName { get; set; }
		public string SetDisplayName { get; set; }
		public bool OnlyEmpty { get; set; }

		public bool Cascade { get; set; }
		public bool Disable { get; set; }
		public string ConditionType { get; set; }

		public bool RecalculateOnLoad { get; set; }
	}

	/// <summary>
	/// Initialization rule entity.
	/// </summary>
	public class InitializationRuleEntity : RuleEntityFieldNameBase
	{
		public InitializationRuleEntity()
		{
			IsOriginal = true;
			IsAdded = false;
		}

		public int Order { get; set; }

		public bool IsOriginal { get; set; }

		//This field is deprecated. We should use IsOriginal instead of.
		public bool IsAdded { get; set; }

		public bool Disable { get; set; }
	}

	/// <summary>
	/// Final state rule entity
	/// </summary>
	public class FinalStateRuleEntity : RuleEntityBase
	{
		public FinalStateRuleEntity()
		{
			Exceptions = new List<string>();
		}

		public List<string> Exceptions { get; set; }
		public bool Disable { get; set; }
	}

	/// <summary>
	/// Read only rule.
	/// </summary>
	public class ReadOnlyRuleEntity : RuleEntityFieldNameBase
	{
		/// <summary>
		/// Contains rule original expression (when is original rule)
		/// </summary>
		public string OriginalExpression { get; set; }
		
		/// <summary>
		/// The same like in InitializationRuleEntity
		/// </summary>
		public bool IsOriginal { get; set; }

		/// <summary>
		/// Check if read only task is strict
		/// </summary>
		public Boolean NonEditable { get; set; }

		/// <summary>
		/// Check if the read only task is disabled.
		/// </summary>
		public bool Disable { get; set; }

		/// <summary>
		/// Check if strict.
		/// </summary>
		public bool Strict { get; set; }

		public bool CompleteOverride { get; set; }
	}

	/// <summary>
	/// Saving rule entity.
	/// </summary>
	public class SavingRuleEntity : RuleEntityFieldNameBase
	{
		public int Order { get; set; }
		public bool Disable { get; set; }
	}
}
