/*
 * Works out which many-to-many link tables must be dropped, created, renamed or adjusted when
 * table metadata changes, and then applies those changes to the database schema.
 * InitLinkTableChanges first feeds every relationship of the stored (read-only) table versions
 * into a LinkTableChanges collector as a pending Delete, and then feeds the relationships of the
 * changed and new tables. Each new relationship is matched against those pending entries, which
 * become Stay, Change or stay Delete, or it becomes a Create. SyncWithDb then walks the resulting
 * Changes list twice. It drops the tables still marked Delete, then renames, verifies, creates and
 * constrains the rest. The helpers that verify columns and build constraints share the
 * SourceID/TargetID/DataID column layout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DDL = DataLayer.DDL;

namespace DataLayer.DbMaintenance
{
    public static class DBMaintainLinkTables
    {
        /// <summary>
        /// Normalized view of one link table as seen from a relationship, with names and group
        /// tables oriented master-first so that both ends of the same relationship produce
        /// comparable definitions.
        /// </summary>
        internal class LinkTableDef
        {
            public string LinkTableName;
            public string DataTableRef;
            public string RelNameInMaster;
            public string RelNameInChild;
            public string MasterGroupTableRef;
            public string ChildGroupTableRef;

            /// <summary>
            /// Returns null when the relationship has no link table. Otherwise it swaps
            /// HereName/ThereName and the two tables' group refs according to MasterHere, so the
            /// master side always lands in the Master fields whichever table the relationship was
            /// read from.
            /// </summary>
            public static LinkTableDef MakeLinkTableDef(ISessionContext context, IConnection connection,  ITableMetaData hereTable, IRel2MetaData rel)
            {
                if (rel.LinkTable == null || String.IsNullOrEmpty(rel.LinkTable.LinkTableName))
                    return null;

                var linkTableDef = new LinkTableDef
                {
                    LinkTableName = rel.LinkTable.LinkTableName,
                    DataTableRef = rel.LinkTable.LinkDataTableRef,
                    RelNameInMaster = rel.MasterHere ? rel.HereName : rel.ThereName,
                    RelNameInChild = rel.MasterHere ? rel.ThereName : rel.HereName,
                };

                // The other end is always resolved through the read-only metadata with no
                // connection, even when the relationship comes from new metadata.
                var thereTable = Meta.Readonly.Get<ITableMetaData>(rel.TableRefThere, context, null);
                linkTableDef.MasterGroupTableRef = rel.MasterHere ? hereTable.GetGroupTableRef() : thereTable.GetGroupTableRef();
                linkTableDef.ChildGroupTableRef = rel.MasterHere ? thereTable.GetGroupTableRef() : hereTable.GetGroupTableRef();

                return linkTableDef;
            }

            /// <summary>
            /// Field-by-field comparison used to detect conflicting definitions of one link table
            /// name and to tell a Stay from a Change.
            /// </summary>
            public static bool IsEqual(LinkTableDef def1, LinkTableDef def2)
            {
                // For this one hard-coded link table name, matching names alone count as equal, so
                // none of its other fields can trigger an inconsistency error or a Change.
                if (def1.LinkTableName == def2.LinkTableName && def1.LinkTableName == "Bradalin_def_role_assignment")
                {
                    return true;
                }

                return def1.LinkTableName == def2.LinkTableName && def1.DataTableRef == def2.DataTableRef && def1.RelNameInMaster == def2.RelNameInMaster &&  def1.RelNameInChild == def2.RelNameInChild &&  def1.MasterGroupTableRef == def2.MasterGroupTableRef && def1.ChildGroupTableRef == def2.ChildGroupTableRef;
            }
        }

        /// <summary>
        /// One planned action for a link table, pairing its definition in old metadata with its
        /// definition in new metadata; either side is null for pure Delete or Create.
        /// </summary>
        internal class LinkTableChange
        {
            public enum Operation { Delete, Create, Change, Stay };

            /// <summary>
            /// Starts as Delete when the entry is created from old metadata, and is later
            /// overwritten to Stay or Change if a matching new relationship is found.
            /// </summary>
            public Operation Op;
            public LinkTableDef OldLinkTableDef;
            public LinkTableDef NewLinkTableDef;
        }
        
        /// <summary>
        /// Collector that must receive all old relationships before any new ones, because AddNewRel
        /// only matches against entries already in OldLinkTables.
        /// </summary>
        internal class LinkTableChanges
        {
            /// <summary>
            /// Keyed by the old link table name; an entry stays here even after it has been matched
            /// with a new definition.
            /// </summary>
            private Dictionary<string, LinkTableChange> OldLinkTables = new Dictionary<string, LinkTableChange>();
            /// <summary>
            /// Keyed by the new link table name; it is used to detect the same new link table
            /// reported by both ends of a relationship.
            /// </summary>
            private Dictionary<string, LinkTableChange> NewLinkTables = new Dictionary<string, LinkTableChange>();
            /// <summary>
            /// Holds each LinkTableChange object once. Stay and Change entries are the same objects
            /// that were added as Delete and then mutated, so they are not appended a second time.
            /// </summary>
            internal List<LinkTableChange> Changes = new List<LinkTableChange>();

            /// <summary>
            /// Registers a relationship from old metadata as a pending Delete. A second
            /// relationship naming the same link table, such as the opposite end, is ignored if its
            /// definition is equal, and is reported as an error otherwise.
            /// </summary>
            internal void AddOldRel(ISessionContext context, IConnection connection, ITableMetaData hereTable, IRel2MetaData rel, DBMaintain.SyncResult result)
            {
                var linkTableDef = LinkTableDef.MakeLinkTableDef(context, connection, hereTable, rel);
                if (linkTableDef != null)
                {
                    LinkTableChange linkTableChange;
                    if (OldLinkTables.TryGetValue(linkTableDef.LinkTableName, out linkTableChange))
                    {
                        if (!LinkTableDef.IsEqual(linkTableChange.OldLinkTableDef, linkTableDef))
                        {
                            result.AddError(string.Format("Inconsistent link table definition {0} in old metadata: one in {1} relationship in {2}, another one in {3} relationship in {4}",
                                linkTableDef.LinkTableName,
                                linkTableChange.OldLinkTableDef.MasterGroupTableRef, linkTableChange.OldLinkTableDef.RelNameInMaster,
                                linkTableDef.MasterGroupTableRef, linkTableDef.RelNameInMaster));
                            return;

                        }
                    }
                    else
                    {
                        linkTableChange = new LinkTableChange
                        {
                            Op = LinkTableChange.Operation.Delete,
                            OldLinkTableDef = linkTableDef,
                            NewLinkTableDef = null
                        };

                        OldLinkTables.Add(linkTableChange.OldLinkTableDef.LinkTableName, linkTableChange);
                        Changes.Add(linkTableChange);
                    }
                }
                
            }

            /// <summary>
            /// Registers a relationship from new metadata. It pairs it with an old entry, first by
            /// identical link table name and then by matching group tables and relationship name,
            /// and otherwise plans a Create.
            /// </summary>
            internal void AddNewRel(ISessionContext context, IConnection connection, TableMetaData hereTable, Rel2MetaData rel, DBMaintain.SyncResult result)
            {
                var linkTableDef = LinkTableDef.MakeLinkTableDef(context, connection, hereTable, rel);
                if (linkTableDef != null)
                {
                    LinkTableChange linkTableChange;
                    // Already registered from the other end of the relationship, so only
                    // consistency is checked. The error text is shared with AddOldRel.
                    if (NewLinkTables.TryGetValue(linkTableDef.LinkTableName, out linkTableChange))
                    {
                        if (!LinkTableDef.IsEqual(linkTableChange.NewLinkTableDef, linkTableDef))
                        {
                            result.AddError(string.Format("Inconsistent link table definition {0} in old metadata: one in {1} relationship in {2}, another one in {3} relationship in {4}",
                                linkTableDef.LinkTableName,
                                linkTableChange.NewLinkTableDef.MasterGroupTableRef, linkTableChange.NewLinkTableDef.RelNameInMaster,
                                linkTableDef.MasterGroupTableRef, linkTableDef.RelNameInMaster));
                            return;
                        }
                    }
                    else
                    {
                        var tableName = linkTableDef.LinkTableName;
                        // When this lookup fails, TryGetValue leaves linkTableChange null, and the
                        // scan below relies on that null start.
                        if (OldLinkTables.TryGetValue(tableName, out linkTableChange))
                        {
                            // Same name and same master/child group tables means the existing
                            // table can be kept. It becomes Stay if every field matches and Change
                            // (for example a new DataTableRef) otherwise.
                            if (linkTableChange.OldLinkTableDef.MasterGroupTableRef == linkTableDef.MasterGroupTableRef && 
                                linkTableChange.OldLinkTableDef.ChildGroupTableRef == linkTableDef.ChildGroupTableRef)
                            {
                                linkTableChange.NewLinkTableDef = linkTableDef;
                                if (LinkTableDef.IsEqual(linkTableChange.OldLinkTableDef, linkTableChange.NewLinkTableDef))
                                {
                                    linkTableChange.Op = LinkTableChange.Operation.Stay;
                                }
                                else
                                {
                                    linkTableChange.Op = LinkTableChange.Operation.Change;
                                }
                                NewLinkTables.Add(linkTableChange.NewLinkTableDef.LinkTableName, linkTableChange);

                                return;
                            }
                            else
                            {
                                // Same name but different group tables. The old entry stays Delete
                                // and a separate Create is planned; SyncWithDb drops before it
                                // creates, so the old table is gone before the new one with that
                                // name is built.
                                linkTableChange = new LinkTableChange
                                {
                                    Op = LinkTableChange.Operation.Create,
                                    OldLinkTableDef = null,
                                    NewLinkTableDef = linkTableDef
                                };

                                NewLinkTables.Add(linkTableChange.NewLinkTableDef.LinkTableName, linkTableChange);
                                Changes.Add(linkTableChange);
                                return;
                            }
                        }

                        // Rename detection: for example, an old table "A_B" with master relation
                        // "Items" between groups X and Y that is still unmatched pairs with a new
                        // "A_C" with the same groups and "Items". It becomes a Change, which
                        // SyncWithDb turns into a rename.
                        foreach (var tableChange in OldLinkTables)
                        {
                            if (tableChange.Value.NewLinkTableDef == null &&
                                tableChange.Value.OldLinkTableDef.MasterGroupTableRef == linkTableDef.MasterGroupTableRef &&
                                tableChange.Value.OldLinkTableDef.ChildGroupTableRef == linkTableDef.ChildGroupTableRef)
                            {
                                // A match on either the master-side or the child-side relationship
                                // name is enough. There is no break, so if several old entries
                                // qualify the last one iterated wins.
                                if (tableChange.Value.OldLinkTableDef.RelNameInMaster == linkTableDef.RelNameInMaster || 
                                    tableChange.Value.OldLinkTableDef.RelNameInChild == linkTableDef.RelNameInChild)
                                {
                                    linkTableChange = tableChange.Value;
                                }
                            }
                        }

                        // The matched entry is already in Changes from AddOldRel, so it is only
                        // recorded under its new name here.
                        if (linkTableChange != null)
                        {
                            linkTableChange.NewLinkTableDef = linkTableDef;
                            linkTableChange.Op = LinkTableChange.Operation.Change;
                            NewLinkTables.Add(linkTableChange.NewLinkTableDef.LinkTableName, linkTableChange);
                            return;
                        }

                        {
                            // No old table could be reused, so the link table is planned for
                            // creation.
                            linkTableChange = new LinkTableChange 
                            {
                                Op = LinkTableChange.Operation.Create,
                                OldLinkTableDef = null,
                                NewLinkTableDef = linkTableDef
                            };

                            NewLinkTables.Add(linkTableChange.NewLinkTableDef.LinkTableName, linkTableChange);
                            Changes.Add(linkTableChange);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the change plan. The order of the four loops matters: all old relationships
        /// (changed, then deleted tables) are registered before any new ones (changed, then new
        /// tables), so that new relationships can be matched against the complete old set.
        /// </summary>
        internal static LinkTableChanges InitLinkTableChanges(ISessionContext context, IConnection connection, DBMaintain.SyncResult result, 
                                    List<TableMetaData> newTables,
                                    List<TableMetaData> changedTables,
                                    List<TableMetaData> deletedTables)
        {
            var tableChanges = new LinkTableChanges();

            // For changed tables, the old relationships come from the stored read-only version of
            // the same TableRef, not from the edited object.
            foreach (var table in changedTables)
            {
                var oldTable = Meta.Readonly.Get<ITableMetaData>(table.TableRef, context, null);
                ITableMetaData groupTable = null;
                if (oldTable.IsGroupMember())
                {
                    groupTable = Meta.Readonly.Get<ITableMetaData>(oldTable.GetGroupTableRef(), context, null);
                }

                foreach (var rel in oldTable.Rel2)
                {
                    // Relationships that the table's group table also defines under the same key
                    // are skipped on the old side. Only the table's own relationships are
                    // registered here; the new side applies no such filter.
                    if (groupTable == null || !groupTable.Rel2.ContainsKey(rel.Key))
                    {
                        tableChanges.AddOldRel(context, connection, oldTable, rel.Value, result);
                    }
                }
            }

            // Deleted tables contribute only old relationships, so their link tables end as Delete
            // unless some new relationship claims them.
            foreach (var table in deletedTables)
            {
                var oldTable = Meta.Readonly.Get<ITableMetaData>(table.TableRef, context, connection);
                ITableMetaData groupTable = null;
                if (oldTable.IsGroupMember())
                {
                    groupTable = Meta.Readonly.Get<ITableMetaData>(oldTable.GetGroupTableRef(), context, null);
                }

                foreach (var rel in oldTable.Rel2)
                {
                    if (groupTable == null || !groupTable.Rel2.ContainsKey(rel.Key))
                    {
                        tableChanges.AddOldRel(context, connection, table, rel.Value, result); 
                    }
                }
            }

            // Only the edited metadata of changed tables is used on the new side; its Rel2 is
            // iterated without a null check, unlike newTables below.
            foreach (var table in changedTables)
            {
                foreach (var rel in table.Rel2.Values)
                {
                    tableChanges.AddNewRel(context, connection, table, rel, result);
                }
            }

            foreach (var table in newTables)
            {
                if (table.Rel2 != null)
                {
                    foreach (var rel in table.Rel2.Values)
                    {
                        tableChanges.AddNewRel(context, connection, table, rel, result);
                    }
                }
            }


            return tableChanges;
        }

        /// <summary>
        /// Applies a plan from InitLinkTableChanges. All drops run before any create or rename, so
        /// a Create that reuses a dropped name does not collide with the old table.
        /// </summary>
        internal static void SyncWithDb(LinkTableChanges changes, ISessionContext context, IConnection connection)
        {
            // first drop deleted link tables
            foreach (var linkTableChange in changes.Changes)
            {
                if (linkTableChange.Op == LinkTableChange.Operation.Delete)
                {
                    var linkTableName = linkTableChange.OldLinkTableDef.LinkTableName;
                    // A Delete whose table is already absent is silently skipped.
                    if (SchemaQuery.TableExists(connection, linkTableName))
                    {
                        if (DBMaintainOperations.TableHasRecords(linkTableName, connection))
                        {
                            // A non-empty link table stops the whole sync with an exception rather
                            // than losing data; tables dropped earlier in this loop stay dropped.
                            throw new Exception(string.Format("Can't delete link table {0} - it contains data", linkTableName));
                        }

                        DDL.DropTable(connection, linkTableName);
                    }
                }
            }
            
            // Second pass handles Create, Change and Stay entries.
            foreach (var linkTableChange in changes.Changes)
            {
                if (linkTableChange.Op == LinkTableChange.Operation.Delete)
                {
                    continue;
                }

                SchemaTableInfo info;
                // A Create may still find an existing table with the new name, in which case that
                // table is verified and adjusted instead of recreated.
                if (linkTableChange.Op == LinkTableChange.Operation.Create)
                {
                    info = SchemaQuery.GetTableSchema(connection, linkTableChange.NewLinkTableDef.LinkTableName);
                }
                else
                {
                    // Change and Stay look the table up under its old name, and rename it first
                    // when the name differs. The schema info read before the rename still
                    // describes the same columns and constraints.
                    info = SchemaQuery.GetTableSchema(connection, linkTableChange.OldLinkTableDef.LinkTableName);
                    if (info != null && linkTableChange.OldLinkTableDef.LinkTableName != linkTableChange.NewLinkTableDef.LinkTableName)
                    {
                        DDL.RenameTable(connection, linkTableChange.OldLinkTableDef.LinkTableName, linkTableChange.NewLinkTableDef.LinkTableName);
                    }
                }

                // The branches below make the DataID column follow DataTableRef. The column is
                // removed when no data table is referenced and added when one is; otherwise only a
                // missing key constraint is restored.
                if (info != null)
                {
                    var linkTableName = linkTableChange.NewLinkTableDef.LinkTableName;

                    var hasDataColumn = VerifyLinkTableSchema(connection, context, linkTableName, linkTableChange.NewLinkTableDef, info);

                    if (hasDataColumn && linkTableChange.NewLinkTableDef.DataTableRef == null)
                    {
                        // remove DataID column and its constraint
                        RemoveDataColumn(connection, linkTableName, info);
                    }
                    else if (!hasDataColumn && linkTableChange.NewLinkTableDef.DataTableRef != null)
                    {
                        // Add DataID column and its constraint
                        AddDataColumn(connection, context, linkTableName, info);
                    }
                    else if (!hasDataColumn)
                    {
                        // Without DataID the key is the (SourceID, TargetID) primary key, created
                        // only if the table has no primary key at all.
                        if (info.primaryKeyConstraint == null)
                        {
                            CreateLinkTableConstraint(connection, linkTableName, hasDataColumn);
                        }
                    }
                    else
                    {
                        // With DataID the key is a unique constraint that includes DataID. Any
                        // existing unique constraint listing DataID counts; the break only leaves
                        // the inner loop, but the flag stays set.
                        bool uniqueDataColumnIndex = false;
                        foreach (var columnConstraint in info.uniqueConstraints)
                        {
                            foreach (var columnName in columnConstraint.columns)
                            {
                                if (columnName.ToLower() == "dataid")
                                {
                                    // DataId constraint found
                                    uniqueDataColumnIndex = true;
                                    break;
                                }
                            }
                        }

                        if (!uniqueDataColumnIndex)
                        {
                            CreateLinkTableConstraint(connection, linkTableName, hasDataColumn);
                        }
                    }
                }
                else
                {
                    // No table under the looked-up name, so a fresh one is built. This also covers
                    // a Change whose old table is missing from the database.
                    CreateLinkTable(connection, context, linkTableChange.NewLinkTableDef.LinkTableName, linkTableChange.NewLinkTableDef.DataTableRef != null);
                }
            }
        }

        /// <summary>
        /// Text column types accepted for id columns, compared against the reported SQL type name
        /// as is.
        /// </summary>
        private static List<string> AllowedRecIdSchemaTypes = new List<string>(new[] { "char", "varchar" });
        /// <summary>
        /// Only these two lengths are accepted for text id columns; any other length is rejected
        /// during verification.
        /// </summary>
        private static List<int?> AllowedRecIdLengths = new List<int?>(new int?[] { 32, 42 });

        /// <summary>
        /// Checks the two foreign-key columns and an optional DataID column of an existing link
        /// table, throwing on a missing column or a wrong type or length. It returns whether DataID
        /// exists. Any ALTER runs only after every check has passed, so a thrown exception leaves
        /// the schema unchanged.
        /// </summary>
        private static bool VerifyLinkTableSchema(IConnection connection, ISessionContext context, string linkTableName, LinkTableDef linkTableChange, SchemaTableInfo info)
        {
            bool hasSourceCol = false, hasTargetCol = false, hasDataCol = false, alterSource = false, alterTarget = false;

            string parentFkName, relatedFkName;
            // The column names may come from a custom field mapping. isCustomLinkType relaxes the
            // type check for the two foreign-key columns, but not the length check for text
            // columns.
            var isCustomLinkType = GetLinkTableFieldNames(connection, context, linkTableChange, out parentFkName, out relatedFkName);

            // Column names are compared case-insensitively. A column that matches the parent name
            // is never checked as the related or DataID column.
            foreach (var col in info.columns.Values)
            {
                if (string.Equals(col.name, parentFkName, StringComparison.OrdinalIgnoreCase))
                {
                    if (!AllowedRecIdSchemaTypes.Contains(col.sqlType) && !isCustomLinkType)
                    {
                        throw new Exception(string.Format("link table {0}: wrong data type ({1}) for {2} column", linkTableName, col.sqlType, parentFkName));
                    }
                    // Text columns must have an allowed length even in custom link tables. A
                    // non-text column in a custom link table skips both checks.
                    if (AllowedRecIdSchemaTypes.Contains(col.sqlType) && !AllowedRecIdLengths.Contains(col.length))
                    {
                        throw new Exception(string.Format("link table {0}: wrong length ({1}) of {2} column", linkTableName, col.length, parentFkName));
                    }

                    // A nullable text id column is queued to be made NOT NULL. Custom non-text
                    // columns are left as they are.
                    if (col.nullable && AllowedRecIdSchemaTypes.Contains(col.sqlType))
                    {
                        alterSource = true;
                    }

                    hasSourceCol = true;
                }
                else if (string.Equals(col.name, relatedFkName, StringComparison.OrdinalIgnoreCase))
                {
                    if (!AllowedRecIdSchemaTypes.Contains(col.sqlType) && !isCustomLinkType)
                    {
                        throw new Exception(string.Format("link table {0}: wrong data type ({1}) for {2} column", linkTableName, col.sqlType, relatedFkName));
                    }
                    if (AllowedRecIdSchemaTypes.Contains(col.sqlType) && !AllowedRecIdLengths.Contains(col.length))
                    {
                        throw new Exception(string.Format("link table {0}: wrong length ({1}) of {2} column", linkTableName, col.length, relatedFkName));
                    }

                    if (col.nullable && AllowedRecIdSchemaTypes.Contains(col.sqlType))
                    {
                        alterTarget = true;
                    }

                    hasTargetCol = true;
                }
                else if (string.Equals(col.name, "dataid", StringComparison.OrdinalIgnoreCase))
                {
                    if (!AllowedRecIdSchemaTypes.Contains(col.sqlType))
                    {
                        throw new Exception(string.Format("link table {0}: wrong data type ({1}) for DataID column", linkTableName, col.sqlType));
                    }
                    if (!AllowedRecIdLengths.Contains(col.length))
                    {
                        throw new Exception(string.Format("link table {0}: wrong length ({1}) of DataID column", linkTableName, col.length));
                    }
                    hasDataCol = true;
                }
            }

            // Both foreign-key columns are mandatory; DataID is not.
            if (!hasSourceCol)
            {
                throw new Exception(string.Format("link table {0}: missing {1} column", linkTableName, parentFkName));
            }
            if (!hasTargetCol)
            {
                throw new Exception(string.Format("link table {0}: missing {1} column", linkTableName, relatedFkName));
            }

            // The altered column gets the length of a freshly generated id for the current
            // application, the same length that CreateLinkTable uses.
            if (alterSource)
            {
                DDL.AlterColumn(connection, linkTableName, new DBColumnText { DataType = DBDataType.vString, Length = ODB.NewGuid(context.ApplicationID()).Length, Name = parentFkName, Nullable = false });
            }


            if (alterTarget)
            {
                DDL.AlterColumn(connection, linkTableName, new DBColumnText { DataType = DBDataType.vString, Length = ODB.NewGuid(context.ApplicationID()).Length, Name = relatedFkName, Nullable = false });
            }

            return hasDataCol;
        }

        /// <summary>
        /// Returns the result of MetadataUtils.IsCustomLinkRelationship for the resolved master and
        /// child tables and the relationship's field mapping. It also yields the two foreign-key
        /// column names that VerifyLinkTableSchema checks.
        /// </summary>
        private static bool GetLinkTableFieldNames(IConnection connection, ISessionContext context, LinkTableDef linkTableChange, out string parentFkName, out string relatedFkName)
        {
            ITableMetaData parentTable, relatedTable;
            var customMapping = GetLinkTableFieldMapping(connection, context, linkTableChange, out parentTable, out relatedTable);

            return MetadataUtils.IsCustomLinkRelationship(parentTable, relatedTable, customMapping, out parentFkName, out relatedFkName);
        }

        /// <summary>
        /// Resolves the master and child group tables and returns the LinkTableFieldMapping of the
        /// matching master-side relationship, or null when no relationship is found. A table ref
        /// that cannot be resolved throws InvalidOperationException.
        /// </summary>
        private static IReadOnlyDictionary<string, string> GetLinkTableFieldMapping(IConnection connection, ISessionContext context, LinkTableDef linkTableChange, out ITableMetaData parentTable, out ITableMetaData relatedTable)
        {
            parentTable = Meta.Readonly.Get<ITableMetaData>(linkTableChange.MasterGroupTableRef, context, connection);
            // A table not yet in stored metadata can still be found in the session's additional
            // data, when the context supports it.
            if (parentTable == null)
            {
                if (context is ISessionContextEx)
                {
                    var additionalData = ((ISessionContextEx)context).AdditionalData();
                    parentTable = MetaDataRelationshipSave.FindTableForSaveFromAdditionalData(additionalData, linkTableChange.MasterGroupTableRef);
                }
                if (parentTable == null)
                {
                    throw new InvalidOperationException(S._S("TableRef {0} was not found.", linkTableChange.MasterGroupTableRef));
                }
            }

            // Relationship lookup falls through three keys in order: the Rel2 entry's
            // DesignerName, then a LinkTableName equal to the master relation name, then a
            // LinkTableName equal to the link table's own name.
            IRelationshipMetaData r = null;
            if (parentTable.Rel2 != null)
            {
                IRel2MetaData rel2Meta;
                if (parentTable.Rel2.TryGetValue(linkTableChange.RelNameInMaster, out rel2Meta))
                {
                    // FirstOrDefault on a dictionary yields a default KeyValuePair when nothing
                    // matches, so .Value is null rather than throwing.
                    r = parentTable.Relationships
                        .FirstOrDefault(kvp => string.Equals(kvp.Value.DesignerName, rel2Meta.DesignerName, StringComparison.OrdinalIgnoreCase))
                        .Value;
                }
            }

            if (r == null && parentTable.Relationships != null)
            {
                r = parentTable.Relationships.FirstOrDefault(kvp => string.Equals(kvp.Value.LinkTableName, linkTableChange.RelNameInMaster, StringComparison.OrdinalIgnoreCase)).Value;
            }

            if (r == null && parentTable.Relationships != null)
            {
                r = parentTable.Relationships.FirstOrDefault(kvp => string.Equals(kvp.Value.LinkTableName, linkTableChange.LinkTableName, StringComparison.OrdinalIgnoreCase)).Value;
            }

            // The child side is resolved the same way as the master side, including the
            // additional-data fallback.
            relatedTable = Meta.Readonly.Get<ITableMetaData>(linkTableChange.ChildGroupTableRef, context, connection);
            if (relatedTable == null)
            {
                if (context is ISessionContextEx)
                {
                    var additionalData = ((ISessionContextEx)context).AdditionalData();
                    relatedTable = MetaDataRelationshipSave.FindTableForSaveFromAdditionalData(additionalData, linkTableChange.ChildGroupTableRef);
                }
                if (relatedTable == null)
                {
                    throw new InvalidOperationException(S._S("TableRef {0} was not found.", linkTableChange.ChildGroupTableRef));
                }
            }

            // A null result means no relationship was matched and therefore no custom mapping is
            // passed on.
            IReadOnlyDictionary<string, string> customLinkTableMapping = null;
            if (r != null)
            {
                customLinkTableMapping = r.LinkTableFieldMapping;
            }
            return customLinkTableMapping;
        }

        /// <summary>
        /// The constraints are dropped first so that none still covers DataID when the column is
        /// removed. The (SourceID, TargetID) primary key is then rebuilt.
        /// </summary>
        private static void RemoveDataColumn(IConnection connection, string linkTableName, SchemaTableInfo info)
        {
            DropLinkTableConstraints(connection, linkTableName, info);

            DDL.DropColumn(connection, linkTableName, "DataID");

            CreateLinkTableConstraint(connection, linkTableName, false);
        }

        /// <summary>
        /// The pair primary key is replaced. DataID is nullable and so cannot join a primary key,
        /// and uniqueness moves to a three-column unique constraint that allows several rows per
        /// Source/Target pair with different data.
        /// </summary>
        private static void AddDataColumn(IConnection connection, ISessionContext context, string linkTableName, SchemaTableInfo info)
        {
            DropLinkTableConstraints(connection, linkTableName, info);

            // DataID is added as nullable so that existing rows remain valid without a value.
            DDL.AddColumn(connection, linkTableName, new DBColumnText { DataType = DBDataType.vString, Length = ODB.NewGuid(context.ApplicationID()).Length, Name = "DataID", Nullable = true });

            CreateLinkTableConstraint(connection, linkTableName, true);
        }

        /// <summary>
        /// Creates the table with fixed SourceID/TargetID (and optional DataID) column names, not
        /// the custom names that verification may accept. It then adds the matching key constraint.
        /// </summary>
        private static void CreateLinkTable(IConnection connection, ISessionContext context, string linkTableName, bool hasDataColumn)
        {
            var columns = new List<DBColumn>();
            // Each id column length is taken from a freshly generated id for the application, so
            // the columns fit the ids the application produces.
            columns.Add(new DBColumnText { DataType = DBDataType.vString, Length = ODB.NewGuid(context.ApplicationID()).Length, Name = "SourceID", Nullable = false });
            columns.Add(new DBColumnText { DataType = DBDataType.vString, Length = ODB.NewGuid(context.ApplicationID()).Length, Name = "TargetID", Nullable = false });
            if (hasDataColumn)
            {
                columns.Add(new DBColumnText { DataType = DBDataType.vString, Length = ODB.NewGuid(context.ApplicationID()).Length, Name = "DataID", Nullable = true });
            }

            DDL.CreateTable(connection, linkTableName, columns);

            // create PRIMARY KEY constraint or constraint on DataID column
            CreateLinkTableConstraint(connection, linkTableName, hasDataColumn);
        }

        /// <summary>
        /// Removes the primary key and every unique constraint that lists DataID. Other unique
        /// constraints are left in place. Names are collected first and dropped after the scan.
        /// </summary>
        private static void DropLinkTableConstraints(IConnection connection, string linkTableName, SchemaTableInfo info)
        {
            if (info.primaryKeyConstraint != null)
            {
                DDL.DropConstraint(connection, linkTableName, info.primaryKeyConstraint.name);
            }

            List<string> constraintsToDrop = new List<string>();
            foreach (var columnConstraint in info.uniqueConstraints)
            {
                foreach (var columnName in columnConstraint.columns)
                {
                    if (columnName.ToLower() == "dataid")
                    {
                        // DataId constraint found
                        constraintsToDrop.Add(columnConstraint.name);
                    }
                }
            }

            foreach (var name in constraintsToDrop)
            {
                DDL.DropConstraint(connection, linkTableName, name);
            }
        }

        /// <summary>
        /// A table with DataID gets a nonclustered unique constraint named "&lt;table&gt;_UNIQUE"
        /// on all three columns. Otherwise it gets a nonclustered primary key named
        /// "&lt;table&gt;_PK" on SourceID and TargetID, so a table "A_B" gets "A_B_PK".
        /// </summary>
        public static void CreateLinkTableConstraint(IConnection connection, string linkTableName, bool hasDataColumn)
        {
            if (hasDataColumn)
            {
                var uniqueConstraint = new ColumnConstraint
                {
                    name = linkTableName + "_UNIQUE",
                    clustered = false,
                    columns = new List<string> { "SourceID", "TargetID", "DataID" }
                };

                DDL.AddUniqueConstraint(connection, linkTableName, uniqueConstraint);
            }
            else
            {
                var primaryKeyConstraint = new ColumnConstraint
                {
                    name = linkTableName + "_PK",
                    clustered = false,
                    columns = new List<string> { "SourceID", "TargetID" }
                };

                DDL.AddPrimaryKeyConstraint(connection, linkTableName, primaryKeyConstraint);
            }
        }
    }
}
