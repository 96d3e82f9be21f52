// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
namespace System.DirectoryServices.Protocols
{
	public class LdapSessionOptions
	{
		private readonly LdapConnection _connection;

		internal LdapSessionOptions(LdapConnection connection)
		{
			_connection = connection;
		}

		public int ProtocolVersion { get; set; } = 3;

		public bool SecureSocketLayer { get; set; }

		public VerifyServerCertificateCallback VerifyServerCertificate { get; set; }

		public ReferralChasingOptions ReferralChasing { get; set; }

		/// <summary>StartTLS (extended operation 1.3.6.1.4.1.1466.20037), then TLS on the same connection.</summary>
		public void StartTransportLayerSecurity(DirectoryControlCollection controls)
		{
			_connection.StartTls();
		}
	}
}
