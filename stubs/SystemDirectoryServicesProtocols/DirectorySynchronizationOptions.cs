// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
namespace System.DirectoryServices.Protocols
{
	[Flags]
	public enum DirectorySynchronizationOptions : long
	{
		None = 0,
		ObjectSecurity = 0x1,
		ParentsFirst = 0x800,
		PublicDataOnly = 0x2000,
		IncrementalValues = 0x80000000
	}
}
