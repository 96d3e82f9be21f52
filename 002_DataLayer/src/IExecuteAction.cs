using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.ComponentConfigDefinition;

namespace DataLayer
{
    /// <summary>
    /// An interface to action execution system.
    /// </summary>
    public interface IExecuteAction
    {
        /// <summary>
        /// Gets all business rules type rules.
        /// </summary>
        /// <param name="sessionContext">Current session context.</param>
        /// <param name="businessRules">List of business rules.</param>
        /// <param name="table">The table which we need.</param>
        /// <returns>Business rules to evaluate.</returns>
        List<BusinessRuleDef> GetObjectTypeRules(ISessionContext sessionContext,
            Dictionary<string, List<BusinessRuleDef>> businessRules, ITableMetaData table, IConnection outerConnection = null);

        /// <summary>
        /// Gets all business rules instance rules.
        /// </summary>
        /// <param name="sessionContext">Current transaction.</param>
        /// <param name="objectId">The searched for object ID.</param>
        /// <param name="outerConnection">DB connection.</param>
        /// <returns>Business rules to evaluate.</returns>
        List<BusinessRuleDef> GetObjectInstanceRules(ISessionContext sessionContext, string objectId, IConnection outerConnection = null);

        /// <summary>
        /// Prepares an action being executed.
        /// </summary>
        /// <param name="transaction">Current transaction.</param>
        /// <param name="objectId">Searched for object ID.</param>
        /// <param name="actionId"></param>
        /// <param name="actionParams">Context data for action run.</param>
        SystemActionDef Prepare(ObjectTransaction transaction, string objectId, string actionId,
            FormActionParams actionParams);

        /// <summary>
        /// Prepares an action being executed.
        /// </summary>
        /// <param name="transaction">Current transaction.</param>
        /// <param name="objectId">Searched for object ID.</param>
        /// <param name="actionDef">Action to be prepared.</param>
        /// <param name="actionParams">Context data for action run.</param>
        SystemActionDef Prepare(ObjectTransaction transaction, string objectId, SystemActionDef actionDef,
            FormActionParams actionParams);

        void Finalize(ObjectTransaction transaction, bool gridCtx, string objectId, SystemActionDef actionDef, SaveResponseErrors errors, List<object[]> postActions);

        void PostAction(SystemActionDef actionDef, SaveResponseErrors errors, List<object[]> postActions, ISessionContext sessioncontext, bool objTransactionCtx);
    }
}
