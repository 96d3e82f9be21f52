/*
 * Checks a tenant database's stored schema revision and metadata type definitions against what
 * this build expects, and rewrites stored change-log entries into a newer definition layout.
 * CheckDatabaseVersion gets its data from RetrieveDbRevision, which calls GetDBRevision and
 * CheckMetaTypesTable on a fresh connection. The result is cached for five minutes per application
 * id, then validated through MetaCompatibilityController, and an exception is thrown when the
 * revision or the type definitions do not match. WriteMetaTypesTable rebuilds Frs_def_metatypes
 * from the same compact JSON serialization of each writable metadata type that CheckMetaTypesTable
 * later compares against. RevisedChangeLog reads Frs_ops_change_log rows per object type, rewrites
 * Workflow and Rule definitions, recomputes each diff, and writes back only the rows whose diff
 * changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Xml.Linq;
using SaaS.StandardizedMetadata;
using SaaS.ComponentConfigDefinition;
using DataLayer.Logging;
using MetaDataVisitor;
using ThirdParty;
using SaaS.ActiveDirectoryDefinition;
using System.Reflection;
using SaaS.Error;
using HEAT.Cache;
using System.Configuration;
using SaaS.Shared.Extensions;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using S = SaaS.Shared.SMString;

namespace DataLayer
{
    /// <summary>
    /// All members are static, so the cached settings, type lists and lookup dictionaries are
    /// shared by every caller in the process.
    /// </summary>
    public class MetaDBMaintain
    {
        /// <summary>
        /// Version-check results inserted by CheckDatabaseVersion use this expiration, so a
        /// database upgrade is seen once the entry expires or ResetCache deletes it.
        /// </summary>
        private static readonly HEAT.Cache.Configuration.ICacheConfiguration _cacheConfig = new HEAT.Cache.Configuration.DefaultCacheConfiguration()
        {
            Expiration = TimeSpan.FromMinutes(5)
        };
        private static readonly ServiceManager.Logging.LogAccess _logger = new ServiceManager.Logging.LogAccess();

        /// <summary>
        /// Kept as a string and parsed by ExpectedDBRevision, so it must stay a valid integer
        /// literal or every version check throws.
        /// </summary>
        public const string DBREVISION = "723";
        /// <summary>
        /// Forward and reverse views of one mapping, both filled once in the static constructor and
        /// never changed afterwards.
        /// </summary>
        private static readonly ReadOnlyDictionary<Type, string> TypeTableDictionary;
        private static readonly ReadOnlyDictionary<string, Type> TableTypeDictionary;
        static MetaDBMaintain()
        {
            // Adding an entry here updates both lookups, but table names must stay unique: a
            // duplicate value makes ToDictionary throw inside the static constructor, which leaves
            // the whole class unusable.
            var dictionary = new Dictionary<Type, string>
            {
                {typeof(BusinessRuleDef), "Frs_def_businessrules"},
                {typeof(RolePolicyMetaData), "Frs_def_role_policy"},
                {typeof(SearchMetaData), "Frs_def_searches"}

            };

            TypeTableDictionary = new ReadOnlyDictionary<Type, string>(dictionary);
            // The reverse lookup is given OrdinalIgnoreCase, so a table name such as
            // "frs_def_searches" still resolves to SearchMetaData.
            TableTypeDictionary = new ReadOnlyDictionary<string, Type>(
                dictionary.ToDictionary(kv => kv.Value, kv => kv.Key),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null means the app setting has not been read yet; after the first read the parsed value
        /// is reused for the life of the process.
        /// </summary>
        private static int? _internalServicesCacheExpirationInMinutes = null;

        private static IEnumerable<Type> _metadataTypes = null;
        /// <summary>
        /// Filled on first access from the keys of Meta.Writable.GetTypeTables(); because Select is
        /// deferred, each enumeration walks that key collection again.
        /// </summary>
        private static IEnumerable<Type> MetadataTypes => _metadataTypes ?? (_metadataTypes = Meta.Writable.GetTypeTables().Select(t => t.Key));

        /// <summary>
        /// Reads the InternalServicesCacheExpirationInMinutes app setting once; a missing setting
        /// and an unparsable one both end up as 0.
        /// </summary>
        private static int InternalServicesCacheExpirationInMinutes
        {
            get
            {
                if (!_internalServicesCacheExpirationInMinutes.HasValue)
                {
                    int temp = 0;
                    string expStr = ConfigurationManager.AppSettings.Get("InternalServicesCacheExpirationInMinutes");
                    if (expStr != null)
                    {
                        // The TryParse result is ignored because TryParse writes 0 to temp on
                        // failure, so "abc" gives 0 and "15" gives 15.
                        int.TryParse(expStr, out temp);
                    }

                    _internalServicesCacheExpirationInMinutes = temp;
                }

                return _internalServicesCacheExpirationInMinutes.Value;
            }
        }

        public static ReadOnlyDictionary<Type, string> GetTypeTables()
        {
            return TypeTableDictionary;
        }

        /// <summary>
        /// Used by both WriteMetaTypesTable and CheckMetaTypesTable, so both always work over the
        /// same set of types.
        /// </summary>
        private static IEnumerable<Type> GetAllMetadataTypes()
        {
            return MetadataTypes;
        }

        public static ReadOnlyDictionary<string, Type> GetTablesToTypes()
        {
            return TableTypeDictionary;
        }

        public const string metaRevisionTableDBRevisionColumn = "DBRevision";
        public const string metaRevisionTableMetaRevisionColumn = "MetaRevision";
        public const string metaTypesTableTypeNameColumn = "TypeName";
        public const string metaTypesTableTypeDefColumn = "TypeDef";

        private const string RoExpr = "<ReadOnlyExpression AggregateType=\"Object\" FRS_ID=\"{1}\" CLR_Type=\"MetaDataDefinition.Revisions.R1.ExpressionMetaData\" ExpressionType=\"System.Boolean\"><Tree AggregateType=\"Object\"><Value CLR_Type=\"System.Boolean\">true</Value><Kind CLR_Type=\"MetaDataDefinition.Revisions.R1.ExpressionMetaData+NodeKind\">Literal</Kind><IsHex CLR_Type=\"System.Boolean\">false</IsHex></Tree><FieldRefs AggregateType=\"List\"/><ValidationStatus CLR_Type=\"MetaDataDefinition.Revisions.R1.ReadOnly.ExpressionValidationStatus\">Ok</ValidationStatus><Name CLR_Type=\"System.String\">Read-Only Rule for {0}.{1} (Default)</Name><Description nil=\"true\" CLR_Type=\"System.String\"/></ReadOnlyExpression>";
        private const string ReqExpr = "<RequiredExpression AggregateType=\"Object\" FRS_ID=\"{1}\" CLR_Type=\"MetaDataDefinition.Revisions.R1.ExpressionMetaData\" ExpressionType=\"System.Boolean\"><Tree AggregateType=\"Object\"><Value CLR_Type=\"System.Boolean\">true</Value><Kind CLR_Type=\"MetaDataDefinition.Revisions.R1.ExpressionMetaData+NodeKind\">Literal</Kind><IsHex CLR_Type=\"System.Boolean\">false</IsHex></Tree><FieldRefs AggregateType=\"List\" /><ValidationStatus CLR_Type=\"MetaDataDefinition.Revisions.R1.ReadOnly.ExpressionValidationStatus\">Ok</ValidationStatus><Name CLR_Type=\"System.String\">Required Rule for {0}.{1} (Default)</Name><Description nil=\"true\" CLR_Type=\"System.String\"/></RequiredExpression>";

        /// <summary>
        /// Prefers Frs_def_metarevision and falls back to uf_def_metarevision; when neither table
        /// exists the database is reported as revision 0 instead of failing.
        /// </summary>
        public static int GetDBRevision(IConnection connection)
        {
            string tableName;
            if (CachedTableQuery.TableExists(connection, "Frs_def_metarevision"))
            {
                tableName = "Frs_def_metarevision";
            }
            else if (CachedTableQuery.TableExists(connection, "uf_def_metarevision"))
            {
                tableName = "uf_def_metarevision";
            }
            else
            {
                return 0;
            }

            // Single() requires exactly one row, so an empty table, several rows or a non-integer
            // DBRevision value all end up in the catch and are wrapped in MetadataUpgradeException
            // with the original as inner exception.
            try
            {
                using (var query = new Query { Connection = connection })
                {
                    query.AddTables(tableName);
                    query.AddField(metaRevisionTableDBRevisionColumn);
                    return query
                        .Select(r => int.Parse(r.tf[metaRevisionTableDBRevisionColumn].GetString()))
                        .Single();
                }
            }
            catch (Exception innerEx)
            {
                throw new MetadataUpgradeException(S._E("Unexpected exception while reading metadata revision from {0}.", new object[] { null, "Frs_def_metarevision" }), innerEx);
            }
        }

        /// <summary>
        /// Converts the DBREVISION constant, so "723" gives 723, the revision that
        /// CheckDatabaseVersion compares the stored value against.
        /// </summary>
        public static int ExpectedDBRevision()
        {
            return int.Parse(DBREVISION);
        }

        private static readonly ConcurrentDictionary<string, object> _tenantSyncObject = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Reads the cached revision data for appId, or computes it on a miss. Then checks the
        /// data-layer release mismatch first, and only afterwards the combined revision and
        /// metatypes condition, so the release message takes precedence when both apply.
        /// </summary>
        public static void CheckDatabaseVersion(string appId, ConnectionParams connectionParams)
        {
            // The key combines the CheckDatabaseVersion item type with appId, so each tenant has
            // its own cache entry; ResetCache must be given a key built the same way to clear it.
            var heatCacheKey = new HEAT.Cache.HeatCacheKey(HEAT.Cache.HeatCacheItemType.CheckDatabaseVersion, appId);
            var key = heatCacheKey.ToString();
            _tenantSyncObject.GetOrAdd(appId, k => new object());

            var cacheValue = HeatCacheController.Cache.GetValue<Dictionary<string, string>>(key);
            if (cacheValue == null)
            {
                // Opens and closes its own connection from connectionParams; the returned
                // dictionary is cached only when it is non-null.
                cacheValue = RetrieveDbRevision(connectionParams);

                if (cacheValue != null)
                {
                    HeatCacheController.Cache.Insert(key, cacheValue, _cacheConfig);
                }
            }

            // These three keys must match the ones written by RetrieveDbRevision; the booleans
            // round-trip as "True"/"False" through bool.ToString and bool.Parse.
            int currentDbRevision = int.Parse(cacheValue["dbRevision"]);
            int expectedDbRevision = MetaDBMaintain.ExpectedDBRevision();
            bool metaTypesUpToDate = bool.Parse(cacheValue["metaTypesUpToDate"]);

            // Called for the same appId ahead of ValidateMetaRevision.
            MetaCompatibilityController.Instance.GetMetaRevision(appId);

            string appropriateDataLayerRelease;
            bool isValidVersion;
            MetaCompatibilityController.Instance.ValidateMetaRevision(appId, currentDbRevision, expectedDbRevision, out isValidVersion, out appropriateDataLayerRelease);

            // Any non-blank release text from the controller is used as the exception message,
            // together with both revision numbers and the tenant id.
            if (!string.IsNullOrWhiteSpace(appropriateDataLayerRelease))
            {
                throw new IncorrectDatabaseRevisionException(S._E(appropriateDataLayerRelease))
                {
                    DatabaseRevision = currentDbRevision,
                    ExpectedRevision = expectedDbRevision,
                    TenantId = appId
                };
            }
            // Throws only when both checks fail: an invalid revision with matching metatypes
            // passes, and so do stale metatypes with a valid revision. The message carries the
            // per-type lines gathered by CheckMetaTypesTable.
            if (!isValidVersion && !metaTypesUpToDate)
            {
                throw new IncorrectMetadataTypeException(
                    S._E("Please run the system table upgrade utility and restart the application. The Metadata definitions have changed. {0}.", new object[] { null, cacheValue["metaTypesUpToDateMessage"] })
                );
            }
        }

        /// <summary>
        /// Deleting the entry makes the next CheckDatabaseVersion call for that tenant read the
        /// database again instead of waiting up to five minutes for expiry.
        /// </summary>
        public static void ResetCache(HeatCacheKey key)
        {
            HeatCacheController.Cache.Delete(key.ToString());
        }

        /// <summary>
        /// Everything is returned as strings so the result can be stored in the cache as a plain
        /// Dictionary&lt;string, string&gt;; the connection is disposed before the method returns.
        /// </summary>
        private static Dictionary<string, string> RetrieveDbRevision(ConnectionParams connectionParams)
        {
            using (var connection = new Connection(connectionParams, Connection.State.Open))
            {
                int dbRevisionNumber = GetDBRevision(connection);
                bool metaTypesUpToDate = CheckMetaTypesTable(connection, out string result);
                // The info log is written only when the expiration setting is zero, which also
                // covers a missing or unparsable setting.
                if (InternalServicesCacheExpirationInMinutes == 0)
                {
                    _logger.LogInfo(string.Format("{0}", ServiceManager.Logging.ErrorCode.CodeUnknown), ServiceManager.Logging.SubSystemID.DataProxy,
                            ConnectionLoggingContext.Get(connection),
                            string.Format("Tenant: {0},  dbRevisionNumber: {1},  metaTypesUpToDate: {2}.", connection.ApplicationID, dbRevisionNumber, metaTypesUpToDate), null);
                }
                return new Dictionary<string, string>
                {
                    { "dbRevision", dbRevisionNumber.ToString() },
                    { "metaTypesUpToDate", metaTypesUpToDate.ToString() },
                    { "metaTypesUpToDateMessage", result }
                };
            }
        }

        // ReSharper disable once UnusedMember.Global
        public static void WriteMetaTypesTable(IConnection connection)
        {
            // Replaces the whole contents of Frs_def_metatypes with one row per writable metadata
            // type. Each TypeDef is the compact JSON that CheckMetaTypesTable produces, so a check
            // run right after this reports every type as up to date.
            _logger.LogInfo(string.Format("{0}", ServiceManager.Logging.ErrorCode.CodeUnknown), ServiceManager.Logging.SubSystemID.DataProxy,
                        ConnectionLoggingContext.Get(connection),
                        string.Format("Starting {0} refresh.", "Frs_def_metatypes"), null);
            // Emptying the table first removes types that no longer exist in code, and it lets the
            // loop insert every type without meeting an existing row with the same name.
            using (var delete = new Delete("Frs_def_metatypes") { Connection = connection })
            {
                delete.Execute();
            }

            using (var insert = new Insert("Frs_def_metatypes") { Connection = connection })
            {
                {
                    string typeName = null;
                    string typeDef = null;
                    // The lambdas capture the typeName and typeDef variables, not their current
                    // null values, so each Execute in the loop inserts the values assigned in that
                    // iteration.
                    insert.SetValue(metaTypesTableTypeNameColumn, r => typeName);
                    insert.SetValue(metaTypesTableTypeDefColumn, r => typeDef);
                    foreach (var type in GetAllMetadataTypes())
                    {
                        typeName = type.FullName;

                        // The serialization settings here must stay identical to those in
                        // CheckMetaTypesTable, because the comparison there is exact string
                        // equality.
                        var typedefSink = new JsonReadWrite.TextWriterJsonSink();
                        typedefSink.Compact = true;
                        typedefSink.Writer = new System.IO.StringWriter();

                        new JsonReadWrite.TypeJsonSource(type).WriteTo(typedefSink);
                        typeDef = typedefSink.Writer.ToString();

                        insert.Execute();
                    }
                }

                _logger.LogInfo(string.Format("{0}", ServiceManager.Logging.ErrorCode.CodeUnknown), ServiceManager.Logging.SubSystemID.DataProxy,
                            ConnectionLoggingContext.Get(connection),
                            string.Format("{0} refresh completed.", "Frs_def_metatypes"), null);
            }
        }

        /// <summary>
        /// Loads every TypeName/TypeDef row into a dictionary and compares each writable type's
        /// current JSON with the stored text. Missing and changed types are added to message as
        /// lines. Rows for types that no longer exist in code are ignored.
        /// </summary>
        private static bool CheckMetaTypesTable(IConnection connection, out
            string message
        )
        {
            try
            {
                var messageBuilder = new StringBuilder();
                bool metaTypesUpToDate = true;
                using (var query = new Query { Connection = connection })
                {
                    query.AddTables("Frs_def_metatypes");
                    query.AddFields(metaTypesTableTypeDefColumn, metaTypesTableTypeNameColumn);

                    // ToDictionary throws if two rows share a TypeName; like a missing table, that
                    // lands in the catch and is reported as not up to date.
                    var tableContents = query.ToDictionary(r => r.tf[metaTypesTableTypeNameColumn].FetchString(), r => r.tf[metaTypesTableTypeDefColumn].FetchString());


                    System.Text.StringBuilder fullDifference = new System.Text.StringBuilder();
                    // This one type is skipped by its exact full name, so it is neither reported
                    // as missing nor compared.
                    foreach (var type in GetAllMetadataTypes().Where(t => t.FullName != "Security.OnPremise.GroupMetaData"))
                    {
                        var typeName = type.FullName;
                        string typeDefinition;
                        if (!tableContents.TryGetValue(typeName, out typeDefinition))
                        {
                            messageBuilder.AppendLine(S._S("{0} type is missing.", typeName));
                            metaTypesUpToDate = false;
                        }
                        else
                        {
                            var typedefSink = new JsonReadWrite.TextWriterJsonSink();
                            typedefSink.Compact = true;
                            typedefSink.Writer = new System.IO.StringWriter();

                            new JsonReadWrite.TypeJsonSource(type).WriteTo(typedefSink);
                            var current = typedefSink.Writer.ToString();

                            // Any difference at all, including formatting or property order in the
                            // JSON, counts as a changed type.
                            if (current != typeDefinition)
                            {
                                fullDifference.AppendLine(typeName + ".db");
                                fullDifference.AppendLine(typeDefinition);
                                fullDifference.AppendLine();
                                fullDifference.AppendLine(typeName + ".dll");
                                fullDifference.AppendLine(current);
                                fullDifference.AppendLine();
                                fullDifference.AppendLine();
                                messageBuilder.AppendLine(S._S("{0} type was changed.", typeName));

                                // Types implementing IMetaData get the advice to add a metadata
                                // revision, and every other changed type gets the advice to
                                // revert.
                                if (typeof(IMetaData).IsAssignableFrom(type))
                                {
                                    messageBuilder.AppendLine(S._S("Please add/backup metadata revision."));
                                }
                                else
                                {
                                    messageBuilder.AppendLine(S._S("Legacy metadata changed! Please revert your changes. Modify MetaDataDefintion.Revisions.R1.* classes only."));
                                }
                                metaTypesUpToDate = false;
                            }
                        }
                    }
                    message = messageBuilder.ToString();
                    return metaTypesUpToDate;
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing Frs_def_metatypes table, reports the types as out
                // of date with the exception text as the message, instead of throwing to
                // CheckDatabaseVersion.
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Processes each object type name in order and returns one message per updated or failed
        /// change-log row. Null or empty names are skipped, so ["Workflow", "", "Rule"] processes
        /// two types. An exception for one type becomes an ERROR line and the remaining types still
        /// run.
        /// </summary>
        public static string[] RevisedChangeLog(IConnection connection, List<string> args)
        {
            if (args.Count == 0)
            {
                return new string[] { };
            }
            List<string> final = new List<string>();
            foreach (var objType in args)
            {
                if (!string.IsNullOrEmpty(objType))
                {
                    try
                    {
                        var appliedMsgs = RevisedChangeLog(connection, objType);
                        final.AddRange(appliedMsgs);
                    }
                    catch (Exception e)
                    {
                        string newMsg = "ERROR in revising change log for " + objType + ". Please review error message: " + e.Message;
                        final.Add(newMsg);
                    }

                }
            }
            return final.ToArray();
        }

        /// <summary>
        /// Works in two passes: it first reads and recomputes every row for objType in memory, then
        /// issues one Update per row whose diff changed. Only "Workflow" and "Rule" definitions are
        /// rewritten; for other types the stored XML is kept and only the Diff column can change.
        /// </summary>
        private static IEnumerable<string> RevisedChangeLog(IConnection connection, string objType)
        {
            var isWorkflow = "Workflow" == objType;
            var isRule = "Rule" == objType;
            List<Tuple<long, string, string, string, string, string>> ds = new List<Tuple<long, string, string, string, string, string>>();
            using (var query = new Query { Connection = connection })
            {
                query.AddTable("Frs_ops_change_log");
                query.AddFields("RecId", "OperationType", "OldDefinition", "NewDefinition", "Diff", "ObjectType");
                // Rows are ordered by RecId, so the returned messages follow ascending change-log
                // id.
                query.AddWhere(r => r.tf["ObjectType"] == objType);
                query.AddOrderBy(r => r.tf["RecId"]);
                ds = query.Select(r => new Tuple<long, string, string, string, string, string>((long)r.tf["RecId"], (string)r.tf["OperationType"], (string)r.tf["OldDefinition"], (string)r.tf["NewDefinition"], (string)r.tf["Diff"], (string)r.tf["ObjectType"])).ToList();
            }
            List<string> final = new List<string>();
            // These start as empty "root" elements and are reassigned by the U, C and D branches
            // for each row.
            XElement oldDef = new XElement("root");
            XElement newDef = new XElement("root");
            XElement oldDefShell = new XElement("root");
            XElement newDefShell = new XElement("root");
            List<Tuple<long, string, string, string, bool, bool>> formulatedCLdata = new List<Tuple<long, string, string, string, bool, bool>>{ };

            foreach (var d in ds)
            {
                var key=d.Item1;
                var opType = d.Item2;
                var firstDef = d.Item3;
                var secondDef = d.Item4;
                var storedDiff = d.Item5;
                var objectType = d.Item6;

                string oldData = "";
                string newData = "";
                try
                {
                    // An update has both definitions, so both are parsed and revised. Each is
                    // wrapped in a parent named by pluralizing the root element name, so the diff
                    // compares like-shaped trees.
                    if (opType == "U")
                    {
                        oldDef = XDocument.Parse(firstDef).Elements().First();
                        newDef = XDocument.Parse(secondDef).Elements().First();
                        if (isWorkflow)
                        {
                            ReviseWorkflowDefinition(oldDef);
                            ReviseWorkflowDefinition(newDef);
                            oldData = oldDef.ToString();
                            newData = newDef.ToString();
                        }
                        else if (isRule)
                        {
                            ReviseRuleDefinition(oldDef);
                            ReviseRuleDefinition(newDef);
                            oldData = oldDef.ToString();
                            newData = newDef.ToString();
                        }
                        else{
                            oldData = firstDef;
                            newData = secondDef;
                        }

                        var parent = oldDef.Name.ToString().Pluralize();
                        oldDefShell = new XElement(parent, oldDef);
                        newDefShell = new XElement(parent, newDef);
                    }
                    else if (opType == "C")
                    {
                        newDef = XDocument.Parse(secondDef).Elements().First();
                        if (isWorkflow)
                        {
                            ReviseWorkflowDefinition(newDef);
                            newData = newDef.ToString();
                        }
                        else if (isRule)
                        {
                            ReviseRuleDefinition(newDef);
                            newData = newDef.ToString();
                        }
                        else
                            newData = secondDef;

                        oldData = firstDef;
                        var parent = newDef.Name.ToString().Pluralize();
                        oldDefShell = new XElement(parent);
                        newDefShell = new XElement(parent, newDef);
                    }
                    else if (opType == "D")
                    {
                        oldDef = XDocument.Parse(firstDef).Elements().First();
                        if (isWorkflow)
                        {
                            ReviseWorkflowDefinition(oldDef);
                            oldData = oldDef.ToString();
                        }
                        else if (isRule)
                        {
                            ReviseRuleDefinition(oldDef);
                            oldData = oldDef.ToString();
                        }
                        else
                            oldData = firstDef;

                        newData = secondDef;
                        var parent = oldDef.Name.ToString().Pluralize();
                        oldDefShell = new XElement(parent, oldDef);
                        newDefShell = new XElement(parent);
                    }
                }
                catch (Exception ex)
                {
                    // XML parse errors, a missing TableRef, or a non-boolean field flag from
                    // ReviseRuleDefinition skip just this row and record why; the row is not
                    // updated.
                    final.Add(string.Format("{0} Change Log {1} of opType {2}: Failed update due to {3}", objectType, key, opType, ex.Message));
                    continue;
                }

                // The diff is taken of the new shell against the old shell, and its string form is
                // what is compared with and written to the Diff column.
                var computedDiff = newDefShell.Compare(oldDefShell);
                var computedDiffString = computedDiff.ToString();
                // Only replace old/new definition if data have changed
                var replaceOldDef = oldData != firstDef;
                // For types other than Workflow and Rule, the definitions are copied unchanged, so
                // both flags are false and only Diff can be written.
                var replaceNewDef = newData != secondDef;

                // A row whose recomputed diff equals the stored diff is left alone, even if its
                // definitions were rewritten above.
                if (computedDiff.ToString() != storedDiff)
                {
                    formulatedCLdata.Add(new Tuple<long, string, string, string, bool, bool>(key, computedDiffString, oldData, newData, replaceOldDef, replaceNewDef));
                    final.Add(string.Format("{0} Change Log {1} of opType {2}: updated", objectType, key, opType));
                }
            }

            foreach (var formulatedCL in formulatedCLdata)
            {
                var key = formulatedCL.Item1;
                var diffToBeUsed = formulatedCL.Item2;
                // Each Update is built per row and disposed after execution. A failed update adds
                // a message and the loop goes on with the next row.
                var update = new Update("Frs_ops_change_log") { Connection = connection };
                update.SetValue("Diff", diffToBeUsed);
                // Only replace data if data have changed
                if (formulatedCL.Item5)
                {
                    update.SetValue("OldDefinition", formulatedCL.Item3);
                }
                if (formulatedCL.Item6)
                {
                    update.SetValue("NewDefinition", formulatedCL.Item4);
                }
                try
                {
                    // key is declared inside the loop, so each WHERE lambda captures that row's
                    // RecId.
                    update.AddWhere(r => r.tf["RecId"] == key);
                    update.Execute();
                }
                catch (Exception ex)
                {
                    final.Add("Unable to update Change Log " + key + " due to: " + ex.Message);
                }
                update.Dispose();
            }
            return final;
        }


        /// <summary>
        /// Revise Workflows
        /// </summary>
        /// <param name="workflow"></param>
        private static void ReviseWorkflowDefinition(XElement workflow)
        {
            // Each of the three child elements is handled on its own; any that is missing or has
            // no child elements is left as is.
            ReviseWorkflowOneElement(workflow, "TriggerDetails");
            ReviseWorkflowOneElement(workflow, "ExceptionHandling");
            ReviseWorkflowOneElement(workflow, "Details");
        }
        /// <summary>
        /// Removes CDATA XE definitions and adds them back in as XCData
        /// </summary>
        /// <param name="workflow"></param>
        /// <param name="name"></param>
        private static void ReviseWorkflowOneElement(XElement workflow, string name)
        {
            // Only the first child element is turned into CDATA text. An element that already
            // holds only text, such as CDATA from an earlier run, has no child elements and is
            // skipped, so revising a definition twice leaves it unchanged.
            var target = workflow.Element(name);
            if (target != null && target.HasElements)
            {
                var XElementDef = target.Elements().First();
                // The element is removed before its text is added, so the CDATA ends up in place
                // of it; any further child elements of target stay where they were.
                XElementDef.Remove();
                var stringDef = XElementDef.ConvertXElementToString();
                target.Add(new XCData(stringDef));
            }
        }

        private static void ReviseRuleDefinition(XElement rule)
        {
            //RO Expressions
            if (rule.Element("TableRef") == null)
            {
                // Thrown for a missing TableRef element and caught by the change-log loop, which
                // reports the row as failed.
                throw new Exception("TableRef does not exist");
            }
            var tableRef = rule.Element("TableRef").Value;
            if (string.IsNullOrEmpty(tableRef))
            {
                throw new Exception("TableRef does not exist");
            }
            //Remove pound sign
            var mappingTable = tableRef.EndsWith("#") ? tableRef.TrimEnd('#') : tableRef;
            // The mapping table above drops every trailing '#', so "Incident#" and "Incident##"
            // both become "Incident"; it fills {0} in the generated expression names.
            var roFields = rule.Element("ReadOnlyFields");
            if (roFields != null)
            {
                // An existing ReadOnlyExpressions element is reused, so new default expressions
                // are added after any expressions it already holds.
                XElement roExprs = rule.Element("ReadOnlyExpressions");
                if (roExprs == null)
                {
                    roExprs = new XElement("ReadOnlyExpressions");
                    rule.Add(roExprs);
                }
                foreach (var field in roFields.Elements())
                {
                    // bool.Parse accepts only true/false in any letter case, and anything else
                    // throws, failing the whole row. Fields flagged false produce no expression.
                    var roFlag = bool.Parse(field.Value);
                    var fieldId = field.Id();
                    if (roFlag)
                    {
                        // The field id fills {1}, used both as FRS_ID and in the expression name;
                        // for table "Incident" and field "Status" the name reads "Read-Only Rule
                        // for Incident.Status (Default)".
                        var expr = XDocument.Parse(string.Format(RoExpr, mappingTable, fieldId)).Elements().First();
                        roExprs.Add(expr);
                    }
                }
                // The flag list is removed once converted, so a second pass finds no
                // ReadOnlyFields and adds no duplicate expressions.
                roFields.Remove();
            }
            //Required Expressions
            var reqFields = rule.Element("RequiredFields");
            // Works like the read-only block above, but fills RequiredExpressions from
            // RequiredFields using the ReqExpr template.
            if (reqFields != null)
            {
                XElement reqExprs = rule.Element("RequiredExpressions");
                if (reqExprs == null)
                {
                    reqExprs = new XElement("RequiredExpressions");
                    rule.Add(reqExprs);
                }
                foreach (var field in reqFields.Elements())
                {
                    var reqFlag = bool.Parse(field.Value);
                    var fieldId = field.Id();
                    if (reqFlag)
                    {
                        var expr = XDocument.Parse(string.Format(ReqExpr, mappingTable, fieldId)).Elements().First();
                        reqExprs.Add(expr);
                    }
                }
                // As with ReadOnlyFields, removing the list keeps a repeated revision from adding
                // the required expressions twice.
                reqFields.Remove();
            }
        }
    }

    /// <summary>
    /// Thrown by GetDBRevision when the revision row cannot be read. The private serialization
    /// constructor lets the runtime rebuild the exception from SerializationInfo.
    /// </summary>
    [Serializable]
    // ReSharper disable once InconsistentNaming
    public sealed class MetadataUpgradeException : SaaS.Exceptions.ExceptionBase
    {
        public MetadataUpgradeException()
        {
        }

        public MetadataUpgradeException(SaaS.Shared.ExceptionMessage message) : base(message)
        {
        }

        public MetadataUpgradeException(SaaS.Shared.ExceptionMessage message, Exception innerException) : base(message, innerException)
        {
        }

        private MetadataUpgradeException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}
