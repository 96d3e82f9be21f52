/*
 * Kinds of login. LogIn, Interactive and Password equal NewLogin (0), and Web equals Website (4).
 */
namespace DataLayer.Security.SecurityHistory
{
	public enum LoginType
	{
		NewLogin,
		LogIn = NewLogin,
		Interactive = NewLogin,
		Password = NewLogin,
		Implicit,
		Resumed,
		RoleChange,
		Website,
		Web = Website
	}
}
