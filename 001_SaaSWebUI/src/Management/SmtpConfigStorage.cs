/*
 * Caches one SmtpConfig per application id in a concurrent dictionary. Each entry is built on
 * first request from the same system.net/mailSettings/smtp section, so every tenant starts with
 * identical settings.
 */
using System.Collections.Concurrent;
using System.Configuration;
using System.Net.Configuration;
using DALSATIA.Email;

namespace SaaS.WebUI.Management
{
	/// <summary>The tenants' outgoing mail settings: the server, login and sender of web.config's system.net/mailSettings/smtp.</summary>
	public class SmtpConfigStorage
	{
		private readonly ConcurrentDictionary<string, SmtpConfig> _configs = new ConcurrentDictionary<string, SmtpConfig>();

		public SmtpConfig Get(string applicationId)
		{
			// A null id is stored under the empty string. Under concurrent first calls, Read may
			// run more than once, but only one result is kept for the id.
			return _configs.GetOrAdd(applicationId ?? string.Empty, id => Read());
		}

		private static SmtpConfig Read()
		{
			// With no such section, the result has a null host, port 25, SSL off, an empty account
			// and a null sender.
			var section = ConfigurationManager.GetSection("system.net/mailSettings/smtp") as SmtpSection;
			var network = section?.Network;
			return new SmtpConfig
			{
				Server = new SmtpConfig.SmtpServer
				{
					Host = network?.Host,
					Port = network?.Port ?? 25,
					UseSsl = network?.EnableSsl ?? false,
					Login = new SmtpConfig.SmtpServer.SmtpLogin { Account = network?.UserName ?? string.Empty, Password = network?.Password, Domain = network?.ClientDomain }
				},
				Sender = new SmtpConfig.SmtpSender { account = section?.From },
				Email = new SmtpConfig.EmailConfig()
			};
		}
	}
}
