/*
 * Builds the relationship data for a service map from table metadata and object queries.
 * GetPossibleRelationshipNamesImpl lists the link types a relationship may use between two
 * records. GetCiRelatedItemsAndCount and GetCiAssociatedItems list the records joined to one
 * record through a named relationship, and the former can also count each one's own related
 * records through GetCiRelatedItemCount. Each query opens its own connection, so every count is a
 * separate round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.ServiceAPI
{
    public partial class ServiceMapService
    {
        /// <summary>
        /// Lists the rows of the relationship's link data table, sorted by name. When the link
        /// table has a constraints table, only the IDs that GetPossibleLinkNames returns for the
        /// two record IDs are kept.
        /// </summary>
        public static List<LinkIDName> GetPossibleRelationshipNamesImpl(ISessionContext context, string tableRef, string rel2Name, string recID1, string recID2)
        {
            var result = new List<LinkIDName>();
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(tableRef, context);
            IRel2MetaData rel2;
            if (table == null || !table.Rel2.TryGetValue(rel2Name, out rel2) || rel2.LinkTable == null || rel2.LinkTable.LinkDataTableRef == null)
            {
                return result;
            }

            List<string> allowedLinkIds = rel2.LinkTable.LinkConstraintsTableRef != null
                ? GetPossibleLinkNames(context, tableRef, rel2, new List<string> { recID1, recID2 })
                : null;

            ObjectQuery q = new ObjectQuery(context);
            ObjectTable linkData = q.AddTable(rel2.LinkTable.LinkDataTableRef);
            string nameFieldRef = linkData.Table.DisplayFieldRef;
            // The name column depends on direction: the down name field when this side is the
            // master, otherwise the up name field, each only when it is set, and else the table's
            // display field.
            if (rel2.MasterHere && !string.IsNullOrEmpty(rel2.LinkTable.LinkDataDownNameField))
            {
                nameFieldRef = rel2.LinkTable.LinkDataDownNameField;
            }
            if (!rel2.MasterHere && !string.IsNullOrEmpty(rel2.LinkTable.LinkDataUpNameField))
            {
                nameFieldRef = rel2.LinkTable.LinkDataUpNameField;
            }

            ObjectField idField = q.AddField(linkData.TableKey, linkData.Table.PrimaryKeyFieldRef);
            ObjectField nameField = q.AddField(linkData.TableKey, nameFieldRef);
            if (allowedLinkIds != null)
            {
                q.AddWhere(r => SQLFunctions.In(r.of[idField], allowedLinkIds), false);
            }
            // Sorts ascending by the chosen name, so the list reads alphabetically.
            q.AddOrderBy(r => r.of[nameField], OrderByDirection.Ascending, true);

            using (q.Connection = new Connection(context))
            {
                foreach (Record r in q)
                {
                    result.Add(new LinkIDName { LinkID = r.of[idField].GetString(), LinkName = r.of[nameField].GetString() });
                }
            }
            return result;
        }

        /// <summary>
        /// Wraps the single RecID in a list for GetMemberNamesFromRecIDs and returns the first
        /// name, or null when none comes back.
        /// </summary>
        public static string GetMemberNameFromRecID(ISessionContext context, string tableRef, string recID)
        {
            return GetMemberNamesFromRecIDs(context, tableRef, new List<string> { recID }).FirstOrDefault();
        }

        /// <summary>
        /// Counts the records joined to recID through rel2.HereName by reading every row. A null
        /// relationship or an empty recID gives 0 without running a query.
        /// </summary>
        public static int GetCiRelatedItemCount(ISessionContext context, string tableRef, IRel2MetaData rel2, string recID)
        {
            if (rel2 == null || string.IsNullOrEmpty(recID))
            {
                return 0;
            }

            ObjectQuery q = new ObjectQuery(context);
            ObjectTable mainTable = q.AddTable(tableRef);
            // The inner join drops the main record when it has no related rows, so that case
            // counts 0.
            ObjectTable relatedTable = q.AddRel2Table(null, rel2.HereName, mainTable, QueryJoinKind.Inner);
            q.AddWhere(r => r.of[mainTable, mainTable.Table.PrimaryKeyFieldRef] == recID, false);
            q.AddField(relatedTable.TableKey, relatedTable.Table.PrimaryKeyFieldRef);

            int count = 0;
            using (q.Connection = new Connection(context))
            {
                foreach (Record r in q)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Returns the records joined to recID through rel2Name, each with the asked fields, plus
        /// its link ID and link name when the relationship has link data.
        /// </summary>
        private static Dictionary<string, ObjectIDLinkIDName> GetCiRelatedItemsAndCount(ISessionContext context, string tableRef, string rel2Name, string recID,
            List<string> addFields, string countRel2Name, SetObjectLinkCountField setCount)
        {
            var result = new Dictionary<string, ObjectIDLinkIDName>();

            ObjectQuery q = new ObjectQuery(context);
            ObjectTable mainTable = q.AddTable(tableRef);
            ObjectTable relatedTable = q.AddRel2Table(null, rel2Name, mainTable, QueryJoinKind.Inner);
            q.AddWhere(r => r.of[mainTable, mainTable.Table.PrimaryKeyFieldRef] == recID, false);

            ObjectField idField = q.AddField(relatedTable.TableKey, relatedTable.Table.PrimaryKeyFieldRef);
            IRel2MetaData rel2 = mainTable.Table.Rel2[rel2Name];
            bool hasLinkData = rel2.LinkTable != null && rel2.LinkTable.LinkDataTableRef != null;
            // The link ID and name come from the main table's "rel2Name:LinkID" and
            // "rel2Name:LinkName" fields; without link data both stay null.
            ObjectField linkIdField = hasLinkData ? q.AddField(mainTable.TableKey, rel2Name + ":LinkID") : null;
            ObjectField linkNameField = hasLinkData ? q.AddField(mainTable.TableKey, rel2Name + ":LinkName") : null;
            List<ObjectField> additionalFields = (addFields ?? new List<string>()).Select(f => q.AddField(relatedTable.TableKey, f)).ToList();
            // then the related record's display name, which the CI map reads after the asked fields (CIEditor.buildMapLevel)
            additionalFields.Add(q.AddField(relatedTable.TableKey, relatedTable.Table.DisplayFieldRef));

            using (q.Connection = new Connection(context))
            {
                foreach (Record r in q)
                {
                    var item = new ObjectIDLinkIDName
                    {
                        ObjectID = r.of[idField].GetString(),
                        LinkID = linkIdField != null ? r.of[linkIdField].GetString() : null,
                        LinkName = linkNameField != null ? r.of[linkNameField].GetString() : null,
                        AdditionalFields = additionalFields.Select(f => r.of[f].GetValue()).ToList()
                    };
                    // The key keeps one entry per related record and link. Object "A1" through
                    // link "L1" is "A1|L1", and with no link data it is "A1|". A repeat of the
                    // same pair overwrites the earlier entry.
                    result[item.ObjectID + "|" + item.LinkID] = item;
                }
            }

            if (countRel2Name != null && setCount != null)
            {
                IRel2MetaData countRel2;
                // When the related table has no relationship named countRel2Name, countRel2 stays
                // null and every item gets a count of 0.
                relatedTable.Table.Rel2.TryGetValue(countRel2Name, out countRel2);
                foreach (ObjectIDLinkIDName item in result.Values)
                {
                    // Runs one count query for each related item.
                    setCount(item, GetCiRelatedItemCount(context, relatedTable.Table.TableRef, countRel2, item.ObjectID));
                }
            }
            return result;
        }

        /// <summary>
        /// Lists up to topRecords related records, newest first by default; a missing relationship
        /// gives an empty list.
        /// </summary>
        private static List<AssociatedObject> GetCiAssociatedItems(ISessionContext context, string tableRef, string rel2Name, string recID, List<string> fieldNames,
            string orderByField, string whereFieldValue, int topRecords)
        {
            var result = new List<AssociatedObject>();

            ObjectQuery q = new ObjectQuery(context);
            ObjectTable mainTable = q.AddTable(tableRef);
            if (!mainTable.Table.Rel2.ContainsKey(rel2Name))
            {
                return result;
            }

            ObjectTable relatedTable = q.AddRel2Table(null, rel2Name, mainTable, QueryJoinKind.Inner);
            q.AddWhere(r => r.of[mainTable, mainTable.Table.PrimaryKeyFieldRef] == recID, false);
            // A topRecords of zero or less leaves the number of rows unlimited.
            if (topRecords > 0)
            {
                q.Top = topRecords;
            }

            ObjectField idField = q.AddField(relatedTable.TableKey, relatedTable.Table.PrimaryKeyFieldRef);
            List<ObjectField> fields = (fieldNames ?? new List<string>()).Select(f => q.AddField(relatedTable.TableKey, f)).ToList();
            // The sort field is added after the asked fields, so it is not part of
            // AdditionalFields. It defaults to LastModDateTime and sorts descending.
            ObjectField orderField = q.AddField(relatedTable.TableKey, string.IsNullOrEmpty(orderByField) ? "LastModDateTime" : orderByField);
            q.AddOrderBy(r => r.of[orderField], OrderByDirection.Descending, true);

            using (q.Connection = new Connection(context))
            {
                foreach (Record r in q)
                {
                    // ObjectType is the related table's ref, the same on every row.
                    result.Add(new AssociatedObject
                    {
                        ObjectId = r.of[idField].GetString(),
                        ObjectType = relatedTable.Table.TableRef,
                        AdditionalFields = fields.Select(f => r.of[f].GetValue()).ToList()
                    });
                }
            }
            return result;
        }
    }
}
