/*
 * An index's filter condition, made of a field, an operation and a value, which Validate checks
 * for consistency.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class IndexCondition : IIndexCondition
	{
		public string FieldRef { get; set; }
		public IndexConditionOperation Operation { get; set; }
		public string Value { get; set; }

		public void Validate()
		{
			// Validate throws ArgumentException, and a null or empty FieldRef fails before the
			// operation is looked at.
			if (string.IsNullOrEmpty(FieldRef))
				throw new System.ArgumentException("Index condition has no field.");

			switch (Operation)
			{
				// IsNull and IsNotNull, with its alias NotNull, need Value to be null; every other
				// operation needs a non-null Value, though an empty string passes.
				case IndexConditionOperation.IsNotNull:
				case IndexConditionOperation.IsNull:
					if (Value != null)
						throw new System.ArgumentException(string.Format("Index condition {0} {1} does not take a value.", FieldRef, Operation));
					break;
				default:
					if (Value == null)
						throw new System.ArgumentException(string.Format("Index condition {0} {1} has no value.", FieldRef, Operation));
					break;
			}
		}
	}
}
