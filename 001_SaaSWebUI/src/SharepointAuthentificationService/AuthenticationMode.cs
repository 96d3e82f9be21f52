/*
 * Lists the authentication modes a remote SOAP authentication service can report.
 */
namespace SaaS.WebUI.SharepointAuthentificationService
{
	[System.Xml.Serialization.XmlType(Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
	public enum AuthenticationMode
	{
		None,
		Windows,
		Passport,
		Forms
	}
}
