/*
 * Execution modes, with default values counting up from Immediate at 0.
 */
namespace DataLayer
{
	public enum ExecutionMode
	{
		Immediate,
		Execute,
		Tracking,
		Simulated,
		Insert,
		SmokeTest
	}
}
