// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
namespace System.DirectoryServices.Protocols
{
	public abstract class DirectoryRequest
	{
		public string RequestId { get; set; }

		public DirectoryControlCollection Controls { get; } = new DirectoryControlCollection();
	}
}
