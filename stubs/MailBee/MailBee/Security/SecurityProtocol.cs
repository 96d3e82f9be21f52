// Stands in for MailBee.NET (commercial mail library) (no NuGet package here): MailBee.Security.SecurityProtocol.
namespace MailBee.Security
{
	public enum SecurityProtocol
	{
		Auto,
		Ssl3,
		Tls1,
		Tls11,
		Tls12
	}
}
