// Stands in for MailBee.NET (commercial mail library) (no NuGet package here): MailBee.Security.SslStartupMode.
namespace MailBee.Security
{
	public enum SslStartupMode
	{
		Manual,
		OnConnect,
		UseStartTls,
		UseStartTlsIfSupported
	}
}
