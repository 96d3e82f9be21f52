/*
 * Exposes ASMX web methods for links between records of the "CI#" business object. They list an
 * item's children or parents with change, problem and incident counts, list associated incidents,
 * changes and problems, work out which items and relationship names may be linked, and create or
 * remove named links. Each web method turns the session key into a context with GetContext and
 * forwards to a static Impl method; static Simple helpers call the same Impl methods with an
 * existing context. Reads build ObjectQuery objects from Meta.Readonly metadata and open a
 * Connection per query. Writes wrap one link change in an ObjectTransaction and commit only when
 * execution reports no errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Web.Services;
using DataLayer;
using SaaS.WebUI;
using HEAT.Form;
using System.Data.Common;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
namespace SaaS.WebUI.ServiceAPI
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public partial class ServiceMapService : ServiceAPIBase
    {
        /// <summary>
        /// Business object on which every relationship call in this class operates; both ends of a
        /// named link belong to this table.
        /// </summary>
        public const String ServiceMap_BusinessObjectName = "CI#";
        /// <summary>
        /// Relationship name used for child lookups, link candidates, saving and unlinking;
        /// GetParentItems and GetParentItemsSimple are the only callers that use the parent name
        /// instead.
        /// </summary>
        private const String ServiceMap_ChildRelationshipName = "CINamedRelChild";
        private const String ServiceMap_ParentRelationshipName = "CINamedRelParent";

        /// <summary>
        /// Signature for callbacks that write one count onto an item; GetRelatedItemsImpl passes
        /// three anonymous methods of this shape, one each for ChangeCount, ProblemCount and
        /// IncidentCount.
        /// </summary>
        private delegate void SetObjectLinkCountField(ObjectIDLinkIDName source, int count);

        [WebMethod]
        public List<string> GetPossibleLinkItems(string sessionKey, int startRow, int numberRows, List<string> ItemRecIDs)
        {
            // startRow and numberRows are handed through unchanged to BuildPagingQuery; ItemRecIDs
            // decides which type-selector values the candidates may have.
            return ServiceMapService.GetPossibleLinkItemsImpl(this.GetContext(sessionKey), startRow, numberRows, ServiceMap_BusinessObjectName, ServiceMap_ChildRelationshipName, ItemRecIDs);
        }

        [WebMethod]
        public List<LinkIDName> GetPossibleRelationshipNames(string sessionKey, String recID1, string recID2)
        {
            // Returns the link names allowed between the two records; SaveNamedRelationshipImpl
            // runs the same check before it writes a link.
            return ServiceMapService.GetPossibleRelationshipNamesImpl(this.GetContext(sessionKey), ServiceMap_BusinessObjectName, ServiceMap_ChildRelationshipName, recID1, recID2);
        }

        [WebMethod]
        public List<ObjectIDLinkIDName> GetRelatedItems(string sessionKey, string recID, List<string> additionalFields)
        {
            // additionalFields is passed as addFields; whether it is empty decides which counting
            // path GetRelatedItemsImpl takes.
            return ServiceMapService.GetRelatedItemsImpl(this.GetContext(sessionKey), ServiceMap_BusinessObjectName, ServiceMap_ChildRelationshipName, recID, additionalFields);
        }

        [WebMethod]
        public List<AssociatedObject> GetCIAssociatedIncidents(string sessionKey, String recID, int topRecords)
        {
            // topRecords is forwarded to GetCiAssociatedItems as the row limit for the list.
            return ServiceMapService.GetCIAssociatedIncidentsImpl(this.GetContext(sessionKey), recID, topRecords);
        }
        [WebMethod]
        public List<AssociatedObject> GetCIAssociatedChanges(string sessionKey, String recID, int topRecords)
        {
            return ServiceMapService.GetCIAssociatedChangesImpl(this.GetContext(sessionKey), recID, topRecords);
        }
        [WebMethod]
        public List<AssociatedObject> GetCIAssociatedProblems(string sessionKey, String recID, int topRecords)
        {
            return ServiceMapService.GetCIAssociatedProblemsImpl(this.GetContext(sessionKey), recID, topRecords);
        }     
        [WebMethod]
        public List<ObjectIDLinkIDName> GetParentItems(string sessionKey, string recID, List<string> additionalFields)
        {
            // Same as GetRelatedItems except that it walks the parent relationship, so the items
            // returned sit above recID rather than below it.
            return ServiceMapService.GetRelatedItemsImpl(this.GetContext(sessionKey), ServiceMap_BusinessObjectName, ServiceMap_ParentRelationshipName, recID, additionalFields);
        }
        [WebMethod]
        public void SaveNamedRelationship(string sessionKey, String recID1, String recID2, String relNameID)
        {
            // Throws if relNameID is not among the names GetPossibleRelationshipNamesImpl allows
            // for this pair of records.
            ServiceMapService.SaveNamedRelationshipImpl(this.GetContext(sessionKey), recID1, recID2, ServiceMap_BusinessObjectName, ServiceMap_ChildRelationshipName, relNameID);
        }
        [WebMethod]
        public void UnlinkNamedRelationship(string sessionKey, String recID1, String recID2, String relNameID)
        {
            // Unlike saving, unlinking does not check the name against the allowed list first;
            // only errors from the transaction stop it.
            ServiceMapService.UnlinkNamedRelationshipImpl(this.GetContext(sessionKey), recID1, recID2, ServiceMap_BusinessObjectName, ServiceMap_ChildRelationshipName, relNameID);
        }

        public static List<ObjectIDLinkIDName> GetRelatedItemsSimple(String recID, ISessionContext context)
        {            
            // The table metadata is read only to test for the optional field, so the field list
            // can be built to match this table.
            ITableMetaData tableMetaData = Meta.Readonly.Get<ITableMetaData>(ServiceMap_BusinessObjectName, context);
            // Adding a field that is missing from the metadata would fail when GetRelatedItemsImpl
            // looks it up, so the extra field is requested only when present. Both lists are
            // non-empty, so the per-item counting path always runs here.
            if (tableMetaData != null && tableMetaData.Fields != null && tableMetaData.Fields.ContainsKey("dallelix_AssetSubtype"))
            {
                return GetRelatedItemsImpl(context, ServiceMap_BusinessObjectName, ServiceMap_ChildRelationshipName, recID, new List<String>(new String[] { "CIType", "Name", "Description", "dallelix_AssetSubtype"}));
            }
            else
            {
                return GetRelatedItemsImpl(context, ServiceMap_BusinessObjectName, ServiceMap_ChildRelationshipName, recID, new List<String>(new String[] { "CIType", "Name", "Description"}));
            }
        }

        public static List<ObjectIDLinkIDName> GetParentItemsSimple(String recID, ISessionContext context)
        {            
            
            // Same field selection as GetRelatedItemsSimple, applied to the parent relationship.
            ITableMetaData tableMetaData = Meta.Readonly.Get<ITableMetaData>(ServiceMap_BusinessObjectName, context);
            if (tableMetaData != null && tableMetaData.Fields != null && tableMetaData.Fields.ContainsKey("dallelix_AssetSubtype"))
            {
                return GetRelatedItemsImpl(context, ServiceMap_BusinessObjectName, ServiceMap_ParentRelationshipName, recID, new List<String>(new String[] { "CIType", "Name", "Description", "dallelix_AssetSubtype" }));
            }
            else
            {
                return GetRelatedItemsImpl(context, ServiceMap_BusinessObjectName, ServiceMap_ParentRelationshipName, recID, new List<String>(new String[] { "CIType", "Name", "Description" }));
            }
        }

        public static void UnlinkNamedRelationshipSimple(ISessionContext context, String recID1, String recID2, String relNameID)
        {
            UnlinkNamedRelationshipImpl(context, recID1, recID2, ServiceMap_BusinessObjectName, ServiceMap_ChildRelationshipName, relNameID);
        }

        public static List<AssociatedObject> GetCIAssociatedIncidentsImpl(ISessionContext context, String recID, int topRecords)
        {
            // Field list for each returned incident; the two null arguments and topRecords go to
            // GetCiAssociatedItems unchanged.
            String[] fldNames = { "IncidentNumber", "Subject", "Owner", "CreatedDateTime", "Status", "LastModDateTime" };
            // "GroupAssociatesIncident" is the relationship name the incident counts in
            // GetRelatedItemsImpl also use, so lists and counts come from the same relationship.
            return GetCiAssociatedItems(context, ServiceMap_BusinessObjectName, "GroupAssociatesIncident", recID, new List<String>(fldNames), null, null, topRecords);
        }
        public static List<AssociatedObject> GetCIAssociatedChangesImpl(ISessionContext context, String recID, int topRecords)
        {
            String[] fldNames = { "ChangeNumber", "Subject", "Owner", "CreatedDateTime", "Status", "LastModDateTime" };
            // Changes use "GroupAssociatedChange", which differs in form from the incident and
            // problem names and must match the metadata name exactly.
            return GetCiAssociatedItems(context, ServiceMap_BusinessObjectName, "GroupAssociatedChange", recID, new List<String>(fldNames), null, null, topRecords);
        }
        public static List<AssociatedObject> GetCIAssociatedProblemsImpl(ISessionContext context, String recID, int topRecords)
        {
            String[] fldNames = { "ProblemNumber", "Subject", "Owner", "CreatedDateTime", "Status", "LastModDateTime" };
            return GetCiAssociatedItems(context, ServiceMap_BusinessObjectName, "GroupAssociatesProblem", recID, new List<String>(fldNames), null, null, topRecords);
        }


        /// <summary>
        /// Builds the related items of recID over rel2Name and fills three counts on each item. Two
        /// strategies exist: three grouped queries merged by key, or one item query followed by
        /// three count queries per item.
        /// </summary>
        public static List<ObjectIDLinkIDName> GetRelatedItemsImpl(ISessionContext context, String tableRef, String rel2Name, string recID, List<String> addFields)
        {
            List<ObjectIDLinkIDName> outputItems = new List<ObjectIDLinkIDName>();
            // The grouped three-query path runs only when addFields is null or empty. Any
            // non-empty list ends with this flag false and goes to the per-item path.
            bool hasNoNumericFields = (addFields == null || addFields.Count == 0);
            if (!hasNoNumericFields)
            {
                ITableMetaData itemTable = Meta.Readonly.Get<ITableMetaData>(ServiceMap_BusinessObjectName, context);
                // check for all numeric fields
                foreach (string fieldName in addFields)
                {
                    // The field lookup uses the metadata of ServiceMap_BusinessObjectName, not
                    // tableRef.
                    IFieldMetaData fieldMetaData = itemTable.Fields[(fieldName)];
                    if (fieldMetaData.DataType == DBDataType.Integral
                     || fieldMetaData.DataType == DBDataType.Currency
                     || fieldMetaData.DataType == DBDataType.Decimal
                     || fieldMetaData.DataType == DBDataType.Float
                     || fieldMetaData.DataType == DBDataType.Long
                     || fieldMetaData.DataType == DBDataType.Real
                     || fieldMetaData.DataType == DBDataType.Whole)
                    {
                        hasNoNumericFields = false;
                        break;
                    }
                }
            }
            if (hasNoNumericFields)
            {
                /// separate into 3 different queries
                Dictionary<String, ObjectIDLinkIDName> itemDict = ServiceMapService.GetCiRelatedItemsAndCount(context, tableRef, rel2Name, recID, addFields, "GroupAssociatedChange", delegate(ObjectIDLinkIDName source, int count)
                {
                    source.ChangeCount = count;
                });
                Dictionary<String, ObjectIDLinkIDName> problemDict = ServiceMapService.GetCiRelatedItemsAndCount(context, tableRef, rel2Name, recID, addFields, "GroupAssociatesProblem", delegate(ObjectIDLinkIDName source, int count)
                {
                    source.ProblemCount = count;
                });
                Dictionary<String, ObjectIDLinkIDName> incidentDict = ServiceMapService.GetCiRelatedItemsAndCount(context, tableRef, rel2Name, recID, addFields, "GroupAssociatesIncident", delegate(ObjectIDLinkIDName source, int count)
                {
                    source.IncidentCount = count;
                });

                // Merges by key using itemDict as the base. Its objects already carry ChangeCount,
                // and the other two counts are copied from the matching objects. Every key in
                // itemDict must also exist in problemDict and incidentDict, or the Dictionary
                // indexer throws KeyNotFoundException.
                foreach (KeyValuePair<String, ObjectIDLinkIDName> kvp in itemDict)
                {
                    ObjectIDLinkIDName baseObj = kvp.Value;
                    ObjectIDLinkIDName problemObj = problemDict[kvp.Key];
                    ObjectIDLinkIDName incidentObj = incidentDict[kvp.Key];
                    baseObj.ProblemCount = problemObj.ProblemCount;
                    baseObj.IncidentCount = incidentObj.IncidentCount;
                    outputItems.Add(baseObj);
                }
            }
            else
            {
                // Metadata for tableRef supplies the three count relationships; a relationship
                // missing from Rel2 is passed on as null.
                ITableMetaData myTable = Meta.Readonly.Get<ITableMetaData>(tableRef, context);
                // Null relationship name and null callback: this call fetches only the items, and
                // the counts are filled in by the loop below.
                Dictionary<String, ObjectIDLinkIDName> itemDict = ServiceMapService.GetCiRelatedItemsAndCount(context, tableRef, rel2Name, recID, addFields, null, null);
                foreach (ObjectIDLinkIDName workObj in itemDict.Values)
                {
                    // Each item costs three extra count queries, so for 10 related items this path
                    // runs 30 count queries after the item query.
                    workObj.ChangeCount = ServiceMapService.GetCiRelatedItemCount(context, tableRef, myTable.Rel2.ContainsKey("GroupAssociatedChange") ? myTable.Rel2["GroupAssociatedChange"] : null, workObj.ObjectID);
                    workObj.ProblemCount = ServiceMapService.GetCiRelatedItemCount(context, tableRef, myTable.Rel2.ContainsKey("GroupAssociatesProblem") ? myTable.Rel2["GroupAssociatesProblem"] : null, workObj.ObjectID);
                    workObj.IncidentCount = ServiceMapService.GetCiRelatedItemCount(context, tableRef, myTable.Rel2.ContainsKey("GroupAssociatesIncident") ? myTable.Rel2["GroupAssociatesIncident"] : null, workObj.ObjectID);
                    outputItems.Add(workObj);
                }
            }

            return outputItems;
        }

        public static void SaveNamedRelationshipSimple(ISessionContext context, string recID1, string recID2, string relNameID)
        {
            SaveNamedRelationshipImpl(context, recID1, recID2, ServiceMap_BusinessObjectName, ServiceMap_ChildRelationshipName, relNameID);
        }

        public static void SaveNamedRelationshipImpl(ISessionContext context, string recID1, string recID2, string tableRef, string rel2Name, string rel2LinkDataID)
        {
            // Validation step: the requested link name ID must be one of the names allowed for
            // this pair, compared with an exact string match on LinkID.
            List<LinkIDName> allowableLinkNames = ServiceMapService.GetPossibleRelationshipNamesImpl(context, tableRef, rel2Name, recID1, recID2);
            if (allowableLinkNames.Find(delegate(LinkIDName i) { return i.LinkID == rel2LinkDataID; }) == null)
            {
                // Member names are looked up only to build a readable error message; nothing has
                // been written yet when it throws.
                string memberName1 = ServiceMapService.GetMemberNameFromRecID(context, tableRef, recID1);
                string memberName2 = ServiceMapService.GetMemberNameFromRecID(context, tableRef, recID2);
                throw new Exception(String.Format("Attempt to create a link between {0} and {1} with name id {2}, which is not allowed", memberName1, memberName2, rel2LinkDataID));
            }

            // Leaving the using block without reaching Commit, for example through the throw
            // below, disposes the transaction without committing it.
            using (ObjectTransaction objTrans = new ObjectTransaction(context))
            {
                objTrans.AddNamedRel2Link(true, tableRef, recID1, tableRef, recID2, rel2Name, rel2LinkDataID);
                SaveAndActionResponse responseSave = new SaveAndActionResponse();
                // Execution collects its errors in responseSave.errors rather than throwing, so
                // the check that follows is what stops the commit.
                objTrans.Execute(responseSave.errors, new global::DataLayer.ExecuteAction(), responseSave);
                if (responseSave.errors.HasErrors())
                    throw new Exception(responseSave.errors.GetMessageText());
                objTrans.Commit();
            }
        }

        public static void UnlinkNamedRelationshipImpl(ISessionContext context, string recID1, string recID2, string tableRef, string rel2Name, string rel2LinkDataID)
        {
            // Mirrors SaveNamedRelationshipImpl, using AddNamedRel2Unlink and the same error check
            // before Commit.
            using (ObjectTransaction objTrans = new ObjectTransaction(context))
            {
                objTrans.AddNamedRel2Unlink(true, tableRef, recID1, tableRef, recID2, rel2Name, rel2LinkDataID);
                SaveAndActionResponse responseSave = new SaveAndActionResponse();
                objTrans.Execute(responseSave.errors, new global::DataLayer.ExecuteAction(), responseSave);
                if (responseSave.errors.HasErrors())
                    throw new Exception(responseSave.errors.GetMessageText());
                objTrans.Commit();
            }
        }

        /// <summary>
        /// Pages through the primary keys of tableRef that may be linked over rel2Name to the given
        /// records. When the relationship has no link table, or the table lacks data or constraint
        /// refs, no type filter is applied and every row of the table is a candidate.
        /// </summary>
        public static List<String> GetPossibleLinkItemsImpl(ISessionContext sessionContext, int startRow, int numberRows, String tableRef, String rel2Name, List<String> recIDs)
        {
            ObjectQuery q = new ObjectQuery(sessionContext);
            q.AddTable(tableRef);
            ITableMetaData primTable = q.FirstTable.Table;
            RelatedTableSpecifier rts = RelatedTableSpecifier.MakeRel2(primTable, rel2Name);
            IRel2MetaData rel2 = primTable.Rel2[rts.Rel2Name];
            if (rel2.LinkTable != null && rel2.LinkTable.LinkDataTableRef != null && rel2.LinkTable.LinkConstraintsTableRef != null)
            {
                List<String> possibleMemberNames = GetPossibleLinkedMemberNames(sessionContext, tableRef, rel2, recIDs);
                // Keeps only rows whose type-selector value appears among the member names that
                // the constraints table allows opposite the given records.
                q.AddWhere(r => SQLFunctions.In(r.of[q.FirstTable, q.FirstTable.Table.TypeSelectorFieldRef], possibleMemberNames), false);
            }
            ObjectField recIdField = q.AddField(q.FirstTable.TableKey, q.FirstTable.Table.PrimaryKeyFieldRef);
            // Ordering by the key gives the pages a fixed order, so consecutive startRow values do
            // not overlap or skip rows.
            q.AddOrderBy(r => r.of[recIdField], OrderByDirection.Ascending, true);
            PagingQuery pq = q.BuildPagingQuery(startRow, numberRows);
            // The connection is assigned to the paging query and disposed when the using block
            // ends, after ToList has materialized the results.
            using (pq.Connection = new Connection(sessionContext))
            {
                return pq.Select(r => r.of[recIdField].GetString()).ToList();
            }
        }
        /// <summary>
        /// Turns record IDs into member names, then reads the constraints table from the side those
        /// names occupy and returns the names found on the opposite side.
        /// </summary>
        public static List<String> GetPossibleLinkedMemberNames(ISessionContext sessionContext, string tableRef, IRel2MetaData rel2, List<String> recIDs)
        {
            List<String> memberNames = GetMemberNamesFromRecIDs(sessionContext, tableRef, recIDs);
            ObjectQuery q = new ObjectQuery(sessionContext);
            q.AddTable(rel2.LinkTable.LinkConstraintsTableRef);
            // MasterHere picks the columns. If it is true, rows are matched on MasterGroupName and
            // ChildGroupName is returned; if it is false, the roles swap.
            String hereNameField = rel2.MasterHere ? "MasterGroupName" : "ChildGroupName";
            String notHereNameField = rel2.MasterHere ? "ChildGroupName" : "MasterGroupName";
            q.AddWhere(r => SQLFunctions.In(r.of[q.FirstTable.TableKey, hereNameField], memberNames), false);
            // Distinct removes repeats when several member names or constraint rows allow the same
            // opposite name.
            q.Distinct = true;
            ObjectField possibleMemberRefField = q.AddField(q.FirstTable.TableKey, notHereNameField);
            List<String> possibleMemberNames = new List<String>();
            using (q.Connection = new Connection(sessionContext))
            {
                foreach (Record r in q)
                {
                    possibleMemberNames.Add(r.of[possibleMemberRefField].GetString());
                }
            }
            return possibleMemberNames;
        }

        /// <summary>
        /// Same constraints-table filter as GetPossibleLinkedMemberNames, but it returns the
        /// LinkName_Valid column. Without Distinct, one value can appear once per matching row.
        /// </summary>
        public static List<String> GetPossibleLinkNames(ISessionContext sessionContext, string tableRef, IRel2MetaData rel2, List<String> recIDs)
        {
            List<String> memberNames = GetMemberNamesFromRecIDs(sessionContext, tableRef, recIDs);
            ObjectQuery q = new ObjectQuery(sessionContext);
            q.AddTable(rel2.LinkTable.LinkConstraintsTableRef);
            // Only the side of the given records is matched; the opposite column is not checked
            // here.
            String memberNameField = rel2.MasterHere ? "MasterGroupName" : "ChildGroupName";
            q.AddWhere(r => SQLFunctions.In(r.of[q.FirstTable.TableKey, memberNameField], memberNames), false);
            ObjectField linkName_Valid = q.AddField(q.FirstTable.TableKey, "LinkName_Valid");
            List<String> possibleLinkNames = new List<String>();
            using (q.Connection = new Connection(sessionContext))
            {
                foreach (Record r in q)
                {
                    possibleLinkNames.Add(r.of[linkName_Valid].GetString());
                }
            }
            return possibleLinkNames;
        }

        /// <summary>
        /// Returns the distinct type-selector values of the records whose primary key is in recIDs.
        /// Two records of the same type give one name, and record IDs that match no row add
        /// nothing.
        /// </summary>
        public static List<String> GetMemberNamesFromRecIDs(ISessionContext sessionContext, string tableRef, List<String> recIDs)
        {
            ObjectQuery q = new ObjectQuery(sessionContext);
            q.AddTable(tableRef);
            q.AddWhere(r => SQLFunctions.In(r.of[q.FirstTable.TableKey, q.FirstTable.Table.PrimaryKeyFieldRef], recIDs), false);
            // The type-selector field is the member name that the constraints table compares
            // against MasterGroupName or ChildGroupName.
            ObjectField typeSelectorField = q.AddField(q.FirstTable.TableKey, q.FirstTable.Table.TypeSelectorFieldRef);
            q.Distinct = true;
            List<String> memberNames = new List<String>();
            // The query has no ORDER BY, so the order of the returned names is not fixed.
            using (q.Connection = new Connection(sessionContext))
            {
                foreach (Record r in q)
                {
                    memberNames.Add(r.of[typeSelectorField].GetString());
                }
            }
            return memberNames;
        }
    }
}
