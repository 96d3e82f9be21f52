using System;
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;

namespace SaaS.BusinessRules
{
    public static class BusinessRule
    {
        public const string BusinessRulesTable = "Frs_def_businessrules";

        public static List<BusinessRuleDef> GetUserBusinessRules(ISessionContext sessionContext, string tableRef, IConnection connection = null)
        {
            throw new NotImplementedException();
        }

        public static BusinessRuleDef GetBusinessRule(ISessionContext sessionContext, string businessRuleName, IConnection connection = null)
        {
            throw new NotImplementedException();
        }

        public static BusinessRuleDef FindBusinessRule(IConnection connection, ISessionContext sessionContext, string tableRef, string ruleName, string tableName)
        {
            throw new NotImplementedException();
        }

        public static void InsertUserBusinessRule(ISessionContext sessionContext, BusinessRuleDef businessRuleDef, IConnection connection = null)
        {
            throw new NotImplementedException();
        }

        public static void UpdateUserBusinessRule(ISessionContext sessionContext, BusinessRuleDef businessRuleDef, IConnection connection = null)
        {
            throw new NotImplementedException();
        }

        public static void DeleteBusinessRule(ISessionContext sessionContext, string tableRef, string name)
        {
            throw new NotImplementedException();
        }

        public static void DeleteBusinessRuleWithAudit(ISessionContext sessionContext, string name, string tableRef, IConnection connection = null)
        {
            throw new NotImplementedException();
        }

        public static TableMetaData UpdateBusinessObjectState(ISessionContext sessionContext, string tableRef)
        {
            throw new NotImplementedException();
        }

        public static bool ExistsBusinessRuleBySubscriptionId(IConnection connection, string subscriptionId)
        {
            throw new NotImplementedException();
        }

        public static int DeleteBusinessRuleBySubscriptionId(IConnection connection, string subscriptionId, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static void InsertSubscriptionBusinessRule(IConnection connection, BusinessRuleDef rule, string subscriptionId, int expirationPeriod, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static void RefreshSubscriptionBusinessRule(IConnection connection, string subscriptionId, int expirationPeriod, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static void CleanUpExpiredRecords(string applicationId)
        {
            throw new NotImplementedException();
        }
    }
}
