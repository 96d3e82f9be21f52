/*
 * Builds data queries from form, grid and workspace metadata and turns their results into
 * BusinessObject trees for the mobile client. GetDataQuery collects the main form and the forms of
 * child panels that sit on the master table, and GetDataQueryInternal adds the fields those forms,
 * their link grids, the grid, auto-fill rules and the required columns need. It then applies the
 * default search, workspace filters, a full-text pattern and sort order, with Top set to
 * MaxRecordCount. GetRelatedQueries builds one extra query per child panel and nests queries for
 * panels that carry their own layout. CreateBusinessObjectList runs the main query and every
 * related query on one connection, folds joined rows into related objects and attaches
 * related-query results by parent RecId, while GetObjects reuses the same path restricted to given
 * RecIds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using DataLayer;
using DataLayer.MetaData;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Mobile.Model.Metadata;
using SaaS.Mobile.Model.Models;
using ServiceManager.Platform.Authentication;

namespace SaaS.WebUI.ServiceAPI.Mobile
{
    /// <summary>
    /// All members are static, and each public call builds its own queries and opens its own
    /// connection, so no state is kept between calls.
    /// </summary>
    public class MobileDataProvider
    {
        /// <summary>
        /// Holds one child-panel query: Query joins the parent table to the panel's table,
        /// ParentTable is the table in Query whose primary key ties each result row back to a
        /// parent object, and Children holds queries for panels of a nested layout built on top of
        /// Query's joins.
        /// </summary>
        public class RelatedQuery
        {
            public ObjectQuery Query;
            public ObjectTable ParentTable;
            /// <summary>
            /// Has the form Table.Tag, [Qualifier]Table.Tag or a Rel2 name;
            /// GetRelatedQueryResultMap takes the text before the last dot as the table whose rows
            /// become result objects, and the name also becomes the Relationship name sent to the
            /// client.
            /// </summary>
            public string RelationName;
            /// <summary>
            /// Filled by FillRelatedQueries when the panel has a LayoutName;
            /// GetRelatedQueryResultMap runs these before the owning query so their results can be
            /// attached to its objects.
            /// </summary>
            public List<RelatedQuery> Children = new List<RelatedQuery>();
            
        }
        /// <summary>
        /// Used as Top for the main query and as the initial capacity of the result list; related
        /// queries are not capped by it, so the number of related objects per parent is not limited
        /// here.
        /// </summary>
        public const int MaxRecordCount = 100;

        /// <summary>
        /// The method returns only referenced fields. Next query pharse has to be called if the client needs to get all fields.
        /// </summary>
        public static List<BusinessObject> GetDataWithReferencedFields(string tableRef, IFormViewMetaData formViewMetaData, string gridName, string defaultSearchId, WorkspaceOptions workspaceOptions, ISessionContext sessionContext)
        {
            // The main query and the related queries are built independently; the related ones
            // only run later inside CreateBusinessObjectList, filtered by the RecIds the main
            // query returned.
            var query = GetDataQuery(gridName, formViewMetaData, tableRef, defaultSearchId, workspaceOptions, sessionContext);
            var relationshipMap = GetRelatedQueries(formViewMetaData, tableRef, sessionContext);

            return CreateBusinessObjectList(query, relationshipMap, sessionContext);
        }

        private static ObjectQuery GetDataQuery(string gridName, IFormViewMetaData formViewData, string tableRef, string defaultSearchId, WorkspaceOptions workspaceOptions, ISessionContext sessionContext)
        {
            // The main form is listed first, so it is the first FormDef applied to the query in
            // GetDataQueryInternal.
            var formNames = new List<string> { formViewData.MainFormName };

            foreach (var cp in formViewData.ChildPanels)
            {
                // Panels without a TableRef contribute no forms to the main query.
                if (!string.IsNullOrEmpty(cp.TableRef))
                {
                    var panelData = LayoutDef.GetChildPanelData(string.Empty, tableRef, cp, sessionContext);
                    // We assume, that master table is a related table to base panel tableRef, if not - this child panel is skipped
                    if (panelData.isForMasterTable == false)
                    {
                        continue;
                    }

                    // Forms of master-table panels are merged by name, so a form used by several
                    // panels is loaded and applied only once.
                    foreach (var formPair in cp.MainForms)
                    {
                        if (formNames.Find(formName => formName == formPair.Value) == null)
                        {
                            formNames.Add(formPair.Value);
                        }
                    }
                }
            }

            var query = GetDataQueryInternal(gridName, formNames, tableRef, defaultSearchId, workspaceOptions, sessionContext);

            return query;
        }

        private static ObjectQuery GetDataQueryInternal(string gridName, List<string> formList, string tableRef, string defaultSearchId, WorkspaceOptions workspaceOptions, ISessionContext sessionContext)
        {
            // Complex types are switched off, so field values are read as plain values by
            // BuildShallowBusinessObject.
            var query = new ObjectQuery(sessionContext) { ReturnComplexTypes = false };
            var forms = new List<IFormMetaData>();

            // With no forms the query is just the bare table; its fields then come only from the
            // grid, auto-fill and required-field steps below.
            if (formList != null && formList.Count > 0)
            {
                foreach (string formName in formList)
                {
                    // Names are checked a second time here because GetObjects passes its own list
                    // that has not been deduplicated.
                    if (forms.Find(f => f.Name == formName) == null)
                    {
                        forms.Add(Meta.Readonly.Get<IFormMetaData>(formName, sessionContext)); 
                    }
                }

                foreach (var form in forms)
                {
                    // The FormDef instance is discarded; it is created for its work on the query
                    // it is given, which adds the form's tables and fields.
                    new FormDef(sessionContext, form.Name, form, null, query);
                }
            }
            else
            {
                query.AddTable(tableRef);
            }

            // Every field added below, including relation paths such as [Table.Tag]Field, is added
            // relative to this first table.
            ObjectTable firstTable = query.FirstTable;

            query.Top = MaxRecordCount;

            foreach (var form in forms)
            {
                foreach (var control in form.Controls)
                {
                    var fieldControl = control.Value as IFormDataControlMetaData;
                    if (fieldControl != null)
                    {
                        string fieldRef = fieldControl.FieldRef;
                        const string _linkPrefix = "[link:";
                        // A field ref such as "[link:ABC]Name" names a field of the record reached
                        // through link field ABC; it is rewritten into a relationship path the
                        // query understands.
                        if (fieldRef != null && fieldRef.StartsWith(_linkPrefix))
                        {
                            // <<[link:<link field>]<field in related table>>>
                            int fieldClosingBracketIndex = fieldRef.LastIndexOf(']');
                            // Worked example for "[link:ABC]Name": the prefix is 6 characters long
                            // and the closing bracket sits at index 9, so Substring(6, 3) gives
                            // "ABC" and the text after index 9 gives "Name".
                            string linkFieldName = fieldRef.Substring(_linkPrefix.Length, fieldClosingBracketIndex - _linkPrefix.Length);
                            string fieldInRelatedTable = fieldRef.Substring(fieldClosingBracketIndex + 1);

                            // The link metadata is looked up on the form's own table, which may
                            // differ from the first table of the query.
                            ILinkMetaData link = Meta.Readonly.Get<ITableMetaData>(form.TableRef, sessionContext).Fields[linkFieldName].Link;
                            // The link id field is selected on the first table so the row also
                            // carries the id of the linked record.
                            query.AddField(firstTable.TableKey, link.LinkIdFieldRef);
                            // The first relationship whose foreign key matches the link's table
                            // and id field supplies the tag, giving a path such as
                            // "[LinkTable.Tag]Name".
                            IRelationshipMetaData relation = firstTable.Table.FindRelationshipsByForeignKey(sessionContext, link.LinkTableRef, link.LinkIdFieldRef).FirstOrDefault();

                            fieldRef = "[" + link.LinkTableRef + "." + relation.Tag + "]" + fieldInRelatedTable;
                        }
                        // The control's field, possibly rewritten above, goes through
                        // AddFieldIfHasViewAccess, unlike the plain AddField calls used for the
                        // supporting fields around it.
                        query.AddFieldIfHasViewAccess(firstTable.TableKey, fieldRef);

                        // For a link field with its own grid, the grid's columns are fetched
                        // through the relationship so the linked record's grid data comes back in
                        // the same rows.
                        if (fieldControl.Category == FormControlCategory.LinkField)
                        {
                            var linkFieldControl = (IFormLinkFieldControlMetaData)fieldControl;
                            if (!string.IsNullOrEmpty(linkFieldControl.LinkGridName))
                            {
                                var linkFieldMetaData = firstTable.Table.Fields[linkFieldControl.LinkFieldRef].Link;
                                var relationship = firstTable.Table.FindRelationshipsByForeignKey(sessionContext, linkFieldMetaData.LinkTableRef, linkFieldMetaData.LinkIdFieldRef).FirstOrDefault();
                                // The context prefix "[LinkTable.Tag]" is put in front of each
                                // grid column field ref to reach it through the relationship.
                                var contextField = "[" + linkFieldMetaData.LinkTableRef + "." + relationship.Tag + "]";
                                var linkFieldGridMetaData = Meta.Readonly.Get<IGridMetaData>(linkFieldControl.LinkGridName, sessionContext);
                                foreach (var column in linkFieldGridMetaData.Columns)
                                {
                                    query.AddField(firstTable.TableKey, contextField + column.FieldRef);
                                }

                                if (linkFieldGridMetaData.DefaultSortFields != null)
                                {
                                    foreach (var sortField in linkFieldGridMetaData.DefaultSortFields)
                                    {
                                        // Only sort fields marked Default are added, and only when
                                        // their field ref holds no relation bracket of its own.
                                        if (sortField.Default && !sortField.Field.FieldRef.Contains('[')) // if grid has relation it is resolved on the server and should not be changed on the client
                                        {
                                            query.AddField(firstTable.TableKey, contextField + sortField.Field.FieldRef);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Grid columns, filter fields and default sort fields are only selected here; ordering
            // is applied later and only from the workspace sort fields.
            if (!string.IsNullOrEmpty(gridName))
            {
                var gridData = Meta.Readonly.Get<IGridMetaData>(gridName, sessionContext);

                foreach (var column in gridData.Columns)
                {
                    query.AddField(firstTable.TableKey, column.FieldRef);
                }

                if (gridData.FilterFields != null)
                {
                    foreach (var filterField in gridData.FilterFields)
                    {
                        query.AddField(firstTable.TableKey, filterField.FieldRef);
                    }
                }

                if (gridData.DefaultSortFields != null)
                {
                    foreach (var sortField in gridData.DefaultSortFields)
                    {
                        if (sortField.Field != null)
                        {
                            query.AddField(firstTable.TableKey, sortField.Field.FieldRef);
                        }
                    }
                }
            }

            // Runs after the form and grid fields are in place because it adds auto-fill
            // destinations only for source fields already selected on the first table.
            AddAutoFillDependentFields(query, firstTable, sessionContext);

            // Required fields which client will use
            AddRequiredDataFields(query, tableRef, sessionContext);

            SearchDefinition defaultSearchInfo = null;
            if (!string.IsNullOrEmpty(defaultSearchId))
            {
                // The saved search's conditions are added before the workspace filters, so both
                // sets of conditions go into the query.
                defaultSearchInfo = SearchController.GetSearchDefinitionWithConditions(defaultSearchId, sessionContext);
            }

            if (defaultSearchInfo != null)
            {
                ObjectQueryHelper.AddSearchInfoToQuery(sessionContext, query, firstTable, defaultSearchInfo.Conditions, tableRef, NullPromptResolver.Instance);
            }

            List<QuickActionPromptValue> searchConditionSet = null;
            IList<MobileSortedField> sortFields = null;
            string ftSearchPattern = null;

            // GetObjects passes null options, so that path gets no workspace filter, full-text
            // search or custom sort.
            if (workspaceOptions != null)
            {
                // Only the values of the filter entries are used; their keys play no part in the
                // conditions.
                searchConditionSet = workspaceOptions.Filter != null ? workspaceOptions.Filter.Select(pd => pd.Value).ToList() : null;
                sortFields = workspaceOptions.SortFields;
                ftSearchPattern = workspaceOptions.FullTextSearchPattern;
            }

            if (searchConditionSet != null && searchConditionSet.Count > 0)
            {
                var conditions = QuickActionMetadataUtils.GetSearchConditions(searchConditionSet);
                ObjectQueryHelper.AddSearchInfoToQuery(sessionContext, query, firstTable, conditions, tableRef, NullPromptResolver.Instance);
            }

            // Add fulltext search pattern to query
            if (!string.IsNullOrEmpty(ftSearchPattern))
            {
                const string queryOp = "=";
                string queryValue = ftSearchPattern;
                // Words are split on spaces, tabs and newlines, and empty entries are dropped, so
                // repeated whitespace produces no empty words.
                string[] searchWords = ftSearchPattern.Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                bool foundDigitsOnly = false;

                // When the user typed "or" or "and" themselves, the pattern is passed through
                // unchanged as the condition value.
                if (searchWords.FirstOrDefault(w => w.Equals("or", StringComparison.InvariantCultureIgnoreCase) || w.Equals("and", StringComparison.InvariantCultureIgnoreCase)) == null)
                {
                    // A single all-digit word counts as a number search only if the table has at
                    // least one commonly searched numeric field; otherwise it is treated like
                    // text.
                    if (searchWords.Length == 1 && SearchConditionParser.ContainsDigitsOnly(searchWords[0]))
                    {
                        foreach (var field in firstTable.Table.Fields)
                        {
                            if (SearchConditionParser.IsCommonlySearchedNumericField(field.Value))
                            {
                                foundDigitsOnly = true;
                                break;
                            }
                        }
                    }

                    if (!foundDigitsOnly)
                    {
                        // Each word is matched as itself or as a prefix; for "net down" the value
                        // becomes "net or net* down or down*". The capacity of eight characters
                        // per word is only a starting size.
                        var sb = new StringBuilder(searchWords.Length * 8);
                        foreach (var word in searchWords)
                        {
                            if (sb.Length > 0)
                            {
                                sb.Append(' ');
                            }
                            sb.Append(word);
                            sb.Append(" or ");
                            sb.Append(word);
                            sb.Append('*');
                        }
                        queryValue = sb.ToString();
                    }
                    else
                    {
                        // For a number search only a trailing wildcard is added, so "1234" becomes
                        // "1234*", and foundDigitsOnly is passed on to AddSearchInfoToQuery.
                        queryValue += "*";
                    }
                }

                // The full-text value is sent as one custom condition with the "=" operator on the
                // table named by tableRef.
                var ftSearchCondition = new SearchCondition {
                    ConditionType = SearchConditionType.CustomSearchCondition,
                    FieldValue = queryValue,
                    Condition = queryOp,
                    ObjectId = tableRef
                };

                ObjectQueryHelper.AddSearchInfoToQuery(sessionContext, query, firstTable, new List<SearchCondition> { ftSearchCondition }, tableRef, NullPromptResolver.Instance, foundDigitsOnly);
            }

            // Inactive sort fields are skipped; active ones are added as order-by clauses in list
            // order, so the first active field is the primary sort key.
            if (sortFields != null && sortFields.Count > 0)
            {
                foreach (var sortedField in sortFields)
                {
                    if (sortedField.IsActive)
                    {
                        // AddField returns the query field, which the order-by lambda then reads
                        // from each row.
                        var orderByField = query.AddField(firstTable.TableKey, sortedField.FieldRef);
                        if (sortedField.Direction == OrderByDirection.Ascending)
                        {
                            query.AddOrderBy(r => r.of[orderByField], OrderByDirection.Ascending, true);
                        }
                        else
                        {
                            query.AddOrderBy(r => r.of[orderByField], OrderByDirection.Descending, true);
                        }
                    }
                }
            }

            return query;
        }

        /// <summary>
        /// Adds required fields to the query, which are not used by any of grid or form but are required by HCM mobile client
        /// </summary>
        private static void AddRequiredDataFields(ObjectQuery q, string tableRef, ISessionContext sessionContext)
        {
            // The common fields are requested for every table in the query; mainTableOnlyFields
            // are added only for the table whose TableRef equals tableRef.
            var commonFields = new List<string> {
                                                    "LastModDateTime",
                                                    "CreatedDateTime"
                                               };
            var mainTableOnlyFields = new List<string>();

            // making the assumption that all record properties
            // ReadOnlyComputation's are fully static and deterministic
            // thus recomputing them should remain idempotent
            var rule = Meta.Readonly.Get<IRuleMetaData>(tableRef, sessionContext);
            if (rule != null
                && rule.FinalStateRule != null)
            {
                // ReadOnly is requested only when the table has a final-state rule.
                mainTableOnlyFields.Add("ReadOnly");
            }

            if (tableRef == "Attachment#")
            {
                // For the attachment table the list is replaced rather than extended, so it holds
                // the common fields, the name, size and URL fields, and not ReadOnly.
                mainTableOnlyFields = new List<string>(commonFields);
                mainTableOnlyFields.Add("ATTACHNAME");
                mainTableOnlyFields.Add("AttachmentSize");
                mainTableOnlyFields.Add("URL");
            }

            foreach (var table in q.Tables)
            {
                // Other tables share the commonFields list itself; the main table gets a copy so
                // AddRange does not grow the shared list for the tables that follow.
                var fieldNames = commonFields;
                if (table.Table.TableRef == tableRef)
                {
                    fieldNames = new List<string>(commonFields);
                    fieldNames.AddRange(mainTableOnlyFields);
                }

                foreach (var fieldName in fieldNames)
                {
                    // A field is added only if it is not selected yet and the table's metadata
                    // actually has it, so tables without a creation or modification date are left
                    // alone.
                    if (!table.Fields.ContainsKey(fieldName) && table.Table.Fields.ContainsKey(fieldName))
                    {
                        q.AddField(table.TableKey, fieldName);
                    }
                }

                // The primary key is always selected because BuildShallowBusinessObject,
                // ProcessRelatedObjects and the related-query grouping all read it from each row.
                q.AddField(table.TableKey, table.Table.PrimaryKeyFieldRef);
            }
        }

        /// <summary>
        /// For each auto-fill source field already selected on queryTable, adds the destination
        /// field of every enabled rule under it; with a source A whose enabled rules target B and
        /// C, selecting A adds B and C.
        /// </summary>
        private static void AddAutoFillDependentFields(ObjectQuery q, ObjectTable queryTable, ISessionContext sessionContext)
        {
            var tableMetaData = queryTable.Table;
            string tableRef = tableMetaData.TableRef;

            var rule = Meta.Readonly.Get<IRuleMetaData>(tableRef, sessionContext);

            if (rule != null
                 && rule.AutoFill != null)
            {
                foreach (var autoFillField in rule.AutoFill)
                {
                    string fieldRef = autoFillField.Key;

                    var field = tableMetaData.Fields[fieldRef];
                    var link = field.Link;
                    if (link != null)
                    {
                        string linkFieldRef = link.LinkIdFieldRef;
                    }

                    foreach (var autoFillRule in autoFillField.Value) // rule.AutoFill is Dictionary<string, IReadOnlyDictionary<string, IAutoFillRule>>
                    {
                        // Disabled rules add nothing, even when their source field is selected.
                        if (!autoFillRule.Value.Disable)
                        {
                            string destinationField = autoFillRule.Key;
                            // The check is on the source field, so destination fields are only
                            // requested when the source is part of the query.
                            if (queryTable.Fields.ContainsKey(fieldRef))
                            {
                                q.AddField(queryTable.TableKey, destinationField);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns query pairs for all form childpanes
        /// Child panels
        /// </summary>
        private static List<RelatedQuery> GetRelatedQueries(IFormViewMetaData formViewData, string tableRef, ISessionContext sessionContext)
        {
            // The top-level call passes no parent query, so each panel query starts from the table
            // named by tableRef.
            List<RelatedQuery> queryList = new List<RelatedQuery>();
            FillRelatedQueries(queryList, formViewData, tableRef, null, sessionContext);

            return queryList;
        }

        /// <summary>
        /// Fills List of groups of RelatedQuery objects
        /// </summary>
        private static void FillRelatedQueries(List<RelatedQuery> queryList, IFormViewMetaData formViewData, string parentTableRef, ObjectQuery parentQuery, ISessionContext sessionContext)
        {
            // Each child panel produces at most one RelatedQuery; panels can be skipped by several
            // checks below and then add nothing.
            for (int tabIndex = 0; tabIndex < formViewData.ChildPanels.Count; tabIndex++)
            {
                var tabDef = formViewData.ChildPanels[tabIndex];
                ObjectTable childTable = null;

                string relationName = null;
                if (!string.IsNullOrEmpty(tabDef.TableRef))
                {
                    // Every panel gets its own query, so the related data for each panel is
                    // fetched in a separate request to the database.
                    var q = new ObjectQuery(sessionContext, false) { ReturnComplexTypes = false };
                    ObjectTable parentTable = null;
                    // chained relations
                    if (parentQuery != null)
                    {
                        q.AddTable(parentQuery.FirstTable.Table.TableRef);
                        foreach (var table in parentQuery.Tables)
                        {
                            if (table != parentQuery.FirstTable)
                            {
                                var rel = table.Relations[0];
                                // First throws if no table in the new query has the relation's
                                // TableRef, so tables must be re-added in an order where each
                                // one's parent already exists.
                                var ot = q.Tables.First(ot2 => ot2.Table.TableRef == rel.TableRef);
                                var objTbl = q.AddRelatedTable(null, table.Table.TableRef, ot, table.Relations[0].RelationshipTag);

                                // When several rebuilt tables have parentTableRef, the last one
                                // becomes the parent table.
                                if (objTbl.Table.TableRef == parentTableRef)
                                {
                                    parentTable = objTbl;
                                    q.AddField(parentTable.TableKey, parentTable.Table.PrimaryKeyFieldRef);
                                }
                            }                            
                        }
                    }
                    else
                    {
                        q.AddTable(parentTableRef);
                        parentTable = q.FirstTable;
                    }

                    // The parent's primary key is always selected because result rows are grouped
                    // under it in GetRelatedQueryResultMap.
                    q.AddField(parentTable.TableKey, parentTable.Table.PrimaryKeyFieldRef);                    

                    var tabTableRef = tabDef.TableRef;
                    string internalRelationNameQualification;
                    // TryParseIdentifier works on tabTableRef by reference and may return a
                    // qualifier in internalRelationNameQualification, which is read below as
                    // Table.Tag.
                    RelatedTableSpecifier.TryParseIdentifier(ref tabTableRef, out internalRelationNameQualification);
                    var tabRelatedTableMetaData = Meta.Readonly.Get<ITableMetaData>(tabTableRef, sessionContext);
                    // Tables carrying the metadata annotation get no related query.
                    if (!tabRelatedTableMetaData.HasAnnotation(TableAnnotationKind.Metadata))
                    {
                        // A panel with no main forms, no grid and no layout has nothing to load
                        // and is skipped.
                        if (tabDef.MainForms != null
                            && tabDef.MainForms.Count == 0
                            && string.IsNullOrEmpty(tabDef.GridName)
                            && string.IsNullOrEmpty(tabDef.LayoutName))
                        {
                            continue;
                        }
                        if (tabDef.Rel2Name != null)
                        {
                            // A Rel2 panel is joined only if no table with the same TableRef and
                            // the same Rel2Name is already in the query; the relation name is then
                            // the Rel2Name alone.
                            if (q.Tables.Where(ot => ot.Table.TableRef == tabTableRef
                                                     && (ot.Relations.Count != 1
                                                         ? string.IsNullOrEmpty(tabDef.RelationshipTag)
                                                         : ((RelatedTableSpecifier)ot.Relations[0]).Rel2Name == tabDef.Rel2Name))
                                           .Count() == 0)
                            {
                                childTable = q.AddRel2Table(null, tabDef.Rel2Name, parentTable);
                                relationName = tabDef.Rel2Name;
                            }
                        }
                        else if (q.Tables.Where(ot => ot.Table.TableRef == tabTableRef
                                                      && (ot.Relations.Count != 1
                                                          ? String.IsNullOrEmpty(tabDef.RelationshipTag)
                                                          : ((RelatedTableSpecifier)ot.Relations[0]).RelationshipTag == tabDef.RelationshipTag))
                                       .Count() == 0)
                        {
                            var relationshipTag = tabDef.RelationshipTag;
                            ObjectTable parentTbl = parentTable;
                            relationName = tabTableRef + "." + relationshipTag;
                            // With a qualifier, the join goes through an intermediate table: for
                            // qualifier "A.R1", table "B" and tag "R2", the query joins the parent
                            // to A via R1 and A to B via R2, and the name becomes "[A.R1]B.R2".
                            if (internalRelationNameQualification != null)
                            {
                                var spec = internalRelationNameQualification.Split('.');
                                var rTableRef = spec[0];
                                var rRelTag = spec[1];
                                relationName = ("[" + internalRelationNameQualification + "]") + relationName;
                                parentTbl = q.AddRelatedTable(null, rTableRef, parentTable, rRelTag);
                            }
                            childTable = q.AddRelatedTable(null, tabTableRef, parentTbl, relationshipTag);
                        }

                        if (childTable != null)
                        {
                            // Grid columns are added only when the relationship targets many
                            // records; a single-target panel relies on the main form fields below.
                            var childPanelData = LayoutDef.GetChildPanelData(string.Empty, parentTable.Table.TableRef, tabDef, sessionContext);
                            if (childPanelData.relationshipTargetsMany)

                            {
                                // Add fields from grid
                                var gridMetaData = Meta.Readonly.Get<IGridMetaData>(tabDef.GridName, sessionContext);
                                // A missing grid ends the work on this panel, so it gets no form
                                // fields and no entry in queryList.
                                if (gridMetaData == null) continue;
                                foreach (var column in gridMetaData.Columns)
                                {
                                    // Columns starting with "[join:" are not added and only
                                    // logged; every other column is selected on the child table.
                                    if (!column.FieldRef.StartsWith("[join:", StringComparison.InvariantCultureIgnoreCase))
                                        q.AddField(childTable.TableKey, column.FieldRef);
                                    else
                                    {
                                        MobileUtils.LogError(string.Format("{0}: [join:] fields are not supported, grid: {1}", sessionContext.ApplicationID(), gridMetaData.Name), sessionContext);
                                    }
                                }
                            }

                            string mainForm;
                            // The panel's main form for this table is applied to a separate query
                            // only to learn which fields it and its auto-fill rules use; those
                            // field names are then selected on the child table of q.
                            if (tabDef.MainForms.TryGetValue(tabTableRef, out mainForm))
                            {
                                try
                                {
                                    var otherQ = new ObjectQuery(sessionContext, false) { ReturnComplexTypes = false };
                                    var otherFormData = Meta.Readonly.Get<IFormMetaData>(mainForm, sessionContext);
                                    // A missing form ends the work on this panel in the same way
                                    // as a missing grid.
                                    if (otherFormData == null) continue;
                                    new FormDef(sessionContext, otherFormData, otherQ);
                                    // First throws if the form's query holds no table with
                                    // tabTableRef.
                                    var otherTable = otherQ.Tables.First(t => t.Table.TableRef == tabTableRef);
                                    AddAutoFillDependentFields(otherQ, otherTable, sessionContext);
                                    foreach (var f in otherTable.Fields)
                                    {
                                        q.AddField(childTable.TableKey, f.Key);
                                    }
                                }
                                catch (KeyNotFoundException)
                                {
                                    MobileUtils.LogError(string.Format("{0}: Default form is not found for {1}", 
                                        sessionContext.ApplicationID(), childTable.Table.TableRef), 
                                        sessionContext);
                                    throw;
                                }
                            }

                            // Required fields are added to every table of q, with the extra ones
                            // for the panel's own table.
                            AddRequiredDataFields(q, tabTableRef, sessionContext);

                            // The query is recorded before any nested layout is processed, so
                            // nested queries go into this entry's Children.
                            var queryPair = new RelatedQuery { Query = q, RelationName = relationName, ParentTable = parentTable };

                            queryList.Add(queryPair);

                            if (!string.IsNullOrEmpty(tabDef.LayoutName))
                            {
                                MetaDataDefinition.Revisions.R1.ReadOnly.IFormViewMetaData tabFormViewMetaData;
                                string relatedDataSetSearchId;
                                string childTabTableRef;

                                // The nested layout supplies its own form view and table, and that
                                // table becomes the parent table ref one level down.
                                MobileUtils.GetWorkspaceAndFormViewData2(tabDef.LayoutName, sessionContext, out tabFormViewMetaData, out relatedDataSetSearchId, out childTabTableRef);

                                // The recursive call builds each nested panel query on top of q's
                                // joins, so a third level repeats the first two levels' joins as
                                // well.
                                FillRelatedQueries(queryPair.Children, tabFormViewMetaData, childTabTableRef, q, sessionContext);
                            }
                        }
                    }
                }
            }
        }

        public static List<BusinessObject> CreateBusinessObjectList(ObjectQuery q, List<RelatedQuery> relQueryMap, ISessionContext sessionContext)
        {
            var retval = new List<BusinessObject>(MaxRecordCount); // List of all returned BusinessObjects
            // One connection serves the main query and all related queries and is disposed at the
            // end of the using block, so every read has to happen inside it.
            using (var conn = new Connection(sessionContext))
            {
                q.Connection = conn; // Do not dispose

                var mainTable = q.FirstTable;

                // Enumerating the query runs it; a main record joined to several related rows
                // comes back in several rows, which all map to one object by RecId.
                foreach (var record in q)
                {
                    BusinessObject bo = BuildShallowBusinessObject(record, mainTable);

                    // Later rows for an already seen RecId add no fields of their own; they only
                    // contribute related objects through ProcessRelatedObjects.
                    int existingObjectIndex = retval.FindIndex(obj => obj.RecId == bo.RecId);
                    if (existingObjectIndex < 0)
                    {
                        retval.Add(bo);
                    }
                    else
                    {
                        bo = retval[existingObjectIndex];
                    }

                    ProcessRelatedObjects(q, mainTable, bo, record, sessionContext);
                }

                // Maps a main object's RecId to the relationships found for it by the related
                // queries.
                var recIdToObjects = new Dictionary<string, List<Relationship>>();

                // With no main objects no related query runs, so none is filtered by an empty
                // RecId list.
                if (retval.Count > 0)
                {
                    foreach (var queryPair in relQueryMap)
                    {
                        GetRelatedQueryResultMap(recIdToObjects, conn, queryPair, retval);
                    }
                }

                foreach (var obj in retval)
                {
                    List<Relationship> relationListForObject;
                    if (recIdToObjects.TryGetValue(obj.RecId, out relationListForObject))
                    {
                        if (obj.Relationships != null)
                        {
                            foreach (Relationship existingRel in obj.Relationships)
                            {
                                var waitingRelList = relationListForObject.Find(r => r.Name == existingRel.Name);
                                if (waitingRelList == null)
                                {
                                    relationListForObject.Add(existingRel);
                                }
                                else
                                {
                                    // When both sources have the same relationship name, objects
                                    // only found in the joins are appended and objects present in
                                    // both get the missing fields merged in.
                                    var dest = new List<BusinessObject>(waitingRelList.BusinessObjects);
                                    foreach (BusinessObject relBo in existingRel.BusinessObjects)
                                    {
                                        var existingRelObj = waitingRelList.BusinessObjects.FirstOrDefault(newRelObject => newRelObject.RecId == relBo.RecId);
                                        if (existingRelObj == null)
                                        {
                                            dest.Add(relBo);
                                        }
                                        else
                                        {
                                            MergeObjectFields(existingRelObj, relBo);
                                        }
                                    }
                                    // The array is only replaced when at least one object was
                                    // appended.
                                    if (dest.Count > waitingRelList.BusinessObjects.Length)
                                    {
                                        waitingRelList.BusinessObjects = dest.ToArray();
                                    }
                                }
                            }
                        }
                        // Objects with no related-query results keep the relationships built from
                        // the joins unchanged.
                        obj.Relationships = relationListForObject.ToArray();
                    }
                }

                return retval;
            }
        }

        /// <summary>
        /// Runs the child queries first, recursively and without a parent filter, then runs this
        /// query; each row is grouped under its parent's primary key in recIdToObjects, and the
        /// children's relationships are attached to the object the row produced.
        /// </summary>
        private static void GetRelatedQueryResultMap(Dictionary<string, List<Relationship>> recIdToObjects, IConnection conn, RelatedQuery queryPair, List<BusinessObject> parentObjects)
        {
            var childrenResultMap = new Dictionary<string, List<Relationship>>();

            string parentTableKey = null;
            string parentPKAlias = null;

            foreach (var cc in queryPair.Children)
            {
                GetRelatedQueryResultMap(childrenResultMap, conn, cc, null);
                // Every child query fills the same childrenResultMap, and the parent key and
                // primary key of the last child are the ones kept for the lookup below.
                parentTableKey = cc.ParentTable.TableKey;
                parentPKAlias = cc.ParentTable.Table.PrimaryKeyFieldRef;
            }

            ObjectTable parentTable = queryPair.ParentTable;
            var q = queryPair.Query;
            if (parentObjects != null)
            {
                // If this query is not a top level relation query, we should add a where clause with parent object recIds
                q.AddWhere(r => SQLFunctions.In(r.of[parentTable, parentTable.Table.PrimaryKeyFieldRef], parentObjects.Select(bo => bo.RecId)), false);
            }
            
            string relationName = queryPair.RelationName;
            q.Connection = conn;
            foreach (var record in q)
            {
                // The parent's primary key is read from each row and used as the grouping key, so
                // rows of the same parent gather under one list.
                string pkValue = (string)record.of[parentTable.TableKey, parentTable.Table.PrimaryKeyFieldRef];
                List<Relationship> relationListForRecord;
                if (!recIdToObjects.TryGetValue(pkValue, out relationListForRecord))
                {
                    relationListForRecord = new List<Relationship>();
                    recIdToObjects[pkValue] = relationListForRecord;
                }

                // The table name is the text before the last dot, for example "Task" from
                // "Task.Rel"; a qualified name goes through TryParseIdentifier as in
                // FillRelatedQueries.
                var objectTableRef = relationName.Substring(0, relationName.LastIndexOf('.'));
                string internalRelationNameQualification;
                RelatedTableSpecifier.TryParseIdentifier(ref objectTableRef, out internalRelationNameQualification);
                var objectTable = q.Tables.First(t => t.Table.TableRef == objectTableRef);

                // One Relationship per name is kept for each parent; it is created empty on the
                // first row for that parent.
                var relation = relationListForRecord.FirstOrDefault(rel => rel.Name == relationName);
                if (relation == null)
                {
                    relation = new Relationship { Name = relationName, BusinessObjects = new BusinessObject[0] };
                    relationListForRecord.Add(relation);
                }

                var newObject = BuildShallowBusinessObject(record, objectTable);
                // An object already present under this parent and relationship is skipped,
                // together with any child relationships its row would attach.
                if (relation.BusinessObjects.FirstOrDefault(bo => bo.RecId == newObject.RecId) == null)
                {
                    var newBOList = new BusinessObject[relation.BusinessObjects.Length + 1];
                    Array.Copy(relation.BusinessObjects, newBOList, relation.BusinessObjects.Length);
                    newBOList[newBOList.Length - 1] = newObject;
                    relation.BusinessObjects = newBOList;

                    // Now associate all relationships of children queries with objects just processed
                    // Relationship of 3rd level children will be associated with 2nd level children just processed
                    if (parentTableKey != null)
                    {
                        // The child query's parent table key is looked up in this query's row; the
                        // child query was built by re-adding this query's tables in the same
                        // order.
                        string recId2 = record.of[parentTableKey, parentPKAlias].GetString();
                        List<Relationship> childrenRelationshipLists;
                        if (childrenResultMap.TryGetValue(recId2, out childrenRelationshipLists))
                        {
                            var newListOfRelationships = new List<Relationship>();
                            if (newObject.Relationships != null)
                            {
                                newListOfRelationships.AddRange(newObject.Relationships);
                            }
                            bool added = false;
                            foreach (var childRel in childrenRelationshipLists)
                            {
                                // Only child relationships with a name the object does not have
                                // yet are added, and the array is rebuilt only when something was
                                // added.
                                if (newListOfRelationships.Find(existingRel => existingRel.Name == childRel.Name) == null)
                                {
                                    newListOfRelationships.Add(childRel);
                                    added = true;
                                }
                            }
                            if (added)
                            {
                                newObject.Relationships = newListOfRelationships.ToArray();
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Makes one object for a single table of a row with no relationships: RecId comes from the
        /// table's primary key and every other selected field is copied under its field name.
        /// </summary>
        private static BusinessObject BuildShallowBusinessObject(Record record, ObjectTable objectTable)
        {
            BusinessObject retval = new BusinessObject
            {
                TableRef = objectTable.Table.TableRef,
                RecId = record.of[objectTable, objectTable.Table.PrimaryKeyFieldRef].GetString()
            };

            var fields = new List<Field>();
            foreach (var fieldNameKvPair in objectTable.Fields)
            {
                var queryField = fieldNameKvPair.Value;
                string fieldName = queryField.Field.FieldName;

                if (fieldName.Equals("RecId", StringComparison.InvariantCultureIgnoreCase))
                {
                    // RecId is skipped because it is already carried by the RecId property.
                    continue;
                }

                object value = record.of[queryField].GetValue();

                if (value is Date)
                {
                    // A Date becomes a DateTime at midnight, for example a date value becomes that
                    // day at 00:00:00.
                    value = ((Date) value).ToDateTime(new Time(0, 0, 0));
                }
                else if (value is Currency) // we should not send Currency - instead send decimal
                {
                    value = ((Currency) value).Value;
                }

                var field = new Field() { Name = fieldName, Value = value };
                fields.Add(field);
            }
            retval.Fields = fields.ToArray();
            return retval;
        }

        /// <summary>
        /// For each table joined in the main query other than the main table, finds its
        /// relationship tag, builds the relation name and, when the row holds a key for that table,
        /// adds or merges the related object under the parent object.
        /// </summary>
        private static void ProcessRelatedObjects(ObjectQuery query, ObjectTable parentTable, BusinessObject parentObject, Record record, ISessionContext context)
        {
            foreach (var table in query.Tables)
            {
                if (table == parentTable)
                {
                    continue;
                }

                string relationName = "";
                string relationshipTag = "";

                // A table with exactly one relation takes its tag; otherwise the relation is
                // looked up in the parent table's relations by table key.
                if (table.Relations.Count == 1)
                {
                    relationshipTag = table.Relations[0].RelationshipTag;
                }
                // if we are inside chained relation, we need to look at the relation from the parent table context
                else if (parentTable.Relations != null)
                {
                    var rel = parentTable.Relations.SingleOrDefault(r => r.TableKey == table.TableKey);
                    if (rel != null)
                    {
                        relationshipTag = rel.RelationshipTag;

                        // A relation without a tag but with a link field takes the tag of the
                        // first relationship whose foreign key matches that link.
                        if (relationshipTag == null && !string.IsNullOrEmpty(rel.LinkFieldName))
                        {
                            IFieldMetaData linkField;
                            if (parentTable.Table.Fields.TryGetValue(rel.LinkFieldName, out linkField) && linkField.Link != null)
                            {
                                relationshipTag = parentTable.Table.FindRelationshipsByForeignKey(context, linkField.Link.LinkTableRef, linkField.Link.LinkIdFieldRef).FirstOrDefault().Tag;
                            }
                        }
                    }
                }

                relationName = MobileUtils.GetRelationName(table.Table.TableRef, relationshipTag);

                string recId = (string)record.of[table.TableKey, table.Table.PrimaryKeyFieldRef];

                // A row with no value for the related table's key adds nothing for that table.
                if (!string.IsNullOrEmpty(recId))
                {
                    if (parentObject.Relationships == null)
                    {
                        // The relationships array is created only once a related object is found,
                        // so objects with no related data keep it unset.
                        parentObject.Relationships = new Relationship[0];
                    }

                    var relation = parentObject.Relationships.FirstOrDefault(rel => rel.Name == relationName);
                    if (relation == null)
                    {
                        relation = new Relationship { Name = relationName, BusinessObjects = new BusinessObject[0] };
                        var newRelationList = new Relationship[parentObject.Relationships.Length + 1];
                        Array.Copy(parentObject.Relationships, newRelationList, parentObject.Relationships.Length);
                        newRelationList[newRelationList.Length - 1] = relation;
                        parentObject.Relationships = newRelationList;
                    }

                    // The same related RecId can appear in several rows; later rows only add
                    // fields the stored object lacks.
                    var existingObject = relation.BusinessObjects.FirstOrDefault(obj => obj.RecId == recId);

                    var newObject = BuildShallowBusinessObject(record, table);
                    if (existingObject == null)
                    {
                        var newList = new BusinessObject[relation.BusinessObjects.Length + 1];
                        Array.Copy(relation.BusinessObjects, newList, relation.BusinessObjects.Length);
                        newList[newList.Length - 1] = newObject;
                        relation.BusinessObjects = newList;
                    }
                    else
                    {
                        MergeObjectFields(existingObject, newObject);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the fields of bo that existingObject lacks, except RecId; existing values are never
        /// overwritten, so merging {B, C} into {A, B} gives {A, B, C} with the old B.
        /// </summary>
        private static void MergeObjectFields(BusinessObject existingObject, BusinessObject bo)
        {
            var newFieldsList = new List<Field>(existingObject.Fields);
            foreach (var field in bo.Fields)
            {
                if (existingObject.Fields.FirstOrDefault(f => f.Name == field.Name) == null) // such field doesn't exist, although the id does exist
                {
                    if (!field.Name.Equals("RecId", StringComparison.InvariantCultureIgnoreCase))
                    {
                        newFieldsList.Add(field);
                    }
                }
            }
            // The array is replaced only when at least one field was added.
            if (newFieldsList.Count > existingObject.Fields.Length)
            {
                existingObject.Fields = newFieldsList.ToArray();
            }
        }

        public static List<BusinessObject> GetObjects(IFormViewMetaData formViewData, string gridName, string tableRef, string defaultSearchId, ISessionContext sessionContext, List<string> recIds)
        {
            var retval = new List<BusinessObject>();
            // An empty RecId list returns an empty list without building or running any query.
            if (recIds.Count > 0)
            {
                // Builds the same queries as GetDataWithReferencedFields without workspace
                // options; Top stays at MaxRecordCount, so at most that many main objects come
                // back.
                var query = GetDataQuery(gridName, formViewData, tableRef, defaultSearchId, null, sessionContext);
                var relationshipMap = GetRelatedQueries(formViewData, tableRef, sessionContext);
                return GetObjectsInternal(sessionContext, recIds, query, relationshipMap);
            }

            return retval;
        }

        /// <summary>
        /// Builds the query from one form only, with no grid, default search or related queries,
        /// and reads the form's table from its metadata.
        /// </summary>
        public static List<BusinessObject> GetObjects(string formName, List<string> recIds, ISessionContext sessionContext)
        {
            var formData = Meta.Readonly.Get<IFormMetaData>(formName, sessionContext);
            var query = GetDataQueryInternal(null, new List<string> { formName }, formData.TableRef, null, new WorkspaceOptions(), sessionContext);

            return GetObjectsInternal(sessionContext, recIds, query, new List<RelatedQuery>());
        }

        private static List<BusinessObject> GetObjectsInternal(ISessionContext sessionContext, List<string> recIds, ObjectQuery q, List<RelatedQuery> groupQueryMap)
        {
            // The main query is limited to rows whose primary key on its first table is in recIds.
            q.AddWhere(r => SQLFunctions.In(r.of[q.FirstTable, q.FirstTable.Table.PrimaryKeyFieldRef], recIds), false);

            foreach (var queryPair in groupQueryMap)
            {
                ObjectQuery q1 = queryPair.Query;
                q1.AddWhere(r => SQLFunctions.In(r.of[q.FirstTable, q.FirstTable.Table.PrimaryKeyFieldRef], recIds), false);
            }

            return CreateBusinessObjectList(q, groupQueryMap, sessionContext);
        }

        /// <summary>
        /// Turns one flat dictionary row into an object: plain keys become fields, and keys of the
        /// form [link:X]Field are grouped by relation name into one related object per link, each
        /// carrying the RecId taken from the X_RecID entry.
        /// </summary>
        public static BusinessObject BuildBusinessObjectFromRecord(Dictionary<string, object> record, ITableMetaData linkFieldMasterTableMeta, string primaryKeyFieldRef, ISessionContext context)
        {
            BusinessObject retval = new BusinessObject();

            // The primary key entry must be present and hold a string, since both the indexer and
            // the cast throw otherwise.
            retval.RecId = (string)record[primaryKeyFieldRef];

            var fields = new List<Field>();
            var relatedRecords = new Dictionary<string, List<Field>>();

            foreach (var fieldValue in record)
            {
                object value = fieldValue.Value;
                // Dates become DateTime at midnight as in BuildShallowBusinessObject; no Currency
                // conversion is done on this path.
                if (value is Date)
                {
                    value = ((Date)value).ToDateTime(new Time(0, 0, 0));
                }

                string name = fieldValue.Key;

                if (name.Equals("RecId", StringComparison.OrdinalIgnoreCase)) // We don't need to process recId here
                {
                    continue;
                }

                if (name.StartsWith("[link:"))
                {
                    // Example - [link:CustomerLink]UserLanguage, meaning UserLanguage fromCustomer table
                    //      Record (fieldValue.Key, fieldValue.Value) = ([link:CustomerLink]UserLanguage, name_of_language), ([link:CustomerLink]_RecId, Customer|CUS123)
                    //      
                    // The result should build the following structure:
                    //     'CustomerLink' -- Relationshop
                    //             'Customer' -- BusinessObject of TableRef
                    //                 'UserLanguage' -- Field
                    //                 'RecId' -- record ID field
                    // This method is responsible to build this structure from the input key and value

                    string fieldInRelatedTable;
                    // GetLinkRelationName gives the relation name for the link and returns the
                    // field name inside the related table through fieldInRelatedTable.
                    string relationName = MobileUtils.GetLinkRelationName(name, linkFieldMasterTableMeta, context, out fieldInRelatedTable);

                    List<Field> fieldsInRelatedObject;
                    if (!relatedRecords.TryGetValue(relationName, out fieldsInRelatedObject))
                    {
                        relatedRecords[relationName] = fieldsInRelatedObject = new List<Field>();
                    }

                    fieldsInRelatedObject.Add(new Field { Name = fieldInRelatedTable, Value = value });

                    // The RecId field is added once per relation group, on the first link field
                    // seen for it.
                    if (fieldsInRelatedObject.Find(f => f.Name.Equals("RecId", StringComparison.InvariantCultureIgnoreCase)) == null)
                    {
                        const string linkPrefix = "[link:";
                        // For "[link:ABC]Name" the text between the prefix and the first ']' is
                        // "ABC", so the lookup key is "ABC_RecID".
                        string linkFieldName = name.Substring(linkPrefix.Length, name.IndexOf(']') - linkPrefix.Length) + "_RecID";

                        object linkRecIdValue;
                        if (!record.TryGetValue(linkFieldName, out linkRecIdValue))
                        {
                            // Without the link's RecID entry the related object could get no
                            // RecId, so the whole conversion fails.
                            throw new InvalidOperationException("Link _RecID field is missing. This one is required to build correct related object.");
                        }

                        fieldsInRelatedObject.Add(new Field { Name = "RecId", Value = Convert.ToString(linkRecIdValue) });
                    }
                }
                else
                {
                    var field = new Field() { Name = name, Value = value };
                    fields.Add(field);
                }
            }
            retval.Fields = fields.ToArray();

            var relationshipList = new List<Relationship>();
            foreach (var kvPair in relatedRecords)
            {
                var relationName = kvPair.Key;
                // The related object's TableRef is the relation name up to its last dot.
                var tableRef = relationName.Substring(0, relationName.LastIndexOf('.'));

                var fs = kvPair.Value;

                BusinessObject rbo = new BusinessObject() { TableRef = tableRef, Fields = fs.ToArray() };
                var rbofields = fs.Find(f => f.Name.Equals("RecId", StringComparison.InvariantCultureIgnoreCase));

                // The RecId field was added in the loop above, so it is always found for each
                // group.
                rbo.RecId = (string)rbofields.Value;

                relationshipList.Add(new Relationship { Name = relationName, BusinessObjects = new[] { rbo } });
            }
            // Relationships are assigned only when at least one link field was present in the row.
            if (relationshipList.Count > 0)
            {
                retval.Relationships = relationshipList.ToArray();
            }
            return retval;
        }
    }
}
