/*
 * Checks SmtpEmailProtocol.Send against a minimal SMTP server on a loopback TcpListener run in a
 * task, and against a port where nothing listens. ReceiveOne has to be called before Send because
 * it binds the port that Send connects to. Its task's Result holds the text sent after DATA.
 */
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DALSATIA.Email;
using Xunit;

namespace SaaS.Tests.Integrations
{
	public class SmtpMailTests
	{
		/// <summary>
		/// Builds a protocol aimed at the loopback host and the given port, with SendMailTimeout
		/// 10.
		/// </summary>
		private static SmtpEmailProtocol Protocol(int port) =>
			new SmtpEmailProtocol(new SmtpConfig { Server = new SmtpConfig.SmtpServer { Host = "127.0.0.1", Port = port, SendMailTimeout = 10 } });

		/// <summary>Answers one SMTP session on a free port of 127.0.0.1 and hands back what came after DATA.</summary>
		private static Task<string> ReceiveOne(out int port)
		{
			// Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			port = ((IPEndPoint)listener.LocalEndpoint).Port;
			return Task.Run(() =>
			{
				using (var client = listener.AcceptTcpClient())
				using (var stream = client.GetStream())
				using (var reader = new StreamReader(stream, Encoding.ASCII))
				using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
				{
					// The listener stops once the one client is accepted; the accepted connection
					// stays open.
					listener.Stop();
					var data = new StringBuilder();
					writer.WriteLine("220 localhost ready");
					for (string line; (line = reader.ReadLine()) != null;)
					{
						// After DATA it replies 354 and collects lines up to a lone ".". Every
						// other command except QUIT gets 250, so the client keeps going.
						if (line.StartsWith("DATA")) { writer.WriteLine("354 go on"); for (string d; (d = reader.ReadLine()) != "."; ) data.AppendLine(d); writer.WriteLine("250 queued"); }
						else if (line.StartsWith("QUIT")) { writer.WriteLine("221 bye"); break; }
						else writer.WriteLine("250 ok");
					}
					// Reached on QUIT or when the client closes the stream.
					return data.ToString();
				}
			});
		}

		[Fact]
		public void SendHandsTheMessageToTheConfiguredSmtpServer()
		{
			int port;
			var received = ReceiveOne(out port);

			Protocol(port).Send(new MailMessage("helpdesk@example.test", "ljones@example.test", "Incident 10021 resolved", "Your printer works again."), null);

			// Result blocks until the fake server's session ends.
			string data = received.Result;
			Assert.Contains("Subject: Incident 10021 resolved", data);
			Assert.Contains("To: ljones@example.test", data);
			Assert.Contains("Your printer works again.", data);
		}

		[Fact]
		public void SendToAServerThatIsNotThereThrows()
		{
			// Binding port 0 and stopping at once yields a port that was free a moment ago, with
			// nothing listening on it, so Send gets no SMTP server and throws SmtpException.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();

			Assert.Throws<SmtpException>(() => Protocol(port).Send(new MailMessage("helpdesk@example.test", "ljones@example.test", "s", "b"), null));
		}
	}
}
