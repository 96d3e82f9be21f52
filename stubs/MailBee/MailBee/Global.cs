// Stands in for MailBee.NET (commercial mail library) (no NuGet package here): MailBee.Global.
namespace MailBee
{
	public static class Global
	{
		public static string LicenseKey { get; set; }
	}
}
