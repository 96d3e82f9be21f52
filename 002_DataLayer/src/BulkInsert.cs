/*
 * Buffers rows for one table in a DataTable whose columns are loaded from the database schema,
 * then writes them all in a single bulk copy. A constructor picks the connection: a new one built
 * from the connection parameters of a database id or session application, or the connection and
 * transaction of an existing IConnection. SetTable must succeed before CreateNewRow,
 * InsertRowIntoCache and Insert, which throw while no table is set. Callers fill rows through the
 * nested Row class, cache them, call Insert, and then Dispose, which closes the connection only
 * when this object created it.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using static DataLayer.QuerySyntax;

namespace DataLayer
{
    public class BulkInsert : IDisposable
    {
        /// <summary>
        /// Session context passed to Connection.OpenConnection; it stays null when the database-id
        /// constructor is used.
        /// </summary>
        private ISessionContext m_Context;
        private DbConnection m_connection;
        /// <summary>
        /// Set only when the connection comes from a caller's IConnection; Dispose checks it to
        /// leave such a connection open for its owner.
        /// </summary>
        private IConnection m_outerConnection;
        private DbTransaction m_transaction;
        private DataTable m_table;
        /// <summary>
        /// Copied from the connection parameters and handed to each Row, so every date value is
        /// adjusted the same way before writing.
        /// </summary>
        private bool useServerTimeZone;
        public BulkInsert(string sDatabaseId)
        {
            ConnectionParams connectionParams = ODB.GetConnectionParams(sDatabaseId);
            useServerTimeZone = connectionParams.UseServerTimeZone;
            m_connection = DbProviderFactoryUtils.CreateConnection(connectionParams);
            m_transaction = null;
            m_outerConnection = null;
        }

        public BulkInsert(string sDatabaseId, string sTable)
            : this(sDatabaseId)
        {
            SetTable(sTable);
            this.m_transaction = null;
            this.m_outerConnection = null;
        }

        public BulkInsert(string sTable, ISessionContext context)
        {
            this.m_Context = context;
            ConnectionParams connectionParams = ODB.GetConnectionParams(context.ApplicationID());
            this.m_connection = DbProviderFactoryUtils.CreateConnection(connectionParams);
            this.m_transaction = null;
            this.m_outerConnection = null;
            useServerTimeZone = connectionParams.UseServerTimeZone;
            SetTable(sTable);
        }

        public BulkInsert(string sTable, ISessionContext context, IConnection connection)
        {
            this.m_Context = context;
            ConnectionParams connectionParams = ODB.GetConnectionParams(context.ApplicationID());
            this.m_connection = connection.GetSQLConnection();
            // Schema reads and the bulk copy run inside the caller's transaction.
            this.m_transaction = connection.GetSQLTransaction();
            this.m_outerConnection = connection;
            useServerTimeZone = connectionParams.UseServerTimeZone;
            SetTable(sTable);
        }

        public void SetTable(string sTable)
        {
            // A case-insensitive match with the current table keeps the loaded schema and any
            // cached rows; e.g. switching from "Orders" to "ORDERS" does nothing. Any other name
            // replaces the table and drops rows not yet inserted.
            if (m_table != null && string.Compare(m_table.TableName, sTable, true) == 0)
                return;

            m_table = new DataTable(sTable);
            bool opened = false;
            // A closed connection is opened here; on success it stays open for Insert, and on a
            // schema error it is closed again only if this call opened it.
            if (m_connection.State == System.Data.ConnectionState.Closed)
            {
                DataLayer.Connection.OpenConnection(m_connection, m_Context);
                opened = true;
            }
            DbDataAdapter adapter = DbProviderFactoryUtils.CreateDataAdapter(m_connection, "SELECT * FROM " + QuoteTableName(sTable));
            adapter.SelectCommand.Transaction = m_transaction;
            try
            {
                // SchemaType.Source loads column names, types and constraints without reading
                // rows, so NewRow yields rows shaped like the destination table.
                adapter.FillSchema(m_table, SchemaType.Source);
            }
            catch
            {
                if (opened)
                    m_connection.Close();
                throw;
            }
        }

        private static string QuoteTableName(string sTable)
        {
            // Each dot-separated part is trimmed, stripped of surrounding brackets, has any inner
            // ] doubled and is bracketed again; e.g. "dbo. [Orders]" becomes "[dbo].[Orders]".
            // Empty parts stay empty, so "db..T" becomes "[db]..[T]".
            string[] parts = sTable.Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim().TrimStart('[').TrimEnd(']');
                if (part.Length == 0)
                    continue;
                parts[i] = "[" + part.Replace("]", "]]") + "]";
            }
            return string.Join(".", parts);
        }

        public Row CreateNewRow()
        {
            if (m_table == null)
                throw new ApplicationException("BulkInsert::CreateNewRow - table is not set");

            // The row has the table's columns but is not part of the table until
            // InsertRowIntoCache adds it.
            return new Row(m_table.NewRow(), useServerTimeZone);
        }

        public void InsertRowIntoCache(Row row)
        {
            if (m_table == null)
                throw new ApplicationException("BulkInsert::InsertRowIntoCache - table is not set");
            // A DataRow already in the table cannot be added again, so caching the same Row twice
            // throws.
            m_table.Rows.Add(row.m_row);
        }

        public void Insert()
        {
            if (m_table == null)
                throw new ApplicationException("BulkInsert::Insert - table is not set");

            // Connections of type SqlServerStandIn.StandInConnection are written through
            // StandInBulkCopy instead of SqlBulkCopy, and the cache is cleared the same way.
            if (m_connection is SqlServerStandIn.StandInConnection)
            {
                SqlServerStandIn.StandInBulkCopy.WriteToServer(m_connection, m_transaction, m_table);
                m_table.Rows.Clear();
                return;
            }
            SqlBulkCopy objectBulkCopy;
            // With a transaction the copy uses KeepIdentity, so identity values set on the rows
            // are written as given; without one the default options apply.
            if (this.m_transaction != null)
            {
                objectBulkCopy = new SqlBulkCopy((SqlConnection)m_connection, SqlBulkCopyOptions.KeepIdentity, (SqlTransaction)m_transaction);
            }
            else
            {
                objectBulkCopy = new SqlBulkCopy((SqlConnection)m_connection);
            }

            try
            {
                // The destination is the table name as passed to SetTable, not the bracketed form;
                // a timeout of 0 lets the copy run without a time limit.
                objectBulkCopy.DestinationTableName = m_table.TableName;
                objectBulkCopy.BulkCopyTimeout = 0;
                objectBulkCopy.WriteToServer(m_table);
            }
            finally
            {
                objectBulkCopy.Close();
            }
            // Rows are cleared only after a successful write; if WriteToServer throws, the cached
            // rows and schema remain.
            m_table.Rows.Clear();
        }

        public void Dispose()
        {
            // A connection from an outer IConnection is left open; otherwise it is closed and
            // released.
            if (this.m_outerConnection == null)
            {
                m_connection.Close();
                m_connection = null;
            }
            m_table?.Clear();
            m_table = null;
        }

        /// <summary>
        /// Wraps one DataRow from CreateNewRow and routes every write through the date-time
        /// adjustment.
        /// </summary>
        public class Row
        {
            internal DataRow m_row = null;
            internal bool m_useServerTimeZone;

            internal Row(DataRow row, bool useServerTimeZone)
            {
                m_row = row;
                this.m_useServerTimeZone = useServerTimeZone;
            }

            public void SetValue(string columnName, object value)
            {
                // The DataRow indexer throws for a column name the table does not have.
                m_row[columnName] = DateTimeConversions.AdjustDateTimeForWriting(value, this.m_useServerTimeZone);
            }

            public void SetValues(object o)
            {
                Dictionary<string, object> keyValuePairs = new Dictionary<string, object>();
                // DBFieldAttributeImpl gathers the object's values into name/value pairs, which
                // are then written one by one so each passes through SetValue.
                DBFieldAttributeImpl.SetInsertUpdateTableValues(keyValuePairs, o);
                SetValues(keyValuePairs);
            }

            public void SetValues(Dictionary<string, object> o)
            {
                foreach (KeyValuePair<string, object> pair in o)
                {
                    SetValue(pair.Key, pair.Value);
                }
            }
        }
    }
}
