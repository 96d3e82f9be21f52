/*
 * Metadata repair steps that report problems as messages instead of throwing, built on three
 * helpers. UpdateRoleWindowOptions loads one role's window options, passes them to a change
 * delegate and saves only when it reports a change; the workspace fixes go through it, adding tabs
 * through AppendWorkspace, which refuses a duplicate title. UpdateGroupFields loads a group base
 * table and its member tables, asks a selector which fields go to which table, and saves each
 * table once. UpdateTableIndexes walks the tables that pass a filter, lets a corrector edit each
 * index in place, saves the changed tables and returns notices and errors as two lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public static partial class MetadataPatch
    {
        /// <summary>
        /// At least four arguments are needed and any more are ignored. An escaped quote in the
        /// JSON argument becomes a plain one, so {\"a\":1} is stored as {"a":1}; the tab is added
        /// visible and closable.
        /// </summary>
        private static string[] ApplyFix_AppendWorkspace(ISessionContext sessionContext, List<string> args)
        {
            // AppendWorkspace "role" "tab title" "workspace type" "json config": the role's new workspace tab, unless it has one of that title
            if (args.Count < 4)
                return new[] { "Invalid arguments - unable to append workspace" };

            return AppendWorkspace(sessionContext, args[0], new WorkspaceConfig
            {
                tabTitle = args[1],
                workspaceType = args[2],
                jsonConfig = args[3].Replace("\\\"", "\""),
                tabVisible = true,
                tabClosable = true,
            });
        }

        /// <summary>
        /// Titles after the first argument are matched ignoring case, and the options are saved
        /// only when RemoveAll removed at least one tab, so naming absent titles changes nothing
        /// and gives no error.
        /// </summary>
        private static string[] ApplyFix_RemoveWorkspace(ISessionContext sessionContext, List<string> args)
        {
            // RemoveWorkspace "role" "tab title" ...: the role's workspace tabs of those titles
            if (args.Count < 2)
                return new[] { "Invalid arguments - unable to remove workspace" };

            return UpdateRoleWindowOptions(sessionContext, args[0], options =>
                options.Workspaces.RemoveAll(w => args.Skip(1).Contains(w.tabTitle, StringComparer.OrdinalIgnoreCase)) > 0);
        }

        private static string[] ApplyFix_RM_166378(ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Each argument is a role handled on its own with a fresh config, so one failing role does
        /// not stop the others; their messages are concatenated, and a role that already has a
        /// Social Board tab, in any case, is left unchanged.
        /// </summary>
        private static string[] ApplyFix_AddSocialBoardWorkspace(ISessionContext sessionContext, List<string> args)
        {
            // AddSocialBoardWorkspace "role" ...: the Social Board tab for each role named
            if (args.Count == 0)
                return new[] { "Invalid arguments - unable to add Social Board workspace" };

            return args.SelectMany(role => AppendWorkspace(sessionContext, role, new WorkspaceConfig
            {
                tabTitle = "Social Board",
                workspaceType = "SocialBoard",
                jsonConfig = "{}",
                tabVisible = true,
                tabClosable = true,
            })).ToArray();
        }

        private static string[] ApplyFix_RepairEmployeeRegionLink(ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Grid ids are listed first, then each grid is loaded writable. A column with an empty
        /// name whose FieldRef is CompositeRecId in any case gets that name, and a grid is saved
        /// only if such a column was found; a missing grid counts as having none. A failure on one
        /// grid becomes an error and the loop goes on, so an empty result means every grid went
        /// through.
        /// </summary>
        private static string[] ApplyFix_PopulateEmptyGridColumnName(ISessionContext sessionContext)
        {
            var errors = new List<string>();
            using (var connection = new Connection(sessionContext))
            {
                foreach (var id in Meta.Readonly.GetAll<IGridMetaData>(sessionContext, connection).Select(g => g.Id).ToList())
                {
                    try
                    {
                        var grid = Meta.Writable.Get<GridMetaData>(id, sessionContext, connection);
                        var columns = (grid?.Columns ?? new List<GridColumnMetaData>())
                            .Where(c => string.IsNullOrEmpty(c.Name) && string.Equals(c.FieldRef, CompositeRecIdColumn, StringComparison.OrdinalIgnoreCase)).ToList();
                        if (columns.Count == 0)
                            continue;
                        columns.ForEach(c => c.Name = CompositeRecIdColumn);
                        Meta.Writable.Update(grid, sessionContext, connection);
                    }
                    catch (Exception ex)
                    {
                        errors.Add("Unable to populate the column name of grid " + id + " due to " + ex.Message);
                    }
                }
            }
            return errors.ToArray();
        }

        /// <summary>
        /// Every member gets its own clone of each missing field, so no two tables share one field
        /// object.
        /// </summary>
        private static string[] ApplyFix_Sync_CI_Fields(ISessionContext sessionContext, List<string> args)
        {
            // Sync_CI_Fields ["CI#"]: a field of the group base that a member business object (CI#Computer, ...) lacks is added to the member
            return UpdateGroupFields(sessionContext, args, (groupBase, members) => members
                .SelectMany(member => groupBase.Fields.Values.Where(f => !member.Fields.ContainsKey(f.FieldName))
                    .Select(f => Tuple.Create(member, (FieldMetaData)f.Clone()))));
        }

        /// <summary>
        /// Candidates come from the first member only, which is enough because a field must be in
        /// every member to qualify. Example: CI#Computer and CI#Printer both with Location of one
        /// type and length 50 promote Location; if the Printer's length is 100, it stays where it
        /// is. With no members nothing is added.
        /// </summary>
        private static string[] ApplyFix_Promote_CI_Fields(ISessionContext sessionContext, List<string> args)
        {
            // Promote_CI_Fields ["CI#"]: a field that every member business object has, of one data type and length (the match
            // that ValidateMemberFields checks), and that their parent CI lacks, is added to the parent
            return UpdateGroupFields(sessionContext, args, (groupBase, members) => members.Count == 0
                ? Enumerable.Empty<Tuple<TableMetaData, FieldMetaData>>()
                : members[0].Fields.Values
                    .Where(f => !groupBase.Fields.ContainsKey(f.FieldName) && members.All(m => m.Fields.TryGetValue(f.FieldName, out var other)
                        && other.DataType == f.DataType && other.Length == f.Length))
                    .Select(f => Tuple.Create(groupBase, (FieldMetaData)f.Clone())).ToList());
        }

        /// <summary>
        /// Without arguments the group is CI#. A member is a table whose ref starts with the group
        /// ref, ignoring case, and is longer, so CI# itself is excluded and CI#Computer included.
        /// The selector's pairs are listed before any table changes, then grouped by table so each
        /// is saved once with all its fields; a field is set by name, replacing one of that name.
        /// Messages cover each field added and each table that failed.
        /// </summary>
        private static string[] UpdateGroupFields(ISessionContext sessionContext, List<string> args, Func<TableMetaData, List<TableMetaData>, IEnumerable<Tuple<TableMetaData, FieldMetaData>>> fieldsToAdd)
        {
            var groupRef = args.Count > 0 ? args[0] : "CI#";
            var messages = new List<string>();
            using (var connection = new Connection(sessionContext))
            {
                var groupBase = Meta.Writable.Get<TableMetaData>(groupRef, sessionContext, connection);
                if (groupBase == null)
                    return new[] { "The group base object " + groupRef + " does not exist" };
                var members = Meta.Readonly.GetAll<ITableMetaData>(sessionContext, connection)
                    .Where(t => t.TableRef.StartsWith(groupRef, StringComparison.OrdinalIgnoreCase) && t.TableRef.Length > groupRef.Length)
                    .Select(t => Meta.Writable.Get<TableMetaData>(t.TableRef, sessionContext, connection)).Where(t => t != null).ToList();
                foreach (var table in fieldsToAdd(groupBase, members).ToList().GroupBy(p => p.Item1, p => p.Item2))
                {
                    try
                    {
                        foreach (var field in table)
                            table.Key.Fields[field.FieldName] = field;
                        Meta.Writable.Update(table.Key, sessionContext, connection);
                        messages.AddRange(table.Select(f => "Field " + f.FieldName + " added to " + table.Key.TableRef));
                    }
                    catch (Exception ex)
                    {
                        messages.Add("Unable to add fields to " + table.Key.TableRef + " due to " + ex.Message);
                    }
                }
            }
            return messages.ToArray();
        }

        /// <summary>
        /// Only tables with a non-empty CompositeBase are visited; an index counts as corrected,
        /// and its table is saved, only when such a field was found.
        /// </summary>
        private static Tuple<List<string>, List<string>> ApplyFix_CorrectCompositeViewIndexes(ISessionContext sessionContext)
        {
            // the create DDL of a composite view keys CompositeMemberCID with ordinal 0, not 799
            return UpdateTableIndexes(sessionContext, table => !string.IsNullOrEmpty(table.CompositeBase), (table, index) =>
            {
                var fields = index.Fields.Where(f => string.Equals(f.FieldRef, "CompositeMemberCID", StringComparison.OrdinalIgnoreCase) && f.KeyOrdinal == 799).ToList();
                fields.ForEach(f => f.KeyOrdinal = 0);
                return fields.Count != 0;
            });
        }

        /// <summary>
        /// Fields are sorted key fields first, by current ordinal with zero or negative ordinals
        /// last, then renumbered. Example: key fields with ordinals 3, 0 and 5 and an included
        /// field with 2 become 1 (was 3), 2 (was 5), 3 (was 0) and 0; the index is reported only if
        /// some ordinal differed.
        /// </summary>
        private static Tuple<List<string>, List<string>> ApplyFix_CorrectIndexKeyOrdinal(ISessionContext sessionContext)
        {
            // the key fields of an index numbered 1, 2, ... in their order; included fields have no key ordinal
            return UpdateTableIndexes(sessionContext, table => true, (table, index) =>
            {
                var changed = false;
                var ordinal = 0;
                foreach (var field in index.Fields.OrderBy(f => f.Included).ThenBy(f => f.KeyOrdinal <= 0 ? int.MaxValue : f.KeyOrdinal).ToList())
                {
                    var expected = field.Included ? 0 : ++ordinal;
                    if (field.KeyOrdinal != expected)
                    {
                        field.KeyOrdinal = expected;
                        changed = true;
                    }
                }
                return changed;
            });
        }

        /// <summary>
        /// Both the FieldRef looked for and the name given to nameless columns that refer to it.
        /// </summary>
        private const string CompositeRecIdColumn = "CompositeRecId";

        /// <summary>
        /// Returns false to the helper when a tab of the same title in any case exists, so nothing
        /// is saved and no message is given; otherwise the given config object itself is appended.
        /// </summary>
        private static string[] AppendWorkspace(ISessionContext sessionContext, string role, WorkspaceConfig workspace)
        {
            return UpdateRoleWindowOptions(sessionContext, role, options =>
            {
                if (options.Workspaces.Any(w => string.Equals(w.tabTitle, workspace.tabTitle, StringComparison.OrdinalIgnoreCase)))
                    return false;
                options.Workspaces.Add(workspace);
                return true;
            });
        }

        /// <summary>
        /// Failures come back as one message rather than an exception: a role without window
        /// options, or any error while loading, changing or saving. A null Workspaces is replaced
        /// by an empty list before the delegate runs, so it can add or remove without a null check.
        /// An empty array means success, whether or not anything was saved.
        /// </summary>
        private static string[] UpdateRoleWindowOptions(ISessionContext sessionContext, string role, Func<RoleWindowOptions, bool> change)
        {
            try
            {
                using (var connection = new Connection(sessionContext))
                {
                    var options = Meta.Writable.Get<RoleWindowOptions>(role, sessionContext, connection);
                    if (options == null)
                        return new[] { "Role " + role + " has no window options" };
                    options.Workspaces = options.Workspaces ?? new List<WorkspaceConfig>();
                    if (change(options))
                        Meta.Writable.Update(options, sessionContext, connection);
                }
                return new string[0];
            }
            catch (Exception ex)
            {
                return new[] { "Unable to change the workspaces of role " + role + " due to " + ex.Message };
            }
        }

        /// <summary>
        /// Item1 gets one notice per corrected index and Item2 one error per failed table. Table
        /// refs are listed before the loop, a missing table has no indexes, and indexes without
        /// fields are skipped.
        /// </summary>
        private static Tuple<List<string>, List<string>> UpdateTableIndexes(ISessionContext sessionContext, Func<ITableMetaData, bool> tables, Func<TableMetaData, IndexMetaData, bool> correct)
        {
            var warnErr = new Tuple<List<string>, List<string>>(new List<string>(), new List<string>());
            using (var connection = new Connection(sessionContext))
            {
                foreach (var tableRef in Meta.Readonly.GetAll<ITableMetaData>(sessionContext, connection).Where(tables).Select(t => t.TableRef).ToList())
                {
                    try
                    {
                        var table = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext, connection);
                        // The corrector edits the index in place; ToList makes it run on every
                        // index before the table is saved once.
                        var corrected = (table?.Indexes ?? new Dictionary<string, IndexMetaData>()).Values
                            .Where(index => index.Fields != null && correct(table, index)).Select(index => index.IndexName).ToList();
                        if (corrected.Count == 0)
                            continue;
                        Meta.Writable.Update(table, sessionContext, connection);
                        warnErr.Item1.AddRange(corrected.Select(name => string.Format("Index {0} of {1} corrected.", name, tableRef)));
                    }
                    catch (Exception ex)
                    {
                        warnErr.Item2.Add("Unable to correct the indexes of " + tableRef + " due to " + ex.Message);
                    }
                }
            }
            return warnErr;
        }
    }
}
