// Stands in for MailBee.NET (commercial mail library) (no NuGet package here): MailBee.SmtpMail.Smtp.
using System;
using System.Net;
using System.Net.Mail;
using MailBee.Security;

namespace MailBee.SmtpMail
{
	/// <summary>
	/// Sends through System.Net.Mail.SmtpClient with the first configured server (implicit SSL on connect is not supported).
	/// </summary>
	public class Smtp : IDisposable
	{
		public Smtp()
		{
			SmtpServers = new SmtpServerCollection();
		}

		public MailBee.Mime.MailMessage Message { get; set; }

		public SmtpServerCollection SmtpServers { get; private set; }

		public bool Send()
		{
			if (Message == null || Message.SystemMessage == null)
			{
				throw new InvalidOperationException("No message to send.");
			}

			if (SmtpServers.Count == 0)
			{
				throw new InvalidOperationException("No SMTP server is configured.");
			}

			var server = SmtpServers[0];
			if (server.SslMode == SslStartupMode.OnConnect)
			{
				throw new NotSupportedException("SSL on connect (SMTPS) is not supported by this stand-in.");
			}

			using (var client = new SmtpClient(server.Name, server.Port))
			{
				client.EnableSsl = server.SslMode != SslStartupMode.Manual;
				if (!string.IsNullOrEmpty(server.AccountName))
				{
					client.UseDefaultCredentials = false;
					client.Credentials = new NetworkCredential(server.AccountName, server.Password);
				}

				client.Send(Message.SystemMessage);
			}

			return true;
		}

		public void Dispose()
		{
		}
	}
}
