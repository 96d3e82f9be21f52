/*
 * Builds DataLayer statements from column-to-value dictionaries and reads whole tables into
 * dictionaries. It also pairs source and target rows by JoinId into PushRecordState objects for a
 * push. Two static dictionaries keep state for the process: column lists cached per table, and
 * entity columns filled by PopulateEntityColumns. FullOuterJoin reads both contexts through
 * GetDataRecords, which uses SelectAll, which uses GetSchemaColumns.
 */
using DataLayer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.Staging
{
    public static class QueryBuilder
    {

        static QueryBuilder()
        {
            TableColumns = new Dictionary<string, string[]>();
            TableEntityNameColumns = new Dictionary<string, string>();
        }

        /// <summary>
        /// Keyed by table name only, so the first connection that looks up a table decides its
        /// cached column list for every later caller.
        /// </summary>
        private static Dictionary<string, string[]> TableColumns { get; set; }
        private static Dictionary<string, string> TableEntityNameColumns { get; set; }

        /// <summary>
        /// Every key in the record becomes a column value, with no filtering against the schema.
        /// </summary>
        public static Insert BuildInsert(string table, IDictionary<string, object> record)
        {
            Insert insert = new Insert(table);
            foreach (var kvp in record)
                insert.SetValue(kvp.Key, kvp.Value);
            return insert;
        }

        public static Update BuildUpdate(string table, IDictionary<string, object> record)
        {
            Update update = new Update(table);

            TableSpecificFunctions.GetEntityColumn(table);

            // The row to change is picked by the table's entity where-clause built from the
            // record. All record values, key columns included, are then set.
            update.AddWhere(TableSpecificFunctions.EntityWhereClause(table, record));

            foreach (var kvp in record)
                update.SetValue(kvp.Key, kvp.Value);

            return update;
        }

        public static Delete BuildDelete(string table, IDictionary<string, object> record)
        {
            var del = new Delete(table);
            TableSpecificFunctions.GetEntityColumn(table);

            del.AddWhere(TableSpecificFunctions.EntityWhereClause(table, record));
            return del;
        }

        /// <summary>
        /// The method is lazy: the query runs only while the result is enumerated, and each row
        /// becomes a new dictionary holding the listed fields. A field name listed twice makes
        /// Dictionary.Add throw.
        /// </summary>
        public static IEnumerable<IDictionary<string, object>> QueryToDictionaries(IEnumerable<string> fields, Query query)
        {

            foreach (var result in query)
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>(result.GetFieldCount());
                foreach (string field in fields)
                    dictionary.Add(field, result.tf[field].GetValue());

                yield return dictionary;
            }
        }

        public static IEnumerable<IDictionary<string, object>> SelectAll(string table, Expression<Func<Record, bool>> where, IConnection connection)
        {
            return QueryToDictionaries(GetSchemaColumns(table, connection), BuildSelectAllQuery(table, where, connection));
        }

        /// <summary>
        /// The query selects every schema column of the table, and a null where selects all rows.
        /// </summary>
        public static Query BuildSelectAllQuery(string table, Expression<Func<Record, bool>> where, IConnection connection)
        {
            Query query = new Query(null);

            query.Connection = connection;
            query.AddTable(table);

            foreach (string column in GetSchemaColumns(table, connection))
                query.AddField(column);

            if (where != null)
                query.AddWhere(where);

            return query;
        }

        /// <summary>
        /// Adds the first primary-key column of each table. A table already added makes Add throw.
        /// </summary>
        public static void PopulateEntityColumns(IConnection connection, IEnumerable<string> tables)
        {
            foreach (string table in tables)
            {
                SchemaTableInfo info = SchemaQuery.GetTableSchema(connection, table);
                string entityColumn = info.primaryKeyConstraint.columns.First();
                TableEntityNameColumns.Add(table, entityColumn);
            }
        }

        public static IEnumerable<string> GetSchemaColumns(string tableName, IConnection connection)
        {
            string[] columns;
            // The lock covers the check and the add, so concurrent callers run one schema query
            // per table. A table with no schema throws rather than being cached.
            lock (TableColumns)
            if (!TableColumns.TryGetValue(tableName, out columns))
            {
                SchemaTableInfo info = SchemaQuery.GetTableSchema(connection, tableName);

                if (info == null)
                    throw new ApplicationException(String.Format("No schema found for table {0}", tableName));

                columns = info.columns.Values.Select(c => c.name).ToArray();

                TableColumns.Add(tableName, columns);
            }

            return columns;
        }

        public static IEnumerable<PushRecordState> FullOuterJoin(ISessionContext sourceContext, ISessionContext targetContext, string table)
        {
            IEnumerable<DataRecord> sourceRecords = GetDataRecords(table, sourceContext);
            IEnumerable<DataRecord> targetRecords = GetDataRecords(table, targetContext);

            return FullOuterJoin(sourceRecords, targetRecords);
        }

        public static IEnumerable<PushRecordState> FullOuterJoin(IEnumerable<DataRecord> sourceRecords, IEnumerable<DataRecord> targetRecords)
        {
            // Source rows come first, each paired with every matching target or with an empty
            // target record, followed by target-only rows. Duplicate JoinIds on both sides yield
            // one state per matching pair.
            IEnumerable<PushRecordState> sourceGroupJoin = LeftOuterJoin(sourceRecords, targetRecords);

            // Target rows are kept only when no source row shares their JoinId, and the missing
            // source side is a DataRecord with a null Record.
            IEnumerable<PushRecordState> targetOnlyRecords =
                targetRecords.GroupJoin(sourceRecords, targetRecord => targetRecord.JoinId, sourceRecord => sourceRecord.JoinId, (targetRecord, s) => new { targetRecord, s })
                     .SelectMany(a => a.s.DefaultIfEmpty(), (a, sourceRecord) => new { a, sourceRecord })
                     .Where(a => a.sourceRecord == null)
                     .Select(a => new PushRecordState() { Source = new DataRecord(a.a.targetRecord.TableName, null), Target = a.a.targetRecord });

            return sourceGroupJoin.Concat(targetOnlyRecords);
        }

        public static IEnumerable<PushRecordState> LeftOuterJoin(IEnumerable<DataRecord> sourceRecords, IEnumerable<DataRecord> targetRecords)
        {
            return
                sourceRecords.GroupJoin(targetRecords, sourceRecord => sourceRecord.JoinId, targetRecord => targetRecord.JoinId, (sourceRecord, s) => new { sourceRecord, s })
                    .SelectMany(a => a.s.DefaultIfEmpty(), (a, targetRecord) => new PushRecordState()
                    {
                        Source = a.sourceRecord,
                        Target = targetRecord == null ? new DataRecord(a.sourceRecord.TableName, null) : targetRecord
                    });
        }

        public static IEnumerable<DataRecord> GetDataRecords(string table, ISessionContext context)
        {

            // The connection is disposed on leaving this block.
            using (Connection connection = new Connection(context))
            {
                SchemaTableInfo schema = SchemaQuery.GetTableSchema(connection, table);
                if (schema == null)
                    return Enumerable.Empty<DataRecord>();

                // ToArray reads all rows while the connection is still open, because SelectAll is
                // lazy. A table without a schema in this context gives no records instead of an
                // error.
                return SelectAll(table, TableSpecificFunctions.SelectAllRelevantWhereClause(table), connection).Select(row => new DataRecord(table, row, context, connection)).ToArray();
            }
        }

        public static IEnumerable<Record> GetRecords(string table, Expression<Func<Record, bool>> where, IConnection connection)
        {
            Query query = new Query(null);
            query.AddTable(table);
            query.AddWhere(where);
            query.Connection = connection;

            // ToArray runs the query at once and returns the loaded records.
            return query.ToArray();
        }

    }
}
