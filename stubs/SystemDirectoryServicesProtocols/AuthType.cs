// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
namespace System.DirectoryServices.Protocols
{
	public enum AuthType
	{
		Anonymous = 0,
		Basic = 1,
		Negotiate = 2,
		Ntlm = 3,
		Digest = 4,
		Sicily = 5,
		Dpa = 6,
		Msn = 7,
		External = 8,
		Kerberos = 9
	}
}
