/*
 * Builds designer trees of tables, relationships and fields from read-only metadata, and reads
 * service request templates and their parameters from the database. The public FillFieldTree
 * overloads forward to a private recursive worker. It lists each relationship that is not
 * one-cardinality as a child node, recurses only along the relationship paths named in
 * requiredRelationships, and fills the node's own name and fields last. AddFieldsForTable maps
 * database types to designer type names and widths, and FillDesignerDataFields merges group member
 * tables into the field list and sorts it. The template methods query templates and parameters,
 * then scan each parameter's ConfigOptions text for boName values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Mindbox.Data.Linq;
using static DataLayer.QuerySyntax;

namespace DataLayer
{
    public static partial class FillFieldTreeData
    {
        /// <summary>
        /// For backward compatibility in local server code.
        /// </summary>
        public static void FillFieldTree(string tableRef, TableOrRef tableDef, ISessionContext SessionContext)
        {
            // Forwards with an empty tag, no base-table relationships, no group members and no
            // required paths, so only the first level of relationship children is built and none
            // of them is expanded.
            FillFieldTree(tableRef, tableDef, string.Empty, false, false, null, SessionContext);
        }

        /// <summary>
        /// Same as the overload above, but lets the caller add base-table relationships and name
        /// the relationship paths to expand.
        /// </summary>
        public static void FillFieldTree(string tableRef, TableOrRef tableDef, bool getRelationshipsFromBase, IEnumerable<string> requiredRelationships, ISessionContext SessionContext)
        {
            FillFieldTree(tableRef, tableDef, string.Empty, getRelationshipsFromBase, false, requiredRelationships, SessionContext);
        }

        public static void FillFieldTree(string tableRef, TableOrRef tableDef, bool getRelationshipsFromBase, bool includeGroupMembers, IEnumerable<string> requiredRelationships, ISessionContext SessionContext)
        {
            FillFieldTree(tableRef, tableDef, string.Empty, getRelationshipsFromBase, includeGroupMembers, requiredRelationships, SessionContext);
        }

        /// <summary>
        /// Builds a standalone node for one table whose fields carry the reference key prefix +
        /// ".", so a prefix "P" gives key "P." and a designer name such as "T(P)" for a table named
        /// T. It sets no relationship children.
        /// </summary>
        public static TableOrRef GetTableDesignerFields(string tableRef, string mainTableRef, string tag, string prefix, ISessionContext sessionContext)
        {
            TableOrRef tableDef = new TableOrRef();

            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            ITableMetaData mainTable = Meta.Readonly.Get<ITableMetaData>(mainTableRef, sessionContext);
            table.FindRelationship(sessionContext, mainTable, tag);

            tableDef.TableRef = tableRef;
            tableDef.ReferenceKey = prefix + ".";
            tableDef.DesignerName = table.DesignerName + "(" + prefix + ")";

            // Group member fields are not merged here, only the table's own fields.
            FillDesignerDataFields(table, tableDef, false, sessionContext);

            return tableDef;
        }

        /// <summary>
        /// Adds each visible field to the dictionary keyed by field name and appends validated
        /// field names to the list. The dictionary is shared across calls, so whichever table is
        /// added first keeps a field name.
        /// </summary>
        private static void AddFieldsForTable(ITableMetaData table, Dictionary<string, FieldDef> fields, List<string> validatedFields, string refKey)
        {
            // A table with no fields returns here, before the validated fields below are
            // collected.
            if (table.Fields.Count == 0 )
                return;

            foreach (KeyValuePair<string, IFieldMetaData> pair in table.Fields)
            {
                IFieldMetaData field = pair.Value;

                if (!fields.ContainsKey(field.FieldName)) // avoid overriding fields in derived type
                {
                    // System fields are hidden only for business objects; other object types keep
                    // them.
                    if (table.ObjectType == ObjectType.BusinessObject && field.System)
                        continue;

                    // Currency component fields are left out of the designer list.
                    if (CurrencyController.IsCurrencyComponentField(field))
                        continue;

                    if (!MetadataUtils.IsFieldVisibleForUI(field))
                        continue;

                    string dataType;
                    // Stays 0 for types that have no length, such as Boolean, Guid or Html.
                    int dataWidth = 0;
                    switch (field.DataType)
                    {
                        case MetaDataDefinition.DBDataType.Blob:
                        case MetaDataDefinition.DBDataType.ActiveSitesStorage:
                        case MetaDataDefinition.DBDataType.ColumnStorage:
                            dataType = "Binary";
                            break;

                        case MetaDataDefinition.DBDataType.Clob:
                        case MetaDataDefinition.DBDataType.TableMap:
                        case MetaDataDefinition.DBDataType.SortMap:
                        case MetaDataDefinition.DBDataType.LinksMap:
                            dataType = "LongText";
                            break;

                        case MetaDataDefinition.DBDataType.AnsiText:
                        case MetaDataDefinition.DBDataType.AnsiVarchar:
                        case MetaDataDefinition.DBDataType.Text:
                        case MetaDataDefinition.DBDataType.Varchar:
                            dataType = "Text";
                            dataWidth = field.Length;
                            break;

                        case MetaDataDefinition.DBDataType.Password:
                            dataType = "Password";
                            dataWidth = field.Length;
                            break;

                        case MetaDataDefinition.DBDataType.EncryptedString:
                            dataType = "SymmetricallyEncryptedString";
                            dataWidth = field.Length;
                            break;

                        case MetaDataDefinition.DBDataType.AsymmetricallyEncryptedString:
                            dataType = "AsymmetricallyEncryptedString";
                            dataWidth = field.Length;
                            break;

                        case MetaDataDefinition.DBDataType.EncryptedConfigurationString:
                            dataType = "EncryptedConfigurationString";
                            dataWidth = field.Length;
                            break;

                        case MetaDataDefinition.DBDataType.DateTime:
                        case MetaDataDefinition.DBDataType.Date:
                        case MetaDataDefinition.DBDataType.Time:
                        case MetaDataDefinition.DBDataType.UniqueRef:
                        case MetaDataDefinition.DBDataType.Timestamp:
                            // The enum member's own name becomes the designer type, so DateTime
                            // gives "DateTime" and UniqueRef gives "UniqueRef".
                            dataType = field.DataType.ToString();
                            break;

                        case MetaDataDefinition.DBDataType.Boolean:
                            dataType = "Boolean";
                            break;

                        // The integer types get fixed widths here, while Decimal below takes the
                        // width from field.Length.
                        case MetaDataDefinition.DBDataType.Byte:
                            dataType = "Number";
                            dataWidth = 3;
                            break;

                        case MetaDataDefinition.DBDataType.SmallInt:
                            dataType = "Number";
                            dataWidth = 5;
                            break;

                        case MetaDataDefinition.DBDataType.Int:
                            dataType = "Number";
                            dataWidth = 10;
                            break;

                        case MetaDataDefinition.DBDataType.BigInt:
                            dataType = "Number";
                            dataWidth = 19;
                            break;

                        case MetaDataDefinition.DBDataType.Decimal:
                            dataType = "Number";
                            dataWidth = field.Length;
                            break;

                        case MetaDataDefinition.DBDataType.Guid:
                            dataType = "UniqueIdentifier";
                            break;

                        case MetaDataDefinition.DBDataType.Currency:
                        case MetaDataDefinition.DBDataType.Money:
                            dataType = "Currency";
                            dataWidth = field.Length;
                            break;

                        case MetaDataDefinition.DBDataType.Html:
                            dataType = "Html";
                            break;
                        default:
                            // Any data type not listed above stops the whole tree build, so a new
                            // DBDataType needs a case here.
                            throw new Exception(S._S("bad field data type"));
                    }

                    if (dataType != null)
                        fields.Add(field.FieldName, new FieldDef { DataType = dataType, DataWidth = dataWidth, ReferenceKey = refKey, MetaData = field });
                }
            }

            // ValidatedFields may be null. Names are merged across tables without duplicates,
            // using an exact, case-sensitive match.
            if (table.ValidatedFields != null)
            {
                foreach (KeyValuePair<string, IValidatedFieldMetaData> pair in table.ValidatedFields)
                {
                    if (!validatedFields.Contains(pair.Key))
                        validatedFields.Add(pair.Key);
                }
            }
        }

        /// <summary>
        /// Collects fields for one node. These come from the table and, when asked and the table is
        /// a group base, from every derived type, all tagged with the node's ReferenceKey. The
        /// result is stored sorted on the node.
        /// </summary>
        private static void FillDesignerDataFields(ITableMetaData table, TableOrRef tableDef, bool includeGroupMembers, ISessionContext sessionContext)
        {
            Dictionary<string, FieldDef> fields = new Dictionary<string, FieldDef>();
            List<string> validatedFields = new List<string>();
            AddFieldsForTable(table, fields, validatedFields, tableDef.ReferenceKey);

            if (includeGroupMembers && table.IsGroupBase())
            {
                foreach (ITableMetaData memberTable in table.GetDerivedTypes(sessionContext))
                {
                    // The base table was added first, so a derived type's field with the same name
                    // is skipped by AddFieldsForTable.
                    AddFieldsForTable(memberTable, fields, validatedFields, tableDef.ReferenceKey);
                }
            }

            // With no fields, the node's Fields and ValidatedFields are left as they were, not set
            // to empty lists.
            if (fields.Count() == 0)
                return;

            tableDef.Fields = fields.Values.ToList<FieldDef>();
            // Orders by display name, or by field name when the display name is empty, ignoring
            // case with the invariant culture.
            tableDef.Fields.Sort((x, y) =>
            {
                string x1 = !String.IsNullOrEmpty(x.MetaData.DisplayName) ? x.MetaData.DisplayName : x.MetaData.FieldName;
                string y1 = !String.IsNullOrEmpty(y.MetaData.DisplayName) ? y.MetaData.DisplayName : y.MetaData.FieldName;
                return String.Compare(x1, y1, StringComparison.InvariantCultureIgnoreCase);
            }
            );

            tableDef.ValidatedFields = validatedFields;
            // Validated field names use the default string sort, not the case-insensitive order
            // used for fields.
            tableDef.ValidatedFields.Sort();
        }

        /// <summary>
        /// Recursive worker. It lists relationship children, expands the requested paths and then
        /// copies the table's own metadata into tableDef. If the table is not found, tableDef is
        /// left unchanged.
        /// </summary>
        private static void FillFieldTree(string tableRef, TableOrRef tableDef, string tag, bool getRelationshipsFromBase, bool includeGroupMembers, IEnumerable<string> requiredRelationships, ISessionContext sessionContext)
        {
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            if (table != null)
            {
                // Null relationships are treated as an empty set so the loop below needs no null
                // check.
                IEnumerable<KeyValuePair<string, IRelationshipMetaData>> relations = table.Relationships ?? Enumerable.Empty<KeyValuePair<string, IRelationshipMetaData>>();
                // For a group member, the base type's relationships are appended after its own
                // when the caller asks for them.
                if (table.IsGroupMember() && getRelationshipsFromBase)
                {
                    ITableMetaData baseTable = table.GetGroupBaseType(sessionContext);
                    if (baseTable == null)
                    {
                        // This will only happen when metadata is wrong
                        // Throw an exception to describe the problem rather than continuing with a possibly invalid offscreen table def. 
                        throw new Exception(S._S("Base table not found for table {0} marked as group member.", table.TableName));
                    }
                    var baseTableRelations = baseTable.Relationships ?? Enumerable.Empty<KeyValuePair<string, IRelationshipMetaData>>();
                    // Concat is lazy: relations is enumerated again by First in the path expansion
                    // below.
                    relations = relations.Concat(baseTableRelations);
                }
                // Replaces any children from an earlier pass, so calling this again on the same
                // node rebuilds the subtree.
                tableDef.TableOrRefs = new List<TableOrRef>();

                foreach (KeyValuePair<string, IRelationshipMetaData> relPair in relations)
                {
                    // Only relationships whose far side is not One become children; these get a
                    // name and fields but no children of their own here.
                    if (relPair.Value.ThereCardinality != RelationshipCardinality.One) // do not drill down for one-on-one references  
                    {
                        TableOrRef relDef = new TableOrRef();
                        relDef.ReferenceKey = relPair.Key;
                        relDef.DesignerName = relPair.Value.DesignerName;
                        tableDef.TableOrRefs.Add(relDef);
                        // Starts empty; the children are only filled if a required path later
                        // recurses into this node.
                        relDef.TableOrRefs = new List<TableOrRef>();

                        // The relationship key holds the target table ref before its first dot, so
                        // a key "A.B" looks up table "A". A key with no dot throws.
                        int i = relPair.Key.IndexOf('.');
                        if (i == -1) throw new Exception(S._S("malformed relationship key"));
                        // The tableRef parameter is reused here; its earlier value is not needed
                        // after the root table was loaded.
                        tableRef = relPair.Key.Substring(0, i);
                        ITableMetaData table1 = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
                        if (table1 == null) throw new ApplicationException(S._S("Cannot find object '{0}' referenced by relationship '{1}'.", tableRef, relPair.Value.DesignerName));
                        // The relationship's Tag becomes the display suffix of the child, and this
                        // also sets the child's TableRef used when recursing below.
                        CopyTableMetaDataToTableOrRef(relDef, relPair.Value.Tag, table1, includeGroupMembers, sessionContext);
                    }
                }

                // explore requested relationships
                if (requiredRelationships != null)
                {
                    foreach (string requiredRelationship in requiredRelationships)
                    {
                        // Paths have the form "[R1][R2]...", so "[A.B][C.D]" gives "A.B". A path
                        // with no "]" makes the length -2 and Substring throws.
                        string firstRelName = requiredRelationship.Substring(1, requiredRelationship.IndexOf("]") - 1);
                        foreach (TableOrRef tableRel in tableDef.TableOrRefs)
                        {
                            // A path whose first name matches no child (for example a
                            // one-cardinality relationship) is ignored.
                            if (tableRel.ReferenceKey == firstRelName)
                            {
                                // Strips "[first]" from every path with the same start. For
                                // example, "[A.B][C.D]" and "[A.B][E.F]" give "[C.D]" and "[E.F]",
                                // while "[A.B]" alone leaves an empty string, which is dropped.
                                string[] nextLevelRelations = requiredRelationships
                                    .Where(relName => relName.StartsWith("[" + firstRelName + "]", StringComparison.Ordinal))
                                    .Select(relName => relName.Substring(firstRelName.Length + 2))
                                    .Where(relName => !String.IsNullOrEmpty(relName))
                                    .Distinct()
                                    .ToArray();

                                // Recurses only when a deeper level was requested. Each path with
                                // the same first name repeats this pass, and each pass rebuilds
                                // the same subtree.
                                if (nextLevelRelations.Count() > 0)
                                    FillFieldTree(tableRel.TableRef, tableRel, relations.First(r => r.Key == firstRelName).Value.Tag, getRelationshipsFromBase, includeGroupMembers, nextLevelRelations, sessionContext);

                                break;
                            }
                        }
                    }
                }
                // The node's own name, display name and fields are set after its children are
                // built.
                CopyTableMetaDataToTableOrRef(tableDef, tag, table, includeGroupMembers, sessionContext);
            }
        }

        /// <summary>
        /// Copies designer name, display name, table ref and fields into a node. A root node (empty
        /// ReferenceKey) shows the table's DisplayName, while a relationship node shows the
        /// relationship tag instead.
        /// </summary>
        private static void CopyTableMetaDataToTableOrRef(TableOrRef tableDef, string tag, ITableMetaData table, bool includeGroupMembers, ISessionContext sessionContext)
        {
            tableDef.DesignerName = table.DesignerName;

            if (String.IsNullOrEmpty(tableDef.ReferenceKey))
                tableDef.DisplayName = GetDisplayName(table.DesignerName, table.DisplayName);
            else
                tableDef.DisplayName = GetDisplayName(tableDef.DesignerName, String.IsNullOrEmpty(tableDef.ReferenceKey) ? table.DisplayName : tag);

            tableDef.TableRef = table.TableRef;

            FillDesignerDataFields(table, tableDef, includeGroupMembers, sessionContext);
        }

        private static string GetDisplayName(string designerName, string displayName)
        {
            // Appends the display name in parentheses only when it is non-empty and differs, so
            // ("A", "B") gives "A (B)", and ("A", "A") or ("A", "") gives "A".
            return (designerName + (!String.IsNullOrEmpty(displayName) && displayName != designerName ? String.Format(" ({0})", displayName) : String.Empty));
        }

        /// <summary>
        /// Appends one entry per template to srt, ordered by name and filtered by status and, if
        /// given, exact name. A second query on the same connection then loads each template's
        /// parameters, which are linked by ParentLink_RecID and ordered by display name.
        /// </summary>
        public static void FillServiceReqTemplatesTree(List<ServReqTemplateParams> srt, string filterName, string[] statuses, ISessionContext SessionContext)
        {
            using (IConnection connection = new Connection(SessionContext))
            {
                using (Query query = new Query())
                {
                    query.Connection = connection;
                    query.AddTable(new Table("ServiceReqTemplate", "t"));
                    query.AddFields("t.RecId", "t.Name");
                    query.AddOrderBy(r => r.tf["t.Name"]);
                    if (!string.IsNullOrEmpty(filterName))
                        query.AddWhere(r => r.tf["t.Name"] == filterName);
                    // The template's status must be one of the given statuses.
                    query.AddWhere(r => SQLFunctions.In(r.tf["t.Status"], statuses));
                    foreach (var tRecord in query)
                    {
                        string recId = (string)tRecord.tf["t.RecId"];
                        ServReqTemplateParams srtParams = new ServReqTemplateParams();
                        srtParams.RecId = recId;
                        srtParams.Name = (string)tRecord.tf["t.Name"];
                        srt.Add(srtParams);
                        srtParams.Parameters = new List<TemplateParam>();
                        // Runs while the outer query is still being enumerated, reusing the same
                        // connection.
                        using (Query query1 = new Query())
                        {
                            query1.Connection = connection;
                            query1.AddTable((new Table("ServiceReqTemplateParam", "par")));
                            query1.AddFields("par.RecId", "par.Name", "par.DisplayName");
                            query1.AddWhere(r => r.tf["par.ParentLink_RecID"] == recId);
                            query1.AddOrderBy(r => r.tf["par.DisplayName"]);
                            foreach (var parRecord in query1)
                            {
                                TemplateParam tp = new TemplateParam();
                                tp.RecId = (string)parRecord.tf["par.RecId"];
                                tp.Name = (string)parRecord.tf["par.Name"];
                                tp.DisplayName = (string)parRecord.tf["par.DisplayName"];
                                srtParams.Parameters.Add(tp);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each template, takes the first parameter whose Name contains paramName
        /// (case-sensitive), reloads its ConfigOptions, and collects every distinct boName value in
        /// order of discovery.
        /// </summary>
        public static List<string> FillServiceReqTemplateBOsTree(List<ServReqTemplateParams> srt, string paramName, ISessionContext SessionContext)
        {
            List<string> boNames = new List<string>();
            // The marker that comes before each value: the text {"boName":" with the value running
            // up to the next double quote.
            const string searchString = @"{""boName"":""";

            foreach (var smrt in srt)
            {
                foreach (TemplateParam tp in smrt.Parameters)
                {
                    if (tp.Name.Contains(paramName))
                    {
                        // A new connection is opened for each matching parameter.
                        using (IConnection connection = new Connection(SessionContext))
                        {
                            using (Query query = new Query())
                            {
                                query.Connection = connection;
                                query.AddTable((new Table("ServiceReqTemplateParam", "par")));
                                query.AddFields("par.RecId", "par.Name", "par.ConfigOptions");
                                query.AddWhere(r => r.tf["par.RecId"] == tp.RecId);
                                foreach (var parRecord in query)
                                {
                                    // Parse ConfigOptions for boName values
                                    string configOptions = (string)parRecord.tf["par.ConfigOptions"];
                                    // A null ConfigOptions ends the scan of this parameter's
                                    // records.
                                    if (configOptions == null)
                                        break;

                                    int startIndex = 0;
                                    int index = configOptions.IndexOf(searchString, startIndex);
                                    // Example: in {"boName":"X"},{"boName":"Y"} the loop finds X,
                                    // moves past its closing quote, then finds Y, and ends when no
                                    // further marker is found.
                                    while (index > -1)
                                    {
                                        startIndex = index + searchString.Length;
                                        index = configOptions.IndexOf("\"", startIndex);
                                        // With no closing quote, index stays -1 and the while loop
                                        // ends without adding a value.
                                        if (index != -1)
                                        {
                                            string boName = configOptions.Substring(startIndex, index - startIndex);
                                            if (boNames.IndexOf(boName) == -1)
                                            {
                                                boNames.Add(boName);
                                            }
                                            startIndex = index + 1;
                                            index = configOptions.IndexOf(searchString, startIndex);
                                        }
                                    }
                                }
                            }
                        }
                        // Only the first matching parameter of each template is examined.
                        break;
                    }
                }
            }

            return boNames;
        }

    }
}
