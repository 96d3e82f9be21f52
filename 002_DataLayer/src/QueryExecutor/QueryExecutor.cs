/*
 * Hands out commands and queries bound to a single connection, lets the caller configure them
 * through a callback, and returns them.
 */
using System;

namespace DataLayer.QueryExecutor
{
    public class QueryExecutor : IQueryExecutor
    {
        private readonly IConnection _connection;

        public QueryExecutor(IConnection connection)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        public TCommand ExecuteCommand<TCommand>(Action<TCommand> queryAction) where TCommand : Command
        {
            // TCommand needs a public parameterless constructor, or Activator throws before the
            // callback runs.
            var command = (TCommand)Activator.CreateInstance(typeof(TCommand));
            command.Connection = _connection;
            queryAction(command);
            (command as CommandNonQuery)?.Execute();
            return command;
        }

        public IQueryResult ExecuteQueryWithResults(Action<Query> queryAction)
        {
            var query = new Query { Connection = _connection };
            queryAction(query);
            // The configured query is returned as an IQueryResult with no further call made on it
            // here.
            return query;
        }
    }
}
