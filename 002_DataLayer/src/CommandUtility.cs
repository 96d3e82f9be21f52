/*
 * Holds two serializable value carriers and static helpers that read SQL Server system views
 * through an existing connection. GetRecordCount sums partition row counts for one table.
 * GetConnectionPerformanceMetrics reads the current session's resource usage into a
 * ConnectionPerformanceCounter. Connection.Close calls it just before closing when counter capture
 * is switched on. Neither helper opens or closes the connection, so callers must pass one that is
 * already open.
 */
using Logging.Counters;
using System;
using System.Data;
using System.Data.Common;

namespace DataLayer
{
    /// <summary>
    /// A plain snapshot of one table's name, row count and space figures, filled only through the
    /// constructor.
    /// </summary>
    [Serializable]
    public sealed class TableSpaceMetrics
    {

        public string Name;
        public long Rows;
        public long Reserved;
        public long Data;
        public long Index;
        public long Unused;

        public TableSpaceMetrics(string name, long rows, long reserved, long data, long index, long unused)
        {
            Name = name;
            Rows = rows;
            Reserved = reserved;
            Data = data;
            Index = index;
            Unused = unused;
        }
    }

    /// <summary>
    /// The four time and memory fields are int and the three I/O fields are long, matching the
    /// column types that GetConnectionPerformanceMetrics reads with GetInt32 and GetInt64.
    /// </summary>
    [Serializable]
    public sealed class ConnectionPerformanceCounter
    {
        public int CpuTime;
        public int MemoryUsage;
        public int TotalScheduledTime;
        public int TotalElapsedTime;
        public long Reads;
        public long Writes;
        public long LogicalReads;
    }

    public static class CommandUtility
    {
        /// <summary>
        /// Counts rows from partition metadata instead of scanning the table. Index_id 0 is a heap
        /// and 1 is a clustered index, so each data row is counted once per partition and the SUM
        /// adds up all partitions. A name that resolves to no object matches no rows, SUM yields
        /// NULL (DBNull) and the method returns 0. A non-NULL result is a bigint, which unboxes to
        /// long.
        /// </summary>
        public static long GetRecordCount(IConnection connection, string tableName)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT SUM (row_count) FROM sys.dm_db_partition_stats With (NOLOCK) WHERE object_id=OBJECT_ID(@name) AND (index_id=0 or index_id=1)";
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "name";
                parameter.Value = tableName;
                command.Parameters.Add(parameter);
                object value = command.ExecuteScalar();
                if (value.GetType() != typeof(DBNull))
                {
                    return (long)value;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Collects the Performance metrics of the connection.
        /// </summary>
        /// <returns>ConnectionPerformanceCounter for all the performance metrics of the connection.</returns>
        public static ConnectionPerformanceCounter GetConnectionPerformanceMetrics(DbConnection connection)
        {
            // Disposed in the finally block, so the command is released even when the query or a
            // column read throws.
            DbCommand command = connection.CreateCommand();
            ConnectionPerformanceCounter performanceCounter = null;
            try
            {

            // @@spid is the current session, so the figures describe this connection only.
            command.CommandText = "SELECT cpu_time, memory_usage, total_scheduled_time, total_elapsed_time, reads, writes, logical_reads FROM sys.dm_exec_sessions WHERE session_id = @@spid";

            // SequentialAccess requires columns to be read in increasing ordinal order, which the
            // initializer below follows from 0 to 6.
            using (DbDataReader reader = command.ExecuteReader(CommandBehavior.SequentialAccess | CommandBehavior.SingleResult | CommandBehavior.SingleRow))
            {
                // With no row, performanceCounter stays null and the method returns null.
                if (reader.Read())
                {
                    performanceCounter = new ConnectionPerformanceCounter()
                    {
                        CpuTime = reader.GetInt32(0),
                        MemoryUsage = reader.GetInt32(1),
                        TotalScheduledTime = reader.GetInt32(2),
                        TotalElapsedTime = reader.GetInt32(3),
                        Reads = reader.GetInt64(4),
                        Writes = reader.GetInt64(5),
                        LogicalReads = reader.GetInt64(6)
                    };

                }
            }

            }
            finally
            {
                command.Dispose();
            }

            return performanceCounter;
        }
    }
}
