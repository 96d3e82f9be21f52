/*
 * Builds a serializable summary of a table's metadata from an ITableMetaData. Most dictionaries
 * are shared with the source rather than copied. It also derives the auto-link push relationships
 * and the derived type refs, and for derived types it merges the base tables' relationships into
 * its own. PrepareExpressions can then be called on the built object to swap in prepared copies of
 * the calculated rules without changing the source metadata's rules.
 */
using MetaDataDefinition;
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DataLayer.Expressions;
using System;
using System.Collections.Generic;
using System.Linq;


namespace DataLayer {
	[Serializable]
	public class BriefTableMetaData {
		public string TableRef;
		public string DisplayName;
		public IReadOnlyDictionary<string, IFieldMetaData> Fields;
		[References(typeof(TableMetaData), nameof(TableMetaData.Fields))]
		public string IsNeuronsWorkflowExecutedFieldRef;
		[References(typeof(TableMetaData), nameof(TableMetaData.Fields))]
		public bool IsRecordLockingEnabled;
		[References(typeof(TableMetaData), nameof(TableMetaData.Fields))]
		public string DisplayFieldRef;
		[References(typeof(TableMetaData), nameof(TableMetaData.Fields))]
		public string TypeSelectorFieldRef;
		[References(typeof(TableMetaData), nameof(TableMetaData.Fields))]
		public bool IsInChangeControl;
		public IReadOnlyDictionary<string, IFieldCalculateRule> CalculatedRules;
		public IReadOnlyDictionary<string, IFieldEncryptionMetaData> FieldsEncryption;
		public IReadOnlyDictionary<string, IValidatedFieldMetaData> ValidatedFields;
		public IReadOnlyDictionary<string, IRelationshipMetaData> Relationships;
		public IReadOnlyDictionary<string, IRel2MetaData> Rel2;
		public Dictionary<string, List<RelationshipRef>> PushToRelationships;
		public List<string> DerivedTypesRefs;
		public List<string> CompositeContracts;
		public List<IDisplayField> SearchPreviewFields;

		public BriefTableMetaData(ISessionContext context, ITableMetaData meta) {
			this.TableRef = meta.TableRef;
			this.DisplayName = meta.DisplayName;
			this.IsInChangeControl = meta.IsInChangeControl;
			this.Fields = meta.Fields;
			this.CalculatedRules = meta.CalculatedRules;
			this.IsNeuronsWorkflowExecutedFieldRef = meta.IsNeuronsWorkflowExecutedFieldRef;
			this.IsRecordLockingEnabled = meta.IsRecordLockingEnabled;
			this.DisplayFieldRef = meta.DisplayFieldRef;
			this.FieldsEncryption = meta.FieldsEncryption;
			this.TypeSelectorFieldRef = meta.TypeSelectorFieldRef;
			this.ValidatedFields = meta.ValidatedFields;
			this.Relationships = meta.Relationships;
			this.Rel2 = meta.Rel2;
			// PushToRelationships stays null when no auto-link relationships are found, so readers
			// must handle null rather than an empty dictionary.
			var rels = RuleDef.BuildAutoLinkRelationshipDictionary(context, meta);
			if (rels.Count != 0) {
				this.PushToRelationships = rels;
			}
			// DerivedTypesRefs and CompositeContracts fall back to empty lists, whereas
			// SearchPreviewFields stays null when the source has none.
			this.DerivedTypesRefs = meta.GetDerivedTypes(context)?.Select(t => t.TableRef).ToList() ?? new List<string>();
			this.SearchPreviewFields = meta.SearchPreviewFields != null ? meta.SearchPreviewFields.ToList() : null;
			this.CompositeContracts = meta.CompositeContracts != null ? meta.CompositeContracts.ToList() : new List<string>();

			if (meta.IsDerivedType()) {
				var baseRefs = meta.GetBaseTableRefs();
				foreach (var baseRef in baseRefs) {
					var baseMeta = Meta.Readonly.Get<ITableMetaData>(baseRef, context);
					// Each pass copies the current merge result and adds only missing keys. The
					// table's own relationships therefore win over base ones, and for a key shared
					// by two bases the one listed first is kept.
					var relationships = this.Relationships.ToDictionary(s => s.Key, s => s.Value);

					foreach (var r in baseMeta.Relationships.Keys) {
						if (!relationships.ContainsKey(r))
							relationships.Add(r, baseMeta.Relationships[r]);
					}
					this.Relationships = relationships;
				}
			}
		}

		public BriefTableMetaData() { }

		/// <summary>
		/// Clones every rule before preparing its expression, so the shared source rules stay
		/// unchanged; each value must clone to a FieldCalculateRule or the cast throws. Returns
		/// this instance, now holding the prepared copies.
		/// </summary>
		public BriefTableMetaData PrepareExpressions(ISessionContext context, IExpressionPreparer expressionPreparer) {
			var calculatedRules = this.CalculatedRules.ToDictionary(p => p.Key, p => {
				var f = (FieldCalculateRule)((ICloneable)p.Value).Clone();
				f.CalculatedExpression = expressionPreparer.PrepareExpression(f.CalculatedExpression, context);
				return (IFieldCalculateRule)f;
			});
			this.CalculatedRules = new ReadOnlyDictionary<string, IFieldCalculateRule>(calculatedRules);
			return this;
		}
	}
}
