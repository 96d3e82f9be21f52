/*
 * Identity store status; NotVerified is 0, so it is the enum's default value.
 */
namespace DataLayer
{
	public enum IdentityStoreEnum
	{
		NotVerified = 0,
		Exists,
		NotExist
	}
}
