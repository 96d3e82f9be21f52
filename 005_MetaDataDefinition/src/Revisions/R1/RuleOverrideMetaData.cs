/*
 * Holds rule overrides keyed by a table and an override key: default values, read-only and
 * required expressions, bool flag maps, the ReadOnlyCompleteOverride and RequiredCompleteOverride
 * name lists, and regex checks. The composite Id joins the two keys with IdSeparator; CreateId
 * builds such ids and GetId splits them back. IsEmpty reports whether an override carries any
 * checked rule. Several collections start empty through initializers, while the three bool maps
 * and RegExValidationRules start null.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	[MetaDataType("Frs_def_rulesoverride", "TableRef", "OverrideKey")]
	public class RuleOverrideMetaData : IMetaData, IRuleOverrideMetaData
	{
		/// <summary>
		/// An explicitly set id wins over the computed one; while it is null, Id is rebuilt from
		/// TableRef and OverrideKey on each read, so later key changes show up.
		/// </summary>
		private string _id;
		// the key of its row: TableRef|OverrideKey, as the repository reads it back (a new override is made from the parts only)
		public string Id { get { return _id ?? CreateId(TableRef, OverrideKey); } set { _id = value; } }
		public string TableRef { get; set; }
		public string OverrideKey { get; set; }
		public int Revision { get; set; }
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public List<FieldOverrideRule> DefaultValues { get; set; } = new List<FieldOverrideRule>();
		public Dictionary<string, ExpressionMetaData> ReadOnly { get; set; } = new Dictionary<string, ExpressionMetaData>();
		public Dictionary<string, ExpressionMetaData> Required { get; set; } = new Dictionary<string, ExpressionMetaData>();
		public Dictionary<string, bool> ReadOnlyDisabled { get; set; }
		public Dictionary<string, bool> RequiredDisabled { get; set; }
		public Dictionary<string, bool> ReadOnlyStrict { get; set; }
		public List<string> ReadOnlyCompleteOverride { get; set; } = new List<string>();
		public List<string> RequiredCompleteOverride { get; set; } = new List<string>();
		public Dictionary<string, RegExValidationRule> RegExValidationRules { get; set; }
		public int TenantMetaRevision { get; set; }

		IReadOnlyList<IFieldOverrideRule> IRuleOverrideMetaData.DefaultValues => DefaultValues;
		IReadOnlyDictionary<string, IExpressionMetaData> IRuleOverrideMetaData.ReadOnly => ReadOnlyViews.Dictionary<string, ExpressionMetaData, IExpressionMetaData>(ReadOnly);
		IReadOnlyDictionary<string, IExpressionMetaData> IRuleOverrideMetaData.Required => ReadOnlyViews.Dictionary<string, ExpressionMetaData, IExpressionMetaData>(Required);
		IReadOnlyDictionary<string, bool> IRuleOverrideMetaData.ReadOnlyDisabled => ReadOnlyDisabled;
		IReadOnlyDictionary<string, bool> IRuleOverrideMetaData.RequiredDisabled => RequiredDisabled;
		IReadOnlyDictionary<string, bool> IRuleOverrideMetaData.ReadOnlyStrict => ReadOnlyStrict;
		IReadOnlyList<string> IRuleOverrideMetaData.ReadOnlyCompleteOverride => ReadOnlyCompleteOverride;
		IReadOnlyList<string> IRuleOverrideMetaData.RequiredCompleteOverride => RequiredCompleteOverride;
		IReadOnlyDictionary<string, IRegExValidationRule> IRuleOverrideMetaData.RegExValidationRules => ReadOnlyViews.Dictionary<string, RegExValidationRule, IRegExValidationRule>(RegExValidationRules);

		/// <summary>
		/// Joins and splits composite ids here and in StoredExpressionMetaData; a part that itself
		/// holds '|' splits back into more parts than were joined.
		/// </summary>
		public const char IdSeparator = '|';

		/// <summary>
		/// Example: CreateId("A", "B") gives "A|B". A null part becomes an empty segment, because
		/// string.Join treats null elements as empty.
		/// </summary>
		public static string CreateId(string id1, string id2)
		{
			return CreateId(new[] { id1, id2 });
		}

		/// <summary>
		/// Returns null only for a null array; an empty array gives an empty string.
		/// </summary>
		public static string CreateId(string[] ids)
		{
			return ids == null ? null : string.Join(IdSeparator.ToString(), ids);
		}

		/// <summary>
		/// Inverse of CreateId: "A|B" gives ["A", "B"], null gives an empty array, and a string
		/// with no separator gives one element.
		/// </summary>
		public static string[] GetId(string id)
		{
			return id == null ? new string[0] : id.Split(IdSeparator);
		}

		/// <summary>
		/// Shallow: clone and source share all lists and dictionaries, and _id is copied as it is,
		/// so a clone with an explicit id keeps that id even if its key parts change.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}

		/// <summary>
		/// True when every checked collection is null or empty. ReadOnlyCompleteOverride and
		/// RequiredCompleteOverride are not checked, so an override that fills only those lists
		/// still counts as empty.
		/// </summary>
		public bool IsEmpty()
		{
			return (DefaultValues == null || DefaultValues.Count == 0)
				&& (ReadOnly == null || ReadOnly.Count == 0)
				&& (Required == null || Required.Count == 0)
				&& (ReadOnlyDisabled == null || ReadOnlyDisabled.Count == 0)
				&& (RequiredDisabled == null || RequiredDisabled.Count == 0)
				&& (ReadOnlyStrict == null || ReadOnlyStrict.Count == 0)
				&& (RegExValidationRules == null || RegExValidationRules.Count == 0);
		}
	}
}
