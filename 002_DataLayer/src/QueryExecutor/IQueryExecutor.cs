using System;
using System.Data;

namespace DataLayer.QueryExecutor
{
    /// <summary>
    /// Defines query executor interface.
    /// </summary>
    public interface IQueryExecutor
    {
        /// <summary>
        /// Executes specified command.
        /// </summary>
        /// <typeparam name="TCommand">Type of command that will be executed.</typeparam>
        /// <param name="queryAction">Delegate that will execute query.</param>
        /// <exception cref="DataException">
        /// Throws exception that inherits <see cref="DataException"/> for each Data Layer issue.
        /// </exception>
        TCommand ExecuteCommand<TCommand>(Action<TCommand> queryAction)
            where TCommand : Command;

        /// <summary>
        /// Executes specified query with result.
        /// </summary>
        /// <param name="queryAction">Delegate that will execute query.</param>
        /// <returns>Query result.</returns>
        IQueryResult ExecuteQueryWithResults(Action<Query> queryAction);
    }
}
