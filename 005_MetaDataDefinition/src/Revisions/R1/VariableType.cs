/*
 * Whether a quick-action variable is a stored prompt or a stored value.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum VariableType
	{
		StoredPrompt,
		StoredValue
	}
}
