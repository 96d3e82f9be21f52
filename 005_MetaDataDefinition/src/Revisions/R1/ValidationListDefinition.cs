/*
 * Holds a validation list definition: the source table, the display, stored and sort columns,
 * query conditions, the source kind, flags, permissions and revision data. It is a metadata type
 * keyed on RecId. The read-only interface exposes the column and query members through their
 * interface types. Only RecId, Name, TableRef and one ownership flag carry DBField attributes.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	[MetaDataType("Bradalin_def_validation_lists", "RecId")]
	public class ValidationListDefinition : IMetaData, IValidationListDefinition, IPermission
	{
		/// <summary>
		/// Id has no storage of its own and aliases RecId, so setting either one changes both.
		/// </summary>
		public string Id
		{
			get { return RecId; }
			set { RecId = value; }
		}
		[Id, DBField(DataType = DBDataType.NVarChar)]
		public string RecId { get; set; }
		[DBField(DataType = DBDataType.NVarChar)]
		public string Name { get; set; }
		[DBField(DataType = DBDataType.NVarChar)]
		public string TableRef { get; set; }
		public string DisplayName { get; set; }
		public string Description { get; set; }
		public GridColumnMetaData DisplayValue { get; set; }
		public GridColumnMetaData StoreValue { get; set; }
		public GridColumnMetaData SortField { get; set; }
		public string Sort { get; set; }
		public List<SearchCondition> Query { get; set; }
		public ValidationListSource Source { get; set; }
		public bool Translated { get; set; }
		public bool AutoSelectSingleValue { get; set; }
		public bool SkipConstraintCondition { get; set; }
		[DBField(DataType = DBDataType.Bool)]
		public bool IsBradalinOwned { get; set; }
		public bool IsFrsOwned { get; set; }
		public Permissions? Permissions { get; set; }
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public int Revision { get; set; }
		public int TenantMetaRevision { get; set; }

		IGridColumnMetaData IValidationListDefinition.DisplayValue => DisplayValue;
		IGridColumnMetaData IValidationListDefinition.StoreValue => StoreValue;
		IGridColumnMetaData IValidationListDefinition.SortField => SortField;
		IReadOnlyList<ISearchCondition> IValidationListDefinition.Query => Query;

		/// <summary>
		/// The copy is shallow: it shares the Query list and the three GridColumnMetaData objects,
		/// so changing them through the copy also changes the original.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
