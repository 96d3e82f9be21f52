using System.Collections.Generic;
using DataLayer;
using DataLayer.Expressions.Variables;
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;

namespace SaaS.WebUI.Action
{
    /// <summary>
    /// A step of a composite action that sets the composite's variables: each variable's expression, evaluated on the action's
    /// record, is kept for the session's run of the composite, where the Variable function of the following steps reads it.
    /// </summary>
    public class VariablesActionDef : SystemActionDef
    {
        protected override void Execute(ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject, string compositeActionRecId = null)
        {
            var meta = (VariablesActionMetaData)ActionDef;
            if (meta.ParameterValues == null || string.IsNullOrEmpty(compositeActionRecId))
            {
                return;
            }

            var repository = new VariablesExpressionRepository(transaction.GetConnection(), VariablesCache.Instance);
            foreach (VariablesParameterValue variable in meta.ParameterValues)
            {
                string value;
                try
                {
                    value = RestWebServiceActionDef.ParameterValue(this, transaction, recId, variable.Expression, variable.ExpressionText,
                        ExpressionType(variable), compositeActionRecId);
                }
                catch (PromptException ex)
                {
                    HandlePromptException(transaction, recId, response, ex);
                    continue;
                }

                repository.InsertVariableValue(variable.Name, compositeActionRecId, value, transaction.SessionContext.SessionId(), transaction.SessionContext.ApplicationID());
            }
        }

        public override void ParseExpressions(string tableRef, string otherTableRef, bool doDetailedValidation, ISessionContext sessionContext)
        {
            var meta = ActionDef as VariablesActionMetaData;
            if (meta?.ParameterValues == null)
            {
                return;
            }

            foreach (VariablesParameterValue variable in meta.ParameterValues)
            {
                variable.Expression = ParseExpressionText(variable.ExpressionText, ExpressionType(variable), tableRef, otherTableRef, doDetailedValidation, sessionContext);
            }
        }

        // the parser's type names are the variable's data types in lower case (text, number, boolean, datetime)
        private static string ExpressionType(VariablesParameterValue variable)
        {
            return (variable.DataType ?? ExpressionMetaData.VariableDataType.Text).ToLowerInvariant();
        }
    }
}
