/*
 * Goes through the shipped quick action entries from GetOtbData and, for a script action whose
 * ExecScript differs from the shipped integration id, follows its integration to the integration
 * connection and, if present, the common connection. Those records' ids and the links pointing at
 * them are rewritten to the shipped ids in one transaction, then ExecScript is set to the shipped
 * id and the action's metadata saved. Each entry also keeps the ids found and the updated action.
 * Problems go to the second list, and each entry is handled on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.MetadataPatches
{
    internal static partial class SynchronizeQAScriptIntegrationRecIds
    {
        // A script quick action keeps the RecId of its integration in ExecScript (QuickActionsController makes the integration,
        // its connection and the connection's common connection when the action is saved): the shipped actions get back the
        // ids they ship with, in the integration records and in the action.
        private static Tuple<List<string>, List<string>> FixQaScriptIntegrationRecIds(ISessionContext sessionContext, SimpleLogger logger)
        {
            var result = new Tuple<List<string>, List<string>>(new List<string>(), new List<string>());
            // Quick actions are loaded once, outside the connection, and searched for each entry.
            var quickActions = Meta.Readonly.GetAll<IQuickActionMetaData>(sessionContext).ToList();
            using (var connection = new Connection(sessionContext))
            {
                foreach (var data in GetOtbData())
                {
                    using (logger.PushLevel(data.TableRef, data.QuickAactionName))
                    {
                        // The name must match exactly while the table ref ignores case; an action
                        // that is not a script action becomes null.
                        var action = quickActions.FirstOrDefault(q => q.Name == data.QuickAactionName
                            && string.Equals(q.TableRef, data.TableRef, StringComparison.OrdinalIgnoreCase))?.CloneToWritable() as ScriptActionMetaData;
                        // Skipped without a message: no such action, no ExecScript, or one already
                        // equal to the shipped id, so a second run changes nothing for actions
                        // already fixed.
                        if (action == null || string.IsNullOrEmpty(action.ExecScript)
                            || string.Equals(action.ExecScript, data.OtbIntegrationRecId, StringComparison.OrdinalIgnoreCase))
                            continue;

                        data.TargetIntegrationRecId = action.ExecScript;
                        data.TargetIntegrationConnectionRecId = LinkOf(connection, "Frs_def_integration", "ConnectionLink_RecID", data.TargetIntegrationRecId);
                        // Without the connection id the links cannot be followed, so this is
                        // reported and the entry skipped.
                        if (string.IsNullOrEmpty(data.TargetIntegrationConnectionRecId))
                        {
                            result.Item2.Add(string.Format("The integration {0} of quick action '{1}' ({2}) has no connection", data.TargetIntegrationRecId, data.QuickAactionName, data.TableRef));
                            continue;
                        }
                        data.TargetCommonConnectionRecId = LinkOf(connection, "Frs_def_integration_connection", "CommonLink_RecID", data.TargetIntegrationConnectionRecId);

                        try
                        {
                            // Each ChangeId moves every row whose field holds the old id, so the
                            // connection link changes for all integrations using that connection,
                            // not only this one. Commit is reached only if every step succeeds.
                            using (var transaction = connection.StartTransaction())
                            {
                                ChangeId(connection, "Frs_def_integration_mapping", "IntegrationLink_RecID", data.TargetIntegrationRecId, data.OtbIntegrationRecId);
                                ChangeId(connection, "Frs_def_integration", "RecId", data.TargetIntegrationRecId, data.OtbIntegrationRecId);
                                ChangeId(connection, "Frs_def_integration", "ConnectionLink_RecID", data.TargetIntegrationConnectionRecId, data.OtbIntegrationConnectionRecId);
                                ChangeId(connection, "Frs_def_Common_Connection_Setting", "ParentLink_RecID", data.TargetIntegrationConnectionRecId, data.OtbIntegrationConnectionRecId);
                                ChangeId(connection, "Frs_def_integration_connection", "RecId", data.TargetIntegrationConnectionRecId, data.OtbIntegrationConnectionRecId);
                                // The common connection is optional; an empty link skips both of
                                // its steps.
                                if (!string.IsNullOrEmpty(data.TargetCommonConnectionRecId))
                                {
                                    ChangeId(connection, "Frs_def_integration_connection", "CommonLink_RecID", data.TargetCommonConnectionRecId, data.OtbCommonConnectionRecId);
                                    ChangeId(connection, "Frs_def_Common_Connection", "RecId", data.TargetCommonConnectionRecId, data.OtbCommonConnectionRecId);
                                }
                                transaction.Commit();
                            }

                            // The metadata update runs after the commit and outside the
                            // transaction, so if it fails the records already carry the shipped
                            // ids while the failure is reported.
                            action.ExecScript = data.OtbIntegrationRecId;
                            data.UpdatedQuickActionMetaData = action;
                            Meta.Writable.Update(action, sessionContext, connection);
                            logger.Log("integration {0} is {1} again", data.TargetIntegrationRecId, data.OtbIntegrationRecId);
                        }
                        catch (Exception ex)
                        {
                            result.Item2.Add(string.Format("Unable to give quick action '{0}' ({1}) its integration {2} due to {3}", data.QuickAactionName, data.TableRef, data.OtbIntegrationRecId, ex.Message));
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the linkField of the row of table with this RecId, or null when there is no such
        /// row.
        /// </summary>
        private static string LinkOf(IConnection connection, string table, string linkField, string recId)
        {
            var query = new Query { Connection = connection };
            query.AddTable(table);
            query.AddFields("RecId", linkField);
            query.AddWhere(r => r.tf["RecId"] == recId);
            return query.Select(r => r.tf[linkField].FetchString()).FirstOrDefault();
        }

        /// <summary>
        /// Sets field to the new id on every row of table where it equals the old one; no matching
        /// row means no change, and the result of Execute is not used.
        /// </summary>
        private static void ChangeId(IConnection connection, string table, string field, string from, string to)
        {
            var update = new Update(table) { Connection = connection };
            update.SetValue(field, to);
            update.AddWhere(r => r.tf[field] == from);
            update.Execute();
        }
    }
}
