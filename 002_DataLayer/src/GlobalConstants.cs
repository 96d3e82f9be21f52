/*
 * Reads global constants from the Frs_def_global_constants table, either directly or through a
 * cache keyed by application ID and constant name. The name-based lookups open their own
 * Connection when none is supplied and all go through GetCachedGlobalConstantByNameInternal, which
 * reads from SQL only on a cache miss and stores the result, including an empty placeholder for a
 * missing constant. When ChangeLogger reports pending schema extensions, the queries run with
 * DdlController change tracking and the in-memory validator so those records are visible. Whether
 * the optional IsSystem column exists is checked once per application and cached, and the field
 * list and the mapping both depend on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HEAT.Cache;
using System.Collections.Concurrent;
using HEAT.Cache.Configuration;
using System.Runtime.CompilerServices;
using DataLayer.Exceptions;
using ServiceManager.Logging;

namespace DataLayer
{
   public class GlobalConstants
    {
        /// <summary>
        /// Every global constant cache insert uses this configuration, so an entry expires five
        /// minutes after it is inserted.
        /// </summary>
        private static readonly ICacheConfiguration _cacheConfig = new DefaultCacheConfiguration() {Expiration=TimeSpan.FromMinutes(5) };

        private readonly static ConcurrentDictionary<string, object> _tenantSyncObject = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// log access
        /// </summary>
        static readonly ISMLogger _logger = new LogAccess();

        /// <summary>
        /// Static GlobalConstant function.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static GlobalConstant getGlobalConstantByName(string name, ISessionContext context, bool throwOnError = true)
        {

            GlobalConstant globalConstant = null;
            // The connection is opened here and disposed as soon as the lookup returns, so the
            // caller never manages it.
            using (var connection = new Connection(context))
            {
                globalConstant = GetCachedGlobalConstantByNameInternal(name, context, connection, null, throwOnError);
            }

            return globalConstant;
        }

        /// <summary>
        /// Static GlobalConstant function.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static GlobalConstant getGlobalConstantByName(string name, ISessionContext context, IConnection connection, bool throwOnError = true)
        {
            // A null connection is allowed; a temporary one is opened and disposed around the
            // cached lookup.
            if(connection == null)
            {
                using(var conn = new Connection(context))
                {
                    return GetCachedGlobalConstantByNameInternal(name, context, conn, null, throwOnError);
                }
            }
            else
            {
                return GetCachedGlobalConstantByNameInternal(name, context, connection, null, throwOnError);
            }
        }

        /// <summary>
        /// Get a Global constant value by name from the database
        /// </summary>
        /// <param name="name"></param>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static GlobalConstant getGlobalConstantByName(string name, IConnection connection)
        {
            // This overload skips the cache and the schema-extension tracking, and it matches the
            // name exactly as given, without the trimming that GetGlobalConstantFromSQL applies.
            string constName = name;
            using (var q = new Query { Connection = connection })
            {
                q.AddTable(new QuerySyntax.Table("Frs_def_global_constants", "t"));
                q.AddFields("t.Name", "t.Type", "t.RecId", "t.Value", "t.LastModDateTime");
                q.AddWhere(r => r.tf["t.Name"] == constName);

                // Only the first matching row is turned into a GlobalConstant; with no rows the
                // method returns null.
                foreach (Record r in q)
                {
                    return new GlobalConstant
                    {
                        Name = (string)r.tf["t.Name"],
                        Value = (string)r.tf["t.Value"],
                        RecId = (string)r.tf["t.RecId"],
                        Type = (string)r.tf["t.Type"],
                        LastModDateTime = (DateTime)r.tf["t.LastModDateTime"]
                    };
                }

                return null;
            }
        }

        /// <summary>
        /// Get a Global constant value by name from the cache
        /// If not found in the cache or has expired, it will go to the database, get the value
        /// and cache it with the provided absolute expiration
        /// This method can be useful when you want to refresh the cache more frequently than the default
        /// </summary>
        /// <param name="name"></param>
        /// <param name="connection"></param>
        /// <param name="absoluteExpiration"></param>
        /// <returns></returns>
        public static GlobalConstant GetCachedGlobalConstantWithExpiry(string name, ISessionContext context, IConnection connection, DateTime absoluteExpiration, bool throwOnError = true)
        {
            GlobalConstant globalConstant = null;
            // Same connection handling as the overloads above; absoluteExpiration is handed on to
            // the internal lookup.
            if (connection == null)
            {
                using (var conn = new Connection(context))
                {
                    globalConstant = GetCachedGlobalConstantByNameInternal(name, context, conn, absoluteExpiration, throwOnError);
                }
            }
            else
            {
                globalConstant = GetCachedGlobalConstantByNameInternal(name, context, connection, absoluteExpiration, throwOnError);
            }

            return globalConstant;
        }

        /// <summary>
        /// Get all Global constants.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static IList<GlobalConstant> getAllGlobalConstants(ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                // ToList copies the results into a list before the connection opened here is
                // disposed.
                return getAllGlobalConstants(connection, context).ToList();
            }
        }

        public static IEnumerable<GlobalConstant> getAllGlobalConstants(IConnection connection, ISessionContext context)
        {
            bool hasSchemaExtensions = false;
            // hasSchemaExtensions decides both whether tracking starts and whether the query uses
            // the in-memory validator.
            var sqlSchemaObject = ChangeLogger.GetPatchSqlSchemaObjectState(context, out hasSchemaExtensions);

            //To get In Memory Records, ensure that the changes are tracked.
            bool flag = false;
            if (hasSchemaExtensions)
            {
                // flag records what BeginTracking returned; tracking is ended after a successful
                // query only when this was false.
                flag = DdlController.BeginTracking(connection, sqlSchemaObject, true);
            }

            IEnumerable<GlobalConstant> globalConstants = null;
            // The column check runs before the query is built, so the added field and the IsSystem
            // mapping always agree.
            bool columnExists = CheckColumnExists("IsSystem", context);

            try
            {
                //In Memory Records example
                using (var q = new Query { Connection = connection })
                {              
                    q.InMemoryValidator = hasSchemaExtensions;
                    q.AddTable(new QuerySyntax.Table("Frs_def_global_constants", "t"));
                    q.AddFields("t.Name", "t.Type", "t.Description", "t.RecId", "t.Value", "t.LastModDateTime", "t.CreatedBy", "t.CreatedDateTime", "t.LastModBy");
                    if(columnExists)
                    {
                        q.AddField("t.IsSystem");
                    }

                    // When the IsSystem column is absent, every constant is reported with IsSystem
                    // set to false.
                    globalConstants = q.Select(r =>
                        new GlobalConstant()
                        {
                            Name = (string)r.tf["t.Name"],
                            Value = (string)r.tf["t.Value"],
                            RecId = (string)r.tf["t.RecId"],
                            Type = (string)r.tf["t.Type"],
                            Description = (string)r.tf["t.Description"],
                            LastModDateTime = (DateTime)r.tf["t.LastModDateTime"],
                            LastModifiedBy = (string)r.tf["t.LastModBy"],
                            CreatedDateTime = (DateTime)r.tf["t.CreatedDateTime"],
                            CreatedBy = (string)r.tf["t.CreatedBy"],
                            IsSystem = (columnExists) ? (bool)r.tf["t.IsSystem"] : false,
                        }
                    );
                }
            }
            catch
            {
                // On any failure, tracking is ended with false before the exception is rethrown
                // unchanged.
                if (hasSchemaExtensions)
                {
                    sqlSchemaObject = DdlController.EndTracking(connection, false);
                }
                throw;
            }
        
            if (hasSchemaExtensions && !flag)
            {
                sqlSchemaObject = DdlController.EndTracking(connection, true);
            }

            return globalConstants;
        }

        private static bool CheckColumnExists(string columnName, ISessionContext context)
        {
            // The key is built from the application ID and the column name, so each application
            // checks the schema separately.
            var key = new HeatCacheKey(HeatCacheItemType.BcmTableColumnNames, context.ApplicationID(), columnName).ToString();

            if(!HeatCacheController.Cache.TryGetValue<string>(key, out var columnExists))
            {
                bool isColumnExists;

                using(var connection = new Connection(context))
                {
                    isColumnExists = SchemaQuery.ColumnExists(connection, "Frs_def_global_constants", columnName, null);
                }

                // The result is stored as the string from bool.ToString ("True" or "False") with a
                // TimeSpan.MaxValue expiration.
                HeatCacheController.Cache.Insert<String>(key, isColumnExists.ToString(), new HeatCacheExpirationSetting(){ Expiration = TimeSpan.MaxValue });

                return isColumnExists;
            }

            // A cached value that does not parse as a bool yields false.
            bool.TryParse(columnExists, out var isCached);
            return isCached;
        }


        private static GlobalConstant GetCachedGlobalConstantByNameInternal(string name, ISessionContext context, IConnection connection, DateTime? absoluteExpiry, bool throwOnError = true)
        {
            // The key uses the name untrimmed while the SQL lookup trims it, so "Name" and " Name"
            // occupy separate cache entries for the same row.
            var cacheKey = new HeatCacheKey(HeatCacheItemType.GlobalConstant, context.ApplicationID(), name).ToString();
            GlobalConstant globalConstant = HeatCacheController.Cache.GetValue<GlobalConstant>(cacheKey);
            if (globalConstant == null) //Check whether the cache is Emptied by the cache function.
            {
                // A miss is cached as an empty GlobalConstant, so repeated lookups of a missing
                // name do not reach the database until the entry expires.
                globalConstant = GetGlobalConstantFromSQL(name, context, connection, throwOnError) ?? new GlobalConstant();
                HeatCacheController.Cache.Insert<GlobalConstant>(cacheKey, globalConstant, _cacheConfig);
            }

            // The empty placeholder has no RecId, which is how it is turned back into null for
            // callers.
            return string.IsNullOrEmpty(globalConstant.RecId) ? null : globalConstant;
        }

        private static GlobalConstant GetGlobalConstantFromSQL(string name, ISessionContext context, IConnection connection, bool throwOnError)
        {
            string constName = name;
            // Leading and trailing spaces are removed before the name is compared in the WHERE
            // clause.
            constName = constName.Trim();

            bool hasSchemaExtensions = false;
            var sqlSchemaObject = ChangeLogger.GetPatchSqlSchemaObjectState(context, out hasSchemaExtensions);

            //To get In Memory Records, ensure that the changes are tracked.
            bool flag = false;
            if (hasSchemaExtensions)
            {
                // Tracking makes records from pending schema changes visible to the query below.
                flag = DdlController.BeginTracking(connection, sqlSchemaObject, true);
            }

            bool columnExists = CheckColumnExists("IsSystem", context);

            try
            {
                //In Memory Records example
                using (var q = new Query { Connection = connection })
                {
                    q.InMemoryValidator = hasSchemaExtensions;
                    q.AddTable(new QuerySyntax.Table("Frs_def_global_constants", "t"));
                    q.AddFields("t.Name", "t.Type", "t.Description", "t.RecId", "t.Value", "t.LastModDateTime", "t.CreatedBy", "t.CreatedDateTime", "t.LastModBy");
                    if (columnExists)
                    {
                        q.AddField("t.IsSystem");

                    }
                    q.AddWhere(r => r.tf["t.Name"] == constName);

                    GlobalConstant globalConstant = null;
                    foreach (Record r in q)
                    {
                        globalConstant = new GlobalConstant
                        {
                            Name = (string)r.tf["t.Name"],
                            Value = (string)r.tf["t.Value"],
                            RecId = (string)r.tf["t.RecId"],
                            Type = (string)r.tf["t.Type"],
                            Description = (string)r.tf["t.Description"],
                            LastModDateTime = (DateTime)r.tf["t.LastModDateTime"],
                            LastModifiedBy = (string)r.tf["t.LastModBy"],
                            CreatedDateTime = (DateTime)r.tf["t.CreatedDateTime"],
                            CreatedBy = (string)r.tf["t.CreatedBy"],
                            IsSystem = (columnExists) ? (bool)r.tf["t.IsSystem"] : false,
                        };
                        // Only the first matching row is used, even if several rows share the
                        // name.
                        break;
                    }

                    // Tracking is ended here, inside the using block, before either return path
                    // leaves the method.
                    if (hasSchemaExtensions && !flag)
                    {
                        DdlController.EndTracking(connection, false);
                    }

                    if (globalConstant != null) { return globalConstant; }
                    else
                    {
                        if (throwOnError)
                        {
                            // The message uses the name as passed in, before trimming.
                            var exception = new ResourceNotFoundException(S._E("Global constant '{0}' was not found. Please contact your system administrator. Stack trace available in RawLog field.", name));
                            // The error is logged before the throw; the catch below catches this
                            // exception, and because it is a ResourceNotFoundException it is not
                            // rethrown, so the caller receives null.
                            _logger.LogError("DAT-LYR-000700", SubSystemID.Unclassified, LoggingContext.FromHttpContext(context.GetHttpContext()), exception.Message, null);
                            throw exception;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Tracking is ended on any exception, including the not-found exception thrown
                // above.
                if (hasSchemaExtensions)
                {
                    sqlSchemaObject = DdlController.EndTracking(connection, false);
                }
                // Only exceptions other than not-found are rethrown, and only when throwOnError is
                // true; otherwise the method falls through and returns null.
                if (throwOnError && !(ex is ResourceNotFoundException))
                    throw;
            }

            // Reached when no row matched or when an error was swallowed; the caching caller then
            // stores an empty placeholder.
            return null;
        }
    }
}
