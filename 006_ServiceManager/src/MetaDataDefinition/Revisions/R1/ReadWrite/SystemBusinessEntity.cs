/*
 * Callers set values and then call TrySaveAsync. Each save opens and disposes its own connection
 * from the stored parameters, and pending values survive a failed save.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DataLayer;

namespace ServiceManager.MetaDataDefinition.Revisions.R1.ReadWrite
{
    /// <summary>
    /// A row of a system table identified by its RecId; field changes are collected and written in one update.
    /// </summary>
    public class SystemBusinessEntity : ISystemBusinessEntity
    {
        private readonly ConnectionParams _connectionParams;
        /// <summary>
        /// Field names compare without case, so setting "Name" and then "name" keeps one entry
        /// holding the later value.
        /// </summary>
        private readonly Dictionary<string, object> _changes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public SystemBusinessEntity(ConnectionParams connectionParams, string tableName, string recId)
        {
            _connectionParams = connectionParams ?? throw new ArgumentNullException(nameof(connectionParams));
            TableName = tableName;
            RecId = recId;
        }

        public string TableName { get; }

        public string RecId { get; }

        public void SetFieldValueByFieldName(string fieldName, object value)
        {
            _changes[fieldName] = value;
        }

        /// <summary>
        /// Runs synchronously and returns a completed task; because the method is not async, a
        /// rethrown exception leaves the call itself rather than faulting the task.
        /// </summary>
        public Task<bool> TrySaveAsync(bool throwOnError)
        {
            // With nothing pending, no connection is opened and the save counts as successful.
            if (_changes.Count == 0)
            {
                return Task.FromResult(true);
            }
            try
            {
                string recId = RecId;
                using (var connection = new Connection(_connectionParams))
                using (var update = new Update(TableName) { Connection = connection })
                {
                    foreach (var change in _changes)
                    {
                        update.SetValue(change.Key, change.Value);
                    }
                    update.AddWhere(r => r.tf["RecId"] == recId);
                    update.Execute();
                }
                // Pending values are cleared only after Execute succeeds, so after a failure they
                // remain and a later call retries them.
                _changes.Clear();
                return Task.FromResult(true);
            }
            catch (Exception)
            {
                if (throwOnError)
                {
                    throw;
                }
                return Task.FromResult(false);
            }
        }
    }
}
