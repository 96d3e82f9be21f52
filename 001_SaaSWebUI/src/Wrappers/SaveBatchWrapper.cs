/*
 * Runs one quick action through SaveBatch. With commit true, SaveBatch handles the session itself;
 * with commit false, the action runs inside a local connection and ObjectTransaction.
 */
using DataLayer;
using SaaS.ComponentConfigDefinition;

namespace SaaS.WebUI.Wrappers
{
    /// <summary>
    /// Instance access to the static save batch operations, so callers can be tested with a substitute.
    /// </summary>
    public class SaveBatchWrapper
    {
        public virtual SaveAndActionResponse ExecuteSingleQuickAction(ISessionContext sessionContext, IExecuteAction executeAction, SystemActionDef action, string objectId, bool commit)
        {
            if (commit)
            {
                return SaveBatch.ExecuteSingleQuickAction(sessionContext, executeAction, action, objectId);
            }

            // Both the connection and the object transaction are scoped to this call and disposed
            // on return.
            using (var connection = new Connection(ODB.GetConnectionParams(sessionContext), Connection.State.Open))
            using (var transaction = new ObjectTransaction(sessionContext, connection))
            {
                var response = SaveBatch.ExecuteSingleQuickAction(transaction, executeAction, action, objectId);
                // The transaction is executed only when the action reported "OK", with the
                // response and its errors list passed along.
                if (response.status == "OK")
                {
                    transaction.Execute(response.errors, executeAction, response);
                }
                return response;
            }
        }
    }
}
