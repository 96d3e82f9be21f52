/*
 * The writable implementation of IRegExValidationRule, with a public setter on each property so
 * callers fill it by assignment.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class RegExValidationRule : IRegExValidationRule
	{
		public string Name { get; set; }
		public string FieldName { get; set; }
		public string Description { get; set; }
		public bool Disable { get; set; }
		public string Expression { get; set; }
		public string Message { get; set; }
	}
}
