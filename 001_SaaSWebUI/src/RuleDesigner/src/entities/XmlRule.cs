/*
 * Defines the required-rule entity for a screen field and a collection that gathers every kind of
 * rule entity, business rule definitions and fields-tree data in one object. The collection's
 * constructor prepares empty lists so callers can append straight away. The fields tree,
 * final-state rule and last-modified time start unset.
 */
using System;
using SaaS.WebUI.RuleDesigner.src.enitites;

namespace SaaS.WebUI.RuleDesigner.src.entities
{
	/// <summary>
	/// Required rule for screen field.
	/// </summary>
	public class RequiredRuleEntity : RuleEntityFieldNameBase
	{
		/// <summary>
		/// Inherits FieldName and DisplayName, so reading DisplayName throws ArgumentNullException
		/// when FieldName is set but DisplayName is empty.
		/// </summary>
		public string OriginalExpression { get; set; }
		public bool IsOriginal { get; set; }
		public bool NonEditable { get; set; }
		public bool Disable { get; set; }
		public bool CompleteOverride { get; set; }
	}

	/// <summary>
	/// Rule collection
	/// </summary>
	public class RuleCollection
	{
		/// <summary>
		/// Creates every list empty. FieldsTree and FinalStateRuleEntity stay null and LastModified
		/// stays DateTime.MinValue until assigned.
		/// </summary>
		public RuleCollection()
		{
			this.BusinessRules = new System.Collections.Generic.List<ComponentConfigDefinition.BusinessRuleDef>();
			InitializationRules = new System.Collections.Generic.List<InitializationRuleEntity>();
			EditingRules = new System.Collections.Generic.List<EditingRuleEntity>();
			ReadOnlyRules = new System.Collections.Generic.List<ReadOnlyRuleEntity>();
			RequiredRules = new System.Collections.Generic.List<RequiredRuleEntity>();
			SavingRules = new System.Collections.Generic.List<SavingRuleEntity>();
			RegExValidationRules = new System.Collections.Generic.List<RegExRuleEntity>();
			ValidationOnSaveRules = new System.Collections.Generic.List<ValidationOnSaveRuleEntity>();
			
			// The three Added lists hold plain strings rather than entities and are kept apart
			// from the typed rule lists above.
			this.AddedInitRules = new System.Collections.Generic.List<string>();
			this.AddedReadOnlyRules = new System.Collections.Generic.List<string>();
			this.AddedRequiredRules = new System.Collections.Generic.List<string>();
		}
		public System.Collections.Generic.List<ComponentConfigDefinition.BusinessRuleDef> BusinessRules { get; set; }
		public System.Collections.Generic.List<InitializationRuleEntity> InitializationRules { get; set; }
		public System.Collections.Generic.List<EditingRuleEntity> EditingRules { get; set; }
		public System.Collections.Generic.List<ReadOnlyRuleEntity> ReadOnlyRules { get; set; }
		public System.Collections.Generic.List<RequiredRuleEntity> RequiredRules { get; set; }
		public System.Collections.Generic.List<SavingRuleEntity> SavingRules { get; set; }
		public System.Collections.Generic.List<RegExRuleEntity> RegExValidationRules { get; set; }
		public System.Collections.Generic.List<ValidationOnSaveRuleEntity> ValidationOnSaveRules { get; set; }
		
		public Services.FieldsTreeData FieldsTree { get; set; }

		public System.Collections.Generic.List<string> AddedInitRules { get; set; }
		public System.Collections.Generic.List<string> AddedReadOnlyRules { get; set; }
		public System.Collections.Generic.List<string> AddedRequiredRules { get; set; }

		/// <summary>
		/// A public field rather than a property, unlike every other member of this class.
		/// </summary>
		public DateTime LastModified;

		/// <summary>
		/// Null until assigned, because the constructor creates only the lists.
		/// </summary>
		public FinalStateRuleEntity FinalStateRuleEntity { get; set; }
	}
}
