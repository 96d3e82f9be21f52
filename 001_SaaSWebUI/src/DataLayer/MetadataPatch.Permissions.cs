/*
 * Puts one template's permission settings on every protected business object that has table
 * metadata, inserting a permission record where none exists and updating it otherwise. Successes
 * go to the first list and per-table errors to the second, so one failing table does not stop the
 * rest.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.MetadataServices;

namespace DataLayer
{
    public static partial class MetadataPatch
    {
        private static Tuple<List<string>, List<string>> UpdatePermissionsForProtectedBusinessObjects(ISessionContext sessionContext, PermissionMetaData template, string errorMessage)
        {
            var result = new Tuple<List<string>, List<string>>(new List<string>(), new List<string>());

            using (var connection = new Connection(sessionContext))
            {
                foreach (var tableRef in ProtectedBusinessObjects.TableRefs)
                {
                    try
                    {
                        // A table ref without table metadata is skipped with no message in either
                        // list.
                        if (Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext, connection) == null)
                        {
                            continue;
                        }

                        var existing = Meta.Writable.Get<PermissionMetaData>(tableRef, sessionContext);
                        // The record is keyed by the table ref; when none exists a new one is
                        // built for it and inserted below, otherwise the loaded one is overwritten
                        // and updated.
                        var permission = existing ?? new PermissionMetaData(tableRef);
                        CopyPermissions(template, permission);

                        if (existing == null)
                        {
                            Meta.Writable.Insert<PermissionMetaData>(permission, sessionContext, connection);
                        }
                        else
                        {
                            Meta.Writable.Update<PermissionMetaData>(permission, sessionContext, connection);
                        }

                        result.Item1.Add($"Permissions of business object {tableRef} updated.");
                    }
                    catch (Exception e)
                    {
                        // The caller's errorMessage comes before the table ref and the exception
                        // text.
                        result.Item2.Add($"{errorMessage} {tableRef}: {e.Message}");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Overwrites the thirteen listed properties of the target with the source's values;
        /// nothing else is assigned, so the target keeps the table ref it was made or loaded with.
        /// </summary>
        private static void CopyPermissions(PermissionMetaData source, PermissionMetaData target)
        {
            target.Permissions = source.Permissions;
            target.Forms = source.Forms;
            target.Lists = source.Lists;
            target.Layouts = source.Layouts;
            target.TriggeredActions = source.TriggeredActions;
            target.ValidationLists = source.ValidationLists;
            target.QuickActions = source.QuickActions;
            target.Searches = source.Searches;
            target.Workflows = source.Workflows;
            target.Rules = source.Rules;
            target.DashboardParts = source.DashboardParts;
            target.Fields = source.Fields;
            target.Relationships = source.Relationships;
        }
    }
}
