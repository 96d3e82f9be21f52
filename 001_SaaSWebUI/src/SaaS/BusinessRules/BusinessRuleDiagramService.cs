/*
 * Reads and saves the diagram JSON stored on a business rule. Saving checks the name and the JSON,
 * loads the rule through the wrapper and edits a clone. It then validates metadata permissions on
 * clone versus original, persists the rule and refreshes the business object state for the rule's
 * table. Reading queries the BusinessRule table's DiagramDef column directly through the query
 * executor. Only the connection is mandatory; the executor and wrapper fall back to concrete
 * implementations built on that connection.
 */
using DataLayer;
using DataLayer.QueryExecutor;
using System;
using Newtonsoft.Json.Linq;
using SaaS.ComponentConfigDefinition;
using SaaS.WebUI.Services;
using System.Linq;

namespace SaaS.BusinessRules
{
    public class BusinessRuleDiagramService
    {
        private readonly ISessionContext _sessionContext;
        private readonly IBusinessRuleWrapper _businessRule;
        private readonly IConnection _connection;
        private readonly IQueryExecutor _queryExecutor;

        public BusinessRuleDiagramService(ISessionContext sessionContext, IConnection connection, IQueryExecutor queryExecutor = null, IBusinessRuleWrapper businessRule = null)
        {
            _sessionContext = sessionContext;
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _queryExecutor = queryExecutor ?? new QueryExecutor(connection);
            _businessRule = businessRule ?? new BusinessRuleWrapper();
        }

        /// <summary>
        /// Set the Business Rule Diagram value for business rule name
        /// </summary>
        public BusinessRuleDef SaveBusinessRuleDiagram(string businessRuleDiagram, string businessRuleName)
        {
            ValidateBusinessRuleName(businessRuleName);
            ValidateDiagramDef(businessRuleDiagram);
            var originalBusinessRuleDef = _businessRule.GetBusinessRule(_sessionContext, businessRuleName, _connection);
            // Editing a clone leaves the loaded definition untouched, so the permission check can
            // compare old against new. A missing rule gives null and throws here.
            var businessRuleDef = (BusinessRuleDef)originalBusinessRuleDef?.Clone() ?? throw new System.Exception(("Could not find Business Rule with Name '" + businessRuleName + "'").S());
            businessRuleDef.DiagramDef = businessRuleDiagram;
            // The check runs before the update, so a denied change throws before anything is
            // written.
            AssertMetaDataPermissions(businessRuleDef, originalBusinessRuleDef);
            _businessRule.UpdateUserBusinessRule(_sessionContext, businessRuleDef, _connection);
            // The object state is refreshed only after the rule is saved, for the table the rule
            // belongs to.
            _businessRule.UpdateBusinessObjectState(_sessionContext, businessRuleDef.TableRef);
            return businessRuleDef;
        }

        /// <summary>
        /// Get the Business Rule Diagram for the business rule name
        /// </summary>
        public string GetBusinessRuleDiagram(string businessRuleName)
        {
            ValidateBusinessRuleName(businessRuleName);
            {
                // Matches rows whose RuleName equals the given name and fetches only DiagramDef.
                var results = _queryExecutor.ExecuteQueryWithResults(
                        query =>
                        {
                            query.SelectTableAttributes("DiagramDef").From("BusinessRule").Where(query.F("RuleName") == businessRuleName);
                        }
                    );
                if (results == null || !results.Any())
                    throw new System.Exception(("Could not find Business Rule with Name '" + businessRuleName + "'").S());

                // The first matching row's diagram is returned; any further matches are ignored.
                foreach (var result in results)
                    return result.tf["DiagramDef"].GetString();
                return null;
            }
        }

        /// <summary>
        /// Virtual so a subclass can replace the permission check, for example in tests. The base
        /// version validates a Modify operation on the rule's table.
        /// </summary>
        public virtual void AssertMetaDataPermissions(BusinessRuleDef businessRuleDef, BusinessRuleDef oldBusinessRuleDef)
        {
            MetaDataPermissionsController.ValidateMetaPermissions(businessRuleDef, oldBusinessRuleDef,
                businessRuleDef.TableRef, Op.Modify, _sessionContext);
        }
        
        private void ValidateBusinessRuleName(string businessRuleName)
        {
            if (string.IsNullOrEmpty(businessRuleName))
            {
                throw new ArgumentException("Business Rule Name is required".S());
            }
        }

        private void ValidateDiagramDef(string businessRuleDiagram)
        {
            if (string.IsNullOrEmpty(businessRuleDiagram))
            {
                throw new ArgumentException("Business Rule Diagram provided is null or empty".S());
            }
            if (!IsValidJSON(businessRuleDiagram))
            {
                throw new Exception("Business Rule Diagram provided is not valid JSON".S());
            }
        }

        /// <summary>
        /// Any exception from parsing counts as invalid JSON; true only when the parse succeeds.
        /// </summary>
        private bool IsValidJSON(string json)
        {
            try
            {
                JsonReadWrite.JObjectCustomWrapper.Parse(json);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
