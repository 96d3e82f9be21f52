// Stands in for MailBee.NET (commercial mail library) (no NuGet package here): MailBee.SmtpMail.SmtpServer.
using MailBee.Security;

namespace MailBee.SmtpMail
{
	public class SmtpServer
	{
		public SmtpServer()
		{
			Port = 25;
			AuthMethods = AuthenticationMethods.Auto;
		}

		public SmtpServer(string name)
			: this()
		{
			Name = name;
		}

		public string Name { get; set; }

		public int Port { get; set; }

		public SslStartupMode SslMode { get; set; }

		public string AccountName { get; set; }

		public string Password { get; set; }

		public AuthenticationMethods AuthMethods { get; set; }
	}
}
