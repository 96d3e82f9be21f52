// Stands in for .NET Framework's System.DirectoryServices.Protocols (LDAP v3 client), which Mono 6.8 ships unimplemented
// (every call throws NotImplementedException): simple bind and search over LDAP/LDAPS (BER-encoded, RFC 4511).
using System.Collections;

namespace System.DirectoryServices.Protocols
{
	/// <summary>The attributes of an entry by name (case-insensitive, as LDAP attribute descriptions are).</summary>
	public class SearchResultAttributeCollection : DictionaryBase
	{
		internal SearchResultAttributeCollection()
		{
		}

		public DirectoryAttribute this[string attributeName] => (DirectoryAttribute)InnerHashtable[attributeName.ToLowerInvariant()];

		public ICollection AttributeNames
		{
			get
			{
				var names = new ArrayList();
				foreach (DirectoryAttribute attribute in InnerHashtable.Values)
				{
					names.Add(attribute.Name);
				}
				return names;
			}
		}

		public ICollection Values => InnerHashtable.Values;

		public bool Contains(string attributeName) => InnerHashtable.Contains(attributeName.ToLowerInvariant());

		public void CopyTo(DirectoryAttribute[] array, int index) => InnerHashtable.Values.CopyTo(array, index);

		internal void Add(DirectoryAttribute attribute)
		{
			InnerHashtable[attribute.Name.ToLowerInvariant()] = attribute;
		}

		internal void Add(string name, DirectoryAttribute attribute)
		{
			InnerHashtable[name.ToLowerInvariant()] = attribute;
		}
	}
}
