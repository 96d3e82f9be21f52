// Stands in for MailBee.NET (commercial mail library) (no NuGet package here): MailBee.StandIn.MailTextClient.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace MailBee.StandIn
{
	/// <summary>
	/// A line-based TCP client (optionally over TLS) shared by the POP3 and IMAP stand-ins.
	/// </summary>
	public sealed class MailTextClient : IDisposable
	{
		private readonly string _host;
		private TcpClient _tcp;
		private Stream _stream;
		private StreamReader _reader;

		public MailTextClient(string host, int port, bool sslOnConnect, int timeoutMilliseconds)
		{
			if (string.IsNullOrEmpty(host))
			{
				throw new ArgumentNullException("host");
			}

			_host = host;
			_tcp = new TcpClient();
			_tcp.ReceiveTimeout = timeoutMilliseconds;
			_tcp.SendTimeout = timeoutMilliseconds;
			_tcp.Connect(host, port);
			_stream = _tcp.GetStream();
			if (sslOnConnect)
			{
				StartTls();
			}
			else
			{
				_reader = new StreamReader(_stream, Encoding.ASCII, false, 4096, true);
			}
		}

		public void StartTls()
		{
			var ssl = new SslStream(_stream, false);
			ssl.AuthenticateAsClient(_host);
			_stream = ssl;
			_reader = new StreamReader(_stream, Encoding.ASCII, false, 4096, true);
		}

		public string ReadLine()
		{
			var line = _reader.ReadLine();
			if (line == null)
			{
				throw new IOException("The mail server closed the connection.");
			}

			return line;
		}

		public void WriteLine(string line)
		{
			var bytes = Encoding.UTF8.GetBytes(line + "\r\n");
			_stream.Write(bytes, 0, bytes.Length);
			_stream.Flush();
		}

		public void Dispose()
		{
			if (_reader != null)
			{
				_reader.Dispose();
				_reader = null;
			}

			if (_stream != null)
			{
				_stream.Dispose();
				_stream = null;
			}

			if (_tcp != null)
			{
				_tcp.Close();
				_tcp = null;
			}
		}

		public static string PlainCredentials(string accountName, string password)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + accountName + "\0" + password));
		}
	}
}
