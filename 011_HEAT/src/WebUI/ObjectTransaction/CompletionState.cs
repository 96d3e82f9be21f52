/*
 * The outcome of a save or action: incomplete, completed, or prompted.
 */
namespace HEAT.WebUI.ObjectTransaction
{
	public enum CompletionState
	{
		Incomplete = 0,
		Completed = 1,
		Prompted = 2
	}
}
