// Stands in for MailBee.NET (commercial mail library) (no NuGet package here): MailBee.ImapMail.Imap.
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using MailBee.Security;
using MailBee.StandIn;

namespace MailBee.ImapMail
{
	/// <summary>
	/// IMAP connection test client: connect (optionally TLS or STARTTLS), LOGIN or AUTHENTICATE PLAIN, LIST folders, LOGOUT.
	/// </summary>
	public class Imap : IDisposable
	{
		private static readonly Regex ListLine = new Regex(@"^\* LIST \(([^)]*)\) (NIL|""(?:[^""\\]|\\.)*"") (.*)$", RegexOptions.IgnoreCase);

		private MailTextClient _client;
		private int _tag;

		public Imap()
		{
			Timeout = 30000;
		}

		public SslStartupMode SslMode { get; set; }

		/// <summary>
		/// This stub never reads SslProtocol: Connect and StartTls negotiate TLS without it,
		/// whereas MailBee.NET uses it to choose the TLS protocol version.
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
			var greeting = _client.ReadLine();
			if (!greeting.StartsWith("* OK", StringComparison.OrdinalIgnoreCase) && !greeting.StartsWith("* PREAUTH", StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException("IMAP server error: " + greeting);
			}

			if (SslMode == SslStartupMode.UseStartTls || SslMode == SslStartupMode.UseStartTlsIfSupported)
			{
				var reply = Command("STARTTLS", SslMode == SslStartupMode.UseStartTls);
				if (reply != null)
				{
					_client.StartTls();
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

			// Regular, Auto and AuthLogin all send a plain LOGIN command in this stub, whereas
			// MailBee.NET sends AUTHENTICATE LOGIN for AuthLogin and lets Auto pick from the
			// methods the server advertises.
			if ((authMethods & (AuthenticationMethods.Regular | AuthenticationMethods.Auto | AuthenticationMethods.AuthLogin)) != 0)
			{
				Command("LOGIN " + Quote(accountName) + " " + Quote(password), true);
				return true;
			}

			if ((authMethods & AuthenticationMethods.Plain) != 0)
			{
				var tag = NextTag();
				_client.WriteLine(tag + " AUTHENTICATE PLAIN");
				var reply = _client.ReadLine();
				if (!reply.StartsWith("+", StringComparison.Ordinal))
				{
					throw new InvalidOperationException("IMAP server error: " + reply);
				}

				_client.WriteLine(MailTextClient.PlainCredentials(accountName, password));
				ReadUntilTagged(tag, true, null);
				return true;
			}

			// CramMd5, Ntlm or SaslOAuth2 given alone end here with NotSupportedException, though
			// MailBee.NET supports those methods.
			throw new NotSupportedException("Authentication method " + authMethods + " is not supported by this IMAP client.");
		}

		public FolderCollection DownloadFolders()
		{
			if (_client == null)
			{
				throw new InvalidOperationException("Not connected.");
			}

			var folders = new FolderCollection();
			var tag = NextTag();
			_client.WriteLine(tag + " LIST \"\" \"*\"");
			ReadUntilTagged(tag, true, line =>
			{
				var match = ListLine.Match(line);
				if (!match.Success)
				{
					return;
				}

				var name = match.Groups[3].Value.Trim();
				if (name.StartsWith("{", StringComparison.Ordinal))
				{
					name = _client.ReadLine();
				}

				var delimiter = match.Groups[2].Value;
				folders.Add(new Folder { Name = Unquote(name), Delimiter = delimiter == "NIL" ? null : Unquote(delimiter) });
			});
			return folders;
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
					Command("LOGOUT", false);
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

		private string Command(string command, bool throwOnError)
		{
			var tag = NextTag();
			_client.WriteLine(tag + " " + command);
			return ReadUntilTagged(tag, throwOnError, null);
		}

		private string ReadUntilTagged(string tag, bool throwOnError, Action<string> untagged)
		{
			while (true)
			{
				var line = _client.ReadLine();
				if (!line.StartsWith(tag + " ", StringComparison.Ordinal))
				{
					if (untagged != null)
					{
						untagged(line);
					}

					continue;
				}

				var status = line.Substring(tag.Length + 1);
				if (status.StartsWith("OK", StringComparison.OrdinalIgnoreCase))
				{
					return status;
				}

				if (throwOnError)
				{
					throw new InvalidOperationException("IMAP server error: " + status);
				}

				return null;
			}
		}

		private string NextTag()
		{
			_tag++;
			return "A" + _tag.ToString(CultureInfo.InvariantCulture);
		}

		private static string Quote(string value)
		{
			return "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}

		private static string Unquote(string value)
		{
			if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
			{
				return value.Substring(1, value.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
			}

			return value;
		}
	}
}
