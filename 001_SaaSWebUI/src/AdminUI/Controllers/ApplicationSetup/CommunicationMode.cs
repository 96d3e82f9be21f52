/*
 * Enumerates the two contact channels, Email and Phone.
 */
namespace SaaS.WebUI.AdminUI.Controllers.ApplicationSetup
{
	public enum CommunicationMode
	{
		Email,
		Phone
	}
}
