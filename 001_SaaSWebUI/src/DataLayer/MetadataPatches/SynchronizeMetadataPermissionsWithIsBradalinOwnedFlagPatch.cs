/*
 * Clears the ShowInAdministration permission bit on tables and fields marked owned in metadata.
 * Apply sets the transaction id and runs the sync, returning an empty string on success or the
 * exception text. ApplyFix runs the same sync but returns its summary and lets exceptions
 * propagate. The sync visits every table brief and reloads it as writable metadata. It saves a
 * table's permission metadata when the table's bit changes, and saves the table definition once if
 * any of its owned fields changed. It ends with a summary of elapsed time and counts.
 */
using System;
using System.Diagnostics;
using System.Linq;
using MetaDataDefinition.Revisions.R1;

namespace DataLayer.MetadataPatches
{
    internal static class SynchronizeMetadataPermissionsWithIsBradalinOwnedFlagPatch
    {
        // modify permissions of metadata for objects and fields owned by the vendor so the administration
        // workspace cannot modify them
        public static string Apply(ISessionContext sessionContext)
        {
            try
            {
                // Must run before any metadata write. The as-cast passes null when the context is
                // not an ISessionContextEx.
                ChangeLogger.SetTxIdInSessionContext(sessionContext as ISessionContextEx);
                SynchronizeMetadataPermissionsWithIsBradalinOwnedFlag(sessionContext);
                // The empty string is the success signal; failures return the full exception text
                // instead.
                return "";
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }

        public static string ApplyFix(ISessionContext sessionContext)
        {
            return SynchronizeMetadataPermissionsWithIsBradalinOwnedFlag(sessionContext);
        }

        private static string SynchronizeMetadataPermissionsWithIsBradalinOwnedFlag(ISessionContext sessionContext)
        {
            var stopWatch = Stopwatch.StartNew();
            var count = 0;
            var fieldUpdateCount = 0;
            var relationshipUpdateCount = 0;
            using (var readOnlyMetaConnection = new Connection(sessionContext))
            {
                // Each brief is reloaded as writable TableMetaData so that its field permissions
                // can be edited and later saved with Update.
                foreach (var t in Meta.Readonly.GetAllBrief<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaDataBrief>(sessionContext, readOnlyMetaConnection)
                             .Select(t => Meta.Writable.Get<TableMetaData>(t.TableRef, sessionContext, readOnlyMetaConnection)))
                {
                    var tableUpdated = false;
                    if (t.IsBradalinOwned)
                    {
                        var objectMeta = Meta.Readonly.Get<PermissionMetaData>(t.TableRef, sessionContext, readOnlyMetaConnection);
                        // The & ~ mask clears only ShowInAdministration and keeps every other bit.
                        // Update runs only when the value actually changed, so a second run writes
                        // nothing.
                        if (SetObjectPermissions(objectMeta, objectMeta.Permissions & ~Permissions.ShowInAdministration))
                        {
                            count++;
                            Meta.Writable.Update(objectMeta, sessionContext, readOnlyMetaConnection);
                        }
                    }

                    // GetValueOrDefault turns a null field permission into the enum default, and
                    // default & ~X stays default. Because null differs from that value, such a
                    // field is set explicitly and counted as changed. The Select runs lazily
                    // inside the loop, and the last Where keeps only changed fields, so each pass
                    // counts one changed field.
                    foreach (var _ in t.Fields.Values.Where(f => f.IsBradalinOwned).Select(fieldMeta => SetFieldPermissions(fieldMeta, fieldMeta.Permissions.GetValueOrDefault() & ~Permissions.ShowInAdministration)).Where(_ => _))
                    {
                        fieldUpdateCount++;
                        tableUpdated = true;
                    }

                    if (tableUpdated)
                    {
                        // The table definition is saved once, after all its fields are processed,
                        // rather than once per field.
                        Meta.Writable.Update(t, sessionContext, readOnlyMetaConnection);
                    }
                }
            }

            // Summary reports elapsed time plus the three counters.
            return string.Format("Success in {0}; " +
                                 "Business objects updated: {1}; " +
                                 "Fields updated: {2}; " +
                                 "Relationships updated: {3}",
                stopWatch.Elapsed.ToString(),
                count,
                fieldUpdateCount,
                relationshipUpdateCount);
        }

        /// <summary>
        /// Returns true only when the value differs; callers use this to decide whether to save.
        /// </summary>
        private static bool SetObjectPermissions(PermissionMetaData permissionsMeta, Permissions newPermissions)
        {
            var changed = false;
            if (permissionsMeta.Permissions != newPermissions)
            {
                permissionsMeta.Permissions = newPermissions;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Compares the nullable field permission with the new value, so a null permission always
        /// counts as a change.
        /// </summary>
        private static bool SetFieldPermissions(FieldMetaData fieldMeta, Permissions newPermissions)
        {
            var changed = false;
            if (fieldMeta.Permissions != newPermissions)
            {
                fieldMeta.Permissions = newPermissions;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Same compare-and-set rule for relationship metadata.
        /// </summary>
        private static bool SetRelationshipPermissions(RelationshipMetaData relationshipMeta, Permissions newPermissions)
        {
            var changed = false;
            if (relationshipMeta.Permissions != newPermissions)
            {
                relationshipMeta.Permissions = newPermissions;
                changed = true;
            }

            return changed;
        }
    }
}
