/*
 * Default, overridable implementation of IExecuteAction. It fetches business rules in two kinds:
 * type rules for a table, memoized per TableRef in a dictionary the caller supplies, and instance
 * rules for one saved record. Actions first go through Prepare, which resolves a quick action id
 * to a definition and then to a runtime instance. Finalize and PostAction then forward to that
 * instance and do nothing when it is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.BusinessRules;
using DataLayer.Exceptions;
using DataLayer.QuickAction;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.ComponentConfigDefinition;

namespace DataLayer
{
    public abstract class ExecuteActionBase : IExecuteAction
    {
        /// <summary>
        /// Returns the cached list when the dictionary already holds the table's TableRef, and
        /// otherwise loads the list and stores it. A null dictionary turns caching off, so every
        /// call loads again.
        /// </summary>
        public virtual List<BusinessRuleDef> GetObjectTypeRules(ISessionContext sessionContext,
            Dictionary<string, List<BusinessRuleDef>> businessRules, ITableMetaData table, IConnection outerConnection = null)
        {
            if (table == null)
                throw new ArgumentNullException(nameof(table));

            List<BusinessRuleDef> rules;
            if (businessRules != null && businessRules.TryGetValue(table.TableRef, out rules))
                return rules;

            // A null result becomes an empty list, so tables without type rules are cached too and
            // are not reloaded on the next call.
            rules = LoadObjectTypeRules(sessionContext, table, outerConnection) ?? new List<BusinessRuleDef>();
            if (businessRules != null)
                businessRules[table.TableRef] = rules;
            return rules;
        }

        protected virtual List<BusinessRuleDef> LoadObjectTypeRules(ISessionContext sessionContext, ITableMetaData table, IConnection outerConnection)
        {
            // Type rules are the rules of the object type (or its group/contracts) that no single record owns.
            return BusinessRuleMetaDataHelper.GetBusinessRulesForObject(table, null, sessionContext, outerConnection)
                .Where(r => string.IsNullOrEmpty(r.ObjectId)).ToList();
        }

        public virtual List<BusinessRuleDef> GetObjectInstanceRules(ISessionContext sessionContext, string objectId, IConnection outerConnection = null)
        {
            // Null, empty and new-record ids have no stored record, so they get an empty list
            // without any lookup.
            if (string.IsNullOrEmpty(objectId) || DataModel.IsNewRecordId(objectId))
                return new List<BusinessRuleDef>();
            return BusinessRuleMetaDataHelper.GetBusinessRulesForInstance(objectId, sessionContext, outerConnection);
        }

        public SystemActionDef Prepare(ObjectTransaction transaction, string objectId, string actionId)
        {
            return Prepare(transaction, objectId, actionId, null);
        }

        /// <summary>
        /// Throws ActionException for an empty id or an id without a definition; otherwise it
        /// prepares and returns the instance that GetRuntimeInstance builds from the definition.
        /// </summary>
        public virtual SystemActionDef Prepare(ObjectTransaction transaction, string objectId, string actionId, FormActionParams actionParams)
        {
            if (string.IsNullOrEmpty(actionId))
                throw new ActionException(S._E("No quick action given."));

            var meta = QuickActionsController.GetActionDefinition(actionId, transaction.SessionContext, transaction.GetConnection());
            if (meta == null)
                throw new ActionException(S._E("Quick action {0} does not exist.", actionId));

            return Prepare(transaction, objectId, SystemActionDef.GetRuntimeInstance(meta), actionParams);
        }

        /// <summary>
        /// Prepares the given definition in place and returns that same object, so callers can pass
        /// it on to Finalize and PostAction.
        /// </summary>
        public virtual SystemActionDef Prepare(ObjectTransaction transaction, string objectId, SystemActionDef actionDef, FormActionParams actionParams)
        {
            if (actionDef == null)
                throw new ArgumentNullException(nameof(actionDef));

            actionDef.Prepare(transaction, objectId, actionParams);
            return actionDef;
        }

        public virtual void Finalize(ObjectTransaction transaction, bool gridCtx, string objectId, SystemActionDef actionDef, SaveResponseErrors errors, List<object[]> postActions)
        {
            actionDef?.Finalize(transaction, gridCtx, objectId, errors, postActions);
        }

        public virtual void PostAction(SystemActionDef actionDef, SaveResponseErrors errors, List<object[]> postActions, ISessionContext sessioncontext, bool objTransactionCtx)
        {
            actionDef?.PostAction(errors, postActions, sessioncontext, objTransactionCtx);
        }
    }
}
