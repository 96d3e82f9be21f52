/*
 * Gathers a table's field rules: auto-fill maps, before-save and default value lists, per-field
 * read-only and required expressions, regex checks, maps of flags that switch rules off or make
 * them strict, a final-state rule and on-save validations. Id is another name for TableRef, the
 * key named in the attribute. Readers see the record through IRuleMetaData, whose dictionary
 * members call ReadOnlyViews on every read. Call SanityCheck to get non-null collections before
 * adding to them.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	[MetaDataType("Frs_def_rules", "TableRef")]
	public class RuleMetaData : IMetaData, IRuleMetaData
	{
		public string Id
		{
			get { return TableRef; }
			set { TableRef = value; }
		}
		public string TableRef { get; set; }
		public int Revision { get; set; }
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public Dictionary<string, Dictionary<string, AutoFillRule>> AutoFill { get; set; }
		public List<FieldRule> BeforeSaveValues { get; set; }
		public List<FieldRule> DefaultValues { get; set; }
		public Dictionary<string, ExpressionMetaData> ReadOnlyExpressions { get; set; }
		public Dictionary<string, ExpressionMetaData> RequiredExpressions { get; set; }
		public Dictionary<string, RegExValidationRule> RegExValidationRules { get; set; }
		public Dictionary<string, bool> ReadOnlyDisabled { get; set; }
		public Dictionary<string, bool> RequiredDisabled { get; set; }
		public Dictionary<string, bool> ReadOnlyStrict { get; set; }
		public FinalStateRule FinalStateRule { get; set; }
		public List<ValidationOnSaveRule> ValidationOnSave { get; set; }
		public int TenantMetaRevision { get; set; }

		/// <summary>
		/// ReadOnlyViews.Dictionary gets the outer map plus a function that turns each inner map
		/// into a read-only dictionary of IAutoFillRule, so callers receive nested interface-typed
		/// views.
		/// </summary>
		IReadOnlyDictionary<string, IReadOnlyDictionary<string, IAutoFillRule>> IRuleMetaData.AutoFill => ReadOnlyViews.Dictionary<string, Dictionary<string, AutoFillRule>, IReadOnlyDictionary<string, IAutoFillRule>>(AutoFill, d => ReadOnlyViews.Dictionary<string, AutoFillRule, IAutoFillRule>(d));
		IReadOnlyList<IFieldRule> IRuleMetaData.BeforeSaveValues => BeforeSaveValues;
		IReadOnlyList<IFieldRule> IRuleMetaData.DefaultValues => DefaultValues;
		IReadOnlyDictionary<string, IExpressionMetaData> IRuleMetaData.ReadOnlyExpressions => ReadOnlyViews.Dictionary<string, ExpressionMetaData, IExpressionMetaData>(ReadOnlyExpressions);
		IReadOnlyDictionary<string, IExpressionMetaData> IRuleMetaData.RequiredExpressions => ReadOnlyViews.Dictionary<string, ExpressionMetaData, IExpressionMetaData>(RequiredExpressions);
		IReadOnlyDictionary<string, IRegExValidationRule> IRuleMetaData.RegExValidationRules => ReadOnlyViews.Dictionary<string, RegExValidationRule, IRegExValidationRule>(RegExValidationRules);
		/// <summary>
		/// The bool maps need no conversion, because Dictionary&lt;string, bool&gt; already
		/// implements IReadOnlyDictionary&lt;string, bool&gt;; the same object is handed out.
		/// </summary>
		IReadOnlyDictionary<string, bool> IRuleMetaData.ReadOnlyDisabled => ReadOnlyDisabled;
		IReadOnlyDictionary<string, bool> IRuleMetaData.RequiredDisabled => RequiredDisabled;
		IReadOnlyDictionary<string, bool> IRuleMetaData.ReadOnlyStrict => ReadOnlyStrict;
		IReadOnlyList<IValidationOnSaveRule> IRuleMetaData.ValidationOnSave => ValidationOnSave;

		/// <summary>
		/// Shallow: the clone shares every list, every dictionary and FinalStateRule with its
		/// source.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}

		/// <summary>
		/// Replaces seven null collections with empty ones and keeps existing ones unchanged;
		/// ReadOnlyDisabled, RequiredDisabled, ReadOnlyStrict and FinalStateRule are not touched
		/// and can stay null.
		/// </summary>
		public void SanityCheck()
		{
			if (AutoFill == null)
				AutoFill = new Dictionary<string, Dictionary<string, AutoFillRule>>();
			if (BeforeSaveValues == null)
				BeforeSaveValues = new List<FieldRule>();
			if (DefaultValues == null)
				DefaultValues = new List<FieldRule>();
			if (ReadOnlyExpressions == null)
				ReadOnlyExpressions = new Dictionary<string, ExpressionMetaData>();
			if (RequiredExpressions == null)
				RequiredExpressions = new Dictionary<string, ExpressionMetaData>();
			if (RegExValidationRules == null)
				RegExValidationRules = new Dictionary<string, RegExValidationRule>();
			if (ValidationOnSave == null)
				ValidationOnSave = new List<ValidationOnSaveRule>();
		}
	}
}
