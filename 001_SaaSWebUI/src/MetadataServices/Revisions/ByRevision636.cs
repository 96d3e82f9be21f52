/*
 * Adjusts metadata patch XML for tables at revision 636 so that the table, its fields and its
 * relationships carry explicit permission entries. Objects marked IsFrsOwned get Read and others
 * get Modify, while relationships always get Modify. On insert, every listed field and
 * relationship is stamped in the plain form, and the table gets an individual Permission entry
 * under an ancestor three levels up. On update, the table entry is added only when IsFrsOwned
 * flips, and an updated field is stamped only when its own flag flips. Updated entries use the
 * First-wrapped form that SetPermissions writes when insert is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using DataLayer;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.MetadataServices.Revisions
{
    internal class ByRevision636: MetadataRevisionHandlerBase<TableMetaData>
	{
		public ByRevision636() : base(636) {}

		protected override void HandleInsert(XElement xml, TableMetaData tableMeta, ISessionContext sessionContext)
		{
			var permissions = tableMeta.IsFrsOwned ? Permissions.Read : Permissions.Modify;
			// ElementAt(2) picks the third ancestor (parent, grandparent, then its parent).
			// ElementAt throws if the element has fewer than three ancestors, so the incoming
			// element must be nested at least that deep.
			SetObjectIndividualPermissions(xml.Ancestors().ElementAt(2), permissions, tableMeta.TableRef);

			// The trailing '/.' selects the Field element itself, so each result is the Field node
			// carrying the FRS_ID attribute.
			ProcessFields(xml.XPathSelectElements("./Fields/Field/."), tableMeta);
			ProcessRelationships(xml.XPathSelectElements("./Relationships/Relationship/."), tableMeta);
		}

		protected override void HandleUpdate(XElement xml, TableMetaData oldTableMeta, TableMetaData patchedTableMeta, ISessionContext sessionContext)
		{
			// Comparing old and patched ownership means an update that leaves IsFrsOwned unchanged
			// adds no table Permission entry.
			if (patchedTableMeta.IsFrsOwned != oldTableMeta.IsFrsOwned)
			{
				var permissions = patchedTableMeta.IsFrsOwned ? Permissions.Read : Permissions.Modify;
				SetObjectIndividualPermissions(xml.Ancestors().ElementAt(2), permissions, patchedTableMeta.TableRef);
			}

			ProcessFields(xml.XPathSelectElements("./Updates/Fields/Inserts/Field/."), patchedTableMeta);
			// Updated fields pass the old table so ProcessFields can detect an ownership change.
			// With insert=false, permissions land in each field's Updates child.
			ProcessFields(xml.XPathSelectElements("./Updates/Fields/Updates/Field/."), patchedTableMeta, oldTableMeta, false);
			ProcessRelationships(xml.XPathSelectElements("./Updates/Relationships/Inserts/Relationship/."), patchedTableMeta);
			ProcessRelationships(xml.XPathSelectElements("./Updates/Relationships/Updates/Relationship/."), patchedTableMeta, false);
		}

		private void ProcessFields(
			IEnumerable<XElement> fields,
			TableMetaData tableMeta,
			TableMetaData oldTableMeta = null,
			bool insert = true)
		{
			foreach (var field in fields)
			{
				// The field is looked up by the element's FRS_ID in the table passed in. For
				// updates this is the patched table, so the field's new IsFrsOwned value decides
				// the permission.
				var fieldMeta = tableMeta.Fields[field.Attribute("FRS_ID").Value];
				// An updated field is stamped only if the old table also has it under the same
				// FieldName and its IsFrsOwned value differs; a new or unchanged field is left
				// alone.
				if (insert)
				{
					var permissions = fieldMeta.IsFrsOwned ? Permissions.Read : Permissions.Modify;
					SetFieldPermissions(field, permissions, fields, fieldMeta, tableMeta);
				}
				else if(oldTableMeta != null && oldTableMeta.Fields.ContainsKey(fieldMeta.FieldName) && fieldMeta.IsFrsOwned != oldTableMeta.Fields[fieldMeta.FieldName].IsFrsOwned)
				{
					var permissions = fieldMeta.IsFrsOwned ? Permissions.Read : Permissions.Modify;
					SetFieldPermissions(field.XPathSelectElement("./Updates/."), permissions, fields, fieldMeta, tableMeta, insert);
				}
			}
		}

		private void ProcessRelationships(IEnumerable<XElement> relationships, TableMetaData tableMeta, bool insert = true)
		{
			foreach (var relationship in relationships)
			{
				var relMeta = tableMeta.Relationships[relationship.Attribute("FRS_ID").Value];
				// Relationships are given Modify whatever their ownership.
				var permissions = Permissions.Modify;

				var xElement = insert ? relationship : relationship.XPathSelectElement("./Updates/.");
				SetPermissions(xElement, permissions, insert);
			}
		}

		private void SetObjectIndividualPermissions(XElement topUpdates, Permissions permissions, string tableRef)
		{
			var newPermission = new XElement("Permission",
				new XAttribute("FRS_ID", tableRef),
				new XAttribute("CLR_Type", typeof(PermissionMetaData).FullName),
				new XElement("Updates"));
			// The result is a Permission element holding Updates, which holds a Permissions
			// element whose First child carries the value.
			SetPermissions(newPermission.Element("Updates"), permissions, false);

			// Missing Permissions or Updates containers are created. If both exist the entry is
			// appended, so repeated calls add more Permission elements rather than replacing one.
			var node = topUpdates.Element("Permissions");
			if (node == null)
			{
				topUpdates.Add(new XElement("Permissions", new XElement("Updates", newPermission)));
				return;
			}

			var patchUpdates = node.Element("Updates");
			if (patchUpdates == null)
			{
				node.Add(new XElement("Updates", newPermission));
				return;
			}

			patchUpdates.Add(newPermission);
		}

		private void SetFieldPermissions(XElement field, Permissions permissions, IEnumerable<XElement> fields, FieldMetaData fieldMeta, TableMetaData tableMeta, bool insert = true)
		{
			// A complex link field is stamped itself and passes the same permission to its
			// component fields. These are the Link's id and category field refs when Link is set,
			// and otherwise the names from ComponentFieldNames.
			if (fieldMeta.IsComplexLinkField())
			{
				SetPermissions(field, permissions, insert);

				if (fieldMeta.Link != null)
				{

					SetComponentFieldPermissions(fieldMeta.Link.LinkIdFieldRef, permissions, fields, tableMeta, insert);
					SetComponentFieldPermissions(fieldMeta.Link.LinkCategoryFieldRef, permissions, fields, tableMeta, insert);
				}
				else
				{
					foreach (var componentFieldName in fieldMeta.ComponentFieldNames())
					{
						SetComponentFieldPermissions(componentFieldName, permissions, fields, tableMeta, insert);
					}
				}
			}
			else
			{
				// A link field that is not complex gets no Permissions element; any other field
				// does.
				if (!fieldMeta.IsLinkField())
				{
					SetPermissions(field, permissions, insert);
				}
			}
		}

		private void SetComponentFieldPermissions(string componentFieldName, Permissions permissions, IEnumerable<XElement> fields, TableMetaData tableMeta, bool insert = true)
		{
			if (tableMeta.Fields.TryGetValue(componentFieldName, out var componentFieldMeta))
			{
				// The component is stamped only if it is a field of the table and is also present
				// in the same batch of elements, matched by an ordinal comparison of FRS_ID
				// against its FieldName. Otherwise it is skipped silently.
				var componentField = fields.FirstOrDefault(f => string.Equals(f.Attribute("FRS_ID")?.Value, componentFieldMeta.FieldName, StringComparison.Ordinal));
				if (componentField != null)
				{
					SetPermissions(insert ? componentField : componentField.XPathSelectElement("./Updates/."), permissions, insert);
				}
			}
		}

		/// <summary>
		/// Insert mode writes the permission name as the text of a Permissions element carrying
		/// CLR_Type; update mode wraps the name in a First child. An existing Permissions element
		/// is overwritten in place, and in update mode it must already hold a First child.
		/// </summary>
		private void SetPermissions(XElement element, Permissions newPermissions, bool insert = true)
		{
			var existingPermissions = element.Element("Permissions");
			if (existingPermissions == null)
			{
				if (insert)
				{
					element.Add(new XElement("Permissions", new XAttribute("CLR_Type", typeof(MetaDataDefinition.Revisions.R1.Permissions).FullName), newPermissions.ToString()));
				}
				else
				{
					element.Add(new XElement("Permissions", new XAttribute("CLR_Type", typeof(MetaDataDefinition.Revisions.R1.Permissions).FullName), new XElement("First", newPermissions.ToString())));
				}
			}
			else
			{
				if (insert)
				{
					existingPermissions.Value = newPermissions.ToString();
				}
				else
				{
					existingPermissions.Element("First").Value = newPermissions.ToString();
				}
			}
		}
	}
}
