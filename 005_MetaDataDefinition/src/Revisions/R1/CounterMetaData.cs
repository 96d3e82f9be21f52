/*
 * Counter definition with a name, a textual initial value, an integer increment, audit fields and
 * revisions. Id reads and writes Name itself, so setting either changes both, and Clone returns a
 * shallow copy.
 */
using System;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	[MetaDataType("Frs_def_counters", "Name")]
	public class CounterMetaData : IMetaData, ICounterMetaData
	{
		public string Name { get; set; }
		public string InitialValue { get; set; }
		public int Increment { get; set; }
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public string Id
		{
			get { return Name; }
			set { Name = value; }
		}
		public int Revision { get; set; }
		public int TenantMetaRevision { get; set; }

		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
