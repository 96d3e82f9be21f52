/*
 * Module item that names a business object. It matches table references and relationship keys
 * against Name, ignoring case, after splitting both at the first '#' into a base and a subtype.
 */
using System;

namespace DataLayer.Modularization
{
	public class BusinessObjectTenantModuleItem : TenantModuleItem
	{
		public bool IncludeSubtypes { get; set; }

		/// <summary>
		/// An exact match wins. Otherwise the bases must agree, and either the subtypes are equal
		/// or Name has no subtype and IncludeSubtypes is set; for example, Name Incident with
		/// IncludeSubtypes matches Incident#Major.
		/// </summary>
		public bool MatchesTableRef(string tableRef)
		{
			if (string.IsNullOrEmpty(tableRef) || string.IsNullOrEmpty(Name))
			{
				return false;
			}

			if (string.Equals(tableRef, Name, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			string itemBase = BaseName(Name);
			string refBase = BaseName(tableRef);
			if (!string.Equals(itemBase, refBase, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			string itemSubtype = Subtype(Name);
			string refSubtype = Subtype(tableRef);
			if (string.Equals(itemSubtype, refSubtype, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			return IncludeSubtypes && itemSubtype.Length == 0;
		}

		public bool MatchesRelationshipKey(string relationshipKey)
		{
			if (string.IsNullOrEmpty(relationshipKey))
			{
				return false;
			}

			if (MatchesTableRef(relationshipKey))
			{
				return true;
			}

			int hash = relationshipKey.IndexOf('#');
			if (hash < 0)
			{
				return false;
			}

			int start = hash;
			// Walks left from the first '#' over letters, digits and underscores to find the table
			// reference inside the key, so Owner:Incident#Major is tested as Incident#Major.
			while (start > 0 && char.IsLetterOrDigit(relationshipKey[start - 1]) || start > 0 && relationshipKey[start - 1] == '_')
			{
				start--;
			}

			return MatchesTableRef(relationshipKey.Substring(start));
		}

		private static string BaseName(string tableRef)
		{
			int hash = tableRef.IndexOf('#');
			return hash < 0 ? tableRef : tableRef.Substring(0, hash);
		}

		private static string Subtype(string tableRef)
		{
			int hash = tableRef.IndexOf('#');
			return hash < 0 ? string.Empty : tableRef.Substring(hash + 1);
		}
	}
}
