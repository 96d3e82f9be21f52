using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.ComponentConfigDefinition;

namespace DataLayer
{
    public abstract class ExecuteActionBase : IExecuteAction
    {
        public virtual List<BusinessRuleDef> GetObjectTypeRules(ISessionContext sessionContext,
            Dictionary<string, List<BusinessRuleDef>> businessRules, ITableMetaData table, IConnection outerConnection = null)
        {
            if (table == null)
                throw new ArgumentNullException(nameof(table));

            List<BusinessRuleDef> rules;
            if (businessRules != null && businessRules.TryGetValue(table.TableRef, out rules))
                return rules;

            rules = LoadObjectTypeRules(sessionContext, table, outerConnection) ?? new List<BusinessRuleDef>();
            if (businessRules != null)
                businessRules[table.TableRef] = rules;
            return rules;
        }

        protected virtual List<BusinessRuleDef> LoadObjectTypeRules(ISessionContext sessionContext, ITableMetaData table, IConnection outerConnection)
        {
            throw new NotImplementedException();
        }

        public virtual List<BusinessRuleDef> GetObjectInstanceRules(ISessionContext sessionContext, string objectId, IConnection outerConnection = null)
        {
            throw new NotImplementedException();
        }

        public SystemActionDef Prepare(ObjectTransaction transaction, string objectId, string actionId)
        {
            return Prepare(transaction, objectId, actionId, null);
        }

        public virtual SystemActionDef Prepare(ObjectTransaction transaction, string objectId, string actionId, FormActionParams actionParams)
        {
            throw new NotImplementedException();
        }

        public virtual SystemActionDef Prepare(ObjectTransaction transaction, string objectId, SystemActionDef actionDef, FormActionParams actionParams)
        {
            throw new NotImplementedException();
        }

        public virtual void Finalize(ObjectTransaction transaction, bool gridCtx, string objectId, SystemActionDef actionDef, SaveResponseErrors errors, List<object[]> postActions)
        {
            throw new NotImplementedException();
        }

        public virtual void PostAction(SystemActionDef actionDef, SaveResponseErrors errors, List<object[]> postActions, ISessionContext sessioncontext, bool objTransactionCtx)
        {
            throw new NotImplementedException();
        }
    }
}
