// Stands in for MailBee.NET (commercial mail library) (no NuGet package here): MailBee.SmtpMail.SmtpServerCollection.
using System.Collections;
using System.Collections.Generic;

namespace MailBee.SmtpMail
{
	public class SmtpServerCollection : IEnumerable<SmtpServer>
	{
		private readonly List<SmtpServer> _servers = new List<SmtpServer>();

		public int Count
		{
			get { return _servers.Count; }
		}

		public SmtpServer this[int index]
		{
			get { return _servers[index]; }
		}

		public SmtpServer Add(string serverName)
		{
			var server = new SmtpServer(serverName);
			_servers.Add(server);
			return server;
		}

		public IEnumerator<SmtpServer> GetEnumerator()
		{
			return _servers.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
