/*
 * Numbers the password hash algorithms; Default shares SHA512's value, 4.
 */
namespace DataLayer
{
	public enum PasswordHashAlgorithm
	{
		SHA1 = 1,
		SHA256 = 2,
		SHA384 = 3,
		SHA512 = 4,
		Rfc2898SHA256 = 5,
		Default = SHA512
	}
}
