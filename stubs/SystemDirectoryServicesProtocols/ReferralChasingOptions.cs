// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
namespace System.DirectoryServices.Protocols
{
	[Flags]
	public enum ReferralChasingOptions
	{
		None = 0,
		Subordinate = 0x20,
		External = 0x40,
		All = Subordinate | External
	}
}
