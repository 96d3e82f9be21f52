/*
 * Describes one field: its database type, length and scale, nullability, display and designer
 * text, ownership and UI flags, link and permissions. IFieldMetaData sees FieldName as Name.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class FieldMetaData : IFieldMetaData, IPermission, System.ICloneable
	{
		public string FieldName { get; set; }
		string IFieldMetaData.Name => FieldName;
		public DBDataType DataType { get; set; }
		public int Length { get; set; }
		public int Scale { get; set; }
		public bool Nullable { get; set; }
		public bool Stored { get; set; }
		public LinkMetaData Link { get; set; }
		public bool System { get; set; }
		public bool IsLocalizable { get; set; }
		/// <summary>
		/// May be null; both Clone and the interface view pass a null straight through.
		/// </summary>
		public Dictionary<string, object> Annotations { get; set; }
		[Localizable]
		public string DisplayName { get; set; }
		public bool Unique { get; set; }
		public string Description { get; set; }
		public string DesignerName { get; set; }
		public bool CommonlySearched { get; set; }
		public bool HideFromUI { get; set; }
		public DateTimeFieldFormat Format { get; set; }
		public bool IsInternal { get; set; }
		public bool IsBradalinOwned { get; set; }
		public bool IsFrsOwned { get; set; }
		public FieldType FieldType { get; set; }
		public bool IsContractField { get; set; }
		public string SourceFieldName { get; set; }
		public string SourceTableRef { get; set; }
		public Permissions? Permissions { get; set; }
		public bool ComputeHash { get; set; }
		public bool IsCommonlyUsed { get; set; }

		ILinkMetaData IFieldMetaData.Link => Link;
		IReadOnlyDictionary<string, object> IFieldMetaData.Annotations => Annotations;

		/// <summary>
		/// Copies every member, then gives the clone its own Annotations dictionary, so adding or
		/// removing keys on one side leaves the other alone. The annotation values, Link and other
		/// reference members stay shared between the two.
		/// </summary>
		public object Clone()
		{
			var clone = (FieldMetaData)MemberwiseClone();
			if (Annotations != null)
				clone.Annotations = new Dictionary<string, object>(Annotations);
			return clone;
		}
	}
}
