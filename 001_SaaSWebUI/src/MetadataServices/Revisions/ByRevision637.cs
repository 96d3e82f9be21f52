/*
 * Adjusts the permissions of a table's audit relationship in metadata XML at revision 637. The
 * relationship is the one whose FRS_ID is the audit table ref plus ".", and it gets its metadata
 * permissions with the Read flag cleared. This runs only when the table has audited fields or
 * relationships. Inserts are written as a plain Permissions value. On updates, relationship
 * inserts use that same form, while relationship updates use a "First" child under Updates and are
 * written only when auditing is new or the permissions changed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using AppServer.Common;
using DataLayer;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.MetadataServices.Revisions
{
    internal class ByRevision637 : MetadataRevisionHandlerBase<TableMetaData>
    {
        public ByRevision637() : base(637) { }

        protected override void HandleInsert(XElement xml, TableMetaData tableMeta, ISessionContext sessionContext)
        {
            // A new table lists its relationships directly under ./Relationships, each handled in
            // insert form.
            var relationships = xml.XPathSelectElements("./Relationships/Relationship/.");
            this.ProcessRelationships(relationships, tableMeta);
        }

        protected override void HandleUpdate(XElement xml, TableMetaData oldTableMeta, TableMetaData patchedTableMeta, ISessionContext sessionContext)
        {
            var insertRelationships = xml.XPathSelectElements("./Updates/Relationships/Inserts/Relationship/.");
            this.ProcessRelationships(insertRelationships, patchedTableMeta);

            // Updated relationships also get the old metadata, so that the write can be skipped
            // when nothing relevant changed.
            var updateRelationships = xml.XPathSelectElements("./Updates/Relationships/Updates/Relationship/.");
            this.ProcessRelationships(updateRelationships, patchedTableMeta, false, oldTableMeta);
        }

        private void ProcessRelationships(IEnumerable<XElement> relationships, TableMetaData tableMeta, bool insert = true, TableMetaData oldTableMeta = null)
        {
            // Tables with no audited fields or relationships are left as they are.
            if (tableMeta.AuditedFieldsAndRelationships != null && tableMeta.AuditedFieldsAndRelationships.Any())
            {
                //Add auditing changes
                var auditRelKey = tableMeta.TableName.GetAuditTableRef() + ".";
                // The "?." guards relationship elements that lack an FRS_ID attribute, so they
                // simply do not match.
                var auditRelElement = relationships.FirstOrDefault(r => string.Equals(r.Attribute("FRS_ID")?.Value, auditRelKey, System.StringComparison.Ordinal));
                if (auditRelElement != null)
                {
                    // The matching XML element implies the key exists in the patched metadata,
                    // since the indexer would throw otherwise.
                    var auditRelMetaData = tableMeta.Relationships[auditRelKey];
                    if (insert)
                    {
                        // A null permission value becomes the enum default before Read is masked
                        // off.
                        SetPermissions(auditRelElement, auditRelMetaData.Permissions.GetValueOrDefault() & ~Permissions.Read, insert);
                    }
                    else if (oldTableMeta != null && !(oldTableMeta.AuditedFieldsAndRelationships != null && oldTableMeta.AuditedFieldsAndRelationships.Any() && (!oldTableMeta.Relationships.ContainsKey(auditRelKey) || auditRelMetaData.Permissions == oldTableMeta.Relationships[auditRelKey].Permissions)))
                    {
                        // Written when the old table had no audited items, or when the old table
                        // already had this relationship with different permissions.
                        SetPermissions(auditRelElement.XPathSelectElement("./Updates/."), auditRelMetaData.Permissions.GetValueOrDefault() & ~Permissions.Read, insert);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same two shapes as the field type writer: a plain Permissions value for
        /// inserts, or a "First" child for updates, each tagged with the enum's full CLR type name.
        /// </summary>
        private void SetPermissions(XElement element, Permissions newPermissions, bool insert = true)
        {
            var permissionsElement = element.Element("Permissions");
            if (permissionsElement == null)
            {
                if (insert)
                {
                    element.Add(new XElement("Permissions", new XAttribute("CLR_Type", typeof(Permissions).FullName), newPermissions.ToString()));
                }
                else
                {
                    element.Add(new XElement("Permissions", new XAttribute("CLR_Type", typeof(Permissions).FullName), new XElement("First", newPermissions.ToString())));
                }
            }
            else
            {
                if (insert)
                {
                    permissionsElement.Value = newPermissions.ToString();
                }
                else
                {
                    permissionsElement.Element("First").Value = newPermissions.ToString();
                }
            }
        }
    }
}
