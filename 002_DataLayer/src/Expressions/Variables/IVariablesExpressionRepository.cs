/*
 * Contract for composite-action variables. It looks up parameter definitions by action id, and
 * reads, inserts and removes variable values scoped by action, session and tenant. It also
 * registers parameters held in memory.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;

namespace DataLayer.Expressions.Variables
{
    public interface IVariablesExpressionRepository
    {
        IEnumerable<VariablesParameterValue> GetAllCompositeActionVariables(string compositeActionRecId);
        VariablesParameterValue GetVariableByName(string compositeActionRecId, string name);
        string GetVariableValue(string variableName, string compositeActionId, string sessionId, string tennentId);
        void InsertVariableValue(string variableName, string compositeActionId, string variableValue, string sessionId, string tennentId);
        void RemoveVariableValue(string variableName, string compositeActionId, string sessionId, string tennentId);
        void AddInMemoryParameter(VariablesParameterValue parameter, string compositeActionId, string variableName);
        /// <summary>
        /// Same as the preceding overload, with an explicit tenant id added.
        /// </summary>
        void AddInMemoryParameter(VariablesParameterValue parameter, string compositeActionId, string variableName, string tenantId);
    }
}
