/*
 * Lock states; None, NoLock and NotLocked are aliases that share the value 0.
 */
namespace DataLayer
{
	public enum LockType
	{
		None = 0,
		NoLock = None,
		NotLocked = None,
		Soft = 1,
		Hard = 2,
		BruteForceLock = 3
	}
}
