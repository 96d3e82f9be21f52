/*
 * Definition of a table index with flags, fields and filter conditions; two definitions count as
 * equal by flags and content, not by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
		public List<IndexField> Fields { get; set; } = new List<IndexField>();
		public List<IndexCondition> Conditions { get; set; } = new List<IndexCondition>();

		/// <summary>
		/// True only when Conditions is non-null and holds at least one entry.
		/// </summary>
		public bool HasConditions()
		{
			return Conditions != null && Conditions.Count > 0;
		}

		// the same index: what saving a business object compares a stored index with, the saved one's and the table's (BoChange)
		public override bool Equals(object obj)
		{
			// Name, Description, System and Origin play no part; fields and conditions must match
			// in the same order, ignoring case.
			var other = obj as IndexMetaData;
			return other != null && Unique == other.Unique && IsClustered == other.IsClustered && IsDisabled == other.IsDisabled
				&& IsPrimaryKey == other.IsPrimaryKey && Keys(this).SequenceEqual(Keys(other), StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Hashes the name case-insensitively, treating a null name as an empty one.
		/// </summary>
		public override int GetHashCode()
		{
			return StringComparer.OrdinalIgnoreCase.GetHashCode(IndexName ?? "");
		}

		private static IEnumerable<string> Keys(IndexMetaData index)
		{
			// Fields come first, then conditions, and a null list counts as empty; for example a
			// field Code, Descending, not included gives "Code Descending False" and a condition
			// Status In A gives "Status In A".
			return (index.Fields ?? new List<IndexField>()).Select(f => f.FieldRef + " " + f.Order + " " + f.Included)
				.Concat((index.Conditions ?? new List<IndexCondition>()).Select(c => c.FieldRef + " " + c.Operation + " " + c.Value));
		}

		/// <summary>
		/// Copies both lists so a clone can add or remove entries on its own, but the IndexField
		/// and IndexCondition items stay shared with the original.
		/// </summary>
		public object Clone()
		{
			var clone = (IndexMetaData)MemberwiseClone();
			clone.Fields = Fields == null ? null : new List<IndexField>(Fields);
			clone.Conditions = Conditions == null ? null : new List<IndexCondition>(Conditions);
			return clone;
		}

		/// <summary>
		/// The read-only views return the lists themselves, not copies.
		/// </summary>
		IReadOnlyList<IIndexField> IIndexMetaData.Fields => Fields;
		IReadOnlyList<IIndexCondition> IIndexMetaData.Conditions => Conditions;
	}
}
