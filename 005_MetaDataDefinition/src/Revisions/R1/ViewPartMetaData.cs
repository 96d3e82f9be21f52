/*
 * Stores a view part that binds a view and a table to field mappings keyed by name. It is a
 * metadata type keyed on Name, with revision data.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	[MetaDataType("Frs_def_viewparts", "Name")]
	public class ViewPartMetaData : IMetaData, IViewPartMetaData
	{
		/// <summary>
		/// Id has no storage of its own and aliases Name, so renaming the part changes its key.
		/// </summary>
		public string Id
		{
			get { return Name; }
			set { Name = value; }
		}
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public int Revision { get; set; }
		public int TenantMetaRevision { get; set; }
		public string Name { get; set; }
		public string ViewRef { get; set; }
		public string TableRef { get; set; }
		public string TenantUrl { get; set; }
		public Dictionary<string, ViewMapping> Mappings { get; set; }

		IReadOnlyDictionary<string, ViewMapping> IViewPartMetaData.Mappings => Mappings;

		/// <summary>
		/// The clone shares the Mappings dictionary and its ViewMapping objects with the original.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
