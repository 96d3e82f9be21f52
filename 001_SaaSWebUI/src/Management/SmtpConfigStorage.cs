namespace SaaS.WebUI.Management
{
	public class SmtpConfigStorage
	{
	}
}
