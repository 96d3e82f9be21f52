// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
using System.Security.Cryptography.X509Certificates;

namespace System.DirectoryServices.Protocols
{
	public delegate bool VerifyServerCertificateCallback(LdapConnection connection, X509Certificate certificate);
}
