/*
 * Retargets metadata from a source table to a target table, mostly by replacing the source table
 * ref as a substring in field refs, expression text and serialized JSON, or by cloning a read-only
 * definition and repointing its table. The four readonly fields set by the constructor are the
 * only shared state, and every method reads them. Methods that touch the database reuse a caller's
 * connection when given one; otherwise they open their own and close it in a finally block.
 * UpdateReferences runs the reference-update steps in one fixed sequence. Failures are reported as
 * MigrationException.
 */
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ReflectionEx;
using SaaS;
using SaaS.Exceptions;
using SaaS.ComponentConfigDefinition;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.AdminUI.Business;
using SaaS.WebUI.AdminUI.Controllers;
using DataLayer;
using JsonReadWrite;
using ServiceManager.Data.DataTypes;
using ServiceManager.GridData;
using Telemetry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SaaS.WebUI.MetadataServices
{
    /// <summary>
    /// Migrates specified metadata from one table to another.
    /// </summary>
    public partial class MetadataMigrate
    {
        /// <summary>
        /// Source table ref. Most rewrites here test it with Contains or StartsWith and replace
        /// every occurrence, so any text that merely contains it is changed too. For example, with
        /// "#Old" to "#New", "#Old.Status" becomes "#New.Status".
        /// </summary>
        private readonly string _fromTableRef;
        private readonly string _toTableRef;
        /// <summary>
        /// Stored as given and never enumerated in this class; they are only passed on to
        /// BusinessObjectCtrl.MigrateBOMetadata by MigrateTableMetadata.
        /// </summary>
        private readonly IEnumerable<string> _deprecatedFields;
        private readonly IEnumerable<string> _deprecatedRels;

        /// <summary>
        /// Constructor
        /// </summary>
        public MetadataMigrate(
            string fromTableRef, 
            string toTableRef, 
            IEnumerable<string> deprecatedFields, 
            IEnumerable<string> deprecatedRels)
        {
            // No validation happens here, so null or empty refs are accepted and only fail later,
            // when a method uses them.
            _fromTableRef = fromTableRef;
            _toTableRef = toTableRef;
            _deprecatedFields = deprecatedFields;
            _deprecatedRels = deprecatedRels;
        }

        /// <summary>
        /// Migrate the table metadata associated with this migration instance.
        /// Will throw an exception if there are any errors.
        /// </summary>
        /// <param name="sessionContext"></param>
        public void MigrateTableMetadata(ISessionContext sessionContext)
        {
            // The table-level migration is delegated entirely, and the deprecated field and
            // relationship lists are passed through unchanged.
            var generateR = BusinessObjectCtrl.MigrateBOMetadata(_fromTableRef, _toTableRef, sessionContext, _deprecatedFields, _deprecatedRels);
            // A null or empty Errors collection counts as success. When there are several errors,
            // only the first goes into the exception message and the rest are dropped.
            if (generateR.Errors != null && generateR.Errors.Any())
            {
                throw new MigrationException(S._E("Error in MigrateTableMetadata: {0}",
                    generateR.Errors.First()));
            }
        }

        /// <summary>
        /// Migrate the metadata read from source table and write to target table.
        /// Will throw an exception if there is an error writing the metadata to a new table.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sessionContext"></param>
        /// <param name="outerConnection"></param>
        public void MigrateMetaData<T>(ISessionContext sessionContext, IConnection outerConnection = null)
            where T : class, IMetaData, IReadOnlyMetaData
        {
            // Thin wrapper. The generic constraint requires T to be both the writable and the
            // read-only metadata shape, so one type serves for reading and writing.
            InsertOrUpdateMetadata<T>(sessionContext, outerConnection);
        }

        /// <summary>
        /// Forwards the optional connection unchanged, so a null stays null for the called method.
        /// </summary>
        public void MigrateBusinessRuleMetadata(ISessionContext sessionContext, IConnection outerConnection = null) 
        {
            InsertOrUpdateBusinessRuleMetaData(sessionContext, outerConnection);
        }
        
        /// <summary>
        /// WARNING: this is part of a one-time migration process and undoubtedly NOT what you want to call!
        /// This collection of migration methods is not migrating all reference types in the metadata!
        /// 1 - Relationship TableRef and ChildTableRef (for belongs and has, but should not get group mas)
        /// 1.5 - Convert many to many relationships into belongs to relationshps
        /// 1.7 - Remove old relationships
        /// 2 - Quick action references to table & field
        /// 3 - Business Rules must migrate fields in expressions to target table if needed, which may be expressions in SaveAction...
        /// 4 - Search queries
        /// 5 - Validation lists (not in use in production, but put something in place)
        /// 6 - Layouts
        /// 7 - Grids
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <param name="outerConnection"></param>
        public void UpdateReferences(ISessionContext sessionContext, IConnection outerConnection = null)
        {
            // Connection ownership: a supplied connection is reused and left open, and a
            // connection created here is closed in the finally block even when a step throws.
            var connection = outerConnection ?? new Connection(sessionContext);
            try
            {
                // The steps run in this fixed sequence, and ReflectRelationships reads the target
                // table's saved relationships after the earlier steps have run. The first four
                // calls receive the caller's argument as given, which may be null; the later calls
                // receive the resolved connection.
                UpdateRuleReferences(sessionContext, outerConnection);
                UpdateQuickActionReferences(sessionContext, outerConnection);
                UpdateBusinessRuleReferences(sessionContext, outerConnection);
                UpdateSearchReferences(sessionContext, outerConnection);
                UpdateValidationListReferences(sessionContext, connection);
                UpdateLinkFieldAndAuditReferences(sessionContext, connection);
                UpdateRelationshipReferences(sessionContext, connection);
                ReflectRelationships(sessionContext, connection);
                UpdateFormReferences(sessionContext, connection);
                UpdateLayoutReferences(sessionContext, connection);
                UpdateGridReferences(sessionContext, connection);
            }
            finally
            {
                // Only a connection that this method opened is closed; a caller's connection stays
                // open for the caller's further work.
                if (outerConnection == null)
                    connection.Close();
            }
        }

        /// <summary>
        /// Adds mirrored relationships to the tables related to the target table.
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <param name="outerConnection"></param>
        private void ReflectRelationships(ISessionContext sessionContext, IConnection outerConnection = null)
        {
            // Same ownership rule as UpdateReferences: use the caller's connection if present,
            // otherwise create one and close it at the end.
            var connection = outerConnection ?? new Connection(sessionContext);
            try
            {
                // The list of table refs comes from the target table's AllTableRefs, and it
                // decides which table definitions the query below returns.
                var toTableMeta = Meta.Readonly.Get<ITableMetaData>(_toTableRef, sessionContext, outerConnection);
                var toTableRefs = toTableMeta.AllTableRefs().ToList();
                // Filters table definitions to those whose TableRef is in that list. The list is
                // captured by the expression, so it must be fully built before the query runs.
                Expression<Func<Record, bool>> queryExp = r => SQLFunctions.In(r.tf["TableRef"], toTableRefs);
                // Writable definitions that received a mirrored relationship, keyed by child table
                // ref. Several relationships pointing at the same child therefore accumulate on
                // one instance, and that child is updated only once at the end.
                var savedTables = new Dictionary<string, TableMetaData>();
                // Getting all tables which may have relationships to the fromTableRef
                var fromTableRefs = Meta.Readonly.Get<ITableMetaData>(_fromTableRef, sessionContext, outerConnection).AllTableRefs().ToList();                
                // Relationships are read from the read-only definitions, while the mirrored
                // entries are written to separately loaded writable definitions of the child
                // tables.
                var tables = Meta.Readonly.GetAll<ITableMetaData>(sessionContext, queryExp, connection);
                foreach (var table in tables)
                {
                    // A relationship key holds a prefix table ref followed by the child table ref.
                    // Only relationships whose child does not start with any source table ref are
                    // mirrored, so links back to the old table are not copied.
                    foreach (var relKvp in table.Relationships)
                    {
                        // Remove the prefix table ref - what's left is the ChildTableRef
                        var childTableRef = relKvp.Key.TableRefFromRelationshipKey();
                        // Check for absence of all fromTableRefs
                        if (!fromTableRefs.Any(childTableRef.StartsWith))
                        {
                            // A cached definition is reused so that earlier additions are not
                            // lost. A definition is cached only once something is added to it, so
                            // an unchanged child may be loaded again for a later relationship.
                            TableMetaData tableDefinition = null;
                            if (!savedTables.TryGetValue(childTableRef, out tableDefinition))
                            {
                                tableDefinition = Meta.Writable.Get<TableMetaData>(childTableRef, sessionContext, connection);
                            }
                            // A child table with no writable definition is skipped silently, and
                            // its relationship is simply not mirrored.
                            if (tableDefinition == null)
                            {
                                    continue;
                            }
                            // The child ref in the key is replaced by the current table's ref, so
                            // the new key names this table as seen from the child. Replace swaps
                            // every occurrence of the child ref in the key text.
                            var newKey = relKvp.Key.Replace(childTableRef, table.TableRef);
                            // An existing key is left as it is, so running the migration again
                            // does not duplicate mirrored relationships or overwrite edited ones.
                            if (!tableDefinition.Relationships.ContainsKey(newKey))
                            {
                                // The `as` cast yields null when the value is not a
                                // RelationshipMetaData, and that null is what MirrorRelation
                                // receives.
                                var newRelationship = BusinessObjectCtrl.MirrorRelation(relKvp.Value as RelationshipMetaData);
                                tableDefinition.Relationships.Add(newKey, newRelationship);
                                if (!savedTables.ContainsKey(childTableRef))
                                    savedTables.Add(childTableRef, tableDefinition);
                            }
                        }
                    }
                }
                // Writes happen only after every table has been scanned, one Update per modified
                // child definition, all on the same connection.
                foreach (var tableDef in savedTables.Values)
                {
                    Meta.Writable.Update(tableDef, sessionContext, connection);
                }
            }
            finally
            {
                // Closes only a connection opened by this method.
                if (outerConnection == null)
                    connection.Close();
            }
        }

        /// <summary>
        /// Strips every relationship from the source table, or from all of its group's table refs,
        /// and then deletes relationship rows that name those refs on either side. It runs on the
        /// same connection-ownership rule as the other methods.
        /// </summary>
        private void CleanRel2Table(ISessionContext sessionContext, IConnection outerConnection = null)
        {
            // Same ownership pattern: reuse the caller's connection or create one that is closed
            // in finally.
            var connection = outerConnection ?? new Connection(sessionContext);
            try
            {
                var fromTableMeta = Meta.Readonly.Get<ITableMetaData>(_fromTableRef, sessionContext, outerConnection);
                var toTableMeta = Meta.Readonly.Get<ITableMetaData>(_toTableRef, sessionContext, outerConnection);
                // The whole group is cleared only when the source is a group member and the target
                // is not. Otherwise only the source table itself is cleared, so sibling group
                // members keep their relationships.
                var fromTableRefs = fromTableMeta.IsGroupMember() && !toTableMeta.IsGroupMember()
                    ? fromTableMeta.AllTableRefs().ToList()
                    : new List<string> { _fromTableRef };
                // Each writable definition is loaded lazily by the Select as the loop advances,
                // one table at a time.
                foreach (var tableMeta in fromTableRefs.Select(tableRef => Meta.Writable.Get<TableMetaData>(tableRef, sessionContext, connection)))
                {
                    // Tables that already have no relationships are not rewritten.
                    if (tableMeta.Relationships.Count > 0)
                    {
                        // The keys are copied to a list first, because removing entries while
                        // enumerating the dictionary's live Keys collection would throw.
                        tableMeta.Relationships.Keys.ToList().ForEach(k => tableMeta.Relationships.Remove(k));
                        Meta.Writable.Update(tableMeta, sessionContext, connection);
                    }
                }
                // Now remove the old relationship rows.
                var deleteCmd = new Delete("Frs_def_relationships") {Connection = connection};
                // Deletes rows in both directions, where a source ref is either the master or the
                // child, so no relationship row pointing at the old tables is kept.
                deleteCmd.AddWhere(r => SQLFunctions.In(r.tf["MasterTableRef"], fromTableRefs) 
                                        || SQLFunctions.In(r.tf["ChildTableRef"], fromTableRefs));
                deleteCmd.Execute();
            }
            finally
            {
                // Closes only a connection opened by this method.
                if (outerConnection == null)
                    connection.Close();
            }
        }

        /// <summary>
        /// Returns true when the action itself was changed in place. That covers hidden or disabled
        /// field refs, an export grid's table or column refs, and message text. Through the out
        /// parameter it returns the further expressions that contain field refs, which are left for
        /// the caller to rewrite; for types with nothing to collect, that parameter stays null.
        /// </summary>
        private bool UpdateQuickActionReferencesImplementation(QuickActionMetaData meta, out IEnumerable<ExpressionMetaData> expressions)
        {
            // An unrecognized ActionType string throws before anything is modified.
            if (!Enum.TryParse<QuickActionType>(meta.ActionType, out var actionType))
                throw new MigrationException(S._E("QuickAction type {0} is not a recognized valid type.", meta.ActionType));

            // The out parameter starts as null, so cases that never assign it report no extra
            // expressions.
            var isMigrated = false;
            expressions = null;
            // Hidden and disabled expressions are rewritten here directly, not returned through
            // the out parameter. Both are checked, so either one can set the flag.
            if (meta.HiddenExpression != null && meta.HiddenExpression.FieldRefs.Any())
            {
                if (UpdateExpressionFieldRefs(meta.HiddenExpression))
                    isMigrated = true;
            }
            if (meta.DisabledExpression != null && meta.DisabledExpression.FieldRefs.Any())
            {
                if (UpdateExpressionFieldRefs(meta.DisabledExpression))
                    isMigrated = true;
            }
            // Each case casts meta to the concrete class for its type, so a mismatch between
            // ActionType and the object's class throws InvalidCastException.
            switch (actionType)
            {
                case QuickActionType.BaselineParameters:
                    // Where and Select are deferred, so the filter runs only when the caller
                    // enumerates the result, against the data as it stands at that moment.
                    expressions = ((BaselineActionMetaData)meta).baselineParameters
                        .Where(p => p.Expression.FieldRefs.Any())
                        .Select(p => p.Expression);
                    break;
                case QuickActionType.CloneObject:
                    expressions = ((CloneObjectActionMetaData)meta).FieldValues
                        .Where(f => f.Expression.FieldRefs.Any())
                        .Select(f => f.Expression);
                    break;
                // CSV and Excel export share one case and are both cast to
                // ExportToExcelGridActionMetaData.
                case QuickActionType.ExportToCSV:
                case QuickActionType.ExportToExcel:
                    var gridDef = ((ExportToExcelGridActionMetaData)meta).GridDef;
                    // The grid's own TableRef must equal the source ref exactly, unlike the column
                    // refs below, which match as substrings.
                    if (gridDef.TableRef == _fromTableRef)
                    {
                        gridDef.TableRef = _toTableRef;
                        isMigrated = true;
                    }
                    // Grid conditions, column style expressions and join conditions are collected
                    // but not rewritten here, and they are returned to the caller.
                    var allGridExpressions = new List<ExpressionMetaData>();
                    if (gridDef.Condition != null && gridDef.Condition.FieldRefs.Any())
                    {
                        allGridExpressions.Add(gridDef.Condition);
                    }
                    if (gridDef.Columns != null)
                    {
                        allGridExpressions.AddRange(gridDef.Columns
                            .Where(c => c.StyleExpression != null && c.StyleExpression.FieldRefs.Any())
                            .Select(c => c.StyleExpression));

                        // Column refs are edited in place while the grid's column list is being
                        // enumerated, which works because only element properties change, not the
                        // list itself.
                        foreach (var coldef in gridDef.Columns.Where(c => c.FieldRef.Contains(_fromTableRef)))
                        {
                            // For example, with "#Old" to "#New", the field ref "#Old.Status"
                            // becomes "#New.Status".
                            coldef.FieldRef = coldef.FieldRef.Replace(_fromTableRef, _toTableRef);
                            isMigrated = true;
                        }
                    }
                    if (gridDef.Joins != null)
                    {
                        allGridExpressions.AddRange(gridDef.Joins
                            .Where(j => j.Condition.FieldRefs.Any())
                            .Select(j => j.Condition));
                    }
                    expressions = allGridExpressions;
                    break;
                case QuickActionType.InsertChildObject:
                    expressions = ((InsertChildObjectActionMetaData)meta)
                        .FieldValues.Where(f => f.Expression != null && f.Expression.FieldRefs.Any())
                        .Select(f => f.Expression);
                    break;
                case QuickActionType.IPCMWebService:
                    expressions = ((IPCMWebServiceActionMetaData)meta).InputParameters
                        .Where(p => p.Expression != null && p.Expression.FieldRefs.Any())
                        .Select(p => p.Expression);
                    break;
                case QuickActionType.SendEmail:
                    var sendEmailDef = (SendEmailActionMetaData)meta;
                    expressions = sendEmailDef.Expressions.Where(e => e.FieldRefs.Any());
                    // Expression text strings are rewritten by index in place, while the
                    // Expressions objects are only filtered and returned. The same pattern appears
                    // in the two notification cases below.
                    for (var i = 0; i < sendEmailDef.ExpressionsText.Count; i++)
                    {
                        if (sendEmailDef.ExpressionsText[i].Contains(_fromTableRef))
                        {
                            sendEmailDef.ExpressionsText[i] =
                                sendEmailDef.ExpressionsText[i].Replace(_fromTableRef, _toTableRef);
                            isMigrated = true;
                        }
                    }
                    break;
                case QuickActionType.RunForChild:
                    var rfcDef = (RunForChildActionMetaData)meta;
                    // Expressions are set only when a child filter with field refs exists;
                    // otherwise the out parameter stays null.
                    if (rfcDef.ChildFilterExpr != null && rfcDef.ChildFilterExpr.FieldRefs.Any())
                    {
                        expressions = new List<ExpressionMetaData> {rfcDef.ChildFilterExpr};
                    }
                    break;
                case QuickActionType.RunReport:
                    expressions = ((RunReportActionMetaData) meta).ReportParameters
                        .Where(p => p.Expression.FieldRefs.Any())
                        .Select(p => p.Expression);
                    break;
                case QuickActionType.SendMobileNotification:
                    var smnDef = (SendMobileNotificationActionMetaData) meta;
                    expressions = smnDef.Expressions.Where(e => e.FieldRefs.Any());
                    for (var i = 0; i < smnDef.ExpressionsText.Count; i++)
                    {
                        if (smnDef.ExpressionsText[i].Contains(_fromTableRef))
                        {
                            smnDef.ExpressionsText[i] =
                                smnDef.ExpressionsText[i].Replace(_fromTableRef, _toTableRef);
                            isMigrated = true;
                        }
                    }
                    break;
                case QuickActionType.MobilePushNotification:
                    var pnDef = (MobilePushNotificationActionMetaData) meta;
                    expressions = pnDef.Expressions.Where(e => e.FieldRefs.Any());
                    for (var i = 0; i < pnDef.ExpressionsText.Count; i++)
                    {
                        if (pnDef.ExpressionsText[i].Contains(_fromTableRef))
                        {
                            pnDef.ExpressionsText[i] =
                                pnDef.ExpressionsText[i].Replace(_fromTableRef, _toTableRef);
                            isMigrated = true;
                        }
                    }
                    break;
                case QuickActionType.TemplateItem:
                    // Collects only the hidden and disabled expressions of each nested action; the
                    // nested actions' type-specific contents are not visited.
                    var exList = new List<ExpressionMetaData>();
                    foreach (var ac in ((TemplateItemActionMetaData) meta).actions)
                    {
                        if (ac.HiddenExpression != null && ac.HiddenExpression.FieldRefs.Any())
                        {
                            exList.Add(ac.HiddenExpression);
                        }

                        if (ac.DisabledExpression != null && ac.DisabledExpression.FieldRefs.Any())
                        {
                            exList.Add(ac.DisabledExpression);
                        }
                    }

                    expressions = exList;
                    break;
                case QuickActionType.UpdateObject:
                    // Unlike the other cases, this one also guards against a null FieldRefs list
                    // before calling Any.
                    expressions = ((UpdateObjectActionMetaData)meta)
                        .FieldValues.Where(f => f.Expression != null && f.Expression.FieldRefs != null  && f.Expression.FieldRefs.Any())
                        .Select(f => f.Expression);
                    break;
                case QuickActionType.WebService:
                    // Built eagerly into a list, so these expressions are fixed when the method
                    // returns, unlike the deferred queries in other cases.
                    var conList = new List<ExpressionMetaData>();
                    conList.AddRange(((WebServiceActionMetaData) meta).InputParameters
                        .Where(p => p.Expression.FieldRefs.Any())
                        .Select(p => p.Expression));
                    conList.AddRange(((WebServiceActionMetaData) meta).InputParameters
                        .Where(p => p.Expression.FieldRefs.Any())
                        .Select(p => p.Expression));
                    expressions = conList;
                    break;
                case QuickActionType.RestWebService:
                    // Collects parameter expressions into one list, adding each parameter group's
                    // filtered expressions in turn.
                    var restList = new List<ExpressionMetaData>();
                    restList.AddRange(((RestWebServiceActionMetaData) meta).HeaderParameters
                        .Where(p => p.Expression.FieldRefs.Any())
                        .Select(p => p.Expression));
                    restList.AddRange(((RestWebServiceActionMetaData) meta).HeaderParameters
                        .Where(p => p.Expression.FieldRefs.Any())
                        .Select(p => p.Expression));
                    restList.AddRange(((RestWebServiceActionMetaData) meta).StandardParameters
                        .Where(p => p.Expression.FieldRefs.Any())
                        .Select(p => p.Expression));
                    restList.AddRange(((RestWebServiceActionMetaData) meta).EndPointParameters
                        .Where(p => p.Expression.FieldRefs.Any())
                        .Select(p => p.Expression));
                    expressions = restList;
                    break;
                // These types carry nothing beyond the hidden and disabled expressions handled
                // above, so no extra expressions are returned.
                case QuickActionType.NavigateLinkedObject:
                case QuickActionType.NavigateObject:
                case QuickActionType.LaunchRule:
                case QuickActionType.NewObject:
                case QuickActionType.Notification:
                case QuickActionType.ResetUserPassword:
                case QuickActionType.HTMLWebService:
                case QuickActionType.CreateNewWikiArticle:
                case QuickActionType.BulkUpdate:
                case QuickActionType.RebuildLink:
                case QuickActionType.ExportPivot:
                case QuickActionType.BulkReIndex:
                case QuickActionType.EditPivot:
                case QuickActionType.RegenerateMapping:
                case QuickActionType.WebRequest:
                case QuickActionType.ConfigurableTemplateItem:
                case QuickActionType.CreateNewRecord:
                case QuickActionType.CloneObjectRepeater:
                case QuickActionType.MobileSubscribeForNotification:
                case QuickActionType.Separator:
                case QuickActionType.RunWorkflow:
                case QuickActionType.OpenUrl:
                    break;
                // Any enum value not listed throws, so a newly added action type must be given a
                // case before it can be migrated.
                default:
                    throw new MigrationException(S._E("QuickAction type {0} is not currently supported for metadata migration.", actionType));
            } 
            // A false result means nothing on the action object changed, even if the returned
            // expressions still need rewriting.
            return isMigrated;
        }

        /// <summary>
        /// Rewrites the expression's field refs in place by substring replacement and reports
        /// whether any ref changed. For example, with "#Old" to "#New", the refs ["#Old.A", "#X.B"]
        /// become ["#New.A", "#X.B"] and the method returns true. An empty list returns false.
        /// </summary>
        private bool UpdateExpressionFieldRefs(ExpressionMetaData expression)
        {
            var isMigrated = false;
            for (var i = 0; i < expression.FieldRefs.Count; i++)
            {
                if (expression.FieldRefs[i].Contains(_fromTableRef))
                {
                    expression.FieldRefs[i] = expression.FieldRefs[i].Replace(_fromTableRef, _toTableRef);
                    isMigrated = true;
                }
            }
            return isMigrated;
        }

        /// <summary>
        /// Returns a migration-ready definition, based on type.
        /// </summary>
        private TOut GetMigrationDefinition<TOut, T>(string id, string id2, ISessionContext sessionContext,
            IConnection outerConnection = null)
            where TOut : class, IMetaData
            where T : class, IReadOnlyMetaData
        {
            // Clones the read-only definition identified by id and id2, and hands the clone to a
            // type-specific retargeting method, so the stored source definition itself is not
            // modified.
            var oldMetadata = typeof(T);
            var metadataType = oldMetadata.ToMetadataType();
            if (!(oldMetadata is ICloneable))
            {
                throw new MigrationException(S._E("Metadata type {0} does not implement ICloneable.", metadataType));
            }

            //Make a copy of the old metadata then modify it with new business object type
            TOut freshMetaData =
                ((ICloneable)Meta.Get<T>(Meta.Readonly, id, id2, sessionContext, outerConnection))
                    .Clone() as TOut;

            // Dispatch uses the MetadataType mapped from T. Only rule definitions, rule overrides,
            // quick actions, searches and validation lists are supported; any other type throws.
            // Each `as TOut` yields null if the retargeted object is not a TOut.
            switch (metadataType)
            {
                case MetadataType.BusinessRuleDefinition:
                    return MigrateRuleMetaDataToNewBusinessObjectType(freshMetaData, _toTableRef) as TOut;
                case MetadataType.BusinessRuleOverride:
                    return MigrateRuleOverrideMetaDataToNewBusinessObjectType(freshMetaData, _toTableRef) as TOut;
                case MetadataType.QuickAction:
                    return MigrateQuickActionToNewBusinessObjectType(freshMetaData, id, _toTableRef) as TOut;
                case MetadataType.Search:
                    return MigrateSearchToNewBusinessObjectType(freshMetaData, id, _fromTableRef, _toTableRef) as TOut;
                case MetadataType.ValidationList:
                    return MigrateValidationListToNewBusinessObjectType(freshMetaData, _fromTableRef, _toTableRef) as TOut;
                default:
                    throw new MigrationException(S._E("Metadata migration is not supported for type {0}.", metadataType));
            }
        }

        /// <summary>
        /// Repoints the list to the new table, stamps the modification time and the fixed "Admin"
        /// modifier, and retargets query conditions whose ObjectId equals the old ref exactly. A
        /// null Query is skipped by the null-conditional call.
        /// </summary>
        private static ValidationListDefinition MigrateValidationListToNewBusinessObjectType(IMetaData meta, string oldTableRef, string newTableRef)
        {
            var vld = meta as ValidationListDefinition;
            vld.TableRef = newTableRef;
            vld.LastModified = DateTime.UtcNow;
            vld.ModifiedBy = "Admin";
            vld.Query?.ForEach(c =>
            {
                if (c.ObjectId == oldTableRef)
                    c.ObjectId = newTableRef;
            });
            return vld;
        }

        /// <summary>
        /// Repoints the search object, stamps the time and modifier, and rewrites conditions.
        /// ObjectId is rewritten only when it starts with the old ref, but then every occurrence is
        /// replaced; ObjectDisplay is rewritten wherever it contains the old ref.
        /// </summary>
        private static SearchMetaData MigrateSearchToNewBusinessObjectType(IMetaData meta, string id, string oldTableRef, string newTableRef)
        {
            var sd = meta as SearchMetaData;
            sd.ObjectId = newTableRef;
            sd.LastModified = DateTime.UtcNow;
            sd.ModifiedBy = "Admin";
            sd.SearchConditions?.ForEach(c =>
            {
                if (c.ObjectId.StartsWith(oldTableRef))
                    c.ObjectId = c.ObjectId.Replace(oldTableRef, newTableRef);
                if (c.ObjectDisplay.Contains(oldTableRef))
                    c.ObjectDisplay = c.ObjectDisplay.Replace(oldTableRef, newTableRef);
            });
            return sd;
        }

        /// <summary>
        /// Sets the clone's Id to the id passed in, points it at the new table and stamps the time.
        /// ModifiedBy is left as it was copied.
        /// </summary>
        private static QuickActionMetaData MigrateQuickActionToNewBusinessObjectType(IMetaData meta, string id, string newTableRef)
        {
            (meta as QuickActionMetaData).Id = id;
            (meta as QuickActionMetaData).TableRef = newTableRef;
            (meta as QuickActionMetaData).LastModified = DateTime.UtcNow;
            return meta as QuickActionMetaData;
        }

        /// <summary>
        /// Only TableRef and LastModified change; every other rule property keeps the cloned value.
        /// </summary>
        private static RuleMetaData MigrateRuleMetaDataToNewBusinessObjectType(IMetaData meta, string newTableRef)
        {
            (meta as RuleMetaData).TableRef = newTableRef;
            (meta as RuleMetaData).LastModified = DateTime.UtcNow;
            return meta as RuleMetaData;
        }

        /// <summary>
        /// Same as the rule case: only TableRef and LastModified change on the override clone.
        /// </summary>
        private static RuleOverrideMetaData MigrateRuleOverrideMetaDataToNewBusinessObjectType(IMetaData meta, string newTableRef)
        {
            (meta as RuleOverrideMetaData).TableRef = newTableRef;
            (meta as RuleOverrideMetaData).LastModified = DateTime.UtcNow;
            return meta as RuleOverrideMetaData;
        }

        /// <summary>
        /// The definition and its action definition both carry a table ref, and both must point at
        /// the new table. The object passed in is modified and returned, not copied.
        /// </summary>
        private static BusinessRuleDef MigrateBusinessRuleDefToNewBusinessObjectType(BusinessRuleDef meta, string newTableRef)
        {
            meta.TableRef = newTableRef;
            meta.ActionDefinition.TableRef = newTableRef;
            return meta;
        }

        /// <summary>
        /// Serializes the form to JSON and replaces every occurrence of the old table ref anywhere
        /// in the text, then the group ref as well for group members, before deserializing a new
        /// object. The name gets "_migrated_" plus the new ref without "#"; for example, "Main"
        /// with "#Inc" becomes "Main_migrated_Inc".
        /// </summary>
        private static FormMetaData MigrateFormMetaDataToNewBusinessObjectType(IFormMetaData form, string newTableRef, ITableMetaData oldTableMeta)
        {
            var jform = (form as FormMetaData).ObjectToJson();
            jform = jform.Replace(oldTableMeta.TableRef, newTableRef);
            if (oldTableMeta.IsGroupMember())
            {
                jform = jform.Replace(oldTableMeta.GetGroupTableRef(), newTableRef);
            }
            var newForm = jform.JsonToObject<FormMetaData>();
            newForm.Name = newForm.Name + "_migrated_" + newTableRef.Replace("#", "");
            newForm.LastModified = DateTime.UtcNow;
            return newForm;
        }

        /// <summary>
        /// Same JSON text replacement as for forms, but the name suffix has no trailing underscore:
        /// "Grid" with "#Inc" becomes "Grid_migratedInc".
        /// </summary>
        private static GridMetaData MigrateGridMetaDataToNewBusinessObjectType(IGridMetaData grid, string newTableRef, ITableMetaData oldTableMeta)
        {
            var jevs = (grid as GridMetaData).ObjectToJson();
            jevs = jevs.Replace(oldTableMeta.TableRef, newTableRef);
            if (oldTableMeta.IsGroupMember())
            {
                jevs = jevs.Replace(oldTableMeta.GetGroupTableRef(), newTableRef);
            }            
            var newGrid = jevs.JsonToObject<GridMetaData>();
            newGrid.Name = newGrid.Name + "_migrated" + newTableRef.Replace("#", "");
            newGrid.LastModified = DateTime.UtcNow;
            return newGrid;
        }

        /// <summary>
        /// Same JSON text replacement as for grids, with one extra step that renames the
        /// audit-history identifier. For a group member, the old identifier is built from the table
        /// ref with "#" turned into "_"; otherwise it is built from the table name.
        /// </summary>
        private static LayoutMetaData MigrateLayoutMetaDataToNewBusinessObjectType(ILayoutMetaData layout, string newTableRef, ITableMetaData oldTableMeta)
        {
            var jevq = (layout as LayoutMetaData).ObjectToJson();
            jevq = jevq.Replace(oldTableMeta.TableRef, newTableRef);
            string oldAuditHistory;
            if (oldTableMeta.IsGroupMember())
            {
                jevq = jevq.Replace(oldTableMeta.GetGroupTableRef(), newTableRef);
                oldAuditHistory = $"AuditHistory_{oldTableMeta.TableRef.Replace('#', '_')}";
            }
            else
            {
                oldAuditHistory = $"AuditHistory_{oldTableMeta.TableName}";
            }
            // The new identifier drops "#" rather than converting it; for example, "#Inc" gives
            // "AuditHistory_Inc".
            var newAuditHistory = $"AuditHistory_{newTableRef.Replace("#", "")}";
            // This runs after the table-ref replacements, so it matches only audit identifiers
            // whose text those earlier replacements left intact.
            jevq = jevq.Replace(oldAuditHistory, newAuditHistory);
            var newLayout = jevq.JsonToObject<LayoutMetaData>();
            newLayout.Name = newLayout.Name + "_migrated" + newTableRef.Replace("#", "");
            newLayout.LastModified = DateTime.UtcNow;
            return newLayout;
        }
    }
}
