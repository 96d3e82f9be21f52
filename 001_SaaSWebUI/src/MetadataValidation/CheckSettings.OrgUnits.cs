/*
 * Finds organizational units that no record points to. It loads every unit with its parent and
 * name, then reads each table except report views and collects into one used set every value in
 * the fields that can hold a unit id. A unit outside that set is reported with a message unless
 * FindChildUsage, given the parent map and the unused list, says one of its children is used. All
 * id comparisons ignore case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.MetadataValidation
{
    public partial class CheckSettings
    {
        private const string OrganizationalUnitRef = "OrganizationalUnit#";

        // the field by which records name their organizational unit, with or without a relationship in the metadata
        private const string OrgUnitLinkField = "OrgUnitLink_RecID";

        /// <summary>
        /// The organizational units that no record refers to (through a business object's foreign key to
        /// OrganizationalUnit# or its OrgUnitLink_RecID) and that have no child unit in use either.
        /// </summary>
        private IEnumerable<MessageLog> CheckUnusedOrgUnits(ISessionContext sessionContext)
        {
            var loggedMessages = new List<MessageLog>();
            using (var connection = new Connection(sessionContext))
            {
                // Maps unit id to parent id and unit id to name. Both maps are filled from the
                // same rows, so names[id] later finds every unit id.
                var orgUnits = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                using (var query = new Query { Connection = connection })
                {
                    query.AddTable("OrganizationalUnit");
                    query.AddFields("RecId", "Name", "ParentLink_RecID");
                    foreach (Record r in query)
                    {
                        string id = r.tf["RecId"].FetchString();
                        orgUnits[id] = r.tf["ParentLink_RecID"].FetchString();
                        names[id] = r.tf["Name"].FetchString();
                    }
                }

                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var table in Meta.Readonly.GetAll<TableMetaData>(sessionContext).Where(t => t.ObjectType != ObjectType.ReportView))
                {
                    // The candidate fields are the foreign keys of relationships whose key starts
                    // with OrganizationalUnit#, plus OrgUnitLink_RecID. A field is kept only when
                    // the table really has it and its name does not start with (other), and each
                    // is listed once.
                    var fkFields = table.Relationships.Where(r => r.Key.StartsWith(OrganizationalUnitRef, StringComparison.OrdinalIgnoreCase))
                        .Select(r => r.Value.ForeignKey?.FKField)
                        .Concat(new[] { OrgUnitLinkField })
                        .Where(f => !string.IsNullOrEmpty(f) && !f.StartsWith("(other)") && table.Fields.ContainsKey(f))
                        .Distinct(StringComparer.OrdinalIgnoreCase);
                    foreach (var fkField in fkFields)
                    {

                        using (var query = new Query { Connection = connection })
                        {
                            query.AddTable(table.TableName);
                            query.AddFields(fkField);
                            query.AddWhere(r => r.tf[fkField] != (DataValue)null);
                            // Only non-null, non-empty values count as use, and a table with none
                            // of these fields adds nothing.
                            used.UnionWith(query.Select(r => r.tf[fkField].FetchString()).Where(v => !string.IsNullOrEmpty(v)));
                        }
                    }
                }

                // Example: units A and B where only B appears in records give used = {B} and
                // unusedOrgUnits = [A]. A is then reported only if FindChildUsage finds no used
                // child.
                var unusedOrgUnits = orgUnits.Keys.Where(id => !used.Contains(id)).ToList();
                foreach (var id in unusedOrgUnits)
                {
                    bool hasUsedChild;
                    FindChildUsage(orgUnits, unusedOrgUnits, id, out hasUsedChild);
                    if (hasUsedChild)
                    {
                        continue;
                    }

                    loggedMessages.Add(new MessageLog
                    {
                        BORef = OrganizationalUnitRef,
                        BatchMode = BatchModeEnum.Deploy,
                        MetadataType = MetaDataTypeEnum.Settings,
                        MetadataSubType = MetadataSubTypeEnum.None,
                        TableName = "OrganizationalUnit",
                        TableIdValue = id,
                        ExceptionMessageEnum = MessageEnum.UnusedOrganizationalUnit,
                        ReplacementValues = new MessageParameters { { "id", id }, { "name", names[id] } }
                    });
                }
            }

            return loggedMessages;
        }
    }
}
