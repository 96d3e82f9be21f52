// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
using System.Collections;

namespace System.DirectoryServices.Protocols
{
	public class DirectoryControlCollection : CollectionBase
	{
		public DirectoryControl this[int index] => (DirectoryControl)List[index];

		public int Add(DirectoryControl control)
		{
			if (control == null)
			{
				throw new ArgumentNullException(nameof(control));
			}
			return List.Add(control);
		}
	}
}
