/*
 * Keeps a reverse index of metadata references. Each row pairs a def point, a string naming a
 * defined item such as a table field or a relationship, with the metadata object that refers to it
 * and the place inside that object. BuildIndex runs one pass per metadata category; each pass
 * clears the context's pending references and lets the per-object Add methods set RefType, RefId
 * and RefPoint and queue def-point/reference pairs through AddReference. BulkInsertRefs then
 * writes the queue to the references table, or into a virtual cache when the context is a
 * validation context. Insert, Update and the Delete methods keep the index in step with
 * single-object edits, and FindReferences answers lookups. Per-application lock objects serialize
 * cache reads and writes for each tenant.
 */
#nullable enable

using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Collections.Concurrent;
using HEAT.Cache;
using ServiceManager.Logging;
using DataLayer.Extensions;
using DataLayer.MetaData;
using DataLayer.Logging;
using DataLayer.Revisions.R1;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DataLayer.Expressions;
using DataLayer.MetaData.Revisions.R1;
using DataLayer.MetaData.Revisions;
using SaaS.ComponentConfigDefinition;
using DataLayer.StoredExpressions;

namespace DataLayer.MetaData.ReverseIndex
{
    using FieldType = global::MetaDataDefinition.Revisions.R1.FieldType;

    /// <summary>
    /// Every member is static. Per-call state travels in MetaDataReverseIndexContext: the session,
    /// the connection, the current referrer (RefType, RefId, RefPoint), the queued Refs and the
    /// errors collected while resolving references.
    /// </summary>
    public class MetaDataReverseIndex
    {
        /// <summary>
        /// Limit passed to TruncateIfExceedsLength for the quick action name that
        /// AddWebhookMetaData puts inside a webhook def point, so an over-long name is cut to this
        /// many characters before it becomes part of the key.
        /// </summary>
        public const Int32 QuickActionNameTruncateLength = 100;
        static readonly LogAccess _logger = new LogAccess();

        #region Cache Related Stuff

        /// <summary>
        /// Holds one lock object per application ID, made on first use by GetOrAdd. Every cache
        /// read or write of the index for a tenant locks the same object: the populated flag, the
        /// def-point reference lists and the referrer def-point lists. Two threads of one tenant
        /// therefore never update those lists at the same time.
        /// </summary>
        static readonly ConcurrentDictionary<string, Object> TenantSyncObject = new ConcurrentDictionary<string, Object>();

        /// <summary>
        /// Returns the virtual caching strategy for a validation context,
        /// otherwise the repository's caching strategy.
        /// </summary>
        public static IMetaDataCachingStrategy GetCachingStrategy(MetaDataReverseIndexContext context)
        {
            // The writable metadata repository must be a MetaDataRepository. The 'as' cast yields
            // null for any other type, and the next line then throws a NullReferenceException
            // instead of returning a strategy.
            var repo = Meta.Writable as MetaDataRepository;

            // Validation contexts get the repository's virtual strategy and all other contexts get
            // the main one. As a result, index entries added or removed while validating are kept
            // apart from the entries served to normal lookups.
            return context.IsValidationContext ? repo.VirtualCachingStrategy : repo.CachingStrategy;
        }

        #endregion

        #region DB IO

        /// <summary>
        /// Because this is true, AddReference only queues pairs in context.Refs and BulkInsertRefs
        /// writes them later. The row-by-row InsertReference and InsertMemoryRef branch in
        /// AddReference runs only if this constant is changed to false.
        /// </summary>
        const bool UseBulkInsert = true;

        /// <summary>
        /// Matches a related-field step "[Type#Subtype.Tag]rest". For example,
        /// "[Task#Sub.Rel]Status" gives the groups "Task#", "Sub", "Rel" and "Status".
        /// BuildKeysInternal joins the first two groups into the related table ref "Task#Sub". The
        /// first group must end in '#', so a table ref without '#' never matches.
        /// </summary>
        static Regex reRelatedField2 = new Regex(@"^\[(\w+#)(\w*)\.(\w*)\](\S+)$");
        /// <summary>
        /// Matches "[link:LinkField]rest". Group 1 is a link field on the current table and group 2
        /// is the rest of the reference, which is resolved against the field's linked table.
        /// </summary>
        static Regex reLinkField = new Regex(@"^\[link:(\w+)\](\S+)$");
        /// <summary>
        /// Splits a def point into object type and object ID at the first "Word[...]" that has text
        /// after it. For "TableMetaData[Task#].Fields[Status].FieldName" the groups are
        /// "TableMetaData", "Task#" and ".Fields[Status].FieldName". Those values fill the
        /// DefObjectType and DefObjectID columns.
        /// </summary>
        static Regex reObjTypeAndId = new Regex(@"(\w+)\[([^\]]*)\](\S+)$");
        /// <summary>
        /// Matches "[join:Key]rest". The key is looked up among the grid's Joins, or among the
        /// fixed aliases in BuildKeysInternal, so this form can only resolve while a grid is being
        /// indexed.
        /// </summary>
        static Regex reJoinField = new Regex(@"^\[join:(\w+)\](\S+)$");
        /// <summary>
        /// Matches "[ValidatedField:Field]rest". The field must be a validated field of the current
        /// table; the rest is resolved against that field's validation object table.
        /// </summary>
        static Regex reValidatedFieldRef = new Regex(@"^\[ValidatedField:(\w+)\](\S+)$");
        /// <summary>
        /// Matches "[LinkField:Field]rest", which quick actions use. It resolves in the same way as
        /// the "[link:...]" form: record the link field, then follow its Link.
        /// </summary>
        static Regex reQALinkFieldRef = new Regex(@"^\[LinkField:(\w+)\](\S+)$");
        /// <summary>
        /// Finds a "$(n)" placeholder in a quick action parameter string, where n indexes the
        /// action's expression list. For example, "$(2)" selects expressions[2].
        /// GetExpressionFromParameter uses only the first match.
        /// </summary>
        static Regex reQuickActionExpressionPattern = new Regex(@"\$\((\d+)\)", RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Column names of the references table. Each row stores the defined item (object type,
        /// object ID, full def point), the referrer (object type, object ID, point inside it,
        /// referenced text) and a UTC time of last change.
        /// </summary>
        public static readonly String Col_DefObjectType = "DefObjectType";
        public static readonly String Col_DefObjectID = "DefObjectID";
        public static readonly String Col_DefPoint = "DefPoint";
        public static readonly String Col_RefObjectType = "RefObjectType";
        public static readonly String Col_RefObjectID = "RefObjectID";
        public static readonly String Col_RefPoint = "RefPoint";
        public static readonly String Col_RefValue = "RefValue";
        public static readonly String Col_LastModDateTime = "LastModDateTime";

        #endregion

        /// <summary>
        /// Fixed name part of the cache key for the populated flag. The key also carries the
        /// application ID, so each tenant has its own flag.
        /// </summary>
        static readonly String IsPopulatedCackeKey = "MRI_IsPopulated";

        #region Population

        /// <summary>
        /// Populates the reverse index. Fails if the index is already populated.
        /// </summary>
        public static void BuildIndex(MetaDataReverseIndexContext context, Action<MetaDataReverseIndexContext> addObjectMatchings)
        {
            // Rebuilding over existing rows would duplicate every reference, so a populated index
            // is refused. In a validation context the check may be answered from the cached flag.
            // This exception is thrown before the try block, so ClearIndex does not run and the
            // existing rows stay.
            if (IsPopulated(context))
            {
                var ex = new ApplicationException("Metadata Reverse Index is already populated");
                _logger.LogError("BuildIndex", SubSystemID.METADATA, ConnectionLoggingContext.Get(context.Connection), ex,
                    $"Error building Metadata Reverse Index.");

                throw ex;
            }

            try
            {
                _logger.LogError("BuildIndex", SubSystemID.METADATA, ConnectionLoggingContext.Get(context.Connection),
                    "Metadata Reverse Index build started.");

                // Each category pass resets the queue, adds its objects and flushes them, so rows
                // are written category by category. If a later pass throws, the rows written by
                // earlier passes are still in the table until the catch block below removes them.
                AddRules(context);
                AddSearches(context);
                AddForms(context);
                AddTables(context);
                AddGrids(context);
                AddLayouts(context);
                AddRoleWindowOptionsMetaData(context);
                AddQuickActions(context);
                AddRolePolicies(context);
                AddRuleOverrides(context);
                AddBusinessRules(context);
                AddValidationLists(context);
                // Object matchings are indexed through a callback supplied by the caller. It
                // receives the same context and is expected to queue and flush its own rows;
                // DeleteObjectMatching removes them by the RefType "ObjectMatching".
                addObjectMatchings(context);

                // Drops any cached populated flag, which may still say false from a check made
                // before the build. The next IsPopulated call then counts the rows again.
                ResetIsPopulated(context);

                _logger.LogInfo($"{ErrorCode.METADATA_MetaData}", SubSystemID.METADATA, ConnectionLoggingContext.Get(context.Connection),
                    $"Metadata Reverse Index build succeeded.");
            }
            catch (Exception ex)
            {
                _logger.LogFatal("BuildIndex", SubSystemID.METADATA, ConnectionLoggingContext.Get(context.Connection), ex,
                    $"Error building Metadata Reverse Index.");

                // IsPopulated only asks whether any row exists, so a partly built index would look
                // complete. Clearing every row, and the cached flag, leaves the index empty again
                // so that BuildIndex can be run once more.
                ClearIndex(context);

                // The bare throw rethrows the original exception with its stack trace after the
                // index has been cleared.
                throw;
            }
        }

        /// <summary>
        /// A validation context reads a cached MRIPopulatedResult whose factory counts rows once.
        /// Any other context counts the rows of the references table on every call. Either way, the
        /// answer is true only when at least one row exists.
        /// </summary>
        public static bool IsPopulated(MetaDataReverseIndexContext context)
        {
            if (context.IsValidationContext) 
            {
                var strategy = GetCachingStrategy(context);
                // The key is built from the populated-flag item type, the application ID and a
                // fixed name. ResetIsPopulated builds the identical key, and that is how it finds
                // and deletes this entry.
                var key = new HeatCacheKey((HeatCacheItemType)(Int32)HCMetaDataItemType.MRIIsPopulated, context.Session.ApplicationID(), IsPopulatedCackeKey).ToString();
                // The same per-application lock that guards the def-point lists is passed to the
                // strategy, so computing the flag is serialized with the other cache work of that
                // tenant.
                object lockObj = TenantSyncObject.GetOrAdd(context.Session.ApplicationID(), (k) => new Object());
                // The factory _isPopulated runs a row count on the context's connection. The flag
                // is wrapped in an object so that the strategy can cache it.
                return strategy.GetItem<MRIPopulatedResult>(key, () => _isPopulated(context.Connection), lockObj, context.Session)!.IsPopulated; // forced cast to quiet warning
            }
            else
                return GetRecordCount(context.Connection) > 0;
        }

        /// <summary>
        /// Convenience overload that wraps an existing session and connection in a new context.
        /// </summary>
        public static bool IsPopulated(ISessionContext session, IConnection connection)
        {
            return IsPopulated(new MetaDataReverseIndexContext(session, connection));
        }

        /// <summary>
        /// Opens its own connection for the check and disposes of it when the using block ends.
        /// </summary>
        public static bool IsPopulated(ISessionContext session)
        {
            using (var connection = new Connection(session))
                return IsPopulated(session, connection);
        }

        /// <summary>
        /// Deletes the cached flag only in the strategy chosen for this context, virtual or main,
        /// so the next IsPopulated call recomputes it for that strategy.
        /// </summary>
        private static void ResetIsPopulated(MetaDataReverseIndexContext context)
        {
            var strategy = GetCachingStrategy(context);
            var key = new HeatCacheKey((HeatCacheItemType)(Int32)HCMetaDataItemType.MRIIsPopulated, context.Session.ApplicationID(), IsPopulatedCackeKey).ToString();
            strategy.DeleteItem(key);
        }

        /// <summary>
        /// Factory for the cached populated flag; it wraps the result of the row count so the
        /// strategy can store it as an object.
        /// </summary>
        private static MRIPopulatedResult _isPopulated(IConnection connection)
        {
            return new MRIPopulatedResult(GetRecordCount(connection) > 0);
        }

        /// <summary>
        /// Counts every row of the references table; any count above zero is treated as a populated
        /// index.
        /// </summary>
        public static Int64 GetRecordCount(IConnection connection)
        {
            return CommandUtility.GetRecordCount(connection, "Bradalin_MetaDataRefs");
        }

        /// <summary>
        /// Deletes every row of the references table, since the Delete command has no where clause,
        /// and then drops the cached populated flag. Both BuildIndex's failure path and external
        /// callers use it.
        /// </summary>
        public static void ClearIndex(MetaDataReverseIndexContext context)
        {
            using (var cmd = new Delete("Bradalin_MetaDataRefs"))
            {
                cmd.Connection = context.Connection;
                cmd.Execute();
            }
            ResetIsPopulated(context);
        }

        #endregion

        #region BuildKeys

        /// <summary>
        /// Looks the table up first. If the table is missing, an error is recorded, but a def point
        /// is still returned from the names as given, so callers always get a string to store or
        /// query.
        /// </summary>
        public static String BuildFieldDefPoint(String tableRef, String fieldName, String? attribute, MetaDataReverseIndexContext context)
        {
            var metaData = Meta.Readonly.Get<ITableMetaData>(tableRef, context.Session, context.Connection);
            // A null table is passed on to the private overload, which then skips the base-type
            // and derived-type search and the field check.
            if (metaData == null)
                context.AddError($"Non-existent business object: {tableRef}.{fieldName}");
            return BuildFieldDefPoint(metaData, tableRef, fieldName, attribute, context);
        }

        private static String BuildFieldDefPoint(ITableMetaData? table, String tableRef, String fieldName, String? attribute, MetaDataReverseIndexContext context)
        {
            // Without an explicit attribute the def point ends in ReverseIndexExport.FieldName.
            if (attribute == null)
                attribute = ReverseIndexExport.FieldName;

            if (table != null)
            {
                // For a group member the def point is moved to the first base type that defines
                // the field, even when the member table lists the field as well. This way,
                // references to an inherited field all land on the table that defines it.
                if (table.IsGroupMember())
                {
                    foreach (var refTable in table.GetBaseTypes(context.Session, context.Connection))
                    {
                        if (refTable.Fields.ContainsKey(fieldName))
                        {
                            tableRef = refTable.TableRef;
                            table = refTable;
                            break;
                        }
                    }
                }
                else if (table.ObjectType == ObjectType.RootTable && !table.Fields.ContainsKey(fieldName))
                {
                    // A root table that lacks the field is searched through its derived types
                    // instead, and the first derived type that has the field becomes the def
                    // point's table.
                    foreach (var refTable in table.GetDerivedTypes(context.Session, context.Connection))
                    {
                        if (refTable.Fields.ContainsKey(fieldName))
                        {
                            tableRef = refTable.TableRef;
                            table = refTable;
                            break;
                        }
                    }
                }

                // Runs after any redirection. The error is recorded, but the def point below still
                // uses whichever table ref was reached.
                if (!table.Fields.ContainsKey(fieldName))
                    context.AddError($"Non-existent field: {tableRef}.{fieldName}");
            }

            // For example, table "Task#" and field "Status" give
            // "TableMetaData[Task#].Fields[Status].", followed by the attribute.
            return $"TableMetaData[{tableRef}].Fields[{fieldName}].{attribute}";
        }

        /// <summary>
        /// Relationship keys are stored as "RelTableRef.Tag" in the owning table's Relationships.
        /// This method searches for the key that actually exists across the inheritance of both
        /// tables and builds the def point from the table and key that match. If nothing matches,
        /// an error is recorded and the def point is built from the original names.
        /// </summary>
        public static String BuildRelationshipDefPoint(String tableRef, String relTableRef, String tag, String? attribute, MetaDataReverseIndexContext context)
        {
            if (attribute == null)
                attribute = ReverseIndexExport.Tag;
            // Starting candidate. For example, relTableRef "Note#" and tag "TaskNotes" give
            // "Note#.TaskNotes", and that is what is used when no other match is found.
            var relationshipKey = $"{relTableRef}.{tag}";

            var tableMetaData = Meta.Readonly.Get<ITableMetaData>(tableRef, context.Session, context.Connection);
            var relTableMetaData = Meta.Readonly.Get<ITableMetaData>(relTableRef, context.Session, context.Connection);
            if (tableMetaData != null && relTableMetaData != null)
            {
                var relationshipKeys = new List<string>();
                relationshipKeys.Add(relationshipKey);

                bool foundMatch = false;

                // Further candidates name the related table's base types, because a relationship
                // may be declared against a base type. For example, a derived related table
                // "Note#Call" also tries "Note#.TaskNotes".
                if (relTableMetaData.IsDerivedType())
                    foreach (var bt in relTableMetaData.GetBaseTypes(context.Session, context.Connection))
                        relationshipKeys.Add($"{bt.TableRef}.{tag}");
                // A root related table adds candidates for each of its non-null derived types.
                // Candidate order is: the exact key, then base types, then derived types.
                if (relTableMetaData.ObjectType == ObjectType.RootTable)
                    foreach (var bt in relTableMetaData.GetDerivedTypes(context.Session, context.Connection).Where(w => w != null))
                        relationshipKeys.Add($"{bt.TableRef}.{tag}");

                // The first candidate present on the table itself wins, and the table ref is left
                // unchanged.
                foreach (var rKey in relationshipKeys) 
                {
                    if (tableMetaData.Relationships.ContainsKey(rKey)) 
                    {
                        relationshipKey = rKey;
                        foundMatch = true;
                        break;
                    }
                }

                // Next, the table's base types are searched. Only a group member has its table ref
                // moved to the base type that declares the key. Other derived tables keep their
                // own table ref and only adopt the matched key.
                if (!foundMatch && tableMetaData.IsDerivedType()) 
                {
                    foreach (var bt in tableMetaData.GetBaseTypes(context.Session, context.Connection)) 
                    {
                        foreach (var rKey in relationshipKeys) 
                        {
                            if (bt.Relationships.ContainsKey(rKey)) 
                            {
                                if (tableMetaData.IsGroupMember()) 
                                {
                                    tableRef = bt.TableRef;
                                    tableMetaData = bt;
                                }

                                relationshipKey = rKey;
                                foundMatch = true;
                                break;
                            }
                        }
                        if (foundMatch) 
                        {
                            break; //loops break
                        }
                    }
                }

                // Last, a root table tries its derived types, and the first one that declares a
                // candidate key becomes the def point's table.
                if (!foundMatch && tableMetaData.ObjectType == ObjectType.RootTable) 
                {
                    foreach (var dt in tableMetaData.GetDerivedTypes(context.Session, context.Connection)) 
                    {
                        foreach (var rKey in relationshipKeys) 
                        {
                            if (dt.Relationships.ContainsKey(rKey)) 
                            {
                                tableRef = dt.TableRef;
                                tableMetaData = dt;
                                relationshipKey = rKey;
                                foundMatch = true;
                                break;
                            }
                        }
                        if (foundMatch) 
                        {
                            break; //loops break
                        }
                    }
                }
                // When nothing matches, relationshipKey still holds the original "RelTableRef.Tag"
                // text, so the def point below is built from it.
                if (!foundMatch)
                    context.AddError($"Non-existent relationship key {relationshipKey} in relationship ref: {tableRef}.{relationshipKey}");
            }
            else
            {
                // Each missing table gets its own error, so when both tables are missing two
                // errors are recorded.
                if (tableMetaData == null)
                    context.AddError($"Non-existent table {tableRef} in relationship ref: {tableRef}.{relTableRef}.{tag}");
                if (relTableMetaData == null)
                    context.AddError($"Non-existent table {relTableRef} in relationship ref: {tableRef}.{relTableRef}.{tag}");
            }
            // For example, "Task#" with key "Note#.TaskNotes" gives
            // "TableMetaData[Task#].Relationships[Note#.TaskNotes].", followed by the attribute.
            return $"TableMetaData[{tableRef}].Relationships[{relationshipKey}].{attribute}";
        }

        /// <summary>
        /// Checks that cached Gantt chart data exists under the name and records an error if it
        /// does not. The def point is built from a fresh one-item list, so element [0] is always
        /// present.
        /// </summary>
        public static String BuildGanttChartDataDefPoint(String ganttChartName, MetaDataReverseIndexContext context)
        {
            var ganttObjects = CachedGanttChartData.ObjectMap.BuildQuery<CachedGanttChartData>()
                .Where(v => v.GanttChartName == ganttChartName)
                .ToList();

            if (!ganttObjects.Any())
            {
                context.AddError($"Non-existent Gantt Chart data : {ganttChartName}");
            }

            // The returned string does not depend on whether the chart exists; the existence check
            // only adds an error to the context.
            return AddGanttChartDefPoint(new List<String>(), ganttChartName, context)[0];
        }

        /// <summary>
        /// The same pattern for workspace data, looked up by RecId. The def point always uses the
        /// given ID.
        /// </summary>
        public static String BuildWorkspaceDataDefPoint(String id, MetaDataReverseIndexContext context)
        {
            var ganttObjects = CachedWorkspaceData.ObjectMap.BuildQuery<CachedWorkspaceData>()
                .Where(v => v.RecId == id)
                .ToList();

            if (!ganttObjects.Any())
            {
                context.AddError($"Non-existent worksapce data : {id}");
            }

            return AddWorkspaceDataDefPoint(new List<String>(), id, context)[0];
        }

        /// <summary>
        /// Layout, grid and form def points are built in the same way: an existence check that only
        /// records an error, then the fixed "Type[name]." format.
        /// </summary>
        public static String BuildLayoutDefPoint(String layoutName, MetaDataReverseIndexContext context)
        {
            if (Meta.Readonly.Get<ILayoutMetaData>(layoutName, context.Session, context.Connection) == null)
                context.AddError($"Non-existent Layout: {layoutName}");
            return AddLayoutDefPoint(new List<String>(), layoutName, context)[0];
        }

        public static String BuildGridDefPoint(String gridName, MetaDataReverseIndexContext context)
        {
            if (Meta.Readonly.Get<IGridMetaData>(gridName, context.Session, context.Connection) == null)
                context.AddError($"Non-existent Grid: {gridName}");
            return AddGridDefPoint(new List<String>(), gridName, context)[0];
        }

        public static String BuildFormDefPoint(String formName, MetaDataReverseIndexContext context)
        {
            if (Meta.Readonly.Get<IFormMetaData>(formName, context.Session, context.Connection) == null)
                context.AddError($"Non-existent Form: {formName}");
            return AddFormDefPoint(new List<String>(), formName, context)[0];
        }

        #endregion

        #region Lookups

        /// <summary>
        /// Returns null when nothing refers to the def point, because FindRefsInternal creates its
        /// list only on the first row. The RefValue of each returned reference is null, since that
        /// column is not selected.
        /// </summary>
        public static List<MetaDataReference>? FindReferences(string defPoint, MetaDataReverseIndexContext context)
        {
            return context.IsValidationContext ? GetCachedRefs(defPoint, context) : FindRefsInternal(defPoint, context);
        }

        /// <summary>
        /// Removes every reference that the object with this ID made, where the referrer type is
        /// taken from typeInfo.
        /// </summary>
        public static void Delete(String id, MetaTypeInfo typeInfo, ISessionContext session, IConnection? outerConnection)
        {
            // Uses the caller's connection when one is given; otherwise a connection is opened
            // here, and the finally block closes only a connection opened here.
            var connection = outerConnection ?? new Connection(session);
            try
            {
                var context = new MetaDataReverseIndexContext(session, connection);
                // Edits made before BuildIndex are ignored, so a partial index cannot appear and
                // make IsPopulated report true.
                if (!IsPopulated(context))
                    return;

                // The referrer type is the last dot segment of the type's full name. For example,
                // "DataLayer.X.GridMetaData" gives "GridMetaData", which equals the RefType that
                // AddGridMetaData writes.
                var refType = typeInfo.Type.ToString().Split('.').Last();
                // Validation contexts remove the entries from the cached lists; other contexts
                // delete the rows whose RefObjectType and RefObjectID match.
                if (context.IsValidationContext)
                    DeleteMemoryRefs(refType, id, context);
                else
                    DeleteReferences(refType, id, context);
            }
            finally
            {
                if (outerConnection == null)
                    connection.Close();
            }
        }

        /// <summary>
        /// Context-based overload used by DeleteLayoutsServiceReq. It shares the populated check
        /// and the choice between cache and table with the public Delete.
        /// </summary>
        private static void Delete(String id, string? refType, MetaDataReverseIndexContext indexContext)
        {
            if (!IsPopulated(indexContext))
                return;

            if (indexContext.IsValidationContext)
                DeleteMemoryRefs(refType!, id, indexContext);
            else
                DeleteReferences(refType!, id, indexContext);
        }

        /// <summary>
        /// Adds the references of one new or changed metadata object by calling the private Add
        /// method that matches its type, then flushes the queued pairs.
        /// </summary>
        public static void Insert(IReadOnlyMetaData metadata, MetaTypeInfo typeInfo, ISessionContext session, IConnection? outerConnection)
        {
            var connection = outerConnection ?? new Connection(session);
            try
            {
                var context = new MetaDataReverseIndexContext(session, connection);
                if (!IsPopulated(context))
                    return;

                // The method name is "Add" plus the type's short name. For example, type
                // GridMetaData maps to AddGridMetaData(IGridMetaData, context). Only non-public
                // static methods are searched.
                var methodName = "Add" + typeInfo.Type.Name;
                // If no method has the exact name, the call returns without indexing anything.
                // Renaming an Add method therefore silently stops Insert and Update for that type.
                var method = typeof(MetaDataReverseIndex).GetMethod(methodName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (method == null)
                    return;

                // Called through reflection with the metadata object and the context. Any
                // exception thrown inside reaches the caller wrapped in a
                // TargetInvocationException.
                method.Invoke(null, new object[] { metadata, context });
                // Writes what the Add method queued: table rows for a normal context, cached
                // entries for a validation context.
                BulkInsertRefs(context);
            }
            finally
            {
                if (outerConnection == null)
                    connection.Close();
            }
        }

        /// <summary>
        /// An update is a delete by referrer followed by an insert, both on the same connection.
        /// Each step checks IsPopulated on its own.
        /// </summary>
        public static void Update(IReadOnlyMetaData metadata, MetaTypeInfo typeInfo, ISessionContext session, IConnection? outerConnection)
        {
            var connection = outerConnection ?? new Connection(session);
            try
            {
                // Deleting first removes references the object no longer makes; inserting alone
                // would leave those rows behind.
                Delete(metadata.Id, typeInfo, session, connection);
                Insert(metadata, typeInfo, session, connection);
            }
            finally
            {
                if (outerConnection == null)
                    connection.Close();
            }
        }

        /// <summary>
        /// Business rules are handled here rather than through Delete and Insert. The literal
        /// RefType must equal the one set in AddBusinessRuleMetaData, or the delete will not find
        /// their rows.
        /// </summary>
        public static void DeleteBusinessRule(String ruleName, ISessionContext session, IConnection? outerConnection)
        {
            var connection = outerConnection ?? new Connection(session);
            try
            {
                var context = new MetaDataReverseIndexContext(session, connection);
                if (!IsPopulated(context))
                    return;

                // Same RefType string that AddBusinessRuleMetaData writes for each rule.
                var refType = "BusinessRuleDef";
                if (context.IsValidationContext)
                    DeleteMemoryRefs(refType, ruleName, context);
                else
                    DeleteReferences(refType, ruleName, context);
            }
            finally
            {
                if (outerConnection == null)
                    connection.Close();
            }
        }

        /// <summary>
        /// Queues the rule's references directly, without the reflection lookup Insert uses, and
        /// then flushes them.
        /// </summary>
        public static void InsertBusinessRule(BusinessRuleDef brDef, ISessionContext session, IConnection? outerConnection)
        {
            var connection = outerConnection ?? new Connection(session);
            try
            {
                var context = new MetaDataReverseIndexContext(session, connection);
                if (!IsPopulated(context))
                    return;

                // The action definition is included here, as a child quick action under the prefix
                // "ActionDefinition".
                AddBusinessRuleMetaData(brDef, context);
                BulkInsertRefs(context);
            }
            finally
            {
                if (outerConnection == null)
                    connection.Close();
            }
        }

        /// <summary>
        /// Delete by rule name, then insert, on one connection, as Update does for other metadata.
        /// </summary>
        public static void UpdateBusinessRule(BusinessRuleDef brDef, ISessionContext session, IConnection? outerConnection)
        {
            var connection = outerConnection ?? new Connection(session);
            try
            {
                DeleteBusinessRule(brDef.Name, session, connection);
                InsertBusinessRule(brDef, session, connection);
            }
            finally
            {
                if (outerConnection == null)
                    connection.Close();
            }
        }

        /// <summary>
        /// Reads the first row with the given name and deserializes its Definition JSON. Returns
        /// null when no row exists.
        /// </summary>
        public static BusinessRuleDef? GetBusinessRuleDef(String name, MetaDataReverseIndexContext context)
        {
            using (var cmd = new Query())
            {
                cmd.AddTable("Bradalin_def_businessrules");
                cmd.AddField("Definition");
                cmd.AddWhere(r => r.tf["Name"] == name);
                cmd.Connection = context.Connection;
                cmd.OrderBy("Name");

                // The loop returns on its first iteration, so only one definition is deserialized
                // even if several rows share the name.
                foreach (var r in cmd)
                {
                    var definition = (string)r.tf["Definition"];
                    return JsonReadWrite.JsonSerializer.Instance.Deserialize<BusinessRuleDef>(definition);
                }
                return null;
            }
        }

        /// <summary>
        /// Removes the references queued by the addObjectMatchings callback under RefType
        /// "ObjectMatching" with the given name as RefId.
        /// </summary>
        public static void DeleteObjectMatching(String name, ISessionContext session, IConnection? outerConnection)
        {
            var connection = outerConnection ?? new Connection(session);
            try
            {
                var context = new MetaDataReverseIndexContext(session, connection);
                if (!IsPopulated(context))
                    return;

                // Must equal the RefType that the object-matching callback sets.
                var refType = "ObjectMatching";
                if (context.IsValidationContext)
                    DeleteMemoryRefs(refType, name, context);
                else
                    DeleteReferences(refType, name, context);
            }
            finally
            {
                if (outerConnection == null)
                    connection.Close();
            }
        }

        #endregion

        #region Building the RIndex

        /// <summary>
        /// Every category pass follows the same pattern: clear the queue, add each object of the
        /// category, flush once. Flushing per category keeps the in-memory queue to one category at
        /// a time.
        /// </summary>
        private static void AddRules(MetaDataReverseIndexContext context)
        {
            // Clears the pairs left over from the previous pass, so they are not written twice.
            context.ResetRefs();
            foreach (var rule in Meta.Readonly.GetAll<IRuleMetaData>(context.Session, context.Connection))
            {
                AddRuleMetaData(rule, context);
            }
            // A single bulk write covers all the rules of the tenant.
            BulkInsertRefs(context);
        }

        private static void AddSearches(MetaDataReverseIndexContext context)
        {
            context.ResetRefs();
            foreach (var search in Meta.Readonly.GetAll<ISearchMetaData>(context.Session, context.Connection))
            {
                AddSearchMetaData(search, context);
            }
            BulkInsertRefs(context);
        }

        /// <summary>
        /// Indexes each form's own references, then, in a second flush, the form names referenced
        /// by layouts.
        /// </summary>
        private static void AddForms(MetaDataReverseIndexContext context)
        {
            context.ResetRefs();
            foreach (var form in Meta.Readonly.GetAll<IFormMetaData>(context.Session, context.Connection))
            {
                AddFormMetaData(form, context);
            }
            BulkInsertRefs(context);

            // Second pass over the layouts, for modal, preview and main form names only; the full
            // layout pass comes later in AddLayouts.
            context.ResetRefs();
            foreach (var layout in Meta.Readonly.GetAll<ILayoutMetaData>(context.Session, context.Connection))
            {
                AddLayoutFormMetaData(layout, context);
            }

            BulkInsertRefs(context);
        }

        private static void AddTables(MetaDataReverseIndexContext context)
        {
            context.ResetRefs();
            foreach (var table in Meta.Readonly.GetAll<ITableMetaData>(context.Session, context.Connection))
            {
                AddTableMetaData(table, context);
            }
            BulkInsertRefs(context);
        }

        /// <summary>
        /// Indexes each grid's references, then the grid names held in system settings.
        /// </summary>
        private static void AddGrids(MetaDataReverseIndexContext context)
        {
            context.ResetRefs();
            foreach (var grid in Meta.Readonly.GetAll<IGridMetaData>(context.Session, context.Connection))
            {
                AddGridMetaData(grid, context);
            }
            BulkInsertRefs(context);

            context.ResetRefs();
            // The setting is treated as a set of key/value pairs whose values are grid names. If
            // it is null, this second pass is skipped.
            var settings = SystemSettingsController.Get(context.Connection, "MRI.BusinessObject.Grid");
            if (settings != null)
            {
                foreach (var setting in settings)
                {
                    AddSettingGridMetaData(setting, context);
                }
                BulkInsertRefs(context);
            }
        }

        /// <summary>
        /// Indexes the layouts, then the layouts named by service request templates.
        /// </summary>
        private static void AddLayouts(MetaDataReverseIndexContext context)
        {
            context.ResetRefs();
            foreach (var layout in Meta.Readonly.GetAll<ILayoutMetaData>(context.Session, context.Connection))
            {
                AddLayoutMetaData(layout, context);
            }
            BulkInsertRefs(context);

            // Runs after the layout flush and manages its own queue reset and flush.
            AddLayoutsServiceReq(context);
        }

        /// <summary>
        /// Does nothing when the ServiceReqTemplate table does not exist in the schema.
        /// </summary>
        private static void AddLayoutsServiceReq(MetaDataReverseIndexContext context)
        {
            // Checked first so that tenants without this table do not fail on the query.
            if (global::DataLayer.SchemaQuery.TableExists(context.Connection, "ServiceReqTemplate"))
            {
                context.ResetRefs();

                using (var cmd = new Query())
                {
                    cmd.AddTable(new QuerySyntax.Table("ServiceReqTemplate"));
                    cmd.Connection = context.Connection;
                    cmd.AddFields("RecId", "Name", "BusinessObjectLayoutName");
                    // Only rows with a non-null, non-empty layout name are read, because a blank
                    // value names no layout.
                    cmd.AddWhere(r => !r.tf["BusinessObjectLayoutName"].IsNull() && r.tf["BusinessObjectLayoutName"] != "");

                    foreach (var r in cmd)
                    {
                        AddServiceReqLayoutMetaData(r.tf["RecId"].GetString(), r.tf["Name"].GetString(), r.tf["BusinessObjectLayoutName"].GetString(), context);
                    }
                    BulkInsertRefs(context);
                }
            }
        }

        /// <summary>
        /// Indexes the shelf object's calculated title expression against its table. No BuildIndex
        /// pass calls it; Insert can reach it when the type's name is ShelfObjectMetadata.
        /// </summary>
        private static void AddShelfObjectMetadata(IShelfObjectMetadata metadata, MetaDataReverseIndexContext context)
        {
            context.RefType = "ShelfObjectMetadata";
            context.RefId = metadata.Id;
            context.RefPoint = String.Empty;
            AddExpressionRefs(metadata.CalculatedTitleExpression, metadata.TableRef, null, "CalculatedTitleExpression", context);
        }

        /// <summary>
        /// Removes the references of every service request template that names a layout, so
        /// AddLayoutsServiceReq can add them again.
        /// </summary>
        private static void DeleteLayoutsServiceReq(MetaDataReverseIndexContext context)
        {
            context.ResetRefs();

            using (var cmd = new Query())
            {
                cmd.AddTable(new QuerySyntax.Table("ServiceReqTemplate"));
                cmd.Connection = context.Connection;
                cmd.AddFields("RecId");
                cmd.AddWhere(r => !r.tf["BusinessObjectLayoutName"].IsNull() && r.tf["BusinessObjectLayoutName"] != "");

                // Materializes the IDs before any delete is issued.
                var ids = cmd.Select(r => r.tf["RecId"].GetString()).ToList();

                foreach (var id in ids)
                {
                    Delete(id, "ServiceReqTemplate", context);
                }
                BulkInsertRefs(context);
            }
        }

        /// <summary>
        /// Refreshes the template-to-layout references by deleting and re-adding them.
        /// </summary>
        public static void UpdateLayoutsServiceReq(MetaDataReverseIndexContext context)
        {
            DeleteLayoutsServiceReq(context);
            AddLayoutsServiceReq(context);
        }

        /// <summary>
        /// Role window options are indexed per role; the jsonConfig of each workspace is parsed
        /// according to its type.
        /// </summary>
        private static void AddRoleWindowOptionsMetaData(MetaDataReverseIndexContext context)
        {
            context.ResetRefs();
            foreach (var roleWindowOptions in Meta.Readonly.GetAll<IRoleWindowOptions>(context.Session, context.Connection))
            {
                AddRoleWindowOptions(roleWindowOptions, context);
            }
            BulkInsertRefs(context);
        }

        private static void AddRolePolicies(MetaDataReverseIndexContext context)
        {
            context.ResetRefs();
            foreach (var policy in Meta.Readonly.GetAll<IRolePolicyMetaData>(context.Session, context.Connection))
            {
                AddRolePolicyMetaData(policy, context);
            }
            BulkInsertRefs(context);
        }

        private static void AddQuickActions(MetaDataReverseIndexContext context)
        {
            context.ResetRefs();
            foreach (var action in Meta.Readonly.GetAll<IQuickActionMetaData>(context.Session, context.Connection))
            {
                AddQuickActionMetaData(action, context);
            }
            BulkInsertRefs(context);
        }

        private static void AddRuleOverrides(MetaDataReverseIndexContext context)
        {
            context.ResetRefs();
            foreach (var oride in Meta.Readonly.GetAll<IRuleOverrideMetaData>(context.Session, context.Connection))
            {
                AddRuleOverrideMetaData(oride, context);
            }
            BulkInsertRefs(context);
        }

        /// <summary>
        /// Business rules are read from their definitions table rather than from Meta. Only visible
        /// rows are indexed, in name order.
        /// </summary>
        private static void AddBusinessRules(MetaDataReverseIndexContext context)
        {
            context.ResetRefs();
            using (var cmd = new Query())
            {
                cmd.AddTable("Bradalin_def_businessrules");
                cmd.AddField("Definition");
                // Rows that are not visible are never indexed by a full build.
                cmd.AddWhere(r => r.tf["isVisible"] == 1);
                cmd.Connection = context.Connection;
                cmd.OrderBy("Name");

                foreach (var r in cmd)
                {
                    var definition = (string)r.tf["Definition"];
                    // The null-forgiving operator assumes every stored definition deserializes to
                    // a rule.
                    AddBusinessRuleMetaData(JsonReadWrite.JsonSerializer.Instance.Deserialize<BusinessRuleDef>(definition)!, context);
                }
                BulkInsertRefs(context);
            }

        }

        /// <summary>
        /// Each validation list contributes its query conditions and its store, display and sort
        /// field refs.
        /// </summary>
        private static void AddValidationLists(MetaDataReverseIndexContext context)
        {
            context.ResetRefs();
            foreach (var vlist in Meta.Readonly.GetAll<IValidationListDefinition>(context.Session, context.Connection))
            {
                AddValidationListDefinition(vlist, context);
            }
            BulkInsertRefs(context);
        }

        /// <summary>
        /// The RefId is the rule set's TableRef, so all the field rules of one table are stored
        /// under one referrer ID.
        /// </summary>
        private static void AddRuleMetaData(IRuleMetaData rule, MetaDataReverseIndexContext context)
        {
            context.RefType = "RuleMetaData";
            context.RefId = rule.TableRef;
            context.RefPoint = "";

            // A missing or invalid TableRef records an error and stops, and no field of this rule
            // set is indexed.
            var ttable = CheckValidTableRef(rule.TableRef, context);
            if (ttable == null)
                return;

            // Each default-value rule records the target field and the fields its expression uses,
            // under "DefaultValues[Field]".
            foreach (FieldRule fvalue in rule.DefaultValues)
            {
                context.RefPoint = $"DefaultValues[{fvalue.FieldName}]";
                AddFieldRefs(rule.TableRef, fvalue.FieldName, null, null, null, context);
                AddExpressionRefs(fvalue.Expression, rule.TableRef, null, "Expression", context);
            }
            foreach (FieldRule fvalue in rule.BeforeSaveValues)
            {
                context.RefPoint = $"BeforeSaveValues[{fvalue.FieldName}]";
                AddFieldRefs(rule.TableRef, fvalue.FieldName, null, null, null, context);
                AddExpressionRefs(fvalue.Expression, rule.TableRef, null, "Expression", context);
            }

            // For AutoFill, field.Key is a field whose linked, validated or related object
            // supplies the values. That object's table becomes otherRef, so "(other)" refs in the
            // pair resolve against it.
            foreach (var field in rule.AutoFill)
            {
                foreach (var pair in field.Value)
                {
                    // Resolved once per pair, although it depends only on field.Key. When it
                    // returns null, an error may already have been recorded and "(other)" refs
                    // record another one.
                    var otherTableRef = EstablishOtherObjectContext(ttable, field.Key, context);
                    context.RefPoint = $"AutoFill[{field.Key}][{pair.Key}]";
                    AddFieldRefs(rule.TableRef, field.Key, null, otherTableRef, null, context);
                    AddFieldRefs(rule.TableRef, pair.Key, null, otherTableRef, null, context);
                    AddExpressionRefs(pair.Value.AutoFillExpression, rule.TableRef, otherTableRef, "AutoFillExpression", context);
                }
            }

            // Read-only and required expressions pass no attribute, so their references use
            // RefPoint alone, for example "ReadOnlyExpressions[Status]".
            foreach (var res in rule.ReadOnlyExpressions)
            {
                context.RefPoint = $"ReadOnlyExpressions[{res.Key}]";
                AddFieldRefs(rule.TableRef, res.Key, null, null, null, context);
                AddExpressionRefs(res.Value, rule.TableRef, null, null, context);
            }
            foreach (var res in rule.RequiredExpressions)
            {
                context.RefPoint = $"RequiredExpressions[{res.Key}]";
                AddFieldRefs(rule.TableRef, res.Key, null, null, null, context);
                AddExpressionRefs(res.Value, rule.TableRef, null, null, context);
            }
            // Regex rules only record the field they validate; the pattern itself holds no
            // references.
            if (rule.RegExValidationRules != null)
            {
                foreach (var rer in rule.RegExValidationRules)
                {
                    context.RefPoint = $"RegExValidationRules[{rer.Key}]";
                    AddFieldRefs(rule.TableRef, rer.Key, null, null, null, context);
                }
            }
            // Save validations are indexed by position, for example "ValidationOnSave[0]" followed
            // by ".MessageExpression".
            if (rule.ValidationOnSave != null)
            {
                for (int i = 0; i < rule.ValidationOnSave.Count(); i++)
                {
                    var vosr = rule.ValidationOnSave[i];
                    context.RefPoint = $"ValidationOnSave[{i}]";
                    AddExpressionRefs(vosr.MessageExpression, rule.TableRef, null, "MessageExpression", context);
                    AddExpressionRefs(vosr.ValidationExpression, rule.TableRef, null, "ValidationExpression", context);
                }
            }
            // The final state rule has a single expression, recorded under
            // "FinalStateRule.Expression".
            if (rule.FinalStateRule != null)
            {
                context.RefPoint = "FinalStateRule";
                AddExpressionRefs(rule.FinalStateRule.Expression, rule.TableRef, null, "Expression", context);
            }
        }


        /// <summary>
        /// A search's ObjectId serves as the table ref for its conditions, its hidden expression
        /// and its sort fields.
        /// </summary>
        private static void AddSearchMetaData(ISearchMetaData search, MetaDataReverseIndexContext context)
        {
            context.RefType = "SearchMetaData";
            context.RefId = search.Id;
            context.RefPoint = "";

            // Each condition records its field and, for "$"-prefixed values, its expression.
            AddSearchCondList(search.SearchConditions, search.ObjectId, "SearchConditions", context);
            // An empty otherRef is passed here, so an "(other)" prefix does not trigger the
            // no-context error and resolves against an empty table ref.
            AddExpressionRefs(search.HiddenExpression, search.ObjectId, string.Empty, "HiddenExpression", context);
            if (search.SearchSortFields != null)
            {
                for (int z = 0; z < search.SearchSortFields.Count(); z++)
                {
                    var f = search.SearchSortFields[z];
                    context.RefPoint = $"SearchSortFields[{z}].FieldName";
                    AddFieldRefs(search.ObjectId, f.Field, null, null, null, context);
                }
            }
        }

        /// <summary>
        /// For each control, indexes the field refs of data controls, the link fields of link-field
        /// controls and the state expressions of every control, then the grids named by grid
        /// controls.
        /// </summary>
        private static void AddFormMetaData(IFormMetaData form, MetaDataReverseIndexContext context)
        {
            context.RefType = "FormMetaData";
            context.RefId = form.Name;
            context.RefPoint = "";

            // A form with an invalid table is not indexed at all, including its controls.
            var tableMeta = CheckValidTableRef(form.TableRef, context);
            if (tableMeta == null)
                return;

            foreach (var controlPair in form.Controls.Values)
            {
                // Only data controls carry a FieldRef. The other control kinds only contribute
                // expressions, further down.
                if (controlPair is FormDataControlMetaData metaDataControl)
                {
                    if (metaDataControl.FieldRef != null)
                    {
                        context.RefPoint = $"Controls[{metaDataControl.Name}].FieldRef";
                        AddFieldRefs(form.TableRef, metaDataControl.FieldRef, null, null, null, context);
                    }
                    // Link-field controls also record their LinkFieldRef, and may record the
                    // related-field form of their FieldRef.
                    if (controlPair is FormLinkFieldControlMetaData linkFieldControl)
                    {
                        if (linkFieldControl.LinkFieldRef != null)
                        {
                            context.RefPoint = $"Controls[{metaDataControl.Name}].LinkFieldRef";
                            AddFieldRefs(form.TableRef, linkFieldControl.LinkFieldRef, null, null, null, context);
                        }

                        if (metaDataControl.FieldRef != null)
                        {
                            // For example, FieldRef "[link:Owner]Email" leaves "Email" in group 2.
                            // Owner's link table is then combined with each matching relationship
                            // tag to build a related-field ref.
                            Match m = reLinkField.Match(metaDataControl.FieldRef);
                            if (m.Success)
                            {
                                var noLinkFieldBaseRef = m.Groups[2].Value;

                                // Requires the link field to exist on the form's table; otherwise
                                // only the two plain refs above are recorded.
                                if (!string.IsNullOrEmpty(linkFieldControl.LinkFieldRef) && tableMeta.Fields.Keys.Contains(linkFieldControl.LinkFieldRef))
                                {
                                    var field = tableMeta.Fields[linkFieldControl.LinkFieldRef];
                                    if (field.Link != null)
                                    {
                                        foreach (var v in tableMeta.Relationships)
                                        {
                                            // Picks the relationships whose foreign key field is
                                            // the link field's ID field, so the related-field ref
                                            // goes through the relationship that implements the
                                            // link.
                                            if (v.Value.ForeignKey != null && v.Value.ForeignKey.FKField == field.IdFieldName())
                                            {
                                                // For example, a link table "Person#" and tag
                                                // "Owner" give "[Person#.Owner]Email". This matches
                                                // reRelatedField2, so the relationship def points
                                                // are recorded too.
                                                var relatedFieldName = $"[{field.Link.LinkTableRef}.{v.Value.Tag}]{noLinkFieldBaseRef}";
                                                context.RefPoint = $"Controls[{metaDataControl.Name}].FieldRef";
                                                AddFieldRefs(form.TableRef, relatedFieldName, null, null, null, context);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Control states: Expression
                context.RefPoint = $"Controls[{controlPair.Name}]";
                // State expressions are evaluated against the form's table and are recorded under
                // "Controls[name]." followed by the property name.
                AddExpressionRefs(controlPair.VisibleExpression, form.TableRef, null, "VisibleExpression", context);
                AddExpressionRefs(controlPair.StyleExpression, form.TableRef, null, "StyleExpression", context);
                AddExpressionRefs(controlPair.DisabledExpression, form.TableRef, null, "DisabledExpression", context);
                if (controlPair is FormLabelControlMetaData formLabelControl)
                {
                    AddExpressionRefs(formLabelControl.LabelExpression, form.TableRef, null, "LabelExpression", context);
                }
            }
            // Grid controls are indexed last; that method sets RefType, RefId and RefPoint itself.
            AddFormGridMetaData(form, context);
        }

        /// <summary>
        /// Records the table's own internal references: its display field, its relationships'
        /// conditions and key fields, its calculated rules and its search field lists.
        /// </summary>
        private static void AddTableMetaData(ITableMetaData table, MetaDataReverseIndexContext context)
        {
            context.RefType = "TableMetaData";
            context.RefId = table.TableRef;
            context.RefPoint = "";

            // An empty DisplayFieldRef yields no def points, since BuildKeysInternal returns an
            // empty list for a blank field.
            AddFieldRefs(table.TableRef, table.DisplayFieldRef, null, null, ReverseIndexExport.DisplayFieldRef, context);

            foreach (var relPair in table.Relationships)
            {
                var relKey = relPair.Key;
                var rel = relPair.Value;
                // The related type is the key text before the first dot. For example,
                // "Note#.TaskNotes" gives "Note#", which serves as otherRef for this
                // relationship's refs.
                var relatedTypeName = relKey.Split('.').First();
                context.RefPoint = $"Relationships[{relKey}]";
                // otherRef lets a condition's "(other)" fields resolve on the related table.
                AddExpressionRefs(rel.Condition, table.TableRef, relatedTypeName, "Condition", context);
                if (rel.UpdateFields != null)
                {
                    foreach (var updf in rel.UpdateFields)
                    {
                        AddFieldRefs(table.TableRef, updf.LeftField, null, relatedTypeName, ReverseIndexExport.UpdateFields, context);
                        AddFieldRefs(table.TableRef, updf.RightField, null, relatedTypeName, ReverseIndexExport.UpdateFields, context);
                    }
                }
                // Foreign key fields are recorded only for relationships implemented by a foreign
                // key that is actually set.
                if (rel.Implementation == RelationshipImplementation.ForeignKey && rel.ForeignKey != null)
                {
                    AddFieldRefs(table.TableRef, rel.ForeignKey.FKCategoryField, null, relatedTypeName, "ForeignKey.FKCategoryField", context);
                    AddFieldRefs(table.TableRef, rel.ForeignKey.FKField, null, relatedTypeName, "ForeignKey.FKField", context);
                    AddFieldRefs(table.TableRef, rel.ForeignKey.PKField, null, relatedTypeName, "ForeignKey.PKField", context);
                }
            }
            // Calculated rules record both the calculated field and the fields its expression
            // reads.
            foreach (var fieldRule in table.CalculatedRules)
            {
                context.RefPoint = $"CalculatedRules[{fieldRule.Key}]";
                AddFieldRefs(table.TableRef, fieldRule.Key, null, null, null, context);
                AddExpressionRefs(fieldRule.Value.CalculatedExpression, table.TableRef, null, "CalculatedExpression", context);
            }

            // Preview and default search fields share one RefPoint per list, so positions within
            // the list are not recorded.
            if (table.SearchPreviewFields != null)
            {
                context.RefPoint = $"SearchPreviewFields";
                foreach (var field in table.SearchPreviewFields)
                {
                    AddFieldRefs(table.TableRef, field.FieldRef, null, null, null, context);
                }
            }
            if (table.SearchDefaultFields != null)
            {
                context.RefPoint = $"SearchDefaultFields";
                foreach (var field in table.SearchDefaultFields)
                {
                    AddFieldRefs(table.TableRef, field.FieldRef, null, null, null, context);
                }
            }
        }

        /// <summary>
        /// Indexes the columns, with the grid passed on so that "[join:Key]" column refs resolve
        /// through grid.Joins. Formatting strings are parsed into expressions first.
        /// </summary>
        private static void AddGridMetaData(IGridMetaData grid, MetaDataReverseIndexContext context)
        {
            context.RefType = "GridMetaData";
            context.RefId = grid.Name;
            context.RefPoint = "";

            var tableMeta = CheckValidTableRef(grid.TableRef, context);
            if (tableMeta == null)
                return;

            for (int i = 0; i < grid.Columns.Count(); i++)
            {
                var column = grid.Columns[i];
                context.RefPoint = $"Columns[{i}]";
                // The grid argument is what allows BuildKeysInternal to resolve join refs; without
                // it they record an error.
                AddFieldRefs(grid.TableRef, column.FieldRef, null, null, ReverseIndexExport.FieldRef, context, grid);
                AddExpressionRefs(column.StyleExpression, grid.TableRef, null, "StyleExpression", context);
                AddExpressionRefs(column.HiddenExpression, grid.TableRef, null, "HiddenExpression", context);
                // FormattingExpr is a raw string. A parse failure records "Invalid Expression
                // String" and adds no refs.
                AddExpressionStringRefs(column.FormattingExpr, grid.TableRef, null, "FormattingExpr", context);
            }
            // Reset so that the row formatting refs are recorded at grid level rather than under
            // the last column.
            context.RefPoint = "";
            AddExpressionStringRefs(grid.RowFormattingExpr, grid.TableRef, null, "RowFormattingExpr", context);
        }

        /// <summary>
        /// Only form views contribute toolbar and child-panel refs here. Form and grid names used
        /// by any view are added by the two helpers at the end.
        /// </summary>
        private static void AddLayoutMetaData(ILayoutMetaData layout, MetaDataReverseIndexContext context)
        {
            context.RefType = "LayoutMetaData";
            context.RefId = layout.Name;
            context.RefPoint = "";

            var tableMeta = CheckValidTableRef(layout.TableRef, context);
            if (tableMeta == null)
                return;

            // Views that are not FormViewMetaData are skipped by the 'as' cast.
            for (int i = 0; i < layout.Views.Count(); i++)
            {
                var view = layout.Views[i] as FormViewMetaData;
                if (view != null)
                {
                    if (view.Toolbar != null)
                        AddToolbarItems(view.Toolbar, layout.TableRef, context);

                    for (int j = 0; j < view.ChildPanels.Count(); j++)
                    {
                        var panel = view.ChildPanels[j];
                        // The panel's relationship to the layout's table is recorded in both
                        // directions.
                        if (panel.RelationshipTag != null)
                        {
                            context.RefPoint = $"Views[{i}].ChildPanels[{j}]";
                            AddRelTagRef(layout.TableRef, panel.TableRef, panel.RelationshipTag, ReverseIndexExport.RelationshipTag, context);
                        }
                        if (panel.RollupRels != null)
                        {
                            for (int k = 0; k < panel.RollupRels.Count(); k++)
                            {
                                var rr = panel.RollupRels[k];
                                var parentRef = layout.TableRef;
                                // Walks a rollup chain one step at a time, each step starting
                                // where the previous one ended. For example, steps A to B by tag
                                // t1 and B to C by tag t2 record (A, B, t1) and then (B, C, t2).
                                for (int m = 0; m < rr.RollupChain.Count(); m++)
                                {
                                    var chain = rr.RollupChain[m];
                                    context.RefPoint = $"Views[{i}].ChildPanels[{j}].RollUpRels[{k}].RollUpChain[{m}]";
                                    AddRelTagRef(parentRef, chain.ToObjectRef, chain.RelationshipTag, ReverseIndexExport.RelationshipTag, context);
                                    // Advancing parentRef is what links each step to the table
                                    // reached by the step before it.
                                    parentRef = chain.ToObjectRef;
                                }
                            }
                        }
                        context.RefPoint = $"Views[{i}].ChildPanels[{j}]";
                        var childTableRef = panel.TableRef;
                        // The first three panel expressions run against the layout's table, with
                        // the child table as otherRef.
                        AddExpressionRefs(panel.InitiallyVisible, layout.TableRef, childTableRef, "InitiallyVisible", context);
                        AddExpressionRefs(panel.HiddenExpression, layout.TableRef, childTableRef, "HiddenExpression", context);
                        AddExpressionRefs(panel.SearchCondition, layout.TableRef, childTableRef, "SearchCondition", context);
                        // The grid filter takes the child table as the main table and the layout's
                        // table as otherRef, the reverse of the three lines above.
                        AddExpressionRefs(panel.GridFilterCondition, panel.TableRef, layout.TableRef, "GridFilterCondition", context);
                    }
                }
            }

            // Run even when the layout has no form views, so list views still record their grid
            // and preview form names.
            AddLayoutFormMetaData(layout, context);
            AddLayoutGridMetaData(layout, context);
        }

        /// <summary>
        /// No RefPoint is set per item, so toolbar refs use whatever RefPoint the caller last set.
        /// </summary>
        private static void AddToolbarItems(List<ObjectToolbarItemMetaData> toolbar, string tableRef, MetaDataReverseIndexContext context)
        {
            foreach (var item in toolbar)
            {
                AddExpressionRefs(item.HiddenExpression, tableRef, null, "HiddenExpression", context);
                AddExpressionRefs(item.DisabledExpression, tableRef, null, "DisabledExpression", context);
            }
        }
        /// <summary>
        /// Parses each workspace's jsonConfig and records the layout, form or workspace data names
        /// it contains, depending on workspaceType. Unknown types contribute only their hidden
        /// expression.
        /// </summary>
        private static void AddRoleWindowOptions(IRoleWindowOptions roleWindowOptions, MetaDataReverseIndexContext context)
        {
            context.RefType = "RoleWindowOptions";
            context.RefId = roleWindowOptions.RoleID;
            context.RefPoint = "";
            if (roleWindowOptions.Workspaces != null)
            {
                for (int i = 0; i < roleWindowOptions.Workspaces.Count(); i++)
                {
                    var workspace = roleWindowOptions.Workspaces[i];

                    // The config is a JSON object turned into nested dictionaries; JSON arrays
                    // come through as List<Object>, as the SelfServiceSearch case expects.
                    Dictionary<String, Object> workspaceConfig = JsonReadWrite.JsonObject.JsonToDictionary(workspace.jsonConfig);
                    String workspaceType = workspace.workspaceType;

                    switch (workspaceType)
                    {
                        case "ObjectWorkspace":
                        case "SelfServiceKnowledge":
                            // A missing "layout" key is skipped; a null value would fail on
                            // ToString.
                            if (workspaceConfig.TryGetValue("layout", out object? layout))
                            {
                                context.RefPoint = $"Workspaces[{i}].jsonConfig";
                                AddLayoutMetadataNameRefs(new String[] { layout.ToString()! }, "layout", context);
                            }
                            break;
                        case "MyItemsSelfService":
                            // MyItemsSelfService requires a "myItemsConfig" object whose values
                            // are each objects; the indexer and the casts throw when that shape is
                            // not present.
                            Dictionary<String, Object> myItemsConfig = (Dictionary<String, Object>)workspaceConfig["myItemsConfig"];
                            context.RefPoint = $"Workspaces[{i}].jsonConfig.myItemsConfig";
                            AddLayoutMetadataNameRefs(myItemsConfig.Values
                                .Cast<Dictionary<String, Object>>()
                                .Where(itemValue => itemValue["LayoutName"] != null)
                                .Select(itemValue => itemValue["LayoutName"].ToString()!)
                                .ToArray(), "LayoutName", context);
                            break;
                        case "SelfServiceSearch":
                            // The pattern checks skip configs whose universalSearch or
                            // SearchSources have another shape. Each source must still have a
                            // SourceConfig holding a FormName.
                            if (workspaceConfig["universalSearch"] is Dictionary<String, Object> universalSearch){
                                if (universalSearch["SearchSources"] is List<Object> searchSources){
                                    context.RefPoint = $"Workspaces[{i}].jsonConfig.universalSearch.SearchSources";
                                    AddFormMetadataNameRefs(searchSources
                                        .Cast<Dictionary<String, Object>>()
                                        .Select(searchSource => (Dictionary<String, Object>)searchSource["SourceConfig"])
                                        .Select(sourceConfig => sourceConfig["FormName"].ToString()!)
                                        .ToArray(), "FormName", context);
                                }
                            }
                            break;
                        case "UrlWorkspace":
                            // Only HTML workspaces, where IsUrl is false, refer to workspace data.
                            // A parsed boolean false formats as "False", so this matches it as
                            // well as the string.
                            if (workspaceConfig.ContainsKey("IsUrl") && workspaceConfig["IsUrl"].ToString() == "False")
                            {
                                context.RefPoint = $"Workspaces[{i}].jsonConfig";
                                AddWorkspaceDataRefs(workspaceConfig["HtmlId"].ToString()!, workspaceConfig["HtmlName"].ToString()!, "HtmlName", context);
                            }
                            break;
                        default:
                            break;
                    }
                    // Evaluated with empty table refs, because a workspace has no table of its
                    // own.
                    AddExpressionRefs(workspace.HiddenExpression, String.Empty, String.Empty, "HiddenExpression", context);
                }
            }
            // Mobile workspaces use the same parsing without the SelfServiceKnowledge case and
            // without a hidden expression, and their RefPoints start with "MobileWorkspaces".
            if (roleWindowOptions.MobileWorkspaces != null)
            {
                for (int i = 0; i < roleWindowOptions.MobileWorkspaces.Count(); i++)
                {
                    var workspace = roleWindowOptions.MobileWorkspaces[i];

                    Dictionary<String, Object> workspaceConfig = JsonReadWrite.JsonObject.JsonToDictionary(workspace.jsonConfig);
                    String workspaceType = workspace.workspaceType;

                    // Same case handling as the desktop switch above, with RefPoints prefixed
                    // "MobileWorkspaces[i]".
                    switch (workspaceType)
                    {
                        case "ObjectWorkspace":
                            if (workspaceConfig.TryGetValue("layout", out object? layout))
                            {
                                context.RefPoint = $"MobileWorkspaces[{i}].jsonConfig";
                                AddLayoutMetadataNameRefs(new String[] { layout.ToString()! }, "layout", context);
                            }
                            break;
                        case "MyItemsSelfService":
                            Dictionary<String, Object> myItemsConfig = (Dictionary<String, Object>)workspaceConfig["myItemsConfig"];
                            context.RefPoint = $"MobileWorkspaces[{i}].jsonConfig.myItemsConfig";
                            AddLayoutMetadataNameRefs(myItemsConfig.Values
                                .Cast<Dictionary<String, Object>>()
                                .Where(itemValue => itemValue["LayoutName"] != null)
                                .Select(itemValue => itemValue["LayoutName"].ToString()!)
                                .ToArray(), "LayoutName", context);
                            break;
                        case "SelfServiceSearch":
                            if (workspaceConfig["universalSearch"] is Dictionary<String, Object> universalSearch)
                            {
                                if (universalSearch["SearchSources"] is List<Object> searchSources)
                                {
                                    context.RefPoint = $"MobileWorkspaces[{i}].jsonConfig.universalSearch.SearchSources";
                                    AddFormMetadataNameRefs(searchSources
                                        .Cast<Dictionary<String, Object>>()
                                        .Select(searchSource => (Dictionary<String, Object>)searchSource["SourceConfig"])
                                        .Select(sourceConfig => sourceConfig["FormName"].ToString()!)
                                        .ToArray(), "FormName", context);
                                }
                            }
                            break;
                        case "UrlWorkspace":
                            if (workspaceConfig.ContainsKey("IsUrl") && workspaceConfig["IsUrl"].ToString() == "False")
                            {
                                context.RefPoint = $"MobileWorkspaces[{i}].jsonConfig";
                                AddWorkspaceDataRefs(workspaceConfig["HtmlId"].ToString()!, workspaceConfig["HtmlName"].ToString()!, "HtmlName", context);
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The referrer is the template row, with the RefPoint "Data[Name]" taken from the
        /// template's name.
        /// </summary>
        private static void AddServiceReqLayoutMetaData(string recId, string keyName, string layoutName, MetaDataReverseIndexContext context)
        {
            context.RefType = "ServiceReqTemplate";
            context.RefId = recId;
            context.RefPoint = $"Data[{keyName}]";
            AddLayoutMetadataNameRefs(new String[] { layoutName! }, "BusinessObjectLayoutName", context);
        }

        /// <summary>
        /// The referrer is a system setting: RefType is the settings table name, RefId is the
        /// setting key, and the value's text is the grid name.
        /// </summary>
        private static void AddSettingGridMetaData(KeyValuePair<String, Object> setting, MetaDataReverseIndexContext context)
        {
            context.RefType = "Bradalin_system_settings";
            context.RefId = setting.Key;
            context.RefPoint = "";
            AddGridMetadataNameRefs(new String[] { setting.Value.ToString()! }, "GridName", context);
        }

        /// <summary>
        /// List views name one grid. Form view panels may name a grid and pass plugin parameters,
        /// and every plugin parameter value is recorded as a Gantt chart name.
        /// </summary>
        private static void AddLayoutGridMetaData(ILayoutMetaData layoutMetaData, MetaDataReverseIndexContext context)
        {
            context.RefType = "LayoutMetaData";
            context.RefId = layoutMetaData.Name;
            context.RefPoint = "";

            for (int i = 0; i < layoutMetaData.Views.Count(); i++)
            {
                var view = layoutMetaData.Views[i];
                // View types other than List and Form contribute no grid refs.
                switch (view.Type)
                {
                    case LayoutViewType.List:
                        context.RefPoint = $"Views[{i}]";
                        var listViewMetaData = (IListViewMetaData)view;
                        AddGridMetadataNameRefs(new string[] { listViewMetaData.GridName }, "GridName", context);
                        break;
                    case LayoutViewType.Form:
                        var formViewMetaData = (IFormViewMetaData)view;
                        for (int j = 0; j < formViewMetaData.ChildPanels.Count(); j++)
                        {
                            var panel = formViewMetaData.ChildPanels[j];
                            if (!String.IsNullOrEmpty(panel.GridName))
                            {
                                context.RefPoint = $"Views[{i}].ChildPanels[{j}]";
                                AddGridMetadataNameRefs(new string[] { panel.GridName }, "GridName", context);
                            }
                            // Every plugin parameter is treated as a chart name, whatever the
                            // plugin is, so values that name no chart still produce def points.
                            if (panel.PluginParams != null)
                            {
                                for (int k = 0; k < panel.PluginParams.Count(); k++)
                                {
                                    var plugin = panel.PluginParams[k];
                                    context.RefPoint = $"Views[{i}].ChildPanels[{j}].PluginParams[{k}]";
                                    // A null value is skipped, but an empty string still yields a
                                    // def point with an empty name.
                                    AddGanttChartDataRefs(plugin.Value, "Value", context);
                                }
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Records the grid named by each grid-category control; controls with an empty grid name
        /// are skipped.
        /// </summary>
        private static void AddFormGridMetaData(IFormMetaData formMetaData, MetaDataReverseIndexContext context)
        {
            context.RefType = "FormMetaData";
            context.RefId = formMetaData.Name;
            context.RefPoint = "";

            // Filtering by category is what makes the cast to GridControlMetaData below hold.
            foreach (var control in formMetaData.Controls.Select(control => control.Value).Where(controlVal => controlVal.Category == FormControlCategory.Grid))
            {
                context.RefPoint = "Controls.control";
                // Throws InvalidCastException if a grid-category control is not a
                // GridControlMetaData.
                var gridControl = (GridControlMetaData)control;
                if (!String.IsNullOrEmpty(gridControl.GridName))
                {
                    AddGridMetadataNameRefs(new string[] { gridControl.GridName }, "GridName", context);
                }
            }
        }

        /// <summary>
        /// Records form names used by a layout: creation and edit modal forms, list view preview
        /// forms and form view main forms.
        /// </summary>
        private static void AddLayoutFormMetaData(ILayoutMetaData layoutMetaData, MetaDataReverseIndexContext context)
        {
            context.RefType = "LayoutMetaData";
            context.RefId = layoutMetaData.Name;
            context.RefPoint = "";

            // Each modal form entry may name a creation form, an edit form or both, all under
            // "ModalForms[key]".
            if (layoutMetaData.ModalForms != null)
            {
                foreach (var form in layoutMetaData.ModalForms)
                {
                    var modalForm = (IObjectModalForms)form.Value;
                    if (modalForm.CreationForm != null)
                    {
                        context.RefPoint = $"ModalForms[{form.Key}]";
                        AddFormMetadataNameRefs(new string[] { modalForm.CreationForm }, "CreationForm", context);
                    }
                    if (modalForm.EditForm != null)
                    {
                        context.RefPoint = $"ModalForms[{form.Key}]";
                        AddFormMetadataNameRefs(new string[] { modalForm.EditForm }, "EditForm", context);
                    }
                }
            }

            for (int i = 0; i < layoutMetaData.Views.Count(); i++)
            {
                var view = layoutMetaData.Views[i];
                // The casts rely on view.Type matching the view's runtime interface.
                switch (view.Type)
                {
                    case LayoutViewType.List:
                        var listViewMetaData = (IListViewMetaData)view;
                        if (!String.IsNullOrEmpty(listViewMetaData.PreviewFormName))
                        {
                            context.RefPoint = $"Views[{i}]";
                            AddFormMetadataNameRefs(new string[] { listViewMetaData.PreviewFormName }, "PreviewFormName", context);
                        }
                        if (listViewMetaData.PreviewForms != null)
                        {
                            for (int j = 0; j < listViewMetaData.PreviewForms.Count(); j++)
                            {
                                var previewForm = listViewMetaData.PreviewForms[j];
                                context.RefPoint = $"Views[{i}].PreviewForms[{j}]";
                                AddFormMetadataNameRefs(new string[] { previewForm.Form }, "Form", context);
                            }
                        }
                        break;
                    case LayoutViewType.Form:
                        var formViewMetaData = (IFormViewMetaData)view;
                        if (!String.IsNullOrEmpty(formViewMetaData.MainFormName))
                        {
                            context.RefPoint = $"Views[{i}]";
                            AddFormMetadataNameRefs(new string[] { formViewMetaData.MainFormName }, "MainFormName", context);
                        }
                        if (formViewMetaData.ChildPanels != null)
                        { 
                            for (int j = 0; j < formViewMetaData.ChildPanels.Count(); j++)
                            {
                                var panel = formViewMetaData.ChildPanels[j];
                                // MainForms maps keys to form names; empty names are skipped.
                                if(panel.MainForms != null)
                                {
                                    foreach(KeyValuePair<String, String> pair in panel.MainForms)
                                    {
                                        if (!String.IsNullOrEmpty(pair.Value))
                                        {
                                            context.RefPoint = $"Views[{i}].ChildPanels[{j}].MainForms.{pair.Key}";
                                            AddFormMetadataNameRefs(new string[] { pair.Value }, "", context);
                                        }
                                    }       
                                }
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// A stored expression with an empty TableRef is still indexed, with a null or empty table
        /// context; a non-empty TableRef that does not exist stops indexing.
        /// </summary>
        private static void AddStoredExpressionMetaData(IStoredExpressionMetaData storedExpression, MetaDataReverseIndexContext context)
        {
            context.RefType = "StoredExpressionMetaData";
            context.RefId = storedExpression.Id;
            context.RefPoint = "";
            var refTableRef = storedExpression.TableRef;

            // Only a non-empty invalid ref stops indexing. CheckValidTableRef is not reached for
            // an empty ref, so no "no TableRef" error is recorded for global expressions.
            if (!String.IsNullOrEmpty(refTableRef) && CheckValidTableRef(refTableRef, context) == null)
                return;
          
            AddExpressionRefs(storedExpression.Expression, refTableRef, "", "Expression", context);
        }

        private static void AddQuickActionMetaData(IQuickActionMetaData action, MetaDataReverseIndexContext context)
        {
            AddQuickActionMetaDataX(action, context, null);
        }

        /// <summary>
        /// Indexes a quick action and recurses into composite and template children. A child
        /// context carries a RefPrefix such as "actions[2]" that starts every child RefPoint, while
        /// AddReference records the root context's RefType and RefId, so child refs are filed under
        /// the top-level action or rule.
        /// </summary>
        private static void AddQuickActionMetaDataX(IQuickActionMetaData action, MetaDataReverseIndexContext context, String? parentRef)
        {
            context.RefType = "QuickActionMetaData";
            context.RefId = action.Id;
            // A top-level action has no prefix, so its RefPoints start empty.
            var refPrefix = context.RefPrefix ?? "";
            context.RefPoint = refPrefix;
            var actionTableRef = action.TableRef;

            // A child action inherits its parent's table when it has none. A child whose table
            // differs from the parent's records an error and keeps its own table.
            if (parentRef != null)
            {
                if (actionTableRef != null && actionTableRef != parentRef)
                {
                    context.AddError($"Quick Action child action with mis-matched TableRefs: {action.Id} {actionTableRef} {parentRef}");
                }
                else
                {
                    actionTableRef = parentRef;
                }
            }

            // An invalid table stops indexing here, so the child actions of this action are not
            // indexed either.
            if (CheckValidTableRef(actionTableRef, context) == null)
                return;

            AddExpressionRefs(action.DisabledExpression, actionTableRef, null, "DisabledExpression", context);
            AddExpressionRefs(action.HiddenExpression, actionTableRef, null, "HiddenExpression", context);

            // The type checks are independent ifs, so an action implementing several interfaces is
            // indexed for each of them.
            if (action is IUpdateObjectActionMetaData uoa)
            {
                AddActionFieldValues(uoa.FieldValues, actionTableRef, actionTableRef, null, "FieldValues", refPrefix, context, uoa.RelationshipPath);
            }

            // Each baseline parameter's expression is recorded under the parameter name, or under
            // an empty attribute when the name is null.
            if (action is IBaselineActionMetaData bla && bla.baselineParameters != null)
            {
                context.RefPoint = refPrefix;
                for (int i = 0; i < bla.baselineParameters.Count; i++)
                {
                    AddExpressionRefs(bla.baselineParameters[i].Expression, actionTableRef, null, bla.baselineParameters[i].Parameter ?? "", context);
                }
            }

            // Each export column contributes either its value expression or its field ref, never
            // both, recorded under the column header.
            if (action is IExportToExcelGridActionMetaData eea && eea.GridDef != null)
            {
                context.RefPoint = refPrefix;
                foreach (var column in eea.GridDef.Columns)
                {
                    if (column.ValueExpression != null)
                    {
                        AddExpressionRefs(column.ValueExpression, actionTableRef, null, column.Header, context);
                    }
                    else if (column.FieldRef != null)
                    {
                        AddFieldRefs(actionTableRef, column.FieldRef, null, null, column.Header, context);
                    }
                }
            }

            // Local helper: reads the string property named by the lambda, resolves a "$(n)"
            // placeholder in it to an expression, and records that expression's refs. The
            // attribute defaults to the property name, so m => m.ProgramPath records under
            // "ProgramPath".
            void AddParameterExpressionRefs<T>(T quickAction, IReadOnlyList<IExpressionMetaData> expressions, System.Linq.Expressions.Expression<Func<T, String>> propertySelector, String? attributeName = null) where T : IQuickActionMetaData
            {
                // The lambda body must be a plain property access; any other form fails these
                // casts.
                var prop = (System.Reflection.PropertyInfo)((System.Linq.Expressions.MemberExpression)propertySelector.Body).Member;
                // A property without a "$(n)" placeholder, or a null value, yields no expression
                // and no refs.
                var exp = GetExpressionFromParameter(prop.GetValue(quickAction) as String, expressions);
                if (exp != null)
                    AddExpressionRefs(exp, actionTableRef, null, attributeName ?? prop.Name, context);
            }

            // Program path and arguments are resolved through placeholders; the output field is a
            // plain field ref.
            if (action is IRemoteScriptExecutionActionMetaData rsea)
            {
                context.RefPoint = refPrefix;
                AddParameterExpressionRefs(rsea, rsea.Expressions, m => m.ProgramPath);
                AddParameterExpressionRefs(rsea, rsea.Expressions, m => m.Parameters, "Arguments");

                if (!String.IsNullOrEmpty(rsea.OutputField))
                {
                    AddFieldRefs(actionTableRef, rsea.OutputField!, null, null, "OutputField", context);
                }
            }

            // Title and message are resolved through placeholders, then each To entry, which is
            // recorded as "To[i]".
            if (action is IMobilePushNotificationActionMetaData mpn)
            {
                context.RefPoint = refPrefix;
                AddParameterExpressionRefs(mpn, mpn.Expressions, m => m.Title);
                AddParameterExpressionRefs(mpn, mpn.Expressions, m => m.Message);

                // Each To entry is a placeholder string indexing mpn.Expressions.
                if (mpn.To.Expressions != null)
                {
                    for (int i = 0; i < mpn.To.Expressions.Count; i++)
                    {
                        var exp = GetExpressionFromParameter(mpn.To.Expressions[i], mpn.Expressions);
                        if (exp != null)
                        {
                            AddExpressionRefs(exp, actionTableRef, null, $"To[{i}]", context);
                        }
                    }
                }
            }

            if (action is ISendMobileNotificationActionMetaData sdn)
            {
                context.RefPoint = refPrefix;
                AddParameterExpressionRefs(sdn, sdn.Expressions, m => m.To);
                AddParameterExpressionRefs(sdn, sdn.Expressions, m => m.Message);
            }

            if (action is ILicenseManagerActionMetaData lma)
            {
                context.RefPoint = refPrefix;
                AddActionFieldValues(lma.FieldValues, actionTableRef, actionTableRef, null, "FieldValues", refPrefix, context);
            }

            // Each web service input parameter records its expression under the parameter's name.
            if (action is IIPCMWebServiceActionMetaData ipmwsa && ipmwsa.InputParameters != null)
            {
                context.RefPoint = refPrefix;
                ipmwsa.InputParameters.ForEach(p => AddExpressionRefs(p.Expression, actionTableRef, null, p.Parameter, context));
            }

            // Child inserts record the relationship used, then resolve field names on the child
            // table and their expressions on the action's table.
            if (action is IInsertChildObjectActionMetaData ica)
            {
                context.RefPoint = refPrefix;
                AddRelTagRef(actionTableRef, ica.ChildTableRef, ica.RelationshipTag, ReverseIndexExport.RelationshipTag, context);
                // tableRef and expTableRef differ here: the fields belong to ChildTableRef, while
                // their expressions read the action's table.
                AddActionFieldValues(ica.FieldValues, ica.ChildTableRef, actionTableRef, null, "FieldValues", refPrefix, context);
            }

            if(action is IInsertObjectActionMetaData ioa)
            {
                AddActionFieldValues(ioa.FieldValues, ioa.ChildTableRef, actionTableRef, null, "FieldValues", refPrefix, context);
            }

            // Each child action gets a context with the prefix "actions[i]" and inherits the
            // parent's table.
            if (action is ICompositeActionMetaData caa && caa.actions != null)
            {
                for (int i = 0; i < caa.actions.Count(); i++)
                {
                    // A separate child context gives the child its own prefix without changing the
                    // RefPoint state of the parent's context.
                    var childContext = new MetaDataReverseIndexContext(context, $"actions[{i}]");
                    AddQuickActionMetaDataX(caa.actions[i], childContext, actionTableRef);
                }
            }

            // Variables actions record stored values, stored prompts and parameter expressions.
            if (action is IVariablesActionMetaData vaa && vaa.ParameterValues != null && vaa.ParameterValues.Any())
            {
                context.RefPoint = refPrefix;
                AddVariableActionMetaDataValues(context, actionTableRef, vaa);
            }

            // Records the relationship to the child table, then the search query conditions
            // relative to the action's declared TableRef.
            if (action is ISearchAndLinkActionMetaDataBase slcaa)
            {
                context.RefPoint = refPrefix;
                AddRelTagRef(actionTableRef, slcaa.ChildTableRef, slcaa.RelationshipTag, ReverseIndexExport.RelationshipTag, context);
                // slcaa.TableRef is used as parentTableRef, not the inherited actionTableRef, so a
                // child action with a null TableRef passes null here.
                AddSearchCondList(slcaa.SearchQuery, slcaa.TableRef, "SearchQuery", context);
            }

            if (action is IInventoryManagerActionMetaData iaa)
            {
                AddActionFieldValues(iaa.FieldValues, actionTableRef, actionTableRef, null, "FieldValues", refPrefix, context);
            }

            // The child filter is evaluated against the child table, without an otherRef.
            if (action is IRunForChildActionMetaData rca)
            {
                context.RefPoint = refPrefix;
                AddRelTagRef(actionTableRef, rca.ChildTableRef, rca.RelationshipTag, ReverseIndexExport.RelationshipTag, context);
                AddExpressionRefs(rca.ChildFilterExpr, rca.ChildTableRef, null, "ChildFilterExpr", context);
            }

            // Clone actions record overwritten field values and each relationship to be cloned.
            if (action is ICloneObjectActionMetaData coa)
            {
                context.RefPoint = refPrefix;
                AddActionFieldValues(coa.FieldValues, actionTableRef, actionTableRef, null, "FieldValues", refPrefix, context);
                if (coa.RelationshipValues != null)
                {
                    for (int i = 0; i < coa.RelationshipValues.Count(); i++)
                    {
                        var rv = coa.RelationshipValues[i];
                        context.RefPoint = $"{refPrefix}.RelationshipValues[{i}]";
                        // Each cloned relationship is recorded in both directions, with the
                        // attribute "Tag".
                        AddRelTagRef(actionTableRef, rv.ChildTableRef, rv.Tag, "Tag", context);
                    }
                }
            }

            // The link filter uses the child object as otherRef, so "(other)" fields resolve on
            // it.
            if (action is ILinkObjectActionMetaData loa)
            {
                context.RefPoint = refPrefix;
                AddExpressionRefs(loa.ChildFilterExpr, actionTableRef, loa.ChildObject, "ChildFilterExpr", context);
            }

            // Template items recurse exactly as composite actions do.
            if (action is ITemplateItemActionMetaData tia && tia.actions != null)
            {
                for (int i = 0; i < tia.actions.Count(); i++)
                {
                    var childContext = new MetaDataReverseIndexContext(context, $"actions[{i}]");
                    AddQuickActionMetaDataX(tia.actions[i], childContext, actionTableRef);
                }
            }
          

            // The web request parts are recorded with the shared attribute "Expression".
            if (action is IWebRequestActionMetaData wra)
            {
                context.RefPoint = refPrefix;
                AddWebRequestActionMetaDataValues(context, actionTableRef, wra);
            }

            if (action is IPopupActionMetaData pa)
            {
                context.RefPoint = refPrefix;
                AddPopupActionMetaDataValues(context, actionTableRef, pa);
            }

            // Notification fields are plain field refs, recorded as "Fields[i]".
            if (action is INotificationActionMetaData na)
            {
                context.RefPoint = refPrefix;
                for (int i = 0; i < na.Fields.Count(); i++)
                {
                    var field = na.Fields[i];
                    AddFieldRefs(actionTableRef, field, null, null, $"Fields[{i}]", context);
                }
            }

            // Email address fields and expressions pass RelationshipPath, so "[top.]" and
            // "[parent.]" prefixes in them resolve against the action's relationship chain.
            if (action is ISendEmailActionMetaData sea)
            {
                context.RefPoint = refPrefix;
                if (sea.To != null)
                {
                    for (int i = 0; i < sea.To.Fields.Count(); i++)
                    {
                        var field = sea.To.Fields[i];
                        // The grid argument is null; only the relationship path is passed on.
                        AddFieldRefs(actionTableRef, field, null, null, $"To.Fields[{i}]", context, null, sea.RelationshipPath);
                    }
                }
                if (sea.From != null)
                {
                    for (int i = 0; i < sea.From.Fields.Count(); i++)
                    {
                        var field = sea.From.Fields[i];
                        AddFieldRefs(actionTableRef, field, null, null, $"From.Fields[{i}]", context, null, sea.RelationshipPath);
                    }
                }
                if (sea.Cc != null)
                {
                    for (int i = 0; i < sea.Cc.Fields.Count(); i++)
                    {
                        var field = sea.Cc.Fields[i];
                        AddFieldRefs(actionTableRef, field!, null, null, $"Cc.Fields[{i}]", context, null, sea.RelationshipPath);
                    }
                }
                if (sea.Bcc != null)
                {
                    for (int i = 0; i < sea.Bcc.Fields.Count(); i++)
                    {
                        var field = sea.Bcc.Fields[i];
                        AddFieldRefs(actionTableRef, field!, null, null, $"Bcc.Fields[{i}]", context, null, sea.RelationshipPath);
                    }
                }
                // Expressions are recorded by position as "Expressions[i]".
                if (sea.Expressions != null)
                {
                    for (int i = 0; i < sea.Expressions.Count(); i++)
                    {
                        AddExpressionRefs(sea.Expressions[i], actionTableRef, null, $"Expressions[{i}]", context, sea.RelationshipPath);
                    }
                }
            }
        }

        /// <summary>
        /// URL, body and header expressions all use the attribute "Expression", so their refs
        /// cannot be told apart by RefPoint.
        /// </summary>
        private static void AddWebRequestActionMetaDataValues(MetaDataReverseIndexContext context, String actionTableRef, IWebRequestActionMetaData wra)
        {
            if (wra.UrlExpression != null)
            {
                AddExpressionRefs(wra.UrlExpression, actionTableRef, null, "Expression", context);
            }
            if (wra.BodyExpression != null)
            {
                AddExpressionRefs(wra.BodyExpression, actionTableRef, null, "Expression", context);
            }
            if (wra.Headers.Any())
            {
                foreach (var header in wra.Headers)
                {
                    if (header.Expression != null)
                        AddExpressionRefs(header.Expression, actionTableRef, null, "Expression", context);
                }
            }
        }

        /// <summary>
        /// Title and content share the attribute "Expression", as the web request parts do.
        /// </summary>
        private static void AddPopupActionMetaDataValues(MetaDataReverseIndexContext context, String actionTableRef, IPopupActionMetaData pa)
        {
            if (pa.TitleExpression != null)
            {
                AddExpressionRefs(pa.TitleExpression, actionTableRef, null, "Expression", context);
            }
            if (pa.ContentExpression != null)
            {
                AddExpressionRefs(pa.ContentExpression, actionTableRef, null, "Expression", context);
            }
        }

        /// <summary>
        /// Stored values and stored prompts are recorded by name. Each parameter's expression is
        /// recorded unless its root node is a bare Parameter node.
        /// </summary>
        private static void AddVariableActionMetaDataValues(MetaDataReverseIndexContext context, String actionTableRef, IVariablesActionMetaData vaa)
        {
            // Null or empty input returns without any refs.
            if (vaa == null || vaa.ParameterValues == null || !vaa.ParameterValues.Any() || context == null)
                return;

            foreach (var paramval in vaa.ParameterValues)
            {
                if (paramval.Type == VariableType.StoredValue)
                {
                    AddStoredValueRefs(paramval.Name, "QuickActionStoredValue", context);
                }
                if (paramval.Type == VariableType.StoredPrompt)
                {
                    AddStoredPromptRefs(paramval.Name, "QuickActionStoredPrompt", context);
                }

                // When Expression is null, the null-conditional chain compares null with
                // Parameter, which is unequal, and AddExpressionRefs then returns at once for the
                // null expression.
                if (paramval.Expression?.Tree?.Kind != ExpressionMetaData.NodeKind.Parameter)
                {
                    AddExpressionRefs(paramval.Expression, actionTableRef, "", "Expression", context);
                }
            }
        }

        /// <summary>
        /// The keys of the row conditions are table refs, and each expression is resolved against
        /// its key's table.
        /// </summary>
        private static void AddRolePolicyMetaData(IRolePolicyMetaData policy, MetaDataReverseIndexContext context)
        {
            context.RefType = "RolePolicyMetaData";
            context.RefId = policy.RoleID;
            context.RefPoint = "";

            var accessPolicy = policy.Policy;

            if (accessPolicy.BusinessObjectRowConditions != null)
            {
                foreach (var boRowCondition in accessPolicy.BusinessObjectRowConditions)
                {
                    context.RefPoint = $"BusinessObjectRowConditions[{boRowCondition.Key}]";
                    // Group conditions are searched one level deep, and only their direct
                    // expression children are recorded.
                    if (boRowCondition.Value is ExpressionRowCondition expRow)
                    {
                        AddExpressionRefs(expRow.Expression, boRowCondition.Key, null, "Expression", context);
                    }
                    else if (boRowCondition.Value is GroupRowCondition groupRow)
                    {
                        // Recorded as "Conditions[i].Expression", with i being the position within
                        // the group.
                        for (int i=0; i<groupRow.Conditions.Count(); i++)
                        {
                            if (groupRow.Conditions[i] is ExpressionRowCondition expRow2)
                            {
                                AddExpressionRefs(expRow2.Expression, boRowCondition.Key, null, $"Conditions[{i}].Expression", context);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same shape as AddRuleMetaData, but the RefId is the override's own ID, and default
        /// values are indexed by position.
        /// </summary>
        private static void AddRuleOverrideMetaData(IRuleOverrideMetaData oride, MetaDataReverseIndexContext context)
        {
            context.RefType = "RuleOverrideMetaData";
            context.RefId = oride.Id;
            context.RefPoint = "";

            var ttable = CheckValidTableRef(oride.TableRef, context);
            if (ttable == null)
                return;

            if (oride.DefaultValues != null)
            {
                // Each default value records its field under "FieldName" and its expression under
                // "Expression".
                for (int i=0; i<oride.DefaultValues.Count(); i++)
                {
                    context.RefPoint = $"DefaultValues[{i}]";
                    var fvalue = oride.DefaultValues[i];
                    AddFieldRefs(oride.TableRef, fvalue.FieldName, null, null, "FieldName", context);
                    AddExpressionRefs(fvalue.Expression, oride.TableRef, null, "Expression", context);
                }
            }

            if (oride.ReadOnly != null)
            {
                foreach (var res in oride.ReadOnly)
                {
                    context.RefPoint = $"ReadOnly[{res.Key}]";
                    AddFieldRefs(oride.TableRef, res.Key, null, null, null, context);
                    AddExpressionRefs(res.Value, oride.TableRef, null, null, context);
                }
            }
            if (oride.Required != null)
            {
                foreach (var res in oride.Required)
                {
                    context.RefPoint = $"Required[{res.Key}]";
                    AddFieldRefs(oride.TableRef, res.Key, null, null, null, context);
                    AddExpressionRefs(res.Value, oride.TableRef, null, null, context);
                }
            }
            if (oride.RegExValidationRules != null)
            {
                foreach (var rer in oride.RegExValidationRules)
                {
                    context.RefPoint = $"RegExValidationRules[{rer.Key}]";
                    AddFieldRefs(oride.TableRef, rer.Key, null, null, null, context);
                }
            }
        }

        /// <summary>
        /// Records the rule's relationship, its condition, its trigger fields and its action. Rules
        /// whose table is invalid are skipped entirely.
        /// </summary>
        private static void AddBusinessRuleMetaData(BusinessRuleDef brDef, MetaDataReverseIndexContext context)
        {
            context.RefType = "BusinessRuleDef";
            context.RefId = brDef.Name;
            context.RefPoint = "";

            var ttable = CheckValidTableRef(brDef.TableRef, context);
            if (ttable == null)
                return;

            // Records nothing when OtherTableRef is empty, because AddRelTagRef returns early.
            AddRelTagRef(brDef.TableRef, brDef.OtherTableRef, brDef.RelationshipTag, ReverseIndexExport.RelationshipTag, context);
            AddExpressionRefs(brDef.ConditionalExpression, brDef.TableRef, brDef.OtherTableRef, "ConditionalExpression", context);

            if (brDef.TriggerConditions != null)
            {
                for (int i = 0; i < brDef.TriggerConditions.Count(); i++)
                {
                    var tc = brDef.TriggerConditions[i];
                    context.RefPoint = $"TriggerConditions[{i}]";
                    AddFieldRefs(brDef.TableRef, tc.FieldName, null, null, "FieldName", context);
                }
            }

            // The action is indexed as a child quick action with the prefix "ActionDefinition" and
            // the rule's table as parent, so its refs are filed under the rule.
            if (brDef.ActionDefinition != null)
            {
                var childContext = new MetaDataReverseIndexContext(context, "ActionDefinition");
                AddQuickActionMetaDataX(brDef.ActionDefinition, childContext, brDef.TableRef);
            }
        }

        /// <summary>
        /// Validation lists record their query conditions and their store, display and sort field
        /// refs against the list's table.
        /// </summary>
        private static void AddValidationListDefinition(IValidationListDefinition vlist, MetaDataReverseIndexContext context)
        {
            context.RefType = "ValidationListDefinition";
            context.RefId = vlist.Id;
            context.RefPoint = "";

            var tableMeta = CheckValidTableRef(vlist.TableRef, context);
            if (tableMeta == null)
                return;

            if (vlist.Query != null)
            {
                AddSearchCondList(vlist.Query, vlist.TableRef, "Query", context);
            }

            // Reset after the query, so the field refs below are recorded at list level.
            context.RefPoint = "";

            if (vlist.StoreValue != null)
            {
                AddFieldRefs(vlist.TableRef, vlist.StoreValue.FieldRef, null, null, "StoreValue.FieldRef", context);
            }

            if (vlist.DisplayValue != null)
            {
                AddFieldRefs(vlist.TableRef, vlist.DisplayValue.FieldRef, null, null, "DisplayValue.FieldRef", context);
            }

            if (vlist.SortField != null)
            {
                AddFieldRefs(vlist.TableRef, vlist.SortField.FieldRef, null, null, "SortField.FieldRef", context);
            }

        }
        /// <summary>
        /// Links the webhook to its quick action: the def point names the quick action, with the
        /// Webhook attribute, and the RefValue is the webhook's name.
        /// </summary>
        private static void AddWebhookMetaData(IWebhookMetaData webhookMetaData, MetaDataReverseIndexContext context)
        {
            context.RefType = "WebhookMetaData";
            context.RefId = webhookMetaData.Id;
            context.RefPoint = String.Empty;

            // The quick action is looked up by the webhook's QuickAction_Valid value; no
            // connection is passed.
            var quickActionData = Meta.Readonly.Get<IQuickActionMetaData>(webhookMetaData.QuickAction_Valid, context.Session);
            var tableRefData = quickActionData.TableRef;

            if (!String.IsNullOrEmpty(tableRefData) && CheckValidTableRef(tableRefData, context) == null)
                return;

            context.RefPoint = "Webhook";
            // For example, a 130-character action name is cut to 100 characters, so the def point
            // stays within the fixed length.
            var truncateName = quickActionData.Name.TruncateIfExceedsLength(QuickActionNameTruncateLength);
            // The stored RefPoint becomes "Webhook.Webhook", because the attribute is appended to
            // the RefPoint set above.
            AddReference($"QuickAction[{truncateName}].Webhook", "Webhook", webhookMetaData.Name, context);
        }


        #endregion

        #region Ref and DefPoint Linking

        /// <summary>
        /// Records one reference per def point, all with the same attribute and value.
        /// </summary>
        private static void AddReferences(List<String> defPoints, String? attribute, String refValue, MetaDataReverseIndexContext context)
        {
            defPoints.ForEach(dp => { AddReference(dp, attribute, refValue, context); });
        }

        /// <summary>
        /// Combines the context's RefPoint and the attribute into the stored RefPoint and queues
        /// the pair.
        /// </summary>
        private static void AddReference(String defPoint, String? attribute, String refValue, MetaDataReverseIndexContext context)
        {
            var refPoint = context.RefPoint;

            // For example, RefPoint "Columns[3]" with attribute "FieldRef" gives
            // "Columns[3].FieldRef". An empty RefPoint gives just "FieldRef", and a null attribute
            // leaves the RefPoint as it is.
            if (attribute != null)
            {
                if (string.IsNullOrEmpty(refPoint))
                {
                    refPoint = attribute;
                }
                else
                {
                    refPoint = refPoint + "." + attribute;
                }
            }

            if (UseBulkInsert)
            {
                // The referrer comes from context.Root, so references made through child contexts
                // are filed under the top-level object.
                var refAttrib = new MetaDataReference(refPoint, refValue, context.Root.RefType, context.Root.RefId);

                var kv = new KeyValuePair<String, MetaDataReference>(defPoint, refAttrib);
                context.Refs.Add(kv);
            }
            else
            {
                // Immediate-write path, used only when UseBulkInsert is false.
                var m = SplitObjectTypeAndId(defPoint);
                if (context.IsValidationContext)
                    InsertMemoryRef(m.Groups[1].Value, m.Groups[2].Value, defPoint, context.Root.RefType, context.Root.RefId, refPoint, refValue, context);
                else
                    InsertReference(m.Groups[1].Value, m.Groups[2].Value, defPoint, context.Root.RefType, context.Root.RefId, refPoint, refValue, context);
            }
        }

        /// <summary>
        /// Throws for a def point without a "Word[...]" followed by more text, so every stored row
        /// has an object type and an ID.
        /// </summary>
        private static Match SplitObjectTypeAndId(String defPoint)
        {
            var m = reObjTypeAndId.Match(defPoint);
            if (!m.Success)
                throw new ApplicationException($"Unexpected DefPoint format: {defPoint}");
            return m;
        }

        /// <summary>
        /// Expands one field ref string into every def point it touches, such as traversed
        /// relationships, link fields and the final field. Each def point is recorded with the raw
        /// field string as its RefValue.
        /// </summary>
        public static void AddFieldRefs(String tableRef, String value, String? keyAttrib, String? otherRef, String? refAttrib, MetaDataReverseIndexContext context,
            IGridMetaData? grid = null, String? actionRelPath = null)
        {
            AddReferences(BuildKeysInternal(tableRef, value, keyAttrib, otherRef, context, grid, actionRelPath), refAttrib, value, context);
        }

        /// <summary>
        /// Walks the stored expression's relationship chain, recording relationship def points as
        /// it moves from table to table, then records the stored expression's own def point.
        /// </summary>
        private static void AddStoredExpressionRefs(IStoredExpressionNode storedExpressionNode, String tableRef, String? otherRef, String? refAttrib, MetaDataReverseIndexContext context)
        {
            var relationshipDefPoints = new List<string>();
            // The lambda reassigns the captured tableRef, so each step starts from the table the
            // previous step reached.
            storedExpressionNode.Relationship.AsStack().ForEach((node) =>
            {
                // "Any" and "All" steps record nothing and leave the current table unchanged.
                if(node.RelationshipKind is ExpressionMetaData.RelationshipKind.Any or ExpressionMetaData.RelationshipKind.All) return; //no ref
                // A "Previous" step switches to otherRef without recording a relationship.
                if(node.RelationshipKind == ExpressionMetaData.RelationshipKind.Previous)
                {
                    tableRef = otherRef!;
                    return;
                }
                var tempVar = node.TypeName + "#" + node.SubtypeName;
                // A "Self" step only sets the current table from the node's type and subtype.
                if (node.RelationshipKind == ExpressionMetaData.RelationshipKind.Self) 
                {
                    tableRef = tempVar;
                    return;
                }
                // Any other step records the relationship in both directions before moving on to
                // "Type#Subtype".
                AddRelationshipDefPoint(relationshipDefPoints, tableRef, tempVar, node.Tag, null, context);
                AddRelationshipDefPoint(relationshipDefPoints, tempVar, tableRef, node.Tag, null, context);
                tableRef = tempVar;
            });

            // Every relationship def point is recorded with the same RefValue as the stored
            // expression itself.
            var defPoint = storedExpressionNode.ToMetaDataDefPoint();
            var expReference = storedExpressionNode.ToExpressionReference();
            AddReference(defPoint, refAttrib, expReference, context);
            AddReferences(relationshipDefPoints, refAttrib, expReference, context);
        }


        /// <summary>
        /// The def point is built from the name, and the name is also the RefValue.
        /// </summary>
        private static void AddStoredValueRefs(string storedValueName, String? attribute, MetaDataReverseIndexContext context)
        {
            AddReference(BuildStoredValueDefPoint(storedValueName), attribute, storedValueName, context);
        }

        private static void AddStoredPromptRefs(string storedPromptName, String? attribute, MetaDataReverseIndexContext context)
        {
            AddReference(BuildStoredPromptDefPoint(storedPromptName), attribute, storedPromptName, context);
        }

        /// <summary>
        /// Records the fields listed in exp.FieldRefs, then walks the tree for stored expression
        /// nodes and GetStoredValue or StoredPrompt calls with a literal name. A null expression
        /// adds nothing.
        /// </summary>
        public static void AddExpressionRefs(IExpressionMetaData? exp, String? tableRef, String? otherRef, String? attribute, MetaDataReverseIndexContext context, String? actionRelPath = null)
        {
            if (exp == null)
                return;

            // Always check fields api for metadata expressions
            if (exp.FieldRefs != null)
                foreach (var fieldRef in exp.FieldRefs)
                    AddFieldRefs(tableRef!, fieldRef, null, otherRef, attribute, context, null, actionRelPath);

            // The callback checks each node against all three node kinds; a Function node can
            // match a stored value or a stored prompt.
            ExpressionUtils.Traverse(exp.Tree, x =>
            {
                if (x != null && x.Kind == ExpressionMetaData.NodeKind.StoredExpression)
                {
                    AddStoredExpressionRefs(x as IStoredExpressionNode, tableRef!, otherRef, attribute, context);
                }

                if (x != null && x.Kind == ExpressionMetaData.NodeKind.Function)
                {
                    // The helper returns an empty string when the node is not a GetStoredValue
                    // call, and IsNullOrWhiteSpace then rejects that.
                    var storedValueName = GetStoredValueNameFromFunctionArguments(x);

                    if (storedValueName != null && !String.IsNullOrWhiteSpace(storedValueName))
                    {
                        AddStoredValueRefs(storedValueName, attribute, context);
                    }
                }

                if (x != null && x.Kind == ExpressionMetaData.NodeKind.Function)
                {
                    var storedPromptName = GetStoredPromptNameFromFunctionArguments(x);

                    if (storedPromptName != null && !String.IsNullOrWhiteSpace(storedPromptName))
                    {
                        AddStoredPromptRefs(storedPromptName, attribute, context);
                    }
                }
            });

        }

        /// <summary>
        /// Matches the function name case-insensitively. Returns the first argument when it is a
        /// non-blank literal, so GetStoredValue("Region") gives "Region", while a call whose first
        /// argument is not a literal gives an empty string.
        /// </summary>
        private static String GetStoredValueNameFromFunctionArguments(IExpressionNode node)
        {
            // Extract the stored value name.
            string storedValueFunctionName = "GetStoredValue";
            String? storedValueName = null;

            // All three conditions must hold: a function node, the right name and at least one
            // argument.
            if (node is IFunctionNode functionNode && functionNode.FunctionName.ToLower() == storedValueFunctionName.ToLower()
                && functionNode.Arguments != null && functionNode.Arguments.Any())
            {
                // The literal's value is cast to string, so a non-string literal would fail the
                // cast.
                if (functionNode.Arguments[0] is ILiteralNode literalNode && !string.IsNullOrWhiteSpace((string)literalNode.Value))
                {
                    storedValueName = (string)literalNode.Value;
                }
            }

            return storedValueName ?? string.Empty;
        }

        /// <summary>
        /// Same extraction as for stored values, but for StoredPrompt calls.
        /// </summary>
        private static String GetStoredPromptNameFromFunctionArguments(IExpressionNode node)
        {
            // Extract the stored prompt name.
            string storedValueFunctionName = "StoredPrompt";
            String? storedValueName = null;

            if (node is IFunctionNode functionNode && functionNode.FunctionName.ToLower() == storedValueFunctionName.ToLower()
                && functionNode.Arguments != null && functionNode.Arguments.Any())
            {
                if (functionNode.Arguments[0] is ILiteralNode literalNode && !string.IsNullOrWhiteSpace((string)literalNode.Value))
                {
                    storedValueName = (string)literalNode.Value;
                }
            }

            return storedValueName ?? string.Empty;
        }

        /// <summary>
        /// Parses a raw expression string for the client evaluation context, then records its refs.
        /// A null or empty string adds nothing.
        /// </summary>
        private static void AddExpressionStringRefs(String? sexp, String? tableRef, String? otherRef, String? attribute, MetaDataReverseIndexContext context)
        {
            if (!String.IsNullOrEmpty(sexp))
            {
                // Detailed validation is turned off and otherTableRef is set, so "(other)" refs
                // parse against the other table.
                var estatus = new ExpressionStatus.Status(context.Session, tableRef, (string?)null, (string?)null, null)
                {
                    functionEvalContext = ExpressionFunction.EvalContext.Client,
                    doDetailedValidation = false,
                    otherTableRef = otherRef
                };
                var exp = ExpressionParser2.ParseExpression(sexp, estatus);
                // Refs are only recorded from a successful parse.
                if (estatus.Ok())
                {
                    AddExpressionRefs(exp, tableRef, otherRef, attribute, context);
                }
                else
                {
                    // A failed parse records an error and adds no refs for this string.
                    context.AddError($"Invalid Expression String: {sexp}");
                }
            }
        }

        /// <summary>
        /// Skipped when the ID is null. The def point uses the ID, while the RefValue is the
        /// display name.
        /// </summary>
        private static void AddWorkspaceDataRefs(String id, String name, String attribute, MetaDataReverseIndexContext context, String? actionRelPath = null)
        {
            if (id != null)
            {
                AddReferences(AddWorkspaceDataDefPoint(new List<String>(), id, context), attribute, name, context);
            }
        }

        /// <summary>
        /// A null array is allowed, and empty names are skipped.
        /// </summary>
        private static void AddLayoutMetadataNameRefs(String[] names, String attribute, MetaDataReverseIndexContext context, String? actionRelPath = null)
        {
            if (names != null)
            {
                // Only the empty string is filtered out; a null entry would still be passed on.
                foreach (String layout in names.Where(w => w != ""))
                {
                    AddReferences(AddLayoutDefPoint(new List<String>(), layout, context), attribute, layout, context);
                }
            }
        }

        private static void AddFormMetadataNameRefs(String[] names, String attribute, MetaDataReverseIndexContext context, String? actionRelPath = null)
        {
            if (names != null)
            {
                foreach (String form in names.Where(w => w != ""))
                {
                    AddReferences(AddFormDefPoint(new List<String>(), form, context), attribute, form, context);
                }
            }
        }

        private static void AddGridMetadataNameRefs(String[] names, String attribute, MetaDataReverseIndexContext context, String? actionRelPath = null)
        {
            if (names != null)
            {
                foreach (String grid in names.Where(w => w != ""))
                {
                    AddReferences(AddGridDefPoint(new List<String>(), grid, context), attribute, grid, context);
                }
            }
        }

        /// <summary>
        /// A null value is skipped; any other value, even an empty one, becomes a chart def point.
        /// </summary>
        private static void AddGanttChartDataRefs(String value, String attribute, MetaDataReverseIndexContext context, String? actionRelPath = null)
        {
            if (value != null)
            {
                AddReferences(AddGanttChartDefPoint(new List<String>(), value, context), attribute, value, context);
            }
        }

        /// <summary>
        /// Only field values that overwrite and carry an expression are recorded. The field name is
        /// resolved on tableRef, and the expression on expTableRef with otherRef.
        /// </summary>
        private static void AddActionFieldValues(IReadOnlyList<IFieldValue> fieldValues, String tableRef, String expTableRef, String? otherRef, String? attribute, String? refPrefix, MetaDataReverseIndexContext context, String? actionRelPath = null)
        {
            for (int i = 0; i < fieldValues.Count(); i++)
            {
                var fvalue = fieldValues[i];
                // Values that do not overwrite, or have no expression, record nothing.
                if (fvalue.Overwrite && fvalue.Expression != null)
                {
                    // For example, prefix "actions[1]", attribute "FieldValues" and i = 0 give
                    // "actions[1].FieldValues[0]"; an empty prefix gives "FieldValues[0]".
                    context.RefPoint = $"{refPrefix}{(string.IsNullOrEmpty(refPrefix) ? "" : ".")}{attribute}[{i}]";
                    AddFieldRefs(tableRef, fvalue.FieldName, null, null, ReverseIndexExport.FieldName, context, null, actionRelPath);
                    AddExpressionRefs(fvalue.Expression, expTableRef, otherRef, "Expression", context, actionRelPath);
                }
            }
        }

        /// <summary>
        /// Always records the resolved relationship def point. A PrimaryKeyOnly table also records
        /// the def point of the first base type that declares the exact key "RelTableRef.Tag".
        /// </summary>
        private static void AddRelationshipDefPoint(List<string> keys, string tableRef, String relTableRef, String relTag, String? attribute, MetaDataReverseIndexContext context)
        {
            keys.Add(BuildRelationshipDefPoint(tableRef, relTableRef, relTag, null, context));
            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, context.Session, context.Connection);
            // A null table, or a table of any other object type, adds only the first def point.
            if (table != null && table.ObjectType == ObjectType.PrimaryKeyOnly)
            {
                foreach (var item in table.GetBaseTypes(context.Session, context.Connection))
                {
                    if (item.Relationships.ContainsKey(relTableRef + "." + relTag))
                    {
                        keys.Add(BuildRelationshipDefPoint(item.TableRef, relTableRef, relTag, attribute, context));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Records a relationship tag reference in both directions. For example, ("Task#", "Note#",
        /// "T") adds Task#'s "Note#.T" and Note#'s "Task#.T", each with the RefValue "Note#.T".
        /// </summary>
        private static void AddRelTagRef(String tableRef, String relTableRef, String relTag, String? attribute, MetaDataReverseIndexContext context)
        {
            // An empty table on either side, or a null tag, records nothing.
            if (String.IsNullOrEmpty(tableRef) || String.IsNullOrEmpty(relTableRef) || relTag == null)
                return;
            var relationshipKey = $"{relTableRef}.{relTag}";
            var refKeys = new List<String>();
            // Each direction may add two def points when its table is PrimaryKeyOnly.
            AddRelationshipDefPoint(refKeys, tableRef, relTableRef, relTag, null, context);
            AddRelationshipDefPoint(refKeys, relTableRef, tableRef, relTag, null, context);
            AddReferences(refKeys, attribute, relationshipKey, context);
        }

        /// <summary>
        /// Records the field and the "$"-prefixed value expression of each condition. A null list,
        /// or a condition with an empty ObjectId, adds nothing.
        /// </summary>
        private static void AddSearchCondList(IReadOnlyList<ISearchCondition>? condList, String? parentTableRef, String attrib, MetaDataReverseIndexContext context)
        {
            if (condList == null)
                return;
            for (int i = 0; i < condList.Count(); i++)
            {
                var sc = condList[i];
                // Conditions without an ObjectId are skipped entirely, field included.
                if (!String.IsNullOrEmpty(sc.ObjectId))
                {
                    // The table is the ObjectId text before the first dot. For example,
                    // "Task#.Owner" gives "Task#".
                    var tableRef = sc.ObjectId.Split('.')[0];
                    if (!String.IsNullOrEmpty(sc.FieldName))
                    {
                        var refPoint = $"{attrib}[{i}].FieldName";
                        AddFieldRefs(tableRef, sc.FieldName, null, null, refPoint, context);
                    }
                    // Values starting with "$" are parsed as expressions, with the parent table as
                    // the other table.
                    if (sc.FieldValue != null && sc.FieldValue.StartsWith("$"))
                    {
                        var expr = ExpressionParser2.ParseExpression(sc.FieldValue, new ExpressionStatus.Status(context.Session, tableRef, parentTableRef, (String?)null, null));
                        AddExpressionRefs(expr, tableRef, parentTableRef, "Expression", context);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one row directly, with the current UTC time, on the context's connection.
        /// </summary>
        private static void InsertReference(String defType, String defId, String defPoint, String refType, String refId, String refPoint, String refValue, MetaDataReverseIndexContext context)
        {
            using (var cmd = new Insert("Bradalin_MetaDataRefs"))
            {
                cmd.Connection = context.Connection;
                cmd.SetValue(Col_DefObjectType, defType);
                cmd.SetValue(Col_DefObjectID, defId);
                cmd.SetValue(Col_DefPoint, defPoint);
                cmd.SetValue(Col_RefObjectType, refType);
                cmd.SetValue(Col_RefObjectID, refId);
                cmd.SetValue(Col_RefPoint, refPoint);
                cmd.SetValue(Col_RefValue, refValue);
                cmd.SetValue(Col_LastModDateTime, DateTime.UtcNow);
                cmd.Execute();
            }
        }

        /// <summary>
        /// Appends one reference to the cached list for a def point in the validation cache, under
        /// the tenant lock.
        /// </summary>
        private static void InsertMemoryRef(String defType, String defId, String defPoint, String refType, String refId, String refPoint, String refValue, MetaDataReverseIndexContext context)
        {
            // When the strategy is not the validator type, the list is built but never stored.
            var strategy = GetCachingStrategy(context) as MetaDataRepository.ValidatorVirtualCachingStrategy;
            var key = new HeatCacheKey((HeatCacheItemType)(Int32)HCMetaDataItemType.MRIDefPointRef, context.Session.ApplicationID(), defPoint).ToString();
            lock (TenantSyncObject.GetOrAdd(context.Session.ApplicationID(), (k) => new Object()))
            {
                // using strategy logic, thread safe but will not add to main cache
                List<MetaDataReference>? refs = null;
                // On a cache miss the list is seeded from the table, so rows that already exist
                // are kept when the new reference is added.
                if (strategy != null && !strategy.TryGetItem(key, out refs))
                    refs = FindRefsInternal(defPoint, context);

                if (refs == null)
                    refs = new List<MetaDataReference>();

                // The RefValue is kept here, unlike lists read from the table, where it is null.
                refs.Add(new MetaDataReference(refPoint, refValue, refType, refId));
                if (strategy != null)
                    strategy.AddorUpdate(key, refs);
            }
        }

        /// <summary>
        /// Writes the queued pairs. A validation context writes them one by one into the cache; any
        /// other context writes them to the table in one bulk insert. An empty queue does nothing.
        /// </summary>
        public static void BulkInsertRefs(MetaDataReverseIndexContext context)
        {
            if (!UseBulkInsert)
                return;
            if (!context.Refs.Any())
                return;

            // Validation writes go through InsertMemoryRef, which takes the tenant lock for every
            // pair.
            if (context.IsValidationContext)
            {
                foreach (var kv in context.Refs)
                {
                    var m = SplitObjectTypeAndId(kv.Key);
                    InsertMemoryRef(m.Groups[1].Value, m.Groups[2].Value, kv.Key, kv.Value.RefType, kv.Value.RefId, kv.Value.RefPoint, kv.Value.RefValue, context);
                }
            }
            else
            {
                // A single bulk insert carries all queued pairs on the context's connection.
                BulkInsert bulkCmd = new BulkInsert("Bradalin_MetaDataRefs", context.Session, context.Connection);
                // Every row of one flush gets the same timestamp.
                var now = DateTime.UtcNow;
                foreach (var kv in context.Refs)
                {
                    BulkInsert.Row row = bulkCmd.CreateNewRow();
                    var m = SplitObjectTypeAndId(kv.Key);
                    row.SetValue(Col_DefObjectType, m.Groups[1].Value);
                    row.SetValue(Col_DefObjectID, m.Groups[2].Value);
                    row.SetValue(Col_DefPoint, kv.Key);
                    row.SetValue(Col_RefObjectType, kv.Value.RefType);
                    row.SetValue(Col_RefObjectID, kv.Value.RefId);
                    row.SetValue(Col_RefPoint, kv.Value.RefPoint);
                    row.SetValue(Col_RefValue, kv.Value.RefValue);
                    row.SetValue(Col_LastModDateTime, now);
                    bulkCmd.InsertRowIntoCache(row);
                }
                bulkCmd.Insert();
            }
        }

        /// <summary>
        /// Deletes every row made by one referrer, whatever it refers to, which is how an object's
        /// old references are dropped before its new ones are inserted.
        /// </summary>
        private static void DeleteReferences(String refType, String refId, MetaDataReverseIndexContext context)
        {
            using (var cmd = new Delete("Bradalin_MetaDataRefs"))
            {
                cmd.Connection = context.Connection;
                cmd.AddWhere(r => r.tf[Col_RefObjectType] == refType && r.tf[Col_RefObjectID] == refId);
                cmd.Execute();
            }
        }

        /// <summary>
        /// Finds the def points this referrer points at, makes sure their reference lists are in
        /// the cache, then removes the referrer's entries from every cached def-point list of the
        /// tenant.
        /// </summary>
        private static void DeleteMemoryRefs(String refType, String refId, MetaDataReverseIndexContext context)
        {
            var strategy = GetCachingStrategy(context) as MetaDataRepository.ValidatorVirtualCachingStrategy;
            // The def points come from the cache, or from the table on a miss.
            List<String> dps = GetCachedDefPoints(refType, refId, context);
            // update singleton cache
            dps.ForEach(dp => { GetCachedRefs(dp, context); }); // have to pre-cache as getcachedrefs will no longer update main cache
            var keyPrefix = new HeatCacheKey((HeatCacheItemType)(Int32)HCMetaDataItemType.MRIDefPointRef, context.Session.ApplicationID(), "ignored").ToString();
            // update validation cache
            lock (TenantSyncObject.GetOrAdd(context.Session.ApplicationID(), (k) => new Object()))
            {
                // The scan covers all def-point keys returned for the prefix, not only the def
                // points found above.
                var keys = strategy.GetAllCacheKeys(k => k.StartsWith(keyPrefix));
                foreach (var key in keys)
                {
                    // Entries are removed in place from each list, and the list is written back.
                    if (strategy.TryGetItem<List<MetaDataReference>>(key, out List<MetaDataReference>? refs) && refs != null)
                    {
                        // remove
                        refs.Where(r => r.RefType == refType && r.RefId == refId).ToList().ForEach(m => refs.Remove(m));
                        // update
                        strategy.UpdateItem(key, refs);
                    }
                }
            }
        }

        #endregion

        #region Querying

        /// <summary>
        /// Reads a def point's reference list from the strategy, with FindRefsInternal as the
        /// factory, under the tenant lock.
        /// </summary>
        private static List<MetaDataReference>? GetCachedRefs(String defPoint, MetaDataReverseIndexContext context)
        {
            var strategy = GetCachingStrategy(context);
            var key = new HeatCacheKey((HeatCacheItemType)(Int32)HCMetaDataItemType.MRIDefPointRef, context.Session.ApplicationID(), defPoint).ToString();
            var lockObj = TenantSyncObject.GetOrAdd(context.Session.ApplicationID(), (k) => new Object());
            // The result may be null when the table has no rows for the def point.
            return strategy.GetItem(key, () => FindRefsInternal(defPoint, context), lockObj, context.Session);
        }

        /// <summary>
        /// Queries the rows for one def point, reading the ref point, type and ID. RefValue is not
        /// selected and stays null.
        /// </summary>
        private static List<MetaDataReference>? FindRefsInternal(String defPoint, MetaDataReverseIndexContext context)
        {
            List<MetaDataReference>? refs = null;
            using (var cmd = new Query())
            {
                cmd.Connection = context.Connection;
                cmd.AddTable("Bradalin_MetaDataRefs");
                cmd.AddFields(Col_RefPoint, Col_RefObjectType, Col_RefObjectID);
                cmd.AddWhere(r => r.tf[Col_DefPoint] == defPoint);
                foreach (var r in cmd)
                {
                    // The list is created on the first row, so no rows means null is returned
                    // rather than an empty list.
                    if (refs == null)
                        refs = new List<MetaDataReference>();
                    refs.Add(new MetaDataReference((string)r.tf[Col_RefPoint], null, (string)r.tf[Col_RefObjectType], (string)r.tf[Col_RefObjectID]));
                }
                return refs;
            }
        }

        /// <summary>
        /// Returns at most 20 references from one referrer type, optionally only those whose
        /// RefPoint contains subText. Null is returned when nothing matches.
        /// </summary>
        private static List<MetaDataReference>? FindExampleRefs(String refType, String? subText, MetaDataReverseIndexContext context)
        {
            List<MetaDataReference>? refs = null;
            using (var cmd = new Query())
            {
                cmd.Connection = context.Connection;
                cmd.AddTable("Bradalin_MetaDataRefs");
                cmd.AddFields(Col_RefPoint, Col_RefObjectType, Col_RefObjectID);
                cmd.AddWhere(r => r.tf[Col_RefObjectType] == refType);
                int n = 0;
                foreach (var r in cmd)
                {
                    // The substring test is done in memory, after the rows are read.
                    if (subText == null || (r.tf[Col_RefPoint].GetString()).Contains(subText))
                    {
                        if (refs == null)
                            refs = new List<MetaDataReference>();
                        refs.Add(new MetaDataReference((string)r.tf[Col_RefPoint], null, (string)r.tf[Col_RefObjectType], (string)r.tf[Col_RefObjectID]));
                        // Stops reading after the twentieth match.
                        if (++n >= 20) 
                            break;
                    }
                }
                return refs;
            }
        }

        /// <summary>
        /// The cache key name is "RefType[RefId]". For example, "GridMetaData[MyGrid]" holds the
        /// def points that this grid refers to.
        /// </summary>
        private static List<string> GetCachedDefPoints(String refType, String refId, MetaDataReverseIndexContext context)
        {
            var strategy = GetCachingStrategy(context);
            // The name follows the "Type[ID]" form of def points.
            var name = $"{refType}[{refId}]";
            var key = new HeatCacheKey((HeatCacheItemType)(Int32)HCMetaDataItemType.MRIRefDefPoint, context.Session.ApplicationID(), name).ToString();
            var lockObj = TenantSyncObject.GetOrAdd(context.Session.ApplicationID(), (k) => new Object());
            return strategy.GetItem(key, () => FindDefPointsInternal(refType, refId, context), lockObj, context.Session)!; // forced cast to quiet warning
        }

        /// <summary>
        /// Returns each def point this referrer points at once, even if several rows name it.
        /// </summary>
        private static List<string> FindDefPointsInternal(String refType, String refId, MetaDataReverseIndexContext context)
        {
            using (var cmd = new Query())
            {
                cmd.Connection = context.Connection;
                cmd.AddTable("Bradalin_MetaDataRefs");
                cmd.AddFields(Col_DefPoint); 
                cmd.AddWhere(r => r.tf[Col_RefObjectType] == refType && r.tf[Col_RefObjectID] == refId);

                // Distinct removes def points repeated by several refs of one object.
                return cmd.Select(r => r.tf[Col_DefPoint].GetString()).Distinct().ToList();
            }
        }

        #endregion

        /// <summary>
        /// Finds the table that a field links to: a related field's link table, a validated field's
        /// foreign-key relationship table, or its validation list's table. Returns null when none
        /// applies.
        /// </summary>
        private static String? EstablishOtherObjectContext(ITableMetaData tableMeta, String fieldName, MetaDataReverseIndexContext context)
        {
            if (!tableMeta.Fields.ContainsKey(fieldName))
            {
                context.AddError($"Non-existent field: {tableMeta.TableRef}.{fieldName}");
                return null;
            }
            var field = tableMeta.Fields[fieldName];
            // Related fields are resolved through their Link.
            if (field.FieldType == FieldType.RelatedField && field.Link != null)
            {
                return field.Link.LinkTableRef;
            }

			// For a validated field, a foreign-key relationship on the validated ID field is tried
			// first, then the validation list.
			if (tableMeta.ValidatedFields.ContainsKey(fieldName))
            {
                var vref = tableMeta.ValidatedFields[fieldName].ValidatedIdFieldRef;
                // Finds the relationships whose foreign key field is the validated ID field.
                var relationships = tableMeta.Relationships.Where(r => r.Value.ForeignKey != null && r.Value.ForeignKey.FKField == vref);
                if (relationships.Count() > 0)
                {
                    return relationships.First().Key.Split('.').First();
                }

                // Used only when no such relationship exists; a missing validation list gives
                // null.
                var validatorRef = tableMeta.ValidatedFields[fieldName].ValidatorRef;
                var validationList = Meta.Readonly.Get<IValidationListDefinition>(validatorRef, context.Session, context.Connection);

                if (validationList != null)
                {
                    return validationList.TableRef;
                }
            }
            return null;
        }

        /// <summary>
        /// Records a field def point. A PrimaryKeyOnly table also records the def point of the
        /// first base type that defines the field.
        /// </summary>
        private static void AddFieldDefPoint(List<string> keys, string tableRef, string fieldName, string? attribute, MetaDataReverseIndexContext context)
        {
            var t = Meta.Readonly.Get<ITableMetaData>(tableRef, context.Session, context.Connection);
            keys.Add(BuildFieldDefPoint(t, tableRef, fieldName, attribute, context));
            // The base type def point is built by the public overload, which looks the table up
            // again.
            if (t != null && t.ObjectType == ObjectType.PrimaryKeyOnly)
            {
                foreach (var item in t.GetBaseTypes(context.Session, context.Connection))
                {
                    if (item.Fields.ContainsKey(fieldName))
                    {
                        keys.Add(BuildFieldDefPoint(item.TableRef, fieldName, attribute, context));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Workspace, layout, form, grid and Gantt def points are plain "Type[name]." strings
        /// followed by ReverseIndexExport.Name. For example, layout "Main" gives
        /// "LayoutMetaData[Main]." and then that attribute.
        /// </summary>
        private static List<String> AddWorkspaceDataDefPoint(List<string> keys, String id, MetaDataReverseIndexContext context)
        {
            var attributeData = ReverseIndexExport.Name;
            var defPoint = $"Bradalin_data_workspace[{id}].{attributeData}";
            keys.Add(defPoint);
            return keys;
        }

        /// <summary>
        /// Like the other name def points, this does not check that the name exists.
        /// </summary>
        private static List<String> AddLayoutDefPoint(List<string> keys, String layout, MetaDataReverseIndexContext context)
        {
            var attributeName = ReverseIndexExport.Name;
            var defPoint = $"LayoutMetaData[{layout}].{attributeName}";
            keys.Add(defPoint);
            return keys;
        }

        private static List<String> AddFormDefPoint(List<string> keys, String form, MetaDataReverseIndexContext context)
        {
            var attributeName = ReverseIndexExport.Name;
            var defPoint = $"FormMetaData[{form}].{attributeName}";
            keys.Add(defPoint);
            return keys;
        }

        private static List<String> AddGridDefPoint(List<string> keys, String grid, MetaDataReverseIndexContext context)
        {
            var attributeName = ReverseIndexExport.Name;
            var defPoint = $"GridMetaData[{grid}].{attributeName}";
            keys.Add(defPoint);
            return keys;
        }

        private static List<String> AddGanttChartDefPoint(List<string> keys, String ganttChartName, MetaDataReverseIndexContext context)
        {
            var attributeData = ReverseIndexExport.Name;
            var defPoint = $"Bradalin_def_ganttchart[{ganttChartName}].{attributeData}";
            keys.Add(defPoint);
            return keys;
        }

        /// <summary>
        /// For example, "Region" gives "StoredValues[Region].StoredValueName"; the name is used as
        /// given.
        /// </summary>
        public static String BuildStoredValueDefPoint(string storedValueName)
        {
            return "StoredValues[" + storedValueName + "].StoredValueName";
        }

        public static String BuildStoredPromptDefPoint(string storedPromptName)
        {
            return "StoredPrompts[" + storedPromptName + "].StoredPromptName";
        }

        /// <summary>
        /// Turns a field ref into def points. It first resolves the relationship path and any
        /// "(other)" prefix, then strips one bracket prefix per loop pass, moving to the table that
        /// prefix names and recording its def points, and finally records the remaining field on
        /// the table it reached.
        /// </summary>
        private static List<String> BuildKeysInternal(String tableRef, String fieldName, String? attribute, String? otherRef, MetaDataReverseIndexContext context, IGridMetaData? grid = null, String? actionRelPath = null)
        {
            List<String> defPoints = new List<String>();

            String? topRef = null;
            String? parentRef = null;

            // Trimmed so that surrounding spaces do not end up in the field name.
            if (fieldName != null)
                fieldName = fieldName.Trim();

            // A blank field name yields an empty list.
            if (String.IsNullOrEmpty(fieldName))
                return defPoints;

            // The path is read right to left. For tableRef "Task#" and path "Order#.T1|Line#.T2":
            // step "Line#.T2" sets topRef "Task#.T2" and moves to "Line#"; step "Order#.T1" sets
            // parentRef "Line#.T1" and moves to "Order#". Each step needs a dot.
            if (!String.IsNullOrEmpty(actionRelPath))
            {
                foreach (var relStep in actionRelPath.Split('|').Reverse())
                {
                    var fields = relStep.Split('.');
                    if (topRef == null)
                    {
                        topRef = tableRef + "." + fields[1];
                    }
                    else if (parentRef == null)
                    {
                        parentRef = tableRef + "." + fields[1];
                    }
                    tableRef = fields[0];
                }
            }

            // For example, "(other)Name" with otherRef "Person#" moves to Person# and leaves
            // "Name". Without otherRef an error is recorded and the prefix is kept.
            if (fieldName.StartsWith("(other)"))
            {
                if (otherRef != null)
                {
                    tableRef = otherRef;
                    fieldName = fieldName.Substring(7);
                }
                else
                {
                    context.AddError($"(other) with no context: {tableRef}.{fieldName}");
                }
            }

            // Each pass handles one prefix and ends when none of the patterns matches.
            while (true)
            {
                if (fieldName.StartsWith("[top.]"))
                {
                    if (String.IsNullOrEmpty(topRef))
                    {
                        context.AddError($"[top.] encountered without a topRef: {tableRef}.{fieldName}");
                        break;
                    }
                    // Continuing the path example, "[top.]F" becomes "[Line#.T1][Task#.T2]F". The
                    // next passes follow Line# via T1 and then Task# via T2, leaving F on Task#.
                    fieldName = (parentRef == null) ? fieldName.Replace("[top.]", "[" + topRef + "]") : fieldName.Replace("[top.]", "[" + parentRef + "][" + topRef + "]");
                }
                else if (fieldName.StartsWith("[parent.]"))
                {
                    // "[parent.]" falls back to topRef when there is no parentRef.
                    var temp = parentRef != null ? parentRef : topRef;
                    if (String.IsNullOrEmpty(temp))
                    {
                        context.AddError($"[parent.] encountered without a parentRef: {tableRef}.{fieldName}");
                        break;
                    }
                    fieldName = fieldName.Replace("[parent.]", "[" + temp + "]");
                }
                else if (fieldName.StartsWith("[this]"))
                {
                    // "[this]" is stripped, and resolution continues on the current table.
                    fieldName = fieldName.Substring(6);
                }

                // All five patterns are tested each pass, and the first success in the order below
                // is used.
                var m = reRelatedField2.Match(fieldName);
                var m2 = reLinkField.Match(fieldName);
                var m3 = reJoinField.Match(fieldName);
                var m4 = reValidatedFieldRef.Match(fieldName);
                var m5 = reQALinkFieldRef.Match(fieldName);

                // Moves to the related table and records the relationship in both directions.
                if (m.Success)
                {
                    var priorTableRef = tableRef;
                    tableRef = m.Groups[1].Value + m.Groups[2].Value;
                    var tag = m.Groups[3].Value;
                    fieldName = m.Groups[4].Value;
                    AddRelationshipDefPoint(defPoints, priorTableRef, tableRef, tag, null, context);
                    AddRelationshipDefPoint(defPoints, tableRef, priorTableRef, tag, null, context);
                }
                else if (m2.Success)
                {
                    // Records the link field on the current table, then continues on its link
                    // table.
                    var metaData = Meta.Readonly.Get<ITableMetaData>(tableRef, context.Session, context.Connection);
                    var linkFieldName = m2.Groups[1].Value;
                    if (!metaData.Fields.ContainsKey(linkFieldName))
                    {
                        context.AddError($"Missing Link field: {tableRef}.{linkFieldName}");
                        break;
                    }
                    var linkField = metaData.Fields[linkFieldName];
                    AddFieldDefPoint(defPoints, tableRef, linkFieldName, null, context);
                    if (linkField.Link != null)
                    {
                        tableRef = linkField.Link.LinkTableRef;
                        fieldName = m2.Groups[2].Value;
                    }
                    else
                    {
                        context.AddError($"Link field with no Link definition: {tableRef}.{linkFieldName}");
                        break;
                    }
                }
                else if (m3.Success)
                {
                    // Join keys are looked up in the grid first, then among the fixed aliases.
                    if (grid != null)
                    {
                        // Takes the first join whose RightTableKey equals the key.
                        var join = grid.Joins.Where(j => j.RightTableKey == m3.Groups[1].Value).FirstOrDefault();
                        if (join != null)
                        {
                            tableRef = join.RightTableRef;
                            fieldName = m3.Groups[2].Value;
                        }
                        else if (m3.Groups[1].Value == "Ser")
                        {
                            tableRef = "CI#Service";
                            fieldName = m3.Groups[2].Value;
                        }
                        else if (m3.Groups[1].Value == "Org")
                        {
                            tableRef = "OrganizationalUnit#";
                            fieldName = m3.Groups[2].Value;
                        }
                        else if (m3.Groups[1].Value == "Sub")
                        {
                            tableRef = "ServiceReqSubscription#";
                            fieldName = m3.Groups[2].Value;
                        }
                        else if (m3.Groups[1].Value == "Pkg")
                        {
                            tableRef = "ServiceLevelPackage#";
                            fieldName = m3.Groups[2].Value;
                        }
                        else
                        {
                            // Unknown join keys stop the loop.
                            context.AddError($"Invalid join ref {fieldName} in grid {grid.Name}");
                            break;
                        }
                    }
                    else
                    {
                        context.AddError($"Join ref {fieldName} with no grid");
                        break;
                    }
                }
                else if (m4.Success)
                {
                    // Records the validated field and its ID field, then continues on the
                    // validation object table.
                    var fname = m4.Groups[1].Value;
                    var t = Meta.Readonly.Get<ITableMetaData>(tableRef, context.Session, context.Connection);
                    if (t.Fields.ContainsKey(fname))
                    {
                        if (t.ValidatedFields.ContainsKey(fname))
                        {
                            var id_ref = t.Fields[fname].ValidatedIdFieldName();
                            AddFieldDefPoint(defPoints, tableRef, fname, attribute, context);
                            if (id_ref != null)
                                AddFieldDefPoint(defPoints, tableRef, id_ref, attribute, context);
                            // The validation object's table is taken as non-null.
                            tableRef = MetadataUtils.GetValidationObjectTableRef(t.ValidatedFields[fname], context.Session)!;
                            fieldName = m4.Groups[2].Value;
                        }
                        else
                        {
                            context.AddError($"ValidatedField ref for non-validated field {fieldName}");
                            break;
                        }
                    }
                    else
                    {
                        context.AddError($"ValidatedField ref for non-existent field {fieldName}");
                        break;
                    }
                }
                else if (m5.Success)
                {
                    // Same resolution as "[link:...]", for the quick action form.
                    var metaData = Meta.Readonly.Get<ITableMetaData>(tableRef, context.Session, context.Connection);
                    string qaLinkFieldName = m5.Groups[1].Value;

                    if (!metaData.Fields.ContainsKey(qaLinkFieldName))
                    {
                        context.AddError($"Missing LinkField field: {tableRef}.{qaLinkFieldName}");
                        break;
                    }
                    var linkField = metaData.Fields[qaLinkFieldName];
                    AddFieldDefPoint(defPoints, tableRef, qaLinkFieldName, null, context);
                    if (linkField.Link != null)
                    {
                        tableRef = linkField.Link.LinkTableRef;
                        fieldName = m5.Groups[2].Value;
                    }
                    else
                    {
                        context.AddError($"LinkField ref with no Link definition: {tableRef}.{qaLinkFieldName}");
                        break;
                    }
                }
                else
                {
                    // No prefix remains, so the loop ends.
                    break;
                }
            }

            // Also runs after an error break, using the partly resolved field name.
            AddFieldDefPoint(defPoints, tableRef, fieldName, attribute, context);
            return defPoints;
        }
        /// <summary>
        /// Looks up the table, and records an error when the ref is null or missing. The message
        /// uses the context's RefType and RefId, so callers set those before calling.
        /// </summary>
        public static ITableMetaData? CheckValidTableRef(String tableRef, MetaDataReverseIndexContext context)
        {
            ITableMetaData? ttable = null;
            if (tableRef != null)
            {
                ttable = Meta.Readonly.Get<ITableMetaData>(tableRef, context.Session, context.Connection);
                if (ttable == null)
                {
                    context.AddError($"{context.RefType} with non-existent TableRef: {context.RefId} {tableRef}");
                }
            }
            else
            {
                context.AddError($"{context.RefType} with no TableRef: {context.RefId}");
            }
            return ttable;
        }

        /// <summary>
        /// Returns the expression selected by the first "$(n)" in the value. For example, "run
        /// $(1)" selects expressionList[1]. A null value, a null list or no placeholder gives null.
        /// </summary>
        private static IExpressionMetaData? GetExpressionFromParameter(string parameterValue, IReadOnlyList<IExpressionMetaData>? expressionList)
        {
            if (parameterValue == null || expressionList == null)
                return null;

            var match = reQuickActionExpressionPattern.Match(parameterValue);

            if (!match.Success)
                return null;

            // The digits come from the placeholder and are used directly as the list index.
            int index = Convert.ToInt32(match.Groups[1].Value);

            return expressionList[index];
        }
    }
}
