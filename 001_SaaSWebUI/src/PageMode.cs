/*
 * Page modes in order, with Login as the zero default.
 */
namespace SaaS.WebUI
{
	public enum PageMode
	{
		Login = 0,
		SelectRole,
		ForgetPassword,
		ChangeForgotten,
		ChangeExpired,
		Redirecting
	}
}
