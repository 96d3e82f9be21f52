/*
 * Filter metadata for one business object, with Id reading and writing TableRef and FilterElements
 * starting as an empty list.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	[MetaDataType("Frs_def_businessobjectfilters", "TableRef")]
	public class BusinessObjectFilterMetaData : IMetaData, IBusinessObjectFilterMetaData
	{
		public string Name { get; set; }
		public string TableRef { get; set; }
		public List<FilterElement> FilterElements { get; set; } = new List<FilterElement>();
		public bool IsBradalinOwned { get; set; }
		public bool IsInChangeControl { get; set; }
		public string Id
		{
			get { return TableRef; }
			set { TableRef = value; }
		}
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public int Revision { get; set; }
		public int TenantMetaRevision { get; set; }

		/// <summary>
		/// IReadOnlyList is covariant, so the same list is returned as a list of IFilterElement
		/// without copying.
		/// </summary>
		IReadOnlyList<IFilterElement> IBusinessObjectFilterMetaData.FilterElements => FilterElements;

		/// <summary>
		/// The shallow clone shares the FilterElements list with the original.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
