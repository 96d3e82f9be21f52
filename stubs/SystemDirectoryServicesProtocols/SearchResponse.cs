// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
namespace System.DirectoryServices.Protocols
{
	public class SearchResponse : DirectoryResponse
	{
		internal SearchResponse(ResultCode resultCode, string matchedDN, string errorMessage, DirectoryControl[] controls, SearchResultEntryCollection entries)
			: base(resultCode, matchedDN, errorMessage, controls)
		{
			Entries = entries;
		}

		public SearchResultEntryCollection Entries { get; }
	}
}
