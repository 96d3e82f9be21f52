using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class IndexMetaData : IIndexMetaData
	{
		public string IndexName { get; set; }
		public string Description { get; set; }
		public bool Unique { get; set; }
		public bool System { get; set; }
		public bool IsClustered { get; set; }
		public bool IsDisabled { get; set; }
		public bool IsPrimaryKey { get; set; }
		public IndexOrigin Origin { get; set; }
		public List<IndexField> Fields { get; set; }
		public List<IndexCondition> Conditions { get; set; }

		public bool HasConditions()
		{
			return Conditions != null && Conditions.Count > 0;
		}

		public object Clone()
		{
			var clone = (IndexMetaData)MemberwiseClone();
			clone.Fields = Fields == null ? null : new List<IndexField>(Fields);
			clone.Conditions = Conditions == null ? null : new List<IndexCondition>(Conditions);
			return clone;
		}

		IReadOnlyList<IIndexField> IIndexMetaData.Fields => Fields;
		IReadOnlyList<IIndexCondition> IIndexMetaData.Conditions => Conditions;
	}
}
