namespace DataLayer
{
	public enum ExecutionMode
	{
		Execute,
		Tracking,
		Simulated,
		Immediate,
		Insert,
		SmokeTest
	}
}
