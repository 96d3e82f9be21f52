/*
 * Provides per-table staging behaviour for metadata rows, keyed on the exact table-name string. It
 * builds deferred update, insert and delete actions, chooses identity and join columns, decides
 * which rows take part in a compare, and converts between a row's columns and its definition
 * object (ClrDefinition). The Build*Action methods do their preparation at once, including
 * SetDefinition, row mutation and command building, and return a closure that runs later against a
 * supplied connection and session context. A few typed tables go through Meta.Writable with
 * ClrDefinition cast to an R1 metadata class. All other tables write the record dictionary through
 * QueryBuilder commands, so ClrDefinition must be set before an action is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Attributes;
using HEAT.ObjectMatching.Models;
using R1 = MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.Staging
{
    public static partial class TableSpecificFunctions
    {
        /// <summary>
        /// Some tables update through Meta.Writable.PatchUpdate on the cast ClrDefinition, with
        /// LastModified stamped in UTC when the action runs. All other tables fall to the default
        /// branch, which mutates targetRecord and builds its commands now. sourceRecord is only
        /// read on that path, inside BuildUpdateCommands.
        /// </summary>
        public static Action<IConnection, ISessionContext> BuildUpdateAction(DataRecord sourceRecord, DataRecord targetRecord)
        {
            switch (targetRecord.TableName)
            {
                case "Frs_def_businessobjectlayouts":
                    return (connection, context) =>
                    {
                        // The cast throws InvalidCastException if ClrDefinition holds any other
                        // type, and it throws only when the action is invoked, not when it is
                        // built.
                        var layout = (R1.LayoutMetaData)targetRecord.ClrDefinition;
                        layout.LastModified = DateTime.UtcNow;
                        Meta.Writable.PatchUpdate(layout, context, connection);
                    };
                case "Frs_def_forms":
                    return (connection, context) =>
                    {
                        var form = (R1.FormMetaData)targetRecord.ClrDefinition;
                        form.LastModified = DateTime.UtcNow;
                        Meta.Writable.PatchUpdate(form, context, connection);
                    };
                case "Frs_def_grids":
                    return (connection, context) =>
                    {
                        var grid = (R1.GridMetaData)targetRecord.ClrDefinition;
                        grid.LastModified = DateTime.UtcNow;
                        Meta.Writable.PatchUpdate(grid, context, connection);
                    };
                case "Frs_def_rules":
                    return (connection, context) =>
                    {
                        var rule = (R1.RuleMetaData)targetRecord.ClrDefinition;
                        rule.LastModified = DateTime.UtcNow;
                        Meta.Writable.PatchUpdate(rule, context, connection);
                    };
                case "Frs_def_tables":
                    return (connection, context) =>
                    {
                        var table = (R1.TableMetaData)targetRecord.ClrDefinition;
                        table.LastModified = DateTime.UtcNow;
                        Meta.Writable.PatchUpdate(table, context, connection);
                    };
                case "Frs_def_rulesoverride":
                    return (connection, context) =>
                    {
                        var ruleOverride = (R1.RuleOverrideMetaData)targetRecord.ClrDefinition;
                        ruleOverride.LastModified = DateTime.UtcNow;
                        Meta.Writable.PatchUpdate(ruleOverride, context, connection);
                    };
                case "Frs_def_validation_lists":
                    return (connection, context) =>
                    {
                        var validationList = (R1.ValidationListDefinition)targetRecord.ClrDefinition;
                        validationList.LastModified = DateTime.UtcNow;
                        Meta.Writable.PatchUpdate(validationList, context, connection);
                    };
                default:
                    // SetDefinition must run first. BuildUpdateCommands reads Record["Definition"]
                    // to compute Revision, so the JSON must already reflect ClrDefinition.
                    SetDefinition(targetRecord);
                    // The commands are built here from the record as it stands now. Later changes
                    // to targetRecord do not reach them, and invoking the action twice executes
                    // them twice.
                    var updateCommands = BuildUpdateCommands(sourceRecord, targetRecord).ToArray();
                    return (connection, context) =>
                    {
                        foreach (var updateCommand in updateCommands)
                        {
                            // Commands are built without a connection and receive it only at
                            // execution, one by one in list order.
                            updateCommand.Connection = connection;
                            updateCommand.Execute();
                        }
                    };
            }
        }

        /// <summary>
        /// Only tables and validation lists insert through Meta.Writable. Every other table, forms
        /// and grids included, is serialized into its columns by SetDefinition and inserted as a
        /// plain row.
        /// </summary>
        public static Action<IConnection, ISessionContext> BuildInsertAction(
            DataRecord record)
        {
            string tableName = record.TableName;
            switch (tableName)
            {
                case "Frs_def_tables":
                    return (connection, context) =>
                    {
                        Meta.Writable.Insert((R1.TableMetaData)record.ClrDefinition, context, connection);
                    };
                case "Frs_def_validation_lists":
                    return (connection, context) =>
                    {
                        var definition = (R1.ValidationListDefinition)record.ClrDefinition;
                        Meta.Writable.Insert(definition, context, connection);
                    };
                default:
                    SetDefinition(record);
                    // The insert command is built here, so the row values are fixed when the
                    // action is built, not when it runs.
                    var insertCommand = QueryBuilder.BuildInsert(tableName, record.Record);
                    return (connection, context) =>
                    {
                        insertCommand.Connection = connection;
                        insertCommand.Execute();
                    };
            }
        }

        /// <summary>
        /// Tables and validation lists delete by record.Id. Forms, grids and layouts read the Id
        /// from ClrDefinition, so they need it set. Every other table deletes by a command built
        /// from the row as loaded, with no SetDefinition call.
        /// </summary>
        public static Action<IConnection, ISessionContext> BuildDeleteAction(
            DataRecord record)
        {
            string tableName = record.TableName;
            switch (tableName)
            {
                case "Frs_def_tables":
                    return (connection, context) =>
                    {
                        Meta.Writable.Delete<R1.TableMetaData>(record.Id, context, connection);
                    };
                case "Frs_def_forms":
                    return (connection, context) =>
                    {
                        Meta.Writable.Delete<R1.FormMetaData>(((R1.FormMetaData)record.ClrDefinition).Id, context, connection);
                    };
                case "Frs_def_grids":
                    return (connection, context) =>
                    {
                        Meta.Writable.Delete<R1.GridMetaData>(((R1.GridMetaData)record.ClrDefinition).Id, context, connection);
                    };
                case "Frs_def_businessobjectlayouts":
                    return (connection, context) =>
                    {
                        Meta.Writable.Delete<R1.LayoutMetaData>(((R1.LayoutMetaData)record.ClrDefinition).Id, context, connection);
                    };
                case "Frs_def_validation_lists":
                    return (connection, context) =>
                    {
                        Meta.Writable.Delete<R1.ValidationListDefinition>(record.Id, context, connection);
                    };
                default:
                    // Rules and rule overrides also take this path, since they have no case above.
                    var deleteCommand = QueryBuilder.BuildDelete(tableName, record.Record);
                    return (connection, context) =>
                    {
                        deleteCommand.Connection = connection;
                        deleteCommand.Execute();
                    };
            }
        }



        /// <summary>
        /// Returns zero, one or two commands for one target row and mutates targetRecord.Record in
        /// place, stamping audit columns before the update is built. The stamped ModifiedBy or
        /// LastModBy value is always the literal "Admin".
        /// </summary>
        public static IEnumerable<CommandNonQuery> BuildUpdateCommands(
            DataRecord sourceRecord, DataRecord targetRecord)
        {
            var commands = new List<CommandNonQuery>();
            switch (targetRecord.TableName)
            {
                case "Frs_def_counters":
                case "Frs_def_forms":
                case "Frs_def_grids":
                case "Frs_def_role_desktops":
                case "Frs_def_rules":
                case "Frs_def_rulesoverride":
                case "Frs_def_tables":
                case "Frs_def_validation_lists":
                case "Frs_def_businessobjectlayouts":
                    // Revision is recomputed from the serialized Definition, which must already be
                    // a string. BuildUpdateAction ensures this by calling SetDefinition first.
                    targetRecord.Record["Revision"] = MetadataUtils.ComputeRevision(
                        (string)targetRecord.Record["Definition"]);
                    targetRecord.Record["LastModified"] = DateTime.UtcNow;
                    targetRecord.Record["ModifiedBy"] = "Admin";
                    commands.Add(QueryBuilder.BuildUpdate(targetRecord.TableName, targetRecord.Record));
                    break;
                // Quick actions get audit stamps but no Revision recomputation.
                case "Frs_def_quick_actions":
                    targetRecord.Record["LastModified"] = DateTime.UtcNow;
                    targetRecord.Record["ModifiedBy"] = "Admin";
                    commands.Add(QueryBuilder.BuildUpdate(targetRecord.TableName, targetRecord.Record));
                    break;
                // Searches use different audit column names from the other metadata tables.
                case "Frs_def_searches":
                    targetRecord.Record["LastModDateTime"] = DateTime.UtcNow;
                    targetRecord.Record["LastModBy"] = "Admin";
                    commands.Add(QueryBuilder.BuildUpdate(targetRecord.TableName, targetRecord.Record));
                    break;
                case "Frs_def_workflow_definition":
                    // Rows are paired through the workflow type link (see SourceTargetJoinColumn),
                    // so equal RecIds mean the target already holds this exact definition and no
                    // command is produced. Equals compares the boxed values by value, and a null
                    // source RecId throws.
                    if (sourceRecord.Record["RecId"].Equals(targetRecord.Record["RecId"]))
                    {
                        break;
                    }
                    // diff record, need to update the link to the type
                    targetRecord.Record["RecId"] = sourceRecord.Record["RecId"];
                    // Need a special update command to avoid getting hit with the unique constraint on IsActive
                    var updateNum =
                        new Dictionary<string, object>()
                        {
                            { "IsActive", false },
                            { "WorkflowTypeLink_RecID", targetRecord.Record["WorkflowTypeLink_RecID"] }
                        };
                    // The update is added before the insert, and BuildUpdateAction runs commands
                    // in list order, so the deactivation happens before the row under the source
                    // RecId is inserted.
                    commands.Add(QueryBuilder.BuildUpdate(targetRecord.TableName, updateNum));
                    commands.Add(QueryBuilder.BuildInsert(targetRecord.TableName, targetRecord.Record));
                    break;

                case "Frs_def_workflow_type":
                    // BuildUpdateAction calls this method eagerly, so the exception surfaces when
                    // the action is built, not when it runs.
                    throw new ApplicationException("Should not be merging objects from Frs_def_workflow_type");

                case "Frs_def_businessrules":
                    // No command is produced, so the update action becomes a no-op. SetDefinition
                    // has still rewritten the Definition column in memory.
                    break;

                default:
                    commands.Add(QueryBuilder.BuildUpdate(targetRecord.TableName, targetRecord.Record));
                    break;
            }

            return commands;
        }

        /// <summary>
        /// Tables outside this fixed list throw NotImplementedException, so callers may pass only
        /// known tables. Toolbars and dashboards, for example, would throw here.
        /// </summary>
        public static bool IsRelevantForCompare(this DataRecord record)
        {
            switch (record.TableName)
            {
                case "Frs_def_businessobjectlayouts":
                case "Frs_def_businessrules":
                case "Frs_def_counters":
                case "Frs_def_forms":
                case "Frs_def_grids":
                case "Frs_def_role_desktops":
                case "Frs_def_rules":
                case "Frs_def_rulesoverride":
                case "Frs_def_searches":
                case "Frs_def_tables":
                case "Frs_def_quick_actions":
                case "Frs_def_workflow_type":
                case "Frs_def_validation_lists":
                    return true;
                case "Frs_def_workflow_definition":
                    // We need to only apply active workflows.  Inactive ones don't matter
                    return (bool)record.Record["IsActive"];
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Returns the column that identifies a row of the given table. Rule overrides are rejected
        /// because RecordId and SourceTargetJoinId build their two-part key before calling here.
        /// </summary>
        public static string GetEntityColumn(string table)
        {
            if (table == "Frs_def_rulesoverride")
            {
                throw new ApplicationException(
                    $"Table {table} has a compound key");
            }

            // Entries are matched by value with ordinal, case-sensitive string equality.
            // DeserializeDefinition's lookup ignores case.
            var typeTables = MetaDBMaintain.GetTypeTables();
            var tableTypes = typeTables.Where(p => p.Value == table);
            string id;
            if (tableTypes.Any())
            {
                if (table == "Frs_def_validation_lists")
                {
                    // Validation lists are registered there but still keyed by RecId, overriding
                    // the registered id field.
                    id = "RecId";
                }
                else
                {
                    // Takes the first field reported for the first matching entry. It throws
                    // InvalidOperationException if no fields are reported.
                    id = tableTypes.Select(p => IdAttribute.GetIdField(p.Key))
                        .First()
                        .First();
                }
            }
            else
            {
                // Reached only for tables not in the registry. Unknown names fall back to RecId.
                switch (table)
                {
                    case "Frs_def_tables":
                        id = "TableRef";
                        break;
                    case "Frs_def_quick_actions":
                    case "Frs_def_toolbars":
                    case "Frs_def_dashboards":
                    case "Frs_def_searches":
                        id = "Id";
                        break;
                    case "Frs_def_object_matching":
                        id = "Name";
                        break;
                    case "Frs_def_role_details":
                        id = "RoleID";
                        break;
                    case "Frs_def_workflow_definition":
                        id = "WorkflowTypeLink_RecID";
                        break;
                    default:
                        id = "RecId";
                        break;
                }
            }

            return id;
        }

        /// <summary>
        /// Gives the identity string of a row. For rule overrides it is a composite of TableRef and
        /// OverrideKey built by Meta.CreateId. A null record yields null, but GetEntityColumn still
        /// runs first and can throw for rule overrides. A missing column or null value throws.
        /// </summary>
        public static string RecordId(string table, IDictionary<string, object> record)
        {
            if (table == "Frs_def_rulesoverride")
            {
                return record != null ? Meta.CreateId(record["TableRef"].ToString(), record["OverrideKey"].ToString()) : null;
            }

            var idField = GetEntityColumn(table);
            return record != null ? record[idField].ToString() : null;
        }


        /// <summary>
        /// Identical to RecordId except for the join column. For workflow definitions, source and
        /// target rows pair by type link even when their RecIds differ, which is the case
        /// BuildUpdateCommands handles.
        /// </summary>
        public static string SourceTargetJoinId(string table, IDictionary<string, object> record)
        {
            if (table == "Frs_def_rulesoverride")
            {
                return record != null ? Meta.CreateId(record["TableRef"].ToString(), record["OverrideKey"].ToString()) : null;
            }

            var idField = SourceTargetJoinColumn(table);
            return record != null ? record[idField].ToString() : null;
        }

        /// <summary>
        /// Differs from GetEntityColumn only when workflow definitions are registered as a type
        /// table; in that case GetEntityColumn would return a registered id field instead.
        /// </summary>
        private static string SourceTargetJoinColumn(string table)
        {
            switch (table)
            {
                case "Frs_def_workflow_definition":
                    return "WorkflowTypeLink_RecID";
                default:
                    return GetEntityColumn(table);
            }
        }

        /// <summary>
        /// Audit and derived columns are left out of the filtered compare view.
        /// SetRecordFromFiltered copies them back from the existing row, compared
        /// case-insensitively.
        /// </summary>
        private static readonly string[] excludedColumns = new[]
            {"CreatedBy", "CreatedDateTime", "LastModBy", "LastModDateTime", "FullDefinition", "ClrType"};
        /// <summary>
        /// Tables and validation lists are loaded through Meta.Readonly by record.Id as read-only
        /// interfaces, and only they use the context and connection. Every other table is
        /// deserialized from the row's own columns.
        /// </summary>
        public static object GetDefinition(DataRecord record, ISessionContext context, IConnection connection)
        {
            switch (record.TableName)
            {
                case "Frs_def_tables":
                    return Meta.Readonly.Get<R1.ReadOnly.ITableMetaData>(record.Id, context, connection);
                case "Frs_def_validation_lists":
                    return Meta.Readonly.Get<R1.ReadOnly.IValidationListDefinition>(record.Id, context, connection);
                default:
                    return DeserializeDefinition(record);
            }
        }

        /// <summary>
        /// Turns a row into the value used for comparison and editing. Tables and validation lists
        /// read FullDefinition JSON, listed metadata tables read Definition JSON into their
        /// registered CLR type, and searches read Definition JSON into SearchDefinition. Workflow
        /// rows become strings, and all other tables become a filtered dictionary. A null Record
        /// gives null except in the workflow branches, which dereference it.
        /// </summary>
        public static object DeserializeDefinition(DataRecord record)
        {
            switch (record.TableName)
            {
                case "Frs_def_tables":
                    return record.Record != null ? JsonReadWrite.JsonObject.JsonToObject<R1.TableMetaData>((string)((record.Record)["FullDefinition"]), UnrecognizedAttributeHandler()) : null;
                case "Frs_def_validation_lists":
                    return record.Record != null ? JsonReadWrite.JsonObject.JsonToObject<R1.ValidationListDefinition>((string)((record.Record)["FullDefinition"]), UnrecognizedAttributeHandler()) : null;
                case "Frs_def_businessobjectlayouts":
                case "Frs_def_businessrules":
                case "Frs_def_counters":
                case "Frs_def_forms":
                case "Frs_def_grids":
                case "Frs_def_role_desktops":
                case "Frs_def_rules":
                case "Frs_def_rulesoverride":
                case "Frs_def_quick_actions":
                    // The type lookup runs before the null check, so an unregistered table throws
                    // from First even when Record is null.
                    Type type = Meta.Writable.GetTypeTables().Where(kvp => kvp.Value.Equals(record.TableName, StringComparison.OrdinalIgnoreCase)).First().Key;
                    return record.Record != null ? JsonReadWrite.JsonObject.JsonToObject(type, (string)(record.Record)["Definition"], UnrecognizedAttributeHandler()) : null;
                case "Frs_def_searches":
                    return record.Record != null ? JsonReadWrite.JsonObject.JsonToObject(typeof(SearchDefinition), (string)record.Record["Definition"], UnrecognizedAttributeHandler()) : null;
                case "Frs_def_workflow_definition":
                    // SetDefinition writes this string back to Details unchanged.
                    return (string)record.Record["Details"];
                case "Frs_def_workflow_type":
                    // Every workflow-type record yields the same empty value.
                    return string.Empty;
                default:
                    return GetFilteredRecord(record);
            }
        }

        /// <summary>
        /// Each call returns a new handler that marks every unrecognized attribute as ignored, so
        /// JSON carrying unknown attributes still deserializes.
        /// </summary>
        public static JsonReadWrite.TypedObjectJsonSink.UnrecognizedAttributeHandler UnrecognizedAttributeHandler()
        {
            return (sender, args) => args.Ignore = true;
        }

        /// <summary>
        /// Copies the row without excluded columns into a case-insensitive dictionary. For example,
        /// {RecId, Name, CreatedBy} becomes {RecId, Name}. A null row, or one with only excluded
        /// columns, gives null.
        /// </summary>
        private static IDictionary<string, object> GetFilteredRecord(DataRecord record)
        {
            var source = (record.Record ?? Enumerable.Empty<KeyValuePair<string, object>>()).Cast<KeyValuePair<string, object>>()
                .Where((kvp) => !excludedColumns.Contains(kvp.Key, StringComparer.OrdinalIgnoreCase));
            if (source.Any())
            {
                var destination = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var kvp in source)
                {
                    // Add throws ArgumentException if two remaining keys differ only in case.
                    destination.Add(kvp.Key, kvp.Value);
                }
                return destination;
            }

            return null;
        }

        /// <summary>
        /// Writes ClrDefinition back into the row's columns, as the reverse of
        /// DeserializeDefinition's per-table choice. Tables and validation lists write Definition
        /// here, although DeserializeDefinition reads them from FullDefinition.
        /// </summary>
        public static void SetDefinition(DataRecord record)
        {
            switch (record.TableName)
            {
                case "Frs_def_businessobjectlayouts":
                case "Frs_def_businessrules":
                case "Frs_def_counters":
                case "Frs_def_forms":
                case "Frs_def_grids":
                case "Frs_def_role_desktops":
                case "Frs_def_rules":
                case "Frs_def_rulesoverride":
                case "Frs_def_searches":
                case "Frs_def_tables":
                case "Frs_def_validation_lists":
                    record.Record["Definition"] = JsonReadWrite.JsonObject.ObjectToJson(record.ClrDefinition);
                    break;
                case "Frs_def_quick_actions":
                    // Quick actions get both their spread columns and the Definition JSON.
                    SetRecordFromFiltered(record.ClrDefinition, record);
                    record.Record["Definition"] = JsonReadWrite.JsonObject.ObjectToJson(record.ClrDefinition);
                    break;
                case "Frs_def_workflow_definition":
                    // Assigned as is; ClrDefinition is expected to be the Details string from
                    // DeserializeDefinition.
                    record.Record["Details"] = record.ClrDefinition;
                    break;
                case "Frs_def_workflow_type":
                    break;
                default:
                    // The default case rebuilds columns from the filtered dictionary that
                    // DeserializeDefinition returned.
                    SetRecordFromFiltered(record.ClrDefinition, record);
                    break;
            }
        }

        private static void SetRecordFromFiltered(object definition, DataRecord record)
        {
            // ToArray snapshots the excluded columns' current values before the loop below writes
            // into the same dictionary, which would otherwise be modified while being enumerated.
            var excluded = (from entry in ((IEnumerable<KeyValuePair<string, object>>)record.Record)
                            where excludedColumns.Contains(entry.Key, StringComparer.OrdinalIgnoreCase)
                            select new KeyValuePair<string, object>(entry.Key, entry.Value)).ToArray();

            // a definition read as its metadata class (a quick action) gives the values of its database fields
            var included = definition as IDictionary<string, object>;
            // Definitions that are not dictionaries have their database field values gathered by
            // DBFieldAttributeImpl.
            if (included == null)
            {
                var columns = new Dictionary<string, object>();
                DBFieldAttributeImpl.SetInsertUpdateTableValues(columns, definition);
                included = columns;
            }

            // Excluded values are written first and included values second, so an included key of
            // the same name wins. Columns found in neither are left untouched and never removed.
            foreach (var entry in excluded.Concat(included))
            {
                // Only the included set can hold RecId, since it is not excluded. For quick
                // actions that value goes to Id and the RecId column is not written from it.
                if (record.TableName == "Frs_def_quick_actions" && entry.Key == "RecId")
                {//for 2022.1: Rename in service catalog metadata QuickActionDefinition.RecId to QuickActionDefinition.Id
                    record.Record["Id"] = entry.Value;
                    continue;
                }
                record.Record[entry.Key] = entry.Value;
            }
        }

        /// <summary>
        /// Gives the default conflict resolution for a table by exact, case-sensitive name. Three
        /// tables take the source side, a fixed list takes the target, and any other name stays
        /// Unresolved.
        /// </summary>
        public static ConflictResolutionStatus TopLevelDefinitionResolutionAction(string table)
        {
            switch (table)
            {
                case "Frs_def_rules":
                case "Frs_def_rulesoverride":
                case "Frs_def_tables":
                    return ConflictResolutionStatus.UseSource;
                case "Frs_def_quick_actions":
                case "Frs_def_toolbars":
                case "Frs_def_businessobjectlayouts":
                case "Frs_def_businessrules":
                case "Frs_def_counters":
                case "Frs_def_dashboards":
                case "Frs_def_default_dashboards":
                case "DashboardGroup":
                case "Frs_def_DashboardPart":
                case "Frs_def_DBDashboardPart":
                case "Frs_def_DBPartObjGrid":
                case "Frs_def_forms":
                case "Frs_def_grids":
                case "Frs_def_groups":
                case "Frs_def_role":
                case "Frs_def_role_assignment":
                case "Frs_def_role_desktops":
                case "Frs_def_role_policy":
                case "Frs_def_searches":
                case "Frs_def_validation_lists":
                case "Frs_def_workflow_definition":
                case "Frs_def_workflow_type":
                    return ConflictResolutionStatus.UseTarget;
                default:
                    return ConflictResolutionStatus.Unresolved;
            }
        }

        /// <summary>
        /// Names the business objects a row belongs to: the ObjectId column, the TableRef column,
        /// or none for global tables. The cast throws if the value is not a string, and a null
        /// value yields an array holding null.
        /// </summary>
        public static IEnumerable<string> BusinessObjectReferences(DataRecord record)
        {
            switch (record.TableName)
            {
                case "Frs_def_quick_actions":
                case "Frs_def_toolbars":
                case "Frs_def_DashboardPart":
                case "Frs_def_searches":
                    return new [] { (string)record.Record["ObjectId"] };
                case "Frs_def_businessobjectlayouts":
                case "Frs_def_businessrules":
                case "Frs_def_forms":
                case "Frs_def_grids":
                case "Frs_def_rules":
                case "Frs_def_rulesoverride":
                case "Frs_def_tables":
                case "Frs_def_validation_lists":
                    return new [] { (string)record.Record["TableRef"] };
                case "Frs_def_counters":
                case "Frs_def_dashboards":
                case "Frs_def_default_dashboards":
                case "DashboardGroup":
                case "Frs_def_DBDashboardPart":
                case "Frs_def_DBPartObjGrid":
                case "Frs_def_groups":
                case "Frs_def_role":
                case "Frs_def_role_assignment":
                case "Frs_def_role_desktops":
                case "Frs_def_role_policy":
                case "Frs_def_workflow_definition":
                case "Frs_def_workflow_type":
                    return new string[0];
                default:
                    // An unknown table yields its own name with "#" appended, for example "X"
                    // becomes "X#".
                    return new[] { record.TableName + "#" };
            }
        }
    }
}
