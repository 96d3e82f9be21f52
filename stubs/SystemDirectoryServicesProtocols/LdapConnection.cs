// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace System.DirectoryServices.Protocols
{
	/// <summary>
	/// An LDAP v3 connection: simple bind (AuthType Basic or Anonymous) and search, over TCP, LDAPS or StartTLS.
	/// The Windows-integrated binds (Negotiate, NTLM, Kerberos) are SASL mechanisms this client does not carry: they answer
	/// AuthMethodNotSupported, as a server without them does.
	/// </summary>
	public class LdapConnection : IDisposable
	{
		private TcpClient _client;
		private Stream _stream;
		private int _messageId;
		private bool _bound;

		public LdapConnection(string server) : this(new LdapDirectoryIdentifier(server))
		{
		}

		public LdapConnection(LdapDirectoryIdentifier identifier)
		{
			Directory = identifier ?? throw new ArgumentNullException(nameof(identifier));
			SessionOptions = new LdapSessionOptions(this);
		}

		public LdapConnection(LdapDirectoryIdentifier identifier, NetworkCredential credential) : this(identifier)
		{
			Credential = credential;
		}

		public LdapConnection(LdapDirectoryIdentifier identifier, NetworkCredential credential, AuthType authType) : this(identifier, credential)
		{
			AuthType = authType;
		}

		public LdapDirectoryIdentifier Directory { get; }

		public NetworkCredential Credential { private get; set; }

		public AuthType AuthType { get; set; } = AuthType.Negotiate;

		public bool AutoBind { get; set; } = true;

		public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

		public LdapSessionOptions SessionOptions { get; }

		public void Bind()
		{
			Bind(Credential);
		}

		public void Bind(NetworkCredential newCredential)
		{
			Connect();
			string name = string.Empty, password = string.Empty;
			// When Credential is null, this stub sends an anonymous simple bind with empty name
			// and password even under the default Negotiate, unlike the .NET class, which then
			// binds with the current user's Windows credentials.
			if (AuthType != AuthType.Anonymous && newCredential != null)
			{
				if (AuthType != AuthType.Basic)
				{
					throw new LdapException((int)ResultCode.AuthMethodNotSupported, "The authentication method is not supported.");
				}
				name = string.IsNullOrEmpty(newCredential.Domain) ? newCredential.UserName : newCredential.Domain + "\\" + newCredential.UserName;
				password = newCredential.Password ?? string.Empty;
			}
			var request = Ber.Tlv(0x60, Ber.Int(SessionOptions.ProtocolVersion), Ber.String(name), Ber.String(password, 0x80));
			var response = Exchange(request, null, null);
			var result = ReadResult(response[0].Value);
			if (result.Item1 != ResultCode.Success)
			{
				throw new LdapException((int)result.Item1, result.Item1 == ResultCode.InappropriateAuthentication || (int)result.Item1 == 49
					? "The supplied credential is invalid." : result.Item3) { ServerErrorMessage = result.Item3 };
			}
			_bound = true;
		}

		public DirectoryResponse SendRequest(DirectoryRequest request)
		{
			var search = request as SearchRequest;
			if (search == null)
			{
				// Add, modify, delete, compare and extended requests all throw here, unlike the
				// .NET class, which sends each of them to the server.
				throw new NotSupportedException("Only search requests are supported.");
			}
			if (!_bound && AutoBind)
			{
				Bind();
			}

			var attributes = new List<byte[]>();
			foreach (string attribute in search.Attributes)
			{
				attributes.Add(Ber.String(attribute));
			}
			var body = Ber.Tlv(0x63,
				Ber.String(search.DistinguishedName),
				Ber.Int((int)search.Scope, Ber.Enumerated),
				Ber.Int(0, Ber.Enumerated),
				Ber.Int(search.SizeLimit),
				Ber.Int((long)search.TimeLimit.TotalSeconds),
				Ber.Bool(search.TypesOnly),
				LdapFilter.Encode(search.Filter as string),
				Ber.Tlv(Ber.Sequence, attributes.ToArray()));

			var entries = new SearchResultEntryCollection();
			DirectoryControl[] controls = null;
			var done = Exchange(body, search.Controls, (op, content) =>
			{
				// Search result references (0x73) reach this callback but are not kept, so the
				// response carries entries only, unlike the .NET class, whose SearchResponse also
				// lists the references.
				if (op == 0x64)
				{
					entries.Add(ReadEntry(content));
				}
			});
			var result = ReadResult(done[0].Value);
			controls = done.Count > 1 ? ReadControls(done[1].Value) : new DirectoryControl[0];
			var response = new SearchResponse(result.Item1, result.Item2, result.Item3, controls, entries);
			if (result.Item1 != ResultCode.Success && result.Item1 != ResultCode.SizeLimitExceeded)
			{
				throw new DirectoryOperationException(response, string.IsNullOrEmpty(result.Item3) ? result.Item1.ToString() : result.Item3);
			}
			return response;
		}

		internal void StartTls()
		{
			Connect();
			// Only the StartTLS request name goes out: controls given to
			// StartTransportLayerSecurity are not sent, unlike the .NET class, which passes them
			// to the server.
			var request = Ber.Tlv(0x77, Ber.String("1.3.6.1.4.1.1466.20037", 0x80));
			var result = ReadResult(Exchange(request, null, null)[0].Value);
			if (result.Item1 != ResultCode.Success)
			{
				throw new LdapException((int)result.Item1, result.Item3);
			}
			_stream = Secure(_stream);
		}

		public void Dispose()
		{
			if (_stream != null)
			{
				try
				{
					var unbind = Ber.Tlv(Ber.Sequence, Ber.Int(++_messageId), Ber.Tlv(0x42, new byte[0]));
					_stream.Write(unbind, 0, unbind.Length);
				}
				catch (IOException)
				{
				}
				_stream.Dispose();
				_stream = null;
			}
			_client?.Close();
			_client = null;
		}

		private void Connect()
		{
			if (_stream != null)
			{
				return;
			}
			if (Directory.Servers.Length == 0)
			{
				throw new LdapException(81, "The LDAP server is unavailable.");
			}
			// Only the first of the space-separated servers is tried, unlike the .NET class, which
			// moves on to the next host in the list when one cannot be reached.
			string host = Directory.Servers[0];
			int port = Directory.PortNumber > 0 ? Directory.PortNumber : SessionOptions.SecureSocketLayer ? 636 : 389;
			int colon = host.LastIndexOf(':');
			if (colon > 0 && host.IndexOf(']') < colon)
			{
				port = int.Parse(host.Substring(colon + 1));
				host = host.Substring(0, colon);
			}
			try
			{
				_client = new TcpClient();
				if (!_client.ConnectAsync(host, port).Wait(Timeout))
				{
					throw new TimeoutException();
				}
				_client.ReceiveTimeout = _client.SendTimeout = (int)Timeout.TotalMilliseconds;
				_stream = _client.GetStream();
				if (SessionOptions.SecureSocketLayer)
				{
					_stream = Secure(_stream);
				}
			}
			catch (Exception ex) when (!(ex is LdapException))
			{
				Dispose();
				throw new LdapException(81, "The LDAP server is unavailable.", ex);
			}
		}

		private Stream Secure(Stream stream)
		{
			var ssl = new SslStream(stream, false, (sender, certificate, chain, errors) =>
				SessionOptions.VerifyServerCertificate != null ? SessionOptions.VerifyServerCertificate(this, certificate) : errors == SslPolicyErrors.None);
			ssl.AuthenticateAsClient(Directory.Servers[0].Split(':')[0]);
			return ssl;
		}

		/// <summary>Sends one operation and reads the answers to it up to its final one (handing the others to onOther).</summary>
		private List<KeyValuePair<int, byte[]>> Exchange(byte[] operation, DirectoryControlCollection controls, Action<int, byte[]> onOther)
		{
			int id = ++_messageId;
			var parts = new List<byte[]> { Ber.Int(id), operation };
			if (controls != null && controls.Count > 0)
			{
				var encoded = new List<byte[]>();
				foreach (DirectoryControl control in controls)
				{
					var value = control.GetValue();
					encoded.Add(Ber.Tlv(Ber.Sequence, Ber.String(control.Type), Ber.Bool(control.IsCritical), Ber.Octets(value)));
				}
				parts.Add(Ber.Tlv(0xA0, encoded.ToArray()));
			}
			var message = Ber.Tlv(Ber.Sequence, parts.ToArray());
			_stream.Write(message, 0, message.Length);
			_stream.Flush();

			while (true)
			{
				var element = Ber.ReadElement(_stream);
				if (element == null)
				{
					throw new LdapException(81, "The LDAP server is unavailable.");
				}
				var items = Ber.Read(Ber.Read(element)[0].Value);
				if ((int)Ber.ReadInt(items[0].Value) != id)
				{
					continue;
				}
				int op = items[1].Key;
				if (op == 0x64 || op == 0x73)
				{
					onOther?.Invoke(op, items[1].Value);
					continue;
				}
				var final = new List<KeyValuePair<int, byte[]>> { items[1] };
				if (items.Count > 2)
				{
					final.Add(items[2]);
				}
				return final;
			}
		}

		private static Tuple<ResultCode, string, string> ReadResult(byte[] content)
		{
			var items = Ber.Read(content);
			return Tuple.Create((ResultCode)(int)Ber.ReadInt(items[0].Value),
				System.Text.Encoding.UTF8.GetString(items[1].Value), System.Text.Encoding.UTF8.GetString(items[2].Value));
		}

		private static SearchResultEntry ReadEntry(byte[] content)
		{
			var items = Ber.Read(content);
			var attributes = new SearchResultAttributeCollection();
			foreach (var attribute in Ber.Read(items[1].Value))
			{
				var parts = Ber.Read(attribute.Value);
				var directoryAttribute = new DirectoryAttribute { Name = System.Text.Encoding.UTF8.GetString(parts[0].Value) };
				foreach (var value in Ber.Read(parts[1].Value))
				{
					directoryAttribute.Add(value.Value);
				}
				attributes.Add(directoryAttribute);
			}
			return new SearchResultEntry(System.Text.Encoding.UTF8.GetString(items[0].Value), attributes);
		}

		private static DirectoryControl[] ReadControls(byte[] content)
		{
			var controls = new List<DirectoryControl>();
			foreach (var control in Ber.Read(content))
			{
				var parts = Ber.Read(control.Value);
				string type = System.Text.Encoding.UTF8.GetString(parts[0].Value);
				bool critical = false;
				byte[] value = null;
				for (int i = 1; i < parts.Count; i++)
				{
					if (parts[i].Key == Ber.Boolean) critical = parts[i].Value.Length > 0 && parts[i].Value[0] != 0;
					else if (parts[i].Key == Ber.OctetString) value = parts[i].Value;
				}
				if (type == "1.2.840.113556.1.4.319") controls.Add(new PageResultResponseControl(critical, value));
				else if (type == "1.2.840.113556.1.4.841") controls.Add(new DirSyncResponseControl(critical, value));
				else controls.Add(new DirectoryControl(type, value, critical, true));
			}
			return controls.ToArray();
		}
	}
}
