/*
 * Lists the three business rule block kinds a validation response reports.
 */
namespace SaaS.ComponentConfigDefinition
{
	public enum BlockType
	{
		Trigger,
		Condition,
		Action
	}
}
