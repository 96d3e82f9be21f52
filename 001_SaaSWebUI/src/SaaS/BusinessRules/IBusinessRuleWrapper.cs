/*
 * Reads and updates a business rule definition over a given connection, and updates business
 * object state for a table reference, returning R1 table metadata.
 */
using DataLayer;
using SaaS.ComponentConfigDefinition;

namespace SaaS.BusinessRules
{
    public interface IBusinessRuleWrapper
    {
        BusinessRuleDef GetBusinessRule(ISessionContext sessionContext, string businessRuleName, IConnection connection);
        void UpdateUserBusinessRule(ISessionContext sessionContext, BusinessRuleDef businessRuleDef, IConnection connection);
        MetaDataDefinition.Revisions.R1.TableMetaData UpdateBusinessObjectState(ISessionContext sessionContext, string tableRef);
    }
}
