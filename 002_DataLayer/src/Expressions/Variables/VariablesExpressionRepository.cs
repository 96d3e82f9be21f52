/*
 * Finds variables in two places, looked up in this order. It first checks the Variables actions
 * inside a quick action's JSON definition, then the cache, using a key without a session. Variable
 * values are stored, read and removed under session-scoped keys built by VariablesCacheKey.
 * Parameter definitions added through AddInMemoryParameter use the same sessionless key that
 * GetVariableByName reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JsonReadWrite;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using SaaS.Shared.String;
using SharedLocalization;
using Environment = System.Environment;

namespace DataLayer.Expressions.Variables
{
    using MetaDataDefinition.Revisions.R1.ReadOnly;

    /// <summary>
    /// This class is responsible for handling lookup of the Variables.
    /// There are two phases to determining the value of a Variable.
    /// First it is looked up in the Quick Action definition and then
    /// in the memory.
    /// </summary>
    public class VariablesExpressionRepository : IVariablesExpressionRepository
    {
        /// <summary>
        /// The connection is supplied by the caller and is not disposed here.
        /// </summary>
        private readonly IConnection _connection;
        private readonly IVariablesCache _cache;

        public VariablesExpressionRepository(IConnection connection, IVariablesCache variablesCache)
        {
            _connection = connection;
            _cache = variablesCache;
        }

        public IEnumerable<VariablesParameterValue> GetAllCompositeActionVariables(string compositeActionRecId)
        {
            // A null or empty id throws, so any caller passing no composite action id fails at
            // this point.
            if (string.IsNullOrEmpty(compositeActionRecId))
            {
                throw new ArgumentNullException(S._S("Variables are not yet supported in this context."));
            }

            try
            {
                // Get a list of parameters from the Quick Actions table.
                using (var query = new Query { Connection = _connection })
                {
                    query.AddTable(QuickActionMetaData.TableName);
                    query.AddField("Id");
                    query.AddField("Name");
                    query.AddField("Definition");
                    query.AddWhere(r => r.tf["Id"] == compositeActionRecId);
                    // Yields null when no row matches; SingleOrDefault throws when more than one
                    // row does, and the catch below wraps that error.
                    var definition = query.Select(r => r.tf["Definition"].GetString()).SingleOrDefault();
                    if (definition == null)
                    {
                        // A missing quick action gives null rather than an empty sequence.
                        return null;
                    }

                    var compositeActionQuickAction = JsonSerializer.Instance.Deserialize<CompositeActionMetaData>(definition);
                    var actions = compositeActionQuickAction?.actions?.GetFlattenedActionList().Where(a => a.ActionType == Variables.TypeName);
                    if (actions == null)
                    {
                        return null;
                    }
                    var variablesActions = new List<VariablesActionMetaData>();
                    // Only actions that are really VariablesActionMetaData are kept, even though
                    // their type name already matched.
                    foreach (var action in actions)
                    {
                        var variablesAction = action as VariablesActionMetaData;
                        if (variablesAction != null)
                        {
                            variablesActions.Add(variablesAction);
                        }
                    }

                    // The result is lazy and is enumerated by the caller, after the query is
                    // disposed and outside this try block.
                    return variablesActions.SelectMany(a => a.ParameterValues);
                }
            }
            catch (Exception e)
            {
                // Every failure becomes a plain Exception that carries the original message.
                throw new Exception(S._S("Error retrieving Variable quick actions: " + e.Message + " ", new object[] { e }));
            }
        }

        public VariablesParameterValue GetVariableByName(string compositeActionRecId, string name)
        {
            var parameters = GetAllCompositeActionVariables(compositeActionRecId);
            // The name match is exact and case-sensitive, and the first matching parameter wins.
            var fromActionDefinition = parameters?.FirstOrDefault(v => v.Name == name);
            if (fromActionDefinition != null)
            {
                return fromActionDefinition;
            }
            else
            {
                // get from the in-memory.
                var cacheKey = new VariablesCacheKey(name, compositeActionRecId, _connection.ApplicationID);
                var fromMemory = _cache.TryRead<VariablesParameterValue>(cacheKey.ToString());
                return fromMemory;
            }
        }

        public void InsertVariableValue(string variableName, string compositeActionId,
            string variableValue, string sessionId, string tennentId)
        {
            // Insert, Get and Remove build the same four-part key,
            // tenant:session:compositeAction:name (for example "T1:S1:CA1:Count"), so they address
            // the same entry; any null or whitespace part throws.
            var cacheKey = new VariablesCacheKey(sessionId, variableName, compositeActionId, tennentId);
            _cache.Insert(cacheKey.ToString(), variableValue);
        }

        public string GetVariableValue(string variableName, string compositeActionId, string sessionId, string tennentId)
        {
            var cacheKey = new VariablesCacheKey(sessionId, variableName, compositeActionId, tennentId);
            return _cache.TryRead<string>(cacheKey.ToString());
        }

        public void RemoveVariableValue(string variableName, string compositeActionId, string sessionId, string tennentId)
        {
            var cacheKey = new VariablesCacheKey(sessionId, variableName, compositeActionId, tennentId);
            _cache.Remove(cacheKey.ToString());
        }

        public void AddInMemoryParameter(VariablesParameterValue parameter, string compositeActionId, string variableName)
        {
            // Uses the connection's application ID as the tenant.
            AddInMemoryParameter(parameter, compositeActionId, variableName, _connection.ApplicationID);
        }

        public void AddInMemoryParameter(VariablesParameterValue parameter, string compositeActionId, string variableName, string tenantId)
        {
            // A null tenant falls back to the connection's application ID, giving the same key
            // that GetVariableByName reads.
            var cacheKey = new VariablesCacheKey(variableName, compositeActionId, tenantId ?? _connection.ApplicationID);
            _cache.Insert(cacheKey.ToString(), parameter);
        }
    }
}
