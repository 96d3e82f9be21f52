/*
 * Finds quick actions that are flagged disabled while also carrying a disabled expression, clears
 * their IsDisabled flag and saves them. Apply first stores a transaction id in the session context
 * and then runs FixQuickActionIsDisableFlag. That method reads every row of the quick-action
 * table, loads each action's metadata as a writable clone, and collects the ones to change. A
 * second connection then saves them one by one.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceCatalog.Shared.MigrationUtils;

namespace DataLayer.MetadataPatches
{
    internal static class QuickActionIsDisableFlagPatch
    {
        #region Public method

        public static Tuple<List<string>, List<string>> Apply(ISessionContext sessionContext)
        {
            // lets set the TxId in sessionContext
            ChangeLogger.SetTxIdInSessionContext(sessionContext as ISessionContextEx);
            return FixQuickActionIsDisableFlag(sessionContext, new SimpleLogger());
        }

        #endregion

        #region Private method

        private static Tuple<List<string>, List<string>> FixQuickActionIsDisableFlag(ISessionContext sessionContext, SimpleLogger logger)
        {
            var retList = new Tuple<List<string>, List<string>>(new List<string>(), new List<string>());
            try
            {
                Query query;
                // Candidates are collected first and updated only after the reading connection has
                // been disposed, so the query is not iterating while updates run.
                var quickActionToFix = new HashSet<QuickActionMetaData>();
                using (var sqlConnection = new Connection(sessionContext))
                {
                    query = new Query {Connection = sqlConnection};

                    query.AddTable("Frs_def_quick_actions");
                    query.AddFields("Id", "Name", "Definition", "IsDisabled");

                    foreach (var record in query)
                    {
                        string identifier = record.tf["Id"].GetDBValue().ToString();
                        // The read-only metadata is cloned to writable so the flag can be changed;
                        // the null-conditional operator yields null when no metadata exists for
                        // the Id, and that row is skipped.
                        QuickActionMetaData quickActionReadOnlyMeta = Meta.Readonly.Get<IQuickActionMetaData>(identifier, sessionContext)?.CloneToWritable();

                        // The comparison with true is there because the condition only fires for
                        // actions whose flag is exactly true and whose DisabledExpression is set.
                        if (quickActionReadOnlyMeta != null && quickActionReadOnlyMeta.IsDisabled == true && quickActionReadOnlyMeta.DisabledExpression != null)
                        {
                            quickActionReadOnlyMeta.IsDisabled = false;
                            quickActionToFix.Add(quickActionReadOnlyMeta);
                        }
                    }
                }
                using (var sqlConnection = new Connection(sessionContext))
                {
                    foreach (var quickAction in quickActionToFix)
                    {
                        // Each update has its own try, so one failed save is recorded with the
                        // action's Id and name while the rest are still attempted.
                        try
                        {
                            // now lets update the quick action
                            Meta.Writable.Update(quickAction, sessionContext, sqlConnection);

                        }
                        catch (Exception e)
                        {
                            retList.Item2.Add("An error occured while updating a quick action Id :'" + quickAction.Id + "' and name : '" + quickAction.Name + "'. Error : " + e.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                retList.Item2.Add(e.ToString());
            }
            return retList;
        }

        #endregion
    }
}
