// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
namespace System.DirectoryServices.Protocols
{
	public class SearchRequest : DirectoryRequest
	{
		public SearchRequest()
		{
		}

		public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
		{
			DistinguishedName = distinguishedName;
			Filter = ldapFilter;
			Scope = searchScope;
			if (attributeList != null)
			{
				Attributes.AddRange(attributeList);
			}
		}

		public string DistinguishedName { get; set; }

		public object Filter { get; set; }

		public SearchScope Scope { get; set; } = SearchScope.Subtree;

		public System.Collections.Specialized.StringCollection Attributes { get; } = new System.Collections.Specialized.StringCollection();

		public int SizeLimit { get; set; }

		public TimeSpan TimeLimit { get; set; }

		public bool TypesOnly { get; set; }
	}
}
