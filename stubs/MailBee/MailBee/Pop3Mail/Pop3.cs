// Stands in for MailBee.NET (commercial mail library) (no NuGet package here): MailBee.Pop3Mail.Pop3.
using System;
using System.IO;
using System.Text;
using MailBee.Security;
using MailBee.StandIn;

namespace MailBee.Pop3Mail
{
	/// <summary>
	/// POP3 connection test client: connect (optionally TLS or STLS), log in with USER/PASS, AUTH PLAIN or AUTH LOGIN, quit.
	/// </summary>
	public class Pop3 : IDisposable
	{
		private MailTextClient _client;

		public Pop3()
		{
			Timeout = 30000;
		}

		public SslStartupMode SslMode { get; set; }

		/// <summary>
		/// Stored but never read by Connect or StartTls in this stub, so the platform picks the TLS
		/// version. MailBee uses this setting when it negotiates SSL.
		/// </summary>
		public SecurityProtocol SslProtocol { get; set; }

		public int Timeout { get; set; }

		public bool IsConnected
		{
			get { return _client != null; }
		}

		public bool Connect(string serverName, int port)
		{
			Disconnect();
			_client = new MailTextClient(serverName, port, SslMode == SslStartupMode.OnConnect, Timeout);
			Expect(_client.ReadLine());
			if (SslMode == SslStartupMode.UseStartTls || SslMode == SslStartupMode.UseStartTlsIfSupported)
			{
				_client.WriteLine("STLS");
				var reply = _client.ReadLine();
				if (reply.StartsWith("+OK", StringComparison.OrdinalIgnoreCase))
				{
					_client.StartTls();
				}
				else if (SslMode == SslStartupMode.UseStartTls)
				{
					throw new InvalidOperationException("The POP3 server refused STLS: " + reply);
				}
			}

			return true;
		}

		public bool Login(string accountName, string password, AuthenticationMethods authMethods)
		{
			if (_client == null)
			{
				throw new InvalidOperationException("Not connected.");
			}

			if (authMethods == AuthenticationMethods.None)
			{
				return true;
			}

			if ((authMethods & (AuthenticationMethods.Regular | AuthenticationMethods.Auto)) != 0)
			{
				Send("USER " + accountName);
				Send("PASS " + password);
				return true;
			}

			if ((authMethods & AuthenticationMethods.Plain) != 0)
			{
				Send("AUTH PLAIN " + MailTextClient.PlainCredentials(accountName, password));
				return true;
			}

			if ((authMethods & AuthenticationMethods.AuthLogin) != 0)
			{
				_client.WriteLine("AUTH LOGIN");
				ExpectContinuation(_client.ReadLine());
				_client.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(accountName ?? string.Empty)));
				ExpectContinuation(_client.ReadLine());
				Send(Convert.ToBase64String(Encoding.UTF8.GetBytes(password ?? string.Empty)));
				return true;
			}

			throw new NotSupportedException("Authentication method " + authMethods + " is not supported by this POP3 client.");
		}

		public void Dispose()
		{
			Disconnect();
		}

		public bool Disconnect()
		{
			if (_client != null)
			{
				try
				{
					_client.WriteLine("QUIT");
					_client.ReadLine();
				}
				catch (IOException)
				{
				}
				finally
				{
					_client.Dispose();
					_client = null;
				}
			}

			return true;
		}

		private void Send(string command)
		{
			_client.WriteLine(command);
			Expect(_client.ReadLine());
		}

		private static void Expect(string reply)
		{
			if (!reply.StartsWith("+OK", StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException("POP3 server error: " + reply);
			}
		}

		private static void ExpectContinuation(string reply)
		{
			if (!reply.StartsWith("+", StringComparison.Ordinal))
			{
				throw new InvalidOperationException("POP3 server error: " + reply);
			}
		}
	}
}
