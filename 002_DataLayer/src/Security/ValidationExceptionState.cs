/*
 * Validation outcomes for password and account checks, with None = 0 and the rest numbered 1 to 3.
 */
namespace DataLayer.Security
{
	public enum ValidationExceptionState
	{
		None = 0,
		InternalAccountDisabled,
		NewAndConfirmationPasswordMissmatch,
		OldPasswordMissmatch
	}
}
