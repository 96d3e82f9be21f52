// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
namespace System.DirectoryServices.Protocols
{
	public class LdapDirectoryIdentifier
	{
		public LdapDirectoryIdentifier(string server) : this(server, 0)
		{
		}

		public LdapDirectoryIdentifier(string server, int portNumber)
		{
			Servers = string.IsNullOrEmpty(server) ? new string[0] : server.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			PortNumber = portNumber;
		}

		public string[] Servers { get; }

		public int PortNumber { get; }
	}
}
