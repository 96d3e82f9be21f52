/*
 * Authentication schemes the header parsing can report; Basic is the only member.
 */
namespace SaaS.WebUI.Extensions
{
	public enum HttpAuthSchemeType
	{
		Basic
	}
}
