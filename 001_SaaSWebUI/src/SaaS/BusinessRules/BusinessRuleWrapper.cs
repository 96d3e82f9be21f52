/*
 * Adapter that implements IBusinessRuleWrapper by forwarding each call unchanged to the static
 * BusinessRule methods. Callers such as BusinessRuleDiagramService can then depend on the
 * interface and substitute another implementation. A null connection is passed through as given.
 */
using DataLayer;
using SaaS.ComponentConfigDefinition;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.BusinessRules 
{
	internal class BusinessRuleWrapper : IBusinessRuleWrapper
	{
		public BusinessRuleDef GetBusinessRule(ISessionContext sessionContext, string businessRuleName, IConnection connection = null)
		{
			return BusinessRule.GetBusinessRule(sessionContext, businessRuleName, connection);
		}

		public void UpdateUserBusinessRule(ISessionContext sessionContext, BusinessRuleDef businessRuleDef, IConnection connection = null)
        {
			BusinessRule.UpdateUserBusinessRule(sessionContext, businessRuleDef, connection);
		}

		public TableMetaData UpdateBusinessObjectState(ISessionContext sessionContext, string tableRef)
		{
			return BusinessRule.UpdateBusinessObjectState(sessionContext, tableRef);
		}
	}
}
