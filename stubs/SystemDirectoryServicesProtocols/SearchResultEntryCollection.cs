// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
using System.Collections;

namespace System.DirectoryServices.Protocols
{
	public class SearchResultEntryCollection : ReadOnlyCollectionBase
	{
		internal SearchResultEntryCollection()
		{
		}

		public SearchResultEntry this[int index] => (SearchResultEntry)InnerList[index];

		internal void Add(SearchResultEntry entry)
		{
			InnerList.Add(entry);
		}

		public bool Contains(SearchResultEntry value) => InnerList.Contains(value);

		public int IndexOf(SearchResultEntry value) => InnerList.IndexOf(value);

		public void CopyTo(SearchResultEntry[] values, int index) => InnerList.CopyTo(values, index);
	}
}
