using HEAT.Core.BufferedCollections;
using MetaDataDefinition;
using MetaDataDefinition.Revisions;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace DataLayer
{
    public class SchemaTableInfo
    {
        #region Properties
        public string name;

        public ColumnConstraint primaryKeyConstraint
            ;

        public List<ColumnConstraint> uniqueConstraints
            ;

        public List<ForeignKeyConstraint> foreignKeyConstraints
            ;

        public FullTextSearchIndex fullTextIndex
            ;

        //Default value assigned to a column
        public List<ColumnConstraint> defaultValueConstraints
            ;
        /// <summary>
        /// triggers info
        /// </summary>
        public List<SchemaTriggerInfo> triggers { get; private set; }

        public string TypeDescription;

        public Dictionary<string, SchemaColumnInfo> columns { get; private set; }


        /// <summary>
        /// Indexes contains - key = Index Name, value = Index info
        /// </summary>
        public Dictionary<string, SchemaIndexInfo> indexes { get; private set; }
        #endregion

        public SchemaTableInfo() 
        {
            this.columns = new Dictionary<string, SchemaColumnInfo>(StringComparer.OrdinalIgnoreCase);
            this.indexes = new Dictionary<string, SchemaIndexInfo>(StringComparer.OrdinalIgnoreCase);
            this.triggers = new List<SchemaTriggerInfo>();
        }

        #region methods

        public SchemaColumnInfo GetColumn(string columnName)
        {
            SchemaColumnInfo ci = null;
            this.columns.TryGetValue(columnName, out ci);
            return ci;
        }

        /// <summary>
        /// Get index
        /// </summary>
        /// <param name="indexName"></param>
        /// <returns></returns>
        public SchemaIndexInfo GetIndex(string indexName)
        {
            SchemaIndexInfo ci = null;
            this.indexes.TryGetValue(indexName, out ci);
            return ci;
        }
        /// <summary>
        /// Set index
        /// </summary>
        /// <param name="indexDictionary"></param>
        public void SetIndexes(Dictionary<string, SchemaIndexInfo> indexDictionary)
        {
            indexes = new Dictionary<string, SchemaIndexInfo>(indexDictionary, StringComparer.OrdinalIgnoreCase);
        }

        #endregion
    }

    /// <summary>
    /// Utility class for working with SQL schema.
    /// </summary>
    public static class SchemaQuery
    {
        public static Dictionary<string, SchemaTableInfo> GetAllSchemaTableInfo(IConnection connection)
        {
            return GetAllSchemaTableInfo(connection, global::MSSQLServer.Schema.DboSchemaName);
        }

        public static Dictionary<string, SchemaTableInfo> GetAllSchemaTableInfo(IConnection connection, string schema, bool includeConstraints = true)
        {
            return DdlController.GetDdl(connection).GetAllSchemaTableInfo(connection, schema, includeConstraints);
        }

        public static List<string> GetAllSchemaTableNames(IConnection connection, string schema = null)
        {

            return DdlController.GetDdl(connection).GetAllSchemaTableNames(connection, schema);
        }

        /// <summary>
        /// Method gets <see cref="SchemaTableInfo"/> info from connection db.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public static SchemaTableInfo GetTableSchema(IConnection connection, string tableName, string schema = null, bool includeConstraints = true)
        {
            return DdlController.GetDdl(connection).GetTableSchema(connection, tableName, includeConstraints, schema);
        }
        public static SchemaTableInfo GetTableSchema(IConnection connection, ITableMetaData tableMeta)
        {
            var tableInfo = GetTableSchema(connection, tableMeta.TableName);
            if (tableInfo == null)
            {
                if (string.IsNullOrEmpty(tableMeta.CompositeBase))
                    return null;
                tableInfo = GetTableSchema(connection, tableMeta.CompositeBase);
            }
            return tableInfo;
        }

        public static string[] GetColumnNames(IConnection connection, string tableName, string schema = null)
        {
           return DdlController.GetDdl(connection).GetColumnNames(connection, tableName, schema);
        }

        public static FullTextSearchIndex GetTableFullTextIndex(IConnection connection,  string tableName)
        {
            return DdlController.GetDdl(connection).GetTableFullTextIndex(connection, tableName);
        }

        /// <summary>
        /// Gets primary key constraint (if any).
        /// </summary>        
        /// <param name="tableName"></param>
        /// <returns></returns>
        public static ColumnConstraint GetTablePrimaryKeyConstraint(IConnection connection, string tableName, string schema = null)
        {
            return DdlController.GetDdl(connection).GetTablePrimaryKeyConstraint(connection, tableName, schema);
        }

        /// <summary>
        /// Checks if <paramref name="typeName"/> is valid user defined type. <br/>
        /// Returns 'true' if the type exists in the database, 'false' if not.
         /// </summary>
        public static bool IsUserDefinedDataTypeExists(IConnection connection, string typeName, string schema = null)
        {
            return DdlInternal.IsUserDefinedDataTypeExists(connection, typeName, schema);
        }
        /// <summary>
        /// If table exists return true.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="tableName"></param>
        /// <param name="isViewIncluded"></param>
        public static bool TableExists(IConnection connection, string tableName, bool isViewIncluded = false, string schema = null)
        {
            return DdlController.GetDdl(connection).TableExists(connection, tableName, isViewIncluded, schema);
        }

        public static bool TableExists(IConnection connection, string tableOrViewName, string schema)
        {
            return DdlController.GetDdl(connection).TableExists(connection, tableOrViewName, schema);
        }

        public static bool ViewExists(IConnection connection, string viewName, string schema = null)
        {
            return DdlController.GetDdl(connection).ViewExists(connection, viewName, schema);
        }

        public static bool ConstraintExists(IConnection connection, string tableName, string constraintName, string schema = null)
        {
            return DdlController.GetDdl(connection).ConstraintExists(connection, tableName, constraintName, schema);
        }

        public static bool ColumnExists(IConnection connection, string tableName, string columnName, string schema = null)
        {
            return DdlController.GetDdl(connection).ColumnExists(connection, tableName, columnName, schema);
        }

        public static bool IndexExists(IConnection connection, string tableName, string indexName)
        {
            return DdlController.GetDdl(connection).IndexExists(connection, tableName, indexName);
        }

        public static bool ClusteredIndexExists(IConnection connection, string tableName)
        {
            return DdlController.GetDdl(connection).ClusteredIndexExists(connection, tableName);
        }


        public static bool FullTextIndexExists(IConnection connection, string tableName)
        {
            return DdlController.GetDdl(connection).FullTextIndexExists(connection, tableName);
        }

        /// <summary>
        /// Gets all table indexes that could be changed by DX (except of PK and dynamic).
        /// </summary>
        /// <param name="tableMeta"></param>
        /// <returns></returns>
        public static Dictionary<string, SchemaIndexInfo> GetEditableIndexes(ITableMetaData tableMeta, ISessionContext sessionContext, IConnection connection = null)
        {
            return DdlController.GetDdl(connection).GetEditableIndexes(tableMeta, sessionContext, connection);
        }
        /// <summary>
        /// Gets index key size (all key columns size, not including INCLUDE columns).
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="indexName"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public static int GetIndexKeySize(IConnection connection, string indexName, string tableName)
        {
            return DdlController.GetDdl(connection).GetIndexKeySize(connection, indexName, tableName);
        }

        public static Dictionary<string, SchemaIndexInfo> GetTableIndexes(IConnection connection, string tableName, bool includeConstraints = true, string schema=null)
        {
            return DdlController.GetDdl(connection).GetTableIndexes(connection, tableName, includeConstraints, schema);
        }
    }

    /// <summary>
    /// Database operations.
    /// Includes only cached queries.
    /// </summary>
    public static class CachedTableQuery
    {
        private static readonly ServiceManager.Logging.LogAccess _logger = new ServiceManager.Logging.LogAccess();

        /// <summary>
        /// Check if a table exist in the current database.
        /// Returns 'true' if name of the table from metadata exists in the database, 'false' if not.
        /// </summary>
        public static bool TableExists(IConnection connection, string tableName, string schema = null) => GetColumnNames(connection, tableName, schema).Count > 0;

        /// <summary>
        /// Check if a column exist in the table.
        /// Returns 'true' if name of the column from metadata exists in the database, 'false' if not.
        /// </summary>        
        public static bool ColumnExists(IConnection connection, string tableName, string columnName, string schema = null) => GetColumnNames(connection, tableName, schema).Contains(columnName);

        /// <summary>
        /// Get column names that exist in the table from table metadata.
        /// </summary>
        public static HashSet<string> GetColumnNames(IConnection connection, string tableName, string schema = null) => GetColumnNames(connection, null, tableName, schema);

        /// <summary>
        /// Get column names that exist in the table from table metadata.
        /// </summary>
        public static HashSet<string> GetColumnNames(IConnection connection, string applicationId, string tableName, string schema = null)
        {
            if (String.IsNullOrEmpty(applicationId))
            {
                applicationId = connection.ApplicationID;
            }

            if (String.IsNullOrEmpty(applicationId))
            {
                // Don't cache anything if not defined ApplicationID
                return GetColumnNamesInternal( connection, tableName, schema);
            }
            var cacheKey = new HEAT.Cache.HeatCacheKey(HEAT.Cache.HeatCacheItemType.Global,
                applicationId, "DbSchema", String.IsNullOrEmpty(schema) ? tableName : schema + "." + tableName);

            HashSet<string> columns = HEAT.Cache.HeatCacheController.Cache.GetValue<HashSet<string>>(cacheKey);

            if (columns == null)
            {
                columns = GetColumnNamesInternal(connection, tableName, schema);
                HEAT.Cache.HeatCacheController.Cache.Insert(cacheKey, columns, new HEAT.Cache.Configuration.DefaultCacheConfiguration());
            }
            return columns;
        }

        private static HashSet<string> GetColumnNamesInternal(IConnection connection, string tableName, string schema = null)
        {
            return new HashSet<string>(
                          SchemaQuery.GetColumnNames(connection, tableName, schema) ?? new string[0],
                          StringComparer.InvariantCultureIgnoreCase);
        }
    }
}
