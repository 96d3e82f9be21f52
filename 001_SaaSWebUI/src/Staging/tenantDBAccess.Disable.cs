/*
 * Two staging-database updates that switch off tenant features by record id. One clears the e-mail
 * listener flag on mailbox rows; the other sets Disabled on user rows. Each returns at once for a
 * null or empty id list, opens a connection on the given session and issues one update. That
 * update's where clause is an IN over the ids, written as a lambda and turned into SQL text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Staging
{
    public partial class tenantDBAccess
    {
        /// <summary>
        /// Stops the e-mail listener of the given tenant mailboxes.
        /// </summary>
        internal static void turnOffInboundEmailForUsers(ISessionContext stagingSessionContext, List<string> tenantEmailConfigRecIds)
        {
            if (tenantEmailConfigRecIds == null || tenantEmailConfigRecIds.Count == 0)
            {
                return;
            }

            // The mailbox table's name comes from the metadata of the staging session. If that
            // metadata is missing, nothing is changed.
            ITableMetaData mailboxTableMetaData = Meta.Readonly.Get<ITableMetaData>("TenantEmailMailbox#", stagingSessionContext);
            if (mailboxTableMetaData == null)
            {
                return;
            }

            // The ids are copied into an array, which the where lambda captures for its IN test.
            string[] recIds = tenantEmailConfigRecIds.ToArray();
            using (IConnection conn = new Connection(stagingSessionContext))
            {
                Update update = new Update(mailboxTableMetaData.TableName);
                update.Connection = conn;
                update.SetValue("EnableEmailListener", false);
                // The condition is written as an expression, converted to a SQL node and then to
                // SQL text, and that text is handed to AddWhere.
                update.AddWhere(ExpressionConversion.ExpressionToSQLNode((Expression<Func<Record, bool>>)(r => r.tf["RecId"].In(recIds))).ToSQLText(true)); // a condition, as a query's where
                update.Execute();
            }
        }

        /// <summary>
        /// Marks the given users as disabled.
        /// </summary>
        internal static void disableAllUsers(ISessionContext stagingSessionContext, List<string> userRecIds, string currentUserTableName)
        {
            if (userRecIds == null || userRecIds.Count == 0)
            {
                return;
            }

            string[] recIds = userRecIds.ToArray();
            using (IConnection conn = new Connection(stagingSessionContext))
            {
                // Unlike the mailbox table, the user table's name is taken from the caller as
                // given, with no metadata lookup.
                Update update = new Update(currentUserTableName);
                update.Connection = conn;
                update.SetValue("Disabled", true);
                // Only rows whose RecId is in the list are marked. Ids that match no row are
                // ignored.
                update.AddWhere(ExpressionConversion.ExpressionToSQLNode((Expression<Func<Record, bool>>)(r => r.tf["RecId"].In(recIds))).ToSQLText(true)); // a condition, as a query's where
                update.Execute();
            }
        }
    }
}
