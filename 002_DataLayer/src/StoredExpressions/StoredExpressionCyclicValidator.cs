/*
 * Detects cycles among stored expressions by building a dependency graph from every expression in
 * the metadata registry and asking the graph to check itself. The expression and each stored
 * expression its tree references are turned into reference strings, and an edge is added from each
 * referenced expression to the one that uses it. One overload checks the saved set as it is. The
 * other first swaps in an edited tree for the record with the given id, so an edit can be checked
 * before it is saved.
 */
using DataLayer.Expressions;
using DataLayer.Revisions.R1;
using DataLayer.Transaction;
using MetaDataDefinition.Revisions.R1;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Logging;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.StoredExpressions
{
    /// <summary>
    /// Class for checking cyclical dependencies of stored expressions.
    /// </summary>
    public class StoredExpressionCyclicValidator
    {
        private readonly IMetaDataRegistry _registry;
        private readonly ISessionContext _context;
        private readonly IConnection _connection;        

        /// <summary>
        /// Creates an instance of <c>StoredExpressionCyclicValidator</c>.
        /// </summary>
        /// <param name="registry">Metadata registry.</param>
        /// <param name="context">Session context.</param>
        /// <param name="connection">SQL connection.</param>
        public StoredExpressionCyclicValidator(IMetaDataRegistry registry, ISessionContext context, IConnection connection)
        {
            _registry = registry;
            _context = context;
            _connection = connection;
        }

        /// <summary>
        /// Check cycles in undeployed (TD) expressions.
        /// </summary>
        public void CheckForCyclicalDependencies()
        {            
            var savedExpressions = _registry.GetAll<IStoredExpressionMetaData>(_context, _connection);

            GetDependencyGraph(savedExpressions).CheckForCyclicDependencies();
        }

        /// <summary>
        /// Check cycles in un-deployed changed expression.
        /// </summary>
        /// <param name="node">Edited expression</param>
        public void CheckForCyclicalDependencies(string recId, ExpressionNode node)
        {
            // Select is lazy, so the swap happens while the graph is built. The replacement keeps
            // Name and TableRef, which makes its reference string match what other expressions use
            // to point at it.
            var unsavedExpressions = _registry.GetAll<IStoredExpressionMetaData>(_context, _connection).Select(e =>
            {
                // Every expression other than the edited record passes through unchanged.
                if (e.Id != recId) return e;

                IStoredExpressionMetaData expression = new StoredExpressionMetaData
                {
                    Name = e.Name,
                    TableRef = e.TableRef,
                    Expression = new ExpressionMetaData
                    {
                       Tree = node
                    }
                };

                return expression;
            });

            GetDependencyGraph(unsavedExpressions).CheckForCyclicDependencies();
        }

        private DependencyGraph<string> GetDependencyGraph(IEnumerable<IStoredExpressionMetaData> storedExpressions)
        {
            var dependencyGraph = new DependencyGraph<string>();          

            foreach (var expression in storedExpressions)
            {
                var dependencies = GetDependencies(expression.Expression.Tree);

                foreach (var dependency in dependencies)
                {
                    // The dependency comes first and the expression that uses it second; with
                    // TableRef "Incident" and name "Total", the dependent's string is
                    // "$Incident.Total()".
                    dependencyGraph.AddDependency(dependency, expression.ToExpressionReference());
                }
            }

            return dependencyGraph;
        }

        private List<string> GetDependencies(IExpressionNode node)
        {
            // Returns one reference string per stored expression node found in the tree, in the
            // same "$table.name()" or "$name()" form, so the strings meet the ones built from
            // metadata.
            return ExpressionUtils.GetReferencedStoredExpressionNodes(node)
                .Select(n => n.ToExpressionReference())
                .ToList();
        }       
    }
}
