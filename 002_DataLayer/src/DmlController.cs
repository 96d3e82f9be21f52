/*
 * Decides whether a row exists by asking an in-memory row cache held behind IDdl and a database
 * Query, and copies matching database rows into that cache so later in-memory checks see them.
 * IsNewRowExist and IsTableRowExist ask the cache first; when it gives no definite answer they
 * read the table schema, build a Query over the in-database columns with the given filter, count
 * the matches, and load the rows into the cache only while the count stays within DataCachLimit.
 * CacheRowIfExist and CacheDeletedRowIfExist load rows the same way, and CacheRowIfExist falls
 * back to the cache's answer when the database finds nothing. CachedDataReader serves cached rows
 * back as a DataTableReader shaped to the requested field names, using the alias helpers at the
 * end of the class. The integer codes exchanged with IDdl are read and written through
 * RowExistEnum, so its numeric values must match the controller's.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using OperationStatusType = DataLayer.ExecutionMode;
using SaaS.Shared.Expressions.Extensions;

namespace DataLayer
{
    /// <summary>
    /// Only static members; the shared static state is the skip list and the constant row limit.
    /// </summary>
    internal class DmlController
    {
        /// <summary>
        /// Largest number of matching rows that will be copied into the cache. IsNewRowExist,
        /// IsTableRowExist and CacheDeletedRowIfExist stop caching only above it, so exactly 10000
        /// rows are still cached there. CacheRowIfExist tests with &gt;= and stops at 10000 itself.
        /// </summary>
        private const int DataCachLimit = 10000;

        /// <summary>
        /// Table names are matched exactly by SkipDmlException, using case-sensitive string
        /// comparison.
        /// </summary>
        private static IList<string> m_skipTableNameList = new List<string>
        {
            "Bradalin_def_translations",
            "Bradalin_MetaDataRefs"
        };

        /// <summary>
        /// Returns true in two cases: no connection while the caller asked for in-memory
        /// validation, or a connection whose Mode differs from the default ExecutionMode value. A
        /// null connection with inMemoryValidator false, or a connection still in the default mode,
        /// gives false.
        /// </summary>
        internal static bool IsConnectionInMemoryTracker(IConnection connection, bool inMemoryValidator = false)
        {
            if (connection == null && inMemoryValidator)
            {
                return true;
            }

            if (connection != null &&
                connection.Mode != default(OperationStatusType))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Skip the infopath tables as they are not existing tables.
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        internal static bool SkipDmlException(string tableName)
        {
            return m_skipTableNameList.Contains(tableName);
        }

        /// <summary>
        /// Integer codes shared with IDdl. The controller's Is*Exist methods return them as int,
        /// and AddTableRow and AddTableDeletedRow receive them, so the numbers here must match what
        /// the controller uses. Database means that matches were found but were too many to cache.
        /// </summary>
        internal enum RowExistEnum
        {
            Deleted = -1,
            NotExist = 0,
            Cache = 1,
            CacheDatabse = 2,
            Database = 3
        }

        /// <summary>
        /// Checks whether the row described by values (column name to value) exists. It looks first
        /// in the controller's cache, then in the database through each primary key or unique
        /// constraint and then each unique index. Matching database rows are copied into the cache
        /// as CacheDatabse before returning.
        /// </summary>
        internal static RowExistEnum IsNewRowExist(IDdl controller, string tableName,
            IDictionary<string, object> values, IConnection connection)
        {
            // A definite cache answer (Cache, CacheDatabse or Deleted) is returned as is.
            // NotExist, or any other code, falls through to the database lookup.
            switch (controller.IsNewRowExist(tableName, values))
            {
                case (int)RowExistEnum.Cache:
                    return RowExistEnum.Cache;
                case (int)RowExistEnum.CacheDatabse:
                    return RowExistEnum.CacheDatabse;
                case (int)RowExistEnum.Deleted:
                    return RowExistEnum.Deleted;
            }

            // A table the controller has no schema for cannot be queried, so it counts as not
            // existing.
            var tableSchema = controller.GetTableSchema(connection, tableName);
            if (tableSchema == null)
            {
                return RowExistEnum.NotExist;
            }

            // Only columns whose IsInDatabase flag is true are selected, so schema-only columns
            // are never requested from the database.
            var selectionList =
                tableSchema.columns.Where(w => w.Value.IsInDatabase).Select(s => s.Key).ToArray();

            var primaryKeyUniqueContraintList = controller.GetTablePrimaryKeyUniqueConstraint(connection, tableName);
            for (var i = 0; i < primaryKeyUniqueContraintList.Length; i++)
            {
                var uniqueConstraint = primaryKeyUniqueContraintList[i];
                // A constraint that covers any column not stored in the database cannot be
                // queried, so it is skipped.
                if (tableSchema.columns.Any(w =>
                        uniqueConstraint.columns.Contains(w.Key) && !w.Value.IsInDatabase))
                {
                    continue;
                }

                // Declared inside the loop body, so each constraint's query is disposed at the end
                // of its own iteration.
                using var query = new Query
                                  {
                                      Connection = connection,
                                      IsDmlCacheExecution = true
                                  };
                {
                    query.AddTable(tableName);
                    query.AddFields(selectionList);

                    for (var j = 0; j < uniqueConstraint.columns.Count; j++)
                    {
                        // columnName and columnValue are declared inside the loop, so each lambda
                        // captures its own copies. A column missing from values leaves columnValue
                        // null, and the filter then compares against null.
                        string columnName = uniqueConstraint.columns[j];
                        object columnValue;
                        values.TryGetValue(columnName, out columnValue);
                        query.AddWhere(r => r.tf[columnName] == columnValue);
                    }

                    // Queries run only for tables the controller reports as database tables. For
                    // other tables the built query is discarded and the search moves on.
                    if (controller.IsDatabaseTable(tableName))
                    {
                        // Only the first result is cached, and the method returns at once. A
                        // constraint that matches no row lets the loop try the next constraint.
                        foreach (var row in query.GetResults())
                        {
                            controller.AddTableRow(tableName, row, (int)RowExistEnum.CacheDatabse);
                            return RowExistEnum.CacheDatabse;
                        }
                    }
                }
            }

            // Unique indexes are tried only after every constraint has failed to match. Here all
            // matching rows are counted and cached, not just the first.
            var indexList = tableSchema.indexes.Where(w => w.Value.IsUnique);
            foreach (var index in indexList)
            {
                SchemaIndexInfo indexInfo = index.Value;
                using var query = new Query
                {
                    Connection = connection,
                    IsDmlCacheExecution = true
                };

                query.AddTable(tableName);
                query.AddFields(selectionList);

                var matchedList = true;
                for (var i = 0; i < indexInfo.Columns.Count; i++)
                {
                    // A fresh local per iteration keeps each where lambda bound to its own column
                    // name.
                    var column = new
                    {
                        columnName = indexInfo.Columns[i].Name
                    };

                    // One index column that is not stored in the database disqualifies the whole
                    // index. The break leaves matchedList false, and the index is skipped below.
                    matchedList = tableSchema.columns.Any(a => a.Key == column.columnName && a.Value.IsInDatabase);
                    if (!matchedList)
                    {
                        break;
                    }

                    object columnValue;
                    values.TryGetValue(column.columnName, out columnValue);

                    query.AddWhere(r => r.tf[column.columnName] == columnValue);
                }

                if (!matchedList)
                {
                    continue;
                }

                if (controller.IsDatabaseTable(tableName))
                {
                    // Zero matches moves on to the next index. More than DataCachLimit reports
                    // Database without caching anything: 10001 rows gives Database, while 10000
                    // rows are all cached.
                    var count = query.Count();
                    if (count == 0)
                    {
                        continue;
                    }

                    if (count > DataCachLimit)
                    {
                        return RowExistEnum.Database;
                    }

                    foreach (var row in query.GetResults())
                    {
                        controller.AddTableRow(tableName, row, (int)RowExistEnum.CacheDatabse);
                    }

                    return RowExistEnum.CacheDatabse;
                }
            }

            // Reached when the cache gave no answer and no constraint or unique index matched, or
            // when the table is not a database table.
            return RowExistEnum.NotExist;
        }

        /// <summary>
        /// Same cache-then-database check as IsNewRowExist, but driven by a ready-made filter. The
        /// cache is asked with whereDictionary, and the database query is filtered by
        /// whereExpression. There is no IsDatabaseTable test, so the query runs whenever the cache
        /// has no definite answer.
        /// </summary>
        internal static RowExistEnum IsTableRowExist(IDdl controller, string tableName,
            List<ExpressionConversion.ValidatorWhereExpression> whereDictionary,
            List<Expression<Func<Record, bool>>> whereExpression,
            IConnection connection)
        {
            switch (controller.IsRowExist(tableName, whereDictionary))
            {
                case (int)RowExistEnum.Cache:
                    return RowExistEnum.Cache;
                case (int)RowExistEnum.CacheDatabse:
                    return RowExistEnum.CacheDatabse;
                case (int)RowExistEnum.Deleted:
                    return RowExistEnum.Deleted;
            }

            using var query = new Query
            {
                Connection = connection,
                IsDmlCacheExecution = true
            };

            query.AddTable(tableName);

            var tableSchema = controller.GetTableSchema(connection, tableName);
            if (tableSchema == null)
            {
                query.Dispose();
                return RowExistEnum.NotExist;
            }

            string[] selectionList =
                tableSchema.columns.Where(w => w.Value.IsInDatabase).Select(s => s.Key).ToArray();
            query.AddFields(selectionList);

            // With a null whereExpression the query has no filter and counts the whole table.
            if (whereExpression != null)
            {
                whereExpression.ForEach(@where => query.AddWhere(@where));
            }

            // Counting first keeps large result sets out of the cache. Above DataCachLimit the
            // caller gets Database and nothing is loaded.
            var count = query.Count();
            if (count == 0)
            {
                return RowExistEnum.NotExist;
            }

            if (count > DataCachLimit)
            {
                return RowExistEnum.Database;
            }

            // Every returned row is cached as CacheDatabse, so later cache lookups for this filter
            // can answer without the database.
            foreach (var row in query.GetResults())
            {
                controller.AddTableRow(tableName, row, (int)RowExistEnum.CacheDatabse);
            }

            return RowExistEnum.CacheDatabse;
        }

        /// <summary>
        /// Reports 1 when the database query finds any row. Otherwise it returns whatever code the
        /// cache gives for an empty validator list, so the result is not limited to 0 and 1. A
        /// missing schema gives 0 without consulting either source.
        /// </summary>
        public static long GetRecordExist(IConnection connection, string tableName)
        {
            using var query = new Query
            {
                Connection = connection
            };

            query.AddTable(tableName);

            var controller = DdlController.GetDdl(connection);

            var tableSchema = controller.GetTableSchema(connection, tableName);
            if (tableSchema == null)
            {
                query.Dispose();
                return 0L;
            }

            string[] selectionList =
                tableSchema.columns.Where(w => w.Value.IsInDatabase).Select(s => s.Key).ToArray();
            query.AddFields(selectionList);
            query.IsDmlCacheExecution = true;

            var recordExist = 0;
            // Non-database tables skip the query, so their answer comes from the cache alone.
            if (controller.IsDatabaseTable(tableName))
            {
                recordExist = query.Any() ? 1 : 0;
            }

            if (recordExist == 0)
            {
                // The cache is asked with an empty validator list, that is, with no filter
                // conditions.
                recordExist = controller.IsRowExist(tableName, new List<ExpressionConversion.ValidatorWhereExpression>(0));
            }

            return recordExist;
        }

        /// <summary>
        /// When deleting a known row we want to cache it so any in-memory action with trackers will reflect the deletion of the row in-memory.
        /// </summary>
        /// <param name="controller"></param>
        /// <param name="tableName"></param>
        /// <param name="whereExpression"></param>
        /// <param name="connection"></param>
        internal static void CacheDeletedRowIfExist(IDdl controller, string tableName,
            List<Expression<Func<Record, bool>>> whereExpression, IConnection connection)
        {
            // Not a using declaration; the finally block disposes the query, so every early return
            // below still releases it.
            var query = new Query
            {
                Connection = connection,
                IsDmlCacheExecution = true
            };

            try
            {
                query.AddTable(tableName);

                SchemaTableInfo tableSchema = controller.GetTableSchema(connection, tableName);
                if (tableSchema == null)
                {
                    return;
                }

                string[] selectionList =
                    tableSchema.columns.Where(w => w.Value.IsInDatabase).Select(s => s.Key).ToArray();
                query.AddFields(selectionList);

                if (whereExpression != null)
                {
                    whereExpression.ForEach(where => query.AddWhere(@where));
                }

                // Nothing is cached when no row matches or when more than DataCachLimit rows
                // match.
                var count = query.Count();
                if (count == 0 || count > DataCachLimit)
                {
                    return;
                }

                foreach (var row in query.GetResults())
                {
                    // Rows go to the controller through AddTableDeletedRow, tagged CacheDatabse,
                    // rather than through AddTableRow.
                    controller.AddTableDeletedRow(tableName, row, (int)RowExistEnum.CacheDatabse);
                }
            }
            finally
            {
                query?.Dispose();
            }
        }

        /// <summary>
        /// Loads rows matching a filter from the database into the cache and reports where the row
        /// was found. The filter is trackerWhereExpression when it has entries, otherwise it is
        /// built from vwList. When nothing can be queried or nothing matches, the cache's own
        /// answer for vwList is returned instead.
        /// </summary>
        internal static RowExistEnum CacheRowIfExist(IDdl controller, string tableName,
            List<ExpressionConversion.ValidatorWhereExpression> vwList,
            List<Expression<Func<Record, bool>>> trackerWhereExpression, IConnection connection)
        {
            var query = new Query
            {
                Connection = connection
            };

            try
            {
                query.AddTable(tableName);

                var tableSchema = controller.GetTableSchema(connection, tableName);
                if (tableSchema == null)
                {
                    query.Dispose();
                    return RowExistEnum.NotExist;
                }

                // Only columns present in both the current and the original schema are selected.
                // With no original schema the selection is empty, and the database count is
                // skipped below.
                var originalTableSchema = controller.GetOriginalTableSchema(connection, tableName);
                string[] selectionList = originalTableSchema == null ? new string[0] :
                    tableSchema.columns.Keys.Where(r => originalTableSchema.columns.ContainsKey(r)).ToArray();
                query.AddFields(selectionList);

                if (trackerWhereExpression != null && trackerWhereExpression.Any())
                {
                    trackerWhereExpression.ForEach(w => query.AddWhere(w));
                }
                else
                {
                    // tmp3 accumulates the combined filter, and whereExpr holds the single
                    // condition being joined to it.
                    Expression < Func <Record, bool>> tmp3 = null, whereExpr = null;
                    // Each entry's ConjunctionOperator decides how the next entry is joined, not
                    // the entry itself. For [x Equal 1 with "Or", y Equal 2 with null] the result
                    // is x == 1 Or y == 2. And, AndAlso, Lambda and null all mean And; any other
                    // value drops the following condition, leaving tmp3 unchanged.
                    string lastConjunctionOp = "";
                    for (var i = 0; i < vwList.Count; i++)
                    {
                        // leftPart and rightPart are declared inside the loop, so each lambda
                        // captures the values of its own entry.
                        string leftPart = vwList[i].LeftPart, comparisonOp = vwList[i].ComparisonOperator;
                        object rightPart = vwList[i].RightPart;
                        // Operator names are matched case-sensitively. An entry with any other
                        // operator adds no condition and leaves lastConjunctionOp as it was, so
                        // the entry after it is joined by the earlier conjunction.
                        switch (comparisonOp)
                        {
                            case "Equal":
                                if (i == 0)
                                {
                                    tmp3 = r => r.tf[leftPart] == rightPart;
                                    lastConjunctionOp = vwList[i].ConjunctionOperator;
                                }
                                else
                                {
                                    switch (lastConjunctionOp)
                                    {
                                        case "And":
                                        case "AndAlso":
                                        case "Lambda":
                                        case null:
                                            whereExpr = r => r.tf[leftPart] == rightPart;
                                            tmp3 = tmp3.And(whereExpr);
                                            break;
                                        case "Or":
                                        case "OrElse":
                                            whereExpr = r => r.tf[leftPart] == rightPart;
                                            tmp3 = tmp3.Or(whereExpr);
                                            break;
                                    }

                                    lastConjunctionOp = vwList[i].ConjunctionOperator;
                                }

                                break;
                            case "in":
                                if (i == 0)
                                {
                                    tmp3 = r => SQLFunctions.In(r.tf[leftPart], (HashSet<string>)rightPart);
                                    lastConjunctionOp = vwList[i].ConjunctionOperator;
                                }
                                else
                                {
                                    // Cast before the lambda is built, so a right part that is not
                                    // a HashSet<string> throws InvalidCastException here. For the
                                    // first entry the cast sits inside the expression itself.
                                    HashSet<string> rightPartList = (HashSet<string>)rightPart;
                                    switch (lastConjunctionOp)
                                    {
                                        case "And":
                                        case "AndAlso":
                                        case "Lambda":
                                        case null:
                                            whereExpr = r => SQLFunctions.In(r.tf[leftPart], rightPartList);
                                            tmp3 = tmp3.And(whereExpr);
                                            break;
                                        case "Or":
                                        case "OrElse":
                                            whereExpr = r => SQLFunctions.In(r.tf[leftPart], rightPartList);
                                            tmp3 = tmp3.Or(whereExpr);
                                            break;
                                    }

                                    lastConjunctionOp = vwList[i].ConjunctionOperator;
                                }

                                break;
                            case "NotEqual":
                                if (i == 0)
                                {
                                    tmp3 = r => r.tf[leftPart] != rightPart;
                                    lastConjunctionOp = vwList[i].ConjunctionOperator;
                                }
                                else
                                {
                                    switch (lastConjunctionOp)
                                    {
                                        case "And":
                                        case "AndAlso":
                                        case "Lambda":
                                        case null:
                                            whereExpr = r => r.tf[leftPart] != rightPart;
                                            tmp3 = tmp3.And(whereExpr);
                                            break;
                                        case "Or":
                                        case "OrElse":
                                            whereExpr = r => r.tf[leftPart] != rightPart;
                                            tmp3 = tmp3.Or(whereExpr);
                                            break;
                                    }

                                    lastConjunctionOp = vwList[i].ConjunctionOperator;
                                }

                                break;
                            case "notin":
                                if (i == 0)
                                {
                                    tmp3 = r => SQLFunctions.NotIn(r.tf[leftPart], (HashSet<string>)rightPart);
                                    lastConjunctionOp = vwList[i].ConjunctionOperator;
                                }
                                else
                                {
                                    HashSet<string> rightPartList = (HashSet<string>)rightPart;
                                    switch (lastConjunctionOp)
                                    {
                                        case "And":
                                        case "AndAlso":
                                        case "Lambda":
                                        case null:
                                            whereExpr = r => SQLFunctions.NotIn(r.tf[leftPart], rightPartList);
                                            tmp3 = tmp3.And(whereExpr);
                                            break;
                                        case "Or":
                                        case "OrElse":
                                            whereExpr = r => SQLFunctions.NotIn(r.tf[leftPart], rightPartList);
                                            tmp3 = tmp3.Or(whereExpr);
                                            break;
                                    }

                                    lastConjunctionOp = vwList[i].ConjunctionOperator;
                                }

                                break;
                            case "like":
                                if (i == 0)
                                {
                                    // like expects a string pattern in rightPart; in both branches
                                    // the cast sits inside the expression.
                                    tmp3 = r => SQLFunctions.Like(r.tf[leftPart], (string)rightPart);
                                    lastConjunctionOp = vwList[i].ConjunctionOperator;
                                }
                                else
                                {
                                    switch (lastConjunctionOp)
                                    {
                                        case "And":
                                        case "AndAlso":
                                        case "Lambda":
                                        case null:
                                            whereExpr = r => SQLFunctions.Like(r.tf[leftPart], (string)rightPart);
                                            tmp3 = tmp3.And(whereExpr);
                                            break;
                                        case "Or":
                                        case "OrElse":
                                            whereExpr = r => SQLFunctions.Like(r.tf[leftPart], (string)rightPart);
                                            tmp3 = tmp3.Or(whereExpr);
                                            break;
                                    }

                                    lastConjunctionOp = vwList[i].ConjunctionOperator;
                                }

                                break;
                        }
                    }

                    // An empty vwList, or one with no recognised operator, leaves tmp3 null and
                    // the query unfiltered.
                    if (tmp3 != null)
                    {
                        query.AddWhere(tmp3);
                    }
                }

                try
                {
                    query.IsDmlCacheExecution = true;
                    // An empty selection list skips the database and is treated as zero matches.
                    var count = selectionList.Length != 0 ? query.Count() : 0;
                    if (count == 0)
                    {
                        // With no database match the method defers to the cache, and its int code
                        // is cast to RowExistEnum unchanged.
                        return (RowExistEnum)controller.IsRowExist(tableName, vwList);
                    }

                    // Unlike the other methods this uses >=, so exactly DataCachLimit rows already
                    // reports Database: 10000 matches loads nothing.
                    if (count >= DataCachLimit)
                    {
                        return RowExistEnum.Database;
                    }

                    foreach (var row in query.GetResults())
                    {
                        // A row is added when the cache finds nothing for the vwList filter or
                        // does not hold this particular row. Rows the cache already knows under
                        // both checks are not added again.
                        if (controller.IsRowExist(tableName, vwList) == (int)RowExistEnum.NotExist ||
                            controller.IsNewRowExist(tableName, row) == (int)RowExistEnum.NotExist)
                        {
                            controller.AddTableRow(tableName, row, (int)RowExistEnum.CacheDatabse);
                        }
                    }

                    return RowExistEnum.CacheDatabse;
                }
                catch (SaaSDbException)
                {
                    // A SaaSDbException from the database falls back to the cache's answer instead
                    // of propagating; the finally block still disposes the query.
                    return (RowExistEnum)controller.IsRowExist(tableName, vwList);
                }
            }
            finally
            {
                query?.Dispose();
            }
        }

        /// <summary>
        /// Builds an in-memory DataTable from the rows the cache returns for whereDictionary and
        /// hands it back as a DataTableReader, with numberOfRows set to the number of cached rows.
        /// Columns are limited to schema columns that appear in queryFieldNames and are typed from
        /// their SQL type. They are then prefixed with the field alias and ordered like
        /// queryFieldNames.
        /// </summary>
        internal static DataTableReader CachedDataReader(IDdl controller, string tableName,
            IList<string> queryFieldNames, List<ExpressionConversion.ValidatorWhereExpression> whereDictionary,
            IConnection connection, out int numberOfRows)
        {
            var dt = new DataTable(tableName);

            // NOTE: even though the Trackers used to pass in the select anonymous fields, for the first time we'll pull back the primary keys so any changes to the 
            // table are cached
            IList<MSSQLServer.Row> rows = controller.GetRows(tableName, whereDictionary);

            Dictionary<string, SchemaColumnInfo> columns = controller.GetTableSchema(connection, tableName).columns;

            numberOfRows = rows.Count;

            var fieldAlias = GetWhereExpressionsFieldAliasList(queryFieldNames);

            // A schema column is kept when alias plus column name equals a requested field,
            // ignoring case. With fields ["T.Id", "T.Name"] the alias is "T.", and column "id"
            // matches "t.id".
            var dataColumns = columns.Where(column =>
                                queryFieldNames.Select(s => s.ToLower()).Contains((fieldAlias + column.Key).ToLower()))
                         .Select(r =>
                         {
                             SchemaColumnInfo schemaColumn = r.Value;
                             DataColumn dataColumn;
                             // Maps SQL Server type names to CLR types. Any unlisted type gets the
                             // DataColumn default type, string.
                             switch (schemaColumn.sqlType)
                             {
                                 case "uniqueidentifier":
                                     dataColumn = new DataColumn(r.Key, typeof(Guid));
                                     break;
                                 case "char":
                                 case "text":
                                 case "varchar":
                                 case "nchar":
                                 case "ntext":
                                 case "nvarchar":
                                     dataColumn = new DataColumn(r.Key, typeof(string));
                                     break;
                                 case "image":
                                 case "binary":
                                 case "varbinary":
                                 case "timestamp":
                                     dataColumn = new DataColumn(r.Key, typeof(byte[]));
                                     break;
                                 case "bit":
                                     dataColumn = new DataColumn(r.Key, typeof(bool));
                                     break;
                                 case "tinyint":
                                     dataColumn = new DataColumn(r.Key, typeof(byte));
                                     break;
                                 case "smallint":
                                     dataColumn = new DataColumn(r.Key, typeof(short));
                                     break;
                                 case "int":
                                     dataColumn = new DataColumn(r.Key, typeof(int));
                                     break;
                                 case "bigint":
                                     dataColumn = new DataColumn(r.Key, typeof(long));
                                     break;
                                 case "decimal":
                                 case "numeric":
                                 case "money":
                                     dataColumn = new DataColumn(r.Key, typeof(decimal));
                                     break;
                                 case "real":
                                     dataColumn = new DataColumn(r.Key, typeof(float));
                                     break;
                                 case "float":
                                     dataColumn = new DataColumn(r.Key, typeof(double));
                                     break;
                                 case "time":
                                     dataColumn = new DataColumn(r.Key, typeof(TimeSpan));
                                     break;
                                 case "datetime":
                                 case "datetime2":
                                     dataColumn = new DataColumn(r.Key, typeof(DateTime));
                                     break;
                                 default:
                                     dataColumn = new DataColumn(r.Key);
                                     break;
                             }

                             // AllowDBNull follows the schema's nullable flag.
                             dataColumn.AllowDBNull = schemaColumn.nullable;
                             return dataColumn;
                         }).ToArray();

            dt.Columns.AddRange(dataColumns);

            // Renaming and reordering happen only when there are rows. With zero rows the reader
            // exposes the bare column names in schema order.
            if (numberOfRows > 0)
            {
                for (var i = 0; i < rows.Count; i++)
                {
                    DataRow dataRow = dt.NewRow();
                    Dictionary<string, object> rowData = rows[i].Data;
                    for (var j = 0; j < dt.Columns.Count; j++)
                    {
                        object value;
                        DataColumn dataColumn = dt.Columns[j];

                        // NOTE: if the data found in the cache does not have the specified column, we add a null as the value to the row which can then
                        // be used by the query engine. Example is when the default_coverage is merged with the metadata columns.
                        rowData.TryGetValue(dataColumn.ColumnName, out value);
                        // Missing or null values become DBNull, the value DataTable uses for empty
                        // cells.
                        dataRow[dataColumn] = value ?? DBNull.Value;
                    }

                    dt.Rows.Add(dataRow);
                }

                // Columns are renamed to alias-prefixed names only after filling, because rowData
                // is keyed by bare column names.
                for (var k = 0; k < dt.Columns.Count; k++)
                {
                    DataColumn dataColumn = dt.Columns[k];
                    dataColumn.ColumnName = fieldAlias + dataColumn.ColumnName;
                }

                // SetOrdinal(l) moves each requested column to the position of its field in
                // queryFieldNames. Fields with no matching column are passed over.
                for (var l = 0; l < queryFieldNames.Count; l++)
                {
                    if (dt.Columns.Contains(queryFieldNames[l]))
                    {
                        dt.Columns[queryFieldNames[l]].SetOrdinal(l);
                    }
                }
            }

            return dt.CreateDataReader();
        }

        /// <summary>
        /// Collects the distinct table prefixes (the text before the first dot) of the validators'
        /// left parts, in first-seen order. ["A.x", "B.y", "A.z", "w"] gives ["A", "B"]. Names
        /// without a dot, or starting with one, are ignored, duplicates are compared
        /// case-sensitively, and a null list gives an empty list.
        /// </summary>
        public static IList<string> GetWhereExpressionsAliasList(List<ExpressionConversion.ValidatorWhereExpression> vwList)
        {
            var whereDictionary = new List<string>();
            if (vwList == null)
                return whereDictionary;

            for (var i = 0; i < vwList.Count(); i++)
            {
                var vw = vwList[i];
                var index = vw.LeftPart.IndexOf('.');
                if (index <= 0) continue;
                var tablePart = vw.LeftPart.Substring(0, index);
                if (whereDictionary.Contains(tablePart)) continue;
                whereDictionary.Add(tablePart);
            }

            return whereDictionary;
        }

        /// <summary>
        /// Return an alias where convention used is Table name dot Column name.  If no table name, we return an empty string.
        /// </summary>
        /// <param name="fieldNames"></param>
        /// <returns></returns>
        public static string GetWhereExpressionsFieldAliasList(IList<string> fieldNames)
        {
            // Only the first field with a dot after position 0 decides the alias, and the dot is
            // kept: ["id", "T.name", "U.x"] gives "T.". A null list is handled like a list without
            // dotted fields.
            if (fieldNames == null)
                return "";

            for (var i = 0; i < fieldNames.Count(); i++)
            {
                var fieldNmae = fieldNames[i];
                var index = fieldNmae.IndexOf('.');
                if (index <= 0) continue;
                var tablePart = fieldNmae.Substring(0, index + 1);
                return tablePart;
            }

            return "";
        }
    }
}
