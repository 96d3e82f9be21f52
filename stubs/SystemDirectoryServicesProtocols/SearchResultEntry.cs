// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
namespace System.DirectoryServices.Protocols
{
	public class SearchResultEntry
	{
		internal SearchResultEntry(string distinguishedName, SearchResultAttributeCollection attributes)
		{
			DistinguishedName = distinguishedName;
			Attributes = attributes;
		}

		internal SearchResultEntry(string distinguishedName) : this(distinguishedName, new SearchResultAttributeCollection())
		{
		}

		public string DistinguishedName { get; }

		public SearchResultAttributeCollection Attributes { get; }

		public DirectoryControl[] Controls { get; } = new DirectoryControl[0];
	}
}
