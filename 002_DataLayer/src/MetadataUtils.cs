/*
 * Static helpers over the read-only metadata repository reached through Meta.Readonly: they find
 * tables, validation lists, rule sets and relationships by ref or by name, and turn them into
 * runtime or merged forms. A validation list moves from its definition through
 * ValidationListDefinitionToRuntime into GetValidationTable, where TransposeExpressionMetaData
 * swaps this-record and chosen-record references in its condition. Form rule overrides are merged
 * into table rules through the Merge helpers. The default grid page size sits in a shared cache
 * with a five-minute expiry. It is loaded from the UserOptions table on a miss and replaced after
 * SetDefaultGridPageSize writes every grid and the default option in one transaction. Other
 * members check grid column references against table metadata, hash a definition to a hex revision
 * and format field names for display.
 */
using DataLayer.Expressions;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using SaaS.Search.Contract.Query;
using SaaS.Security;
using SaaS.Shared;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.Exceptions;
using SharedContract;
using System;
using System.ComponentModel.Design;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace DataLayer
{
    /// <summary>
    /// The class responsible to encapsulate a lot of the logic that revolves around <see cref="MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData"/>.
    /// </summary>
    /// <remarks>
    /// <para>While this class provides a number of functions to help process the metadata, it is mostly used for 2 purposes:</para>
    /// <list type="number">
    /// <item>A library of functions to support other classes when needed.</item>
    /// <item>Holds functions which may need to be integrated within MetaDataDefinition, once we are done with modernizing that library.</item>
    /// </list>
    /// </remarks>
    public static partial class MetadataUtils
    {
        /// <summary>
        /// This function searches for the correct metadata given a tableRef that can have the '#', '.' wild cards
        /// </summary>
        /// <typeparam name="T">metadata type</typeparam>
        /// <param name="tableRef">tableRef different notations ex. Bradalin.Fremont.Incident, Bradalin.Fremont#Incident, Bradalin#Fremont#Incident#</param>
        /// <param name="sessionContext">sessionContext</param>
        /// <returns>the correct TableMetaData</returns>
        public static T FindByTableRef<T>(string tableRef, ISessionContext sessionContext, IConnection outerConnection = null, Predicate<T> customFilter = null) where T : class, MetaDataDefinition.Revisions.R1.IReadOnlyMetaData
        {
            // Holds the first configuration that passes customFilter; it is the fallback when no
            // configuration's Id matches the key exactly.
            T firstConfiguration = default(T);
            T exactConfiguration = default(T);
            // Only configurations whose TableRef equals the given string are loaded, so the loop
            // below only chooses among entries for this one ref.
            var configurations = Meta.Readonly.GetAll<T>(sessionContext, r => SQLFunctions.In(r.tf["t.TableRef"], new[] { tableRef }), outerConnection);
            // The key compared with each Id is built from the ref: "A#B#C#" gives "A#B#C"
            // (trailing '#' dropped, inner ones kept), while "A#B#C" gives "A.B.C" (every '#'
            // turned into '.').
            var configurationKey = tableRef.EndsWith("#") ? tableRef.Substring(0, tableRef.Length - 1) : tableRef.Replace('#', '.'); //get Id, we are sure that if doesn't end with '#', it contains it.
            foreach (var configuration in configurations)
            {
                // customFilter applies to both the fallback and the exact pick, so an entry it
                // rejects can never be returned; a null filter accepts all.
                if (firstConfiguration == null && (customFilter == null || customFilter(configuration)))
                {
                    firstConfiguration = configuration;
                }
                // The first entry whose Id equals the key and passes the filter wins and ends the
                // scan, so later entries with the same Id are ignored.
                if (configuration.Id == configurationKey && (customFilter == null || customFilter(configuration)))
                {
                    exactConfiguration = configuration;
                    break;
                }
            }

            // Returns the exact match if any, else the first filtered entry, else null when
            // nothing was loaded or the filter rejected every entry.
            return exactConfiguration ?? firstConfiguration;
        }

        /// <summary>
        /// When a table is child, all the sub derived of it are returned in a list
        /// </summary>
        public static IEnumerable<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaDataBrief> FindTableSubtypes(string baseTableRef, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            // The SQL LIKE pattern matches any TableRef that begins with the base ref, including
            // the base ref itself.
            var baseTableRefPattern = baseTableRef + "%";
            var derivedTablesBrief = Meta.Readonly.GetAllBrief<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaDataBrief>(
                sessionContext,
                r => SQLFunctions.Like(r.tf["t.TableRef"], baseTableRefPattern),
                outerConnection);
            // The base table is removed from the matches, so only refs that extend it remain,
            // sorted by designer name.
            return derivedTablesBrief.Where(tb => tb.TableRef != baseTableRef).OrderBy(bt => bt.DesignerName);
        }

        /// <summary>
        /// When a table is child, all the sub derived instances of it are returned in a list
        /// </summary>
        public static IEnumerable<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData> FindTableSubtypeInstances(string baseTableRef, ISessionContext sessionContext)
        {
            // Same prefix match as FindTableSubtypes, but full table metadata is loaded instead of
            // the brief form, and no outer connection is taken.
            var baseTableRefPattern = baseTableRef + "%";
            var derivedTableInstances = Meta.Readonly.GetAll<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(
                sessionContext,
                r => SQLFunctions.Like(r.tf["t.TableRef"], baseTableRefPattern));
            // The base table is excluded and the rest are ordered by designer name.
            return derivedTableInstances.Where(tt => tt.TableRef != baseTableRef).OrderBy(tt => tt.DesignerName);
        }

        /// <summary>
        /// Finds table ref by its designer name.
        /// </summary>
        /// <param name="designerName">Designer name to search by.</param>
        /// <param name="context">Session context.</param>
        /// <returns>Table ref, or null if not found; raises exception if multiple instances are found.</returns>
        public static string FindTableRefByDesignerName(string designerName, ISessionContext context)
        {
            // SingleOrDefault returns null when no table has this designer name and throws
            // InvalidOperationException when more than one does.
            return Meta.Readonly
                .GetAllBrief<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaDataBrief>(context, r => r.tf["t.DesignerName"] == designerName)
                .Select(t => t.TableRef)
                .SingleOrDefault();
        }

        /// <summary>
        /// Reads the validation list named by the field's ValidatorRef and returns the table the
        /// list draws its values from.
        /// </summary>
        public static string GetValidationObjectTableRef(this MetaDataDefinition.Revisions.R1.ReadOnly.IValidatedFieldMetaData validatedFieldMeta, ISessionContext sessionContext)
        {
            var valListDef = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition>(validatedFieldMeta.ValidatorRef, sessionContext);
            return valListDef.TableRef;
        }

        /// <summary>
        /// Loads the validation list named by the field's ValidatorRef and builds the field
        /// validation table from it together with the field's ValidatedIdFieldRef.
        /// </summary>
        public static FieldValidationTable ValidatedFieldMetaData2FieldValidationTable(
            this MetaDataDefinition.Revisions.R1.ReadOnly.IValidatedFieldMetaData validatedFieldMeta,
            ISessionContext sessionContext)
        {
            var valListDef = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition>(validatedFieldMeta.ValidatorRef, sessionContext);
            // A ValidatorRef that resolves to no list gives a null result instead of an exception.
            if (valListDef == null)
                return null; //bad validated field...
            return
                ValidatedFieldMetaData2FieldValidationTable(validatedFieldMeta.ValidatedIdFieldRef, valListDef, sessionContext);
        }
        /// <summary>
        /// Converts the list definition to its runtime form and then projects it onto the field
        /// that stores the chosen id.
        /// </summary>
        public static FieldValidationTable ValidatedFieldMetaData2FieldValidationTable(
            string validatedIdFieldRef,
            MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition validationList,
            ISessionContext sessionContext)
        {
            // Runs with no outer connection, so any lookups inside the conversion use the
            // session's own connection handling.
            return GetValidationTable(
                ValidationListDefinitionToRuntime(validationList, sessionContext),
                validatedIdFieldRef);
        }

        /// <summary>
        /// Same projection as the overload above, with an optional outer connection passed on to
        /// the metadata lookups made during conversion.
        /// </summary>
        public static FieldValidationTable GetValidationTable(MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition validationListDef, string validatedIdFieldRef, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            return GetValidationTable(ValidationListDefinitionToRuntime(validationListDef, sessionContext, outerConnection), validatedIdFieldRef);
        }

        /// <summary>
        /// Flattens a validation list definition into a runtime object: the field refs are
        /// unwrapped, the sort direction is decoded, the query is parsed into an expression, and
        /// the Translated flag and sort field are filled in when the definition leaves them open.
        /// </summary>
        public static ValidationListRuntimeDefinition ValidationListDefinitionToRuntime(
            MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition validationListDef,
            ISessionContext sessionContext, IConnection outerConnection = null)
        {
            // DisplayField and StoreField become null when the definition has no display or store
            // value, and only the exact string "desc" gives descending order; any other Sort
            // value, null included, gives ascending.
            var validationListRuntimeDef = new ValidationListRuntimeDefinition
            {
                ValidationDefId = validationListDef.RecId,
                Name = validationListDef.Name,
                DisplayName = validationListDef.DisplayName,
                DisplayField = validationListDef.DisplayValue == null ? null : validationListDef.DisplayValue.FieldRef,
                TableRef = validationListDef.TableRef,
                StoreField = validationListDef.StoreValue == null ? null : validationListDef.StoreValue.FieldRef,
                SortDirection = validationListDef.Sort == "desc" ? MetaDataDefinition.OrderByDirection.Descending : MetaDataDefinition.OrderByDirection.Ascending,
                Condition = SearchConditionParser.ValidationListConditionToExpressionMetaData(validationListDef.Query, validationListDef.TableRef, sessionContext, outerConnection),
                Translated = validationListDef.Translated,
                SkipConstraintCondition = validationListDef.SkipConstraintCondition,
                AutoSelectSingleValue = validationListDef.AutoSelectSingleValue
            };
            // A list not marked as translated can still count as translated when the referenced
            // table's display field is localizable, so that flag is read from the table metadata.
            if (!validationListRuntimeDef.Translated)
            {
                // Looks up the metadata of the table the list draws its values from.
                var refTableMeta = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(
                    validationListRuntimeDef.TableRef,
                    sessionContext,
                    outerConnection
                );
                // A missing table or a display field the table does not contain leaves Translated
                // false.
                if (refTableMeta != null && refTableMeta.Fields.ContainsKey(validationListRuntimeDef.DisplayField))
                {
                    validationListRuntimeDef.Translated = refTableMeta.Fields[validationListRuntimeDef.DisplayField].IsLocalizable;
                }
            }
            // With no explicit sort field the list is sorted by its display field.
            validationListRuntimeDef.SortField = validationListDef.SortField == null ? validationListRuntimeDef.DisplayField : validationListDef.SortField.FieldRef;
            return validationListRuntimeDef;
        }

        /// <summary>
        /// Builds the FieldValidationTable used at run time from a runtime list definition and the
        /// ref of the field that stores the chosen id.
        /// </summary>
        public static FieldValidationTable GetValidationTable(
            ValidationListRuntimeDefinition validationListRuntimeDef,
            string validatedIdFieldRef)
        {
            // Enforced is always true here, and the store, display and sort refs are turned into
            // other-record refs with FieldRefOrigin.ToOtherRecord.
            return new FieldValidationTable
            {
                ValidationDefId = validationListRuntimeDef.ValidationDefId,
                ValidationTableRef = validationListRuntimeDef.TableRef,
                ValidatedIdFieldRef = validatedIdFieldRef,
                StoreFieldRef = FieldRefOrigin.ToOtherRecord(validationListRuntimeDef.StoreField),
                DisplayFieldRef = FieldRefOrigin.ToOtherRecord(validationListRuntimeDef.DisplayField),
                SortFieldRef = FieldRefOrigin.ToOtherRecord(validationListRuntimeDef.SortField),
                SortDirection = validationListRuntimeDef.SortDirection,
                Enforced = true,
                Condition = validationListRuntimeDef.Condition == null ? null : TransposeExpressionMetaData(validationListRuntimeDef.Condition),
                SkipConstraintCondition = validationListRuntimeDef.SkipConstraintCondition,
                AutoSelectSingleValue = validationListRuntimeDef.AutoSelectSingleValue
            };
        }

        /// <summary>
        /// Returns a transposed copy taken with Clone: each field ref that resolves to this record
        /// becomes an other-record ref, and each relationship node in the tree swaps ThisRecord and
        /// ChosenRecord.
        /// </summary>
        public static MetaDataDefinition.Revisions.R1.ExpressionMetaData TransposeExpressionMetaData(this MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData expr)
        {
            // Every later change is made on the object Clone returns, which is the object handed
            // back.
            var transposedExpr = (MetaDataDefinition.Revisions.R1.ExpressionMetaData)((ICloneable)expr).Clone();
            // A new list collects the rewritten refs; it replaces FieldRefs only after the loop,
            // so the collection being enumerated is never changed during iteration.
            var fieldRefs = new List<string>();
            // ChooseRecord reports each ref in proper form and whether it points into this record;
            // such refs are rewritten with ToOtherRecord, others are kept in proper form.
            foreach (var f in transposedExpr.FieldRefs)
                FieldRefOrigin.ChooseRecord(f, true, false, (fProper, inThisRecord) => fieldRefs.Add(inThisRecord ? FieldRefOrigin.ToOtherRecord(fProper) : fProper));
            // Only field nodes whose details are selection nodes inside a relationship node are
            // touched; every other node is left as it is.
            ExpressionUtils.Traverse(transposedExpr.Tree, n =>
            {
                if (n.Kind == MetaDataDefinition.Revisions.R1.ExpressionMetaData.NodeKind.Field)
                {
                    var selectionNode = ((MetaDataDefinition.Revisions.R1.ReadOnly.IFieldNode)n).Details as MetaDataDefinition.Revisions.R1.ReadOnly.ISelectionNode;
                    if (selectionNode != null)
                    {
                        var relationshipNode = selectionNode.Container as MetaDataDefinition.Revisions.R1.ExpressionMetaData.RelationshipNode;
                        if (relationshipNode != null)
                        {
                            // ThisRecord and ChosenRecord are exchanged; any other relationship
                            // kind is kept, so applying the transpose twice gives back the
                            // original kinds.
                            if (relationshipNode.RelationshipKind == MetaDataDefinition.Revisions.R1.ExpressionMetaData.RelationshipKind.ThisRecord)
                                relationshipNode.RelationshipKind = MetaDataDefinition.Revisions.R1.ExpressionMetaData.RelationshipKind.ChosenRecord;
                            else if (relationshipNode.RelationshipKind == MetaDataDefinition.Revisions.R1.ExpressionMetaData.RelationshipKind.ChosenRecord)
                                relationshipNode.RelationshipKind = MetaDataDefinition.Revisions.R1.ExpressionMetaData.RelationshipKind.ThisRecord;
                        }
                    }
                }
            });
            // The rebuilt refs take the place of the originals, keeping their order.
            transposedExpr.FieldRefs = fieldRefs;
            return transposedExpr;
        }

        /// <summary>
        /// Returns the Id of the one validation list with this name, null if none, and throws
        /// InvalidOperationException if the name is used more than once.
        /// </summary>
        public static string FindValidationListRecIdByName(string name, ISessionContext sessionContext)
        {
            return Meta.Readonly.GetAllBrief<MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinitionBrief>(sessionContext, r => r.tf["t.Name"] == name)
                .Select(l => l.Id)
                .SingleOrDefault();
        }

        /// <summary>
        /// Lists every table's Id and display name; customWhere is passed to the repository as
        /// given, so a null filter loads all tables.
        /// </summary>
        public static IEnumerable<NameDisplayPair> GetAllTableDisplayNames(ISessionContext context, System.Linq.Expressions.Expression<Func<Record, bool>> customWhere = null)
        {
            return Meta.Readonly.GetAllBrief<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(
                context,
                customWhere
            ).Select(t => new NameDisplayPair { Name = t.Id, DisplayName = t.DisplayName });
        }

        /// <summary>
        /// Loads the full definition of the validation list with this name; like the Id lookup,
        /// more than one match makes SingleOrDefault throw.
        /// </summary>
        public static MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition GetValidationListByName(string name, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            return Meta.Readonly.GetAll<MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition>(sessionContext, r => r.tf["t.Name"] == name, outerConnection)
                .SingleOrDefault();
        }

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> _tenantSyncObject = new System.Collections.Concurrent.ConcurrentDictionary<string, object>();

        /// <summary>
        /// Shared by the cache read and the cache write below, so the default page size entry
        /// expires five minutes after it is inserted.
        /// </summary>
        private static readonly ICacheConfiguration _cacheConfig = new DefaultCacheConfiguration()
        {
            Expiration = TimeSpan.FromMinutes(5)
        };

        /// <summary>
        /// Reads the default grid page size through the cache, going to the UserOptions table only
        /// on a miss.
        /// </summary>
        public static MetaDataDefinition.Revisions.R1.GridPageSizeSettings GetDefaultGridPageSize(ISessionContext session)
        {
            var cacheKey = GetDefaultPageSizeCacheKey(session);
            var result = HeatCacheController.Cache.GetValue<MetaDataDefinition.Revisions.R1.GridPageSizeSettings>(cacheKey);
            // GetDefaultGridPageSizeFromDB never returns null, since it falls back to a new
            // settings object, so every miss ends with an insert into the cache.
            if (result == null)
            {
                result = GetDefaultGridPageSizeFromDB(session);
                if (result != null)
                    HeatCacheController.Cache.Insert(cacheKey, result, _cacheConfig);
            }
            return result;
        }

        /// <summary>
        /// The key joins the cache item type, the session's application id and the settings type's
        /// full name, so each application keeps its own entry.
        /// </summary>
        private static string GetDefaultPageSizeCacheKey(ISessionContext session)
        {
            return new HeatCacheKey(HeatCacheItemType.DefaultPageSize, session.ApplicationID(), typeof(MetaDataDefinition.Revisions.R1.GridPageSizeSettings).FullName).ToString();
        }

        /// <summary>
        /// Reads the default option row from UserOptions and parses its JSON into
        /// GridPageSizeSettings.
        /// </summary>
        private static MetaDataDefinition.Revisions.R1.GridPageSizeSettings GetDefaultGridPageSizeFromDB(ISessionContext session)
        {
            using (Connection connection = new Connection(session))
            using (Query query = new Query { Connection = connection })
            {
                // The default setting is stored as a user option under the login "$Default$" and
                // the option name below.
                query.AddTables("UserOptions");
                query.AddFields("OptionData");
                query.AddWhere(r => r.tf["Login"] == (DataValue)"$Default$");
                query.AddWhere(r => r.tf["OptionName"] == (DataValue)"$Default$DefaultGridPageSize");
                // The first row with non-empty OptionData that parses wins; a row whose JSON fails
                // to parse is skipped, and the loop moves to the next row.
                foreach (Record record in query)
                {
                    string data = record.tf["OptionData"].FetchString();
                    if (!string.IsNullOrEmpty(data))
                    {
                        try
                        {
                            return (MetaDataDefinition.Revisions.R1.GridPageSizeSettings)JsonReadWrite.JsonObject.JsonToObject(typeof(MetaDataDefinition.Revisions.R1.GridPageSizeSettings), data);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            // With no usable row the result is a freshly built settings object, so callers always
            // get a value.
            return new MetaDataDefinition.Revisions.R1.GridPageSizeSettings();
        }

        /// <summary>
        /// Checks the sizes, writes them into every grid definition and into the default user
        /// option inside one transaction, then replaces the cached value.
        /// </summary>
        public static void SetDefaultGridPageSize(MetaDataDefinition.Revisions.R1.GridPageSizeSettings settings, ISessionContext session)
        {
            // ChildPanel, Dashboard and Popup must be at least 1 while Workspace may be 0; for
            // example Workspace 0 passes this check but ChildPanel 0 throws.
            if (settings.ChildPanel <= 0 || settings.Dashboard <= 0 || settings.Popup <= 0 || settings.Workspace < 0)
                throw new ArgumentException(S._S("Page size cannot be less than or equal to 0."));
            // The upper limit is 1000 for all four sizes, so a Popup of 1001 throws.
            if (settings.ChildPanel > 1000 || settings.Dashboard > 1000 || settings.Popup > 1000 || settings.Workspace > 1000)
                throw new ArgumentException(S._S("Page size cannot be greater than 1000."));
            using (Connection connection = new Connection(session))
            using (ITransaction transaction = connection.StartTransaction())
            {
                // Every grid definition's DefaultPageSize is overwritten with the same settings
                // object, whatever it held before.
                foreach (MetaDataDefinition.Revisions.R1.GridMetaData gridMeta in Meta.Readonly.GetAll<MetaDataDefinition.Revisions.R1.ReadOnly.IGridMetaData>(session, connection))
                {
                    gridMeta.DefaultPageSize = settings;
                    Meta.Writable.Update(gridMeta, session, connection);
                }
                UserOptionController.SaveDefaultOption("$Default$DefaultGridPageSize", JsonReadWrite.JsonObject.ObjectToJson(settings), connection);
                // Commit is only reached after all grid updates and the option save have returned
                // without throwing.
                transaction.Commit();
            }
            // The key string is parsed back into a HeatCacheKey; the old entry is deleted and the
            // new settings inserted, so the next read is served from the cache without a database
            // trip.
            HeatCacheKey cacheKey = new HeatCacheKey(GetDefaultPageSizeCacheKey(session));
            HeatCacheController.Cache.Delete(cacheKey.ToString());
            HeatCacheController.Cache.Insert(cacheKey, settings, _cacheConfig);
        }

        /// <summary>
        /// Deletes saved grid options from UserOptions, optionally narrowed to one login and to one
        /// grid or object.
        /// </summary>
        public static void RemoveGridsUserOptions(ISessionContext context, string userName = null, string objectId = null, string gridType = "")
        {
            using (Connection connection = new Connection(context))
            {
                var curRole = context.CurrentRole();
                // The LIKE pattern for options saved under the current role; for a role "Admin" it
                // is "$Admin#->%".
                var optionName = $"${curRole}#->%";
                using (Delete delete = new Delete("UserOptions") { Connection = connection })
                {
                    // With no userName there is no login condition, so matching rows of every user
                    // are deleted.
                    if (userName != null)
                        delete.AddWhere(r => r.tf["Login"] == (DataValue)userName);

                    if (objectId != null)
                    {
                        // Data object grids store their option under the bare objectId, while
                        // other grids use "$<role>#->objectId"; a null gridType takes the
                        // role-prefixed form.
                        if (gridType != null && gridType.StartsWith("DataObjectGrid"))
                            delete.AddWhere(r => r.tf["OptionName"] == (DataValue)objectId);
                        else
                            delete.AddWhere(r => r.tf["OptionName"] == (DataValue)$"${curRole}#->{objectId}");
                    }
                    else
                        delete.AddWhere(r => SQLFunctions.NotLike(r.tf["OptionName"], (DataValue)"$%$%") || SQLFunctions.Like(r.tf["OptionName"], (DataValue)optionName));

                    delete.Execute();
                }
            }
        }

        /// <summary>
        /// Validates grid against metadata in DB.
        /// </summary>
        /// <param name="sessionContext">Session context.</param>
        /// <param name="grid">Grid meta data.</param>
        public static void ValidateGridDefinition(ISessionContext sessionContext, MetaDataDefinition.Revisions.R1.ReadOnly.IGridMetaData grid)
        {
            // Every column is checked against this base table first; a missing base table ends the
            // check with a business rule violation before any column is looked at.
            var baseTableMeta = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(grid.TableRef, sessionContext);
            if (baseTableMeta == null)
            {
                var ex = new InvalidOperationException(S._S("List \"{0}\" definition is invalid: Business Object \"{1}\" is not found.", grid.Name, grid.TableRef));
                TransactionalResult.SetTransactionalCode(ex, TransactionalCode.BusinessRuleViolation);
                throw ex;
            }
            // Columns whose ref starts with "[join:" are left out of the check.
            foreach (MetaDataDefinition.Revisions.R1.ReadOnly.IGridColumnMetaData column in grid.Columns.Where(c => !c.FieldRef.StartsWith("[join:")))
            {
                var fieldRef = column.FieldRef;
                // A wrapped path loses its "$(" prefix and closing character:
                // "$([Task.Assign]Name)" becomes "[Task.Assign]Name" and is then checked like a
                // plain path.
                if (fieldRef.StartsWith("$(["))
                    fieldRef = fieldRef.Substring(2, fieldRef.Length - 3);
                // Any other "$(" ref is skipped.
                if (fieldRef.StartsWith("$("))
                    continue; //we cannot verify - could be anything.
                if (fieldRef.StartsWith("["))
                {
                    // Splitting on ']' gives the path steps: "[Task.Assign]Name" yields
                    // "[Task.Assign" and "Name".
                    var fieldRefParts = fieldRef.Split(']');
                    var metaFound = false;
                    // The table against which the next step is resolved; each relationship step
                    // moves it to the related table.
                    MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData currentMeta = baseTableMeta;
                    for (int i = 0; i < fieldRefParts.Length; ++i)
                    {
                        // A step that starts with '[' names a relationship; a step without it
                        // names a field.
                        if (fieldRefParts[i].StartsWith("["))
                        {
                            if (metaFound)
                            {
                                var ex = new UserInterfaceException(S._E("List \"{0}\" definition is invalid: unexpected field referenced in column \"{1}\" of list \"{0}\" in \"{2}\" business object.", grid.Name, column.Header, baseTableMeta.TableRef));
                                TransactionalResult.SetTransactionalCode(ex, TransactionalCode.BusinessRuleViolation);
                                throw ex; //relationship after field reference!
                            }
                            var relationship = fieldRefParts[i].Substring(1);
                            if (!currentMeta.Relationships.ContainsKey(relationship))
                            {
                                // A relationship missing from the current table is still accepted
                                // when the table is a group member and its parent table has it.
                                if(!currentMeta.IsGroupMember() || !currentMeta.GetParentTable(sessionContext).Relationships.ContainsKey(relationship))
                                {
                                    var ex = new UserInterfaceException(S._E("List \"{0}\" definition is invalid: relationship \"{1}\" is not found in the business object \"{2}\".", grid.Name, relationship, currentMeta.TableRef));
                                    TransactionalResult.SetTransactionalCode(ex, TransactionalCode.BusinessRuleViolation);
                                    throw ex;
                                }
                            }
                            // The related table ref is the text before the first '.' of the
                            // relationship name, so "Task.Assign" moves the check to table "Task".
                            var fieldIndex = relationship.IndexOf(".");
                            var relatedTableRef = relationship.Substring(0, fieldIndex);
                            currentMeta = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(relatedTableRef, sessionContext);
                            if (currentMeta == null)
                            {
                                var ex = new UserInterfaceException(S._E("List \"{0}\" definition is invalid: Business object \"{1}\" is not found.", grid.Name, relatedTableRef));
                                TransactionalResult.SetTransactionalCode(ex, TransactionalCode.BusinessRuleViolation);
                                throw ex;
                            }
                        }
                        else //field ref
                        {
                            // Fields are looked up through the type hierarchy, so a field declared
                            // on a base type also counts.
                            if (!currentMeta.TryFindFieldInTypeHierarchy(fieldRefParts[i], sessionContext, out var foundInType))
                            {
                                var ex = new InvalidOperationException(S._S("List \"{0}\" definition is invalid: Field \"{2}\" not found in \"{1}\" business object which is required for column \"{3}\" in list \"{0}\".", grid.Name, currentMeta.TableRef, fieldRefParts[i], column.Header));
                                TransactionalResult.SetTransactionalCode(ex, TransactionalCode.BusinessRuleViolation);
                                throw ex;
                            }
                            metaFound = true; //any subsequent character is an error.
                        }
                    }

                    // A path whose steps never reached a field is rejected.
                    if (!metaFound)
                    {
                        var ex = new UserInterfaceException(S._E("List \"{0}\" definition is invalid: unexpected field referenced in column \"{1}\" of list \"{0}\" in \"{2}\" business object.", grid.Name, column.Header, baseTableMeta.TableRef)); 
                        TransactionalResult.SetTransactionalCode(ex, TransactionalCode.BusinessRuleViolation);
                        throw ex; //ending with relationship!
                    }
                }
                else //no relationships
                if (!fieldRef.Contains("->"))
                {
                    if (!baseTableMeta.TryFindFieldInTypeHierarchy(fieldRef, sessionContext, out var foundInType))
                    {
                        // A column that has a ValueExpression may name a field the table lacks.
                        if (column.ValueExpression == null)
                        {
                            var ex = new UserInterfaceException(S._E("List \"{0}\" definition is invalid: Field \"{2}\" not found in \"{1}\" business object which is required for column \"{3}\" in list \"{0}\".", grid.Name, baseTableMeta.TableRef, fieldRef, column.Header));
                            TransactionalResult.SetTransactionalCode(ex, TransactionalCode.BusinessRuleViolation);
                            throw ex;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the table's enabled rules, merged with the enabled overrides for this form when
        /// the form has any.
        /// </summary>
        public static MetaDataDefinition.Revisions.R1.ReadOnly.IRuleMetaData FindFilteredOverridenRuleMetaData(string tableRef, string formRef, bool forDesigner, ISessionContext context) {
            // Overrides are looked up by table and form together, and disabled entries are
            // filtered out before they are used.
            var ruleOverride = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IRuleOverrideMetaData>(tableRef, formRef, context).FilterDisabled(context);
            MetaDataDefinition.Revisions.R1.ReadOnly.IRuleMetaData ruleMetaData;
            // With no form override the table's own filtered rules are returned as they are.
            if (ruleOverride == null)
                ruleMetaData = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IRuleMetaData>(tableRef, context).FilterDisabled(context);
            else {
                //Merge
                var ruleSource = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IRuleMetaData>(tableRef, context).FilterDisabled(context); //Can have table rules overridden by form ones

                // AutoFill is copied one key at a time into concrete dictionaries, since the new
                // RuleMetaData needs concrete types.
                var autoFillRules = new Dictionary<string, Dictionary<string, MetaDataDefinition.Revisions.R1.AutoFillRule>>(ruleSource.AutoFill.Count);

                foreach (var key in ruleSource.AutoFill.Keys)
                    autoFillRules[key] = ruleSource.AutoFill[key].ToDictionary(pair => pair.Key, pair => pair.Value as MetaDataDefinition.Revisions.R1.AutoFillRule);

                // BeforeSaveValues, AutoFill, TableRef and FinalStateRule come from the table
                // rules only; default values, read-only, required and regex rules are merged with
                // the override.
                ruleMetaData = new MetaDataDefinition.Revisions.R1.RuleMetaData
                {
                    AutoFill = autoFillRules,
                    BeforeSaveValues = new MetaDataDefinition.ReadOnlyList<MetaDataDefinition.Revisions.R1.FieldRule>(ruleSource.BeforeSaveValues.Select(f => f as MetaDataDefinition.Revisions.R1.FieldRule)),
                    DefaultValues = new MetaDataDefinition.ReadOnlyList<MetaDataDefinition.Revisions.R1.FieldRule>(MergeDefaultRules(ruleSource.DefaultValues, ruleOverride.DefaultValues).Select(f => f as MetaDataDefinition.Revisions.R1.FieldRule)),
                    ReadOnlyExpressions = MergeReadOrRequiredExpressions(context, tableRef, ruleSource.ReadOnlyExpressions, ruleOverride.ReadOnly, forDesigner, ruleOverride.ReadOnlyCompleteOverride).ToDictionary(pair => pair.Key, pair => pair.Value as MetaDataDefinition.Revisions.R1.ExpressionMetaData),
                    RegExValidationRules = MergeRegExValidationRules(ruleSource.RegExValidationRules, ruleOverride.RegExValidationRules).ToDictionary(pair => pair.Key, pair => pair.Value as MetaDataDefinition.Revisions.R1.RegExValidationRule),
                    RequiredExpressions = MergeReadOrRequiredExpressions(context, tableRef, ruleSource.RequiredExpressions, ruleOverride.Required, forDesigner, ruleOverride.RequiredCompleteOverride).ToDictionary(pair => pair.Key, pair => pair.Value as MetaDataDefinition.Revisions.R1.ExpressionMetaData),
                    TableRef = ruleSource.TableRef,
                    FinalStateRule = ruleSource.FinalStateRule
                };
            };

            // Either the plain table rules or the newly built merged set.
            return ruleMetaData;
        }

        /// <summary>
        /// Creates merged result table from rules' overriden table and rules' original tables with overriden data taken out.
        /// </summary>
        /// <returns>The merged table.</returns>
        /// <param name="original">Original.</param>
        /// <param name="overriden">Overriden.</param>
        public static IReadOnlyDictionary<string, bool> MergeReadOrRequiredFields(IReadOnlyDictionary<string, bool> original, IReadOnlyDictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData> overriden)
        {
            // The copy compares keys with ordinal, case-sensitive matching.
            var mergeResult = original.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

            // Only keys missing from the original and mapped to null are added, as true; for
            // example original {A:false} with overrides {A:null, B:null, C:expr} gives {A:false,
            // B:true}.
            if (overriden != null && overriden.Count > 0)
            {
                foreach (var entry in overriden)
                {
                    if (!original.ContainsKey(entry.Key) && entry.Value == null) //only a flag marker, not evaluation result (true/false) nor actual expression
                        mergeResult.Add(entry.Key, true);
                }
            }
            return new MetaDataDefinition.ReadOnlyDictionary<string, bool>(mergeResult);
        }

        /// <summary>
        /// Merges base read-only or required expressions with form overrides; designer mode shows
        /// the override in place of the base, while run-time mode either replaces or ORs them,
        /// depending on the complete-override list.
        /// </summary>
        public static IReadOnlyDictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData> MergeReadOrRequiredExpressions(ISessionContext context, string tableRef, IReadOnlyDictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData> expressionDict, IReadOnlyDictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData> overrideExpressionDict, bool forDesigner, IEnumerable<string> completeOverrideList)
        {
            var mergeResult = new Dictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData>();

            // A null override map is treated as empty, so every base expression goes through the
            // non-override path.
            if (overrideExpressionDict == null)
                overrideExpressionDict = MetaDataDefinition.ReadOnlyDictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData>.Empty;

            // One status object in the client evaluation context serves every syntax check in the
            // loop.
            var status = new ExpressionStatus.Status(context, tableRef) { functionEvalContext = ExpressionFunction.EvalContext.Client, doDetailedValidation = false };

            foreach (var kvp in expressionDict)
            {
                var expr = kvp.Value;
                MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData overrideExpr = null;
                var completeOverride = false;
                // The complete-override list is only consulted for keys the override map has, and
                // it matches names without regard to case.
                if (overrideExpressionDict.TryGetValue(kvp.Key, out overrideExpr))
                    completeOverride = completeOverrideList.Contains(kvp.Key, StringComparer.OrdinalIgnoreCase);

                if (!forDesigner)
                {
                    if (completeOverride)
                    {
                        // A complete override needs an actual expression, since it takes the place
                        // of the base one.
                        if (overrideExpr == null)
                            throw new ArgumentNullException("overrideExpr");
                        mergeResult.Add(kvp.Key, overrideExpr);
                    }
                    else
                    {
                        // Both expressions are printed and parsed again to check syntax before
                        // they are combined; a failure throws with the rule name and table ref.
                        ExpressionParser2.ParseExpression(DataLayer.Expressions.ExpressionPrinter.ExpressionToString(expr, context), status);
                        if (!status.Ok())
                            throw new Exception(S._S("Incorrect rule {0} syntax in {1} business object: {2}.", kvp.Key, tableRef, status.ErrorMessages.ToArray()));

                        ExpressionParser2.ParseExpression(DataLayer.Expressions.ExpressionPrinter.ExpressionToString(overrideExpr, context), status);
                        if (!status.Ok())
                            throw new Exception(S._S("Incorrect rule {0} syntax in {1} business object: {2}.", kvp.Key, tableRef, status.ErrorMessages.ToArray()));

                        // The merged rule is true when either the base or the override expression
                        // is true.
                        mergeResult.Add(kvp.Key, ExpressionUtils.Combine(expr, overrideExpr, MetaDataDefinition.Revisions.R1.ExpressionMetaData.BinaryOp.Or));
                    }
                }
                else
                    mergeResult.Add(kvp.Key, overrideExpr ?? expr);
            }
            // Override entries with no base expression are added as well; a null value becomes a
            // literal true expression, so the field counts as always read-only or required.
            foreach (var kvp in overrideExpressionDict.Where(p => !expressionDict.ContainsKey(p.Key)))
                mergeResult.Add(kvp.Key, kvp.Value ?? new MetaDataDefinition.Revisions.R1.ExpressionMetaData { Tree = new MetaDataDefinition.Revisions.R1.ExpressionMetaData.LiteralNode { Value = true } });
            return new MetaDataDefinition.ReadOnlyDictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData>(mergeResult);
        }

        /// <summary>
        /// Creates merged result table from rules' overriden table and rules' original tables with overriden data taken out.
        /// </summary>
        /// <returns>The merged table.</returns>
        /// <param name="original">Original.</param>
        /// <param name="overriden">Overriden.</param>
        public static IReadOnlyDictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.IRegExValidationRule> MergeRegExValidationRules(IReadOnlyDictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.IRegExValidationRule> original, IReadOnlyDictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.IRegExValidationRule> overriden)
        {
            // Starts from a copy of the original rules, so the input dictionary is not changed.
            var mergeResult = new Dictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.IRegExValidationRule>(original.ToDictionary(p => p.Key, p => p.Value));

            if (overriden != null && overriden.Count > 0)
            {
                foreach (var entry in overriden)
                {
                    // An override rule fully replaces the original with the same key, and new keys
                    // are added; for example original {A, B} with overrides {B', C} gives {A, B',
                    // C}.
                    if (mergeResult.ContainsKey(entry.Key))
                        mergeResult.Remove(entry.Key);

                    mergeResult.Add(entry.Key, entry.Value);
                }
            }
            return new MetaDataDefinition.ReadOnlyDictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.IRegExValidationRule>(mergeResult);
        }

        /// <summary>
        /// Merges Default Values from form overrides in a table.
        /// </summary>
        /// <param name="original">Originals.</param>
        /// <param name="overridden">Overridden ones.</param>
        public static List<MetaDataDefinition.Revisions.R1.ReadOnly.IFieldRule> MergeDefaultRules(IReadOnlyList<MetaDataDefinition.Revisions.R1.ReadOnly.IFieldRule> original, IReadOnlyList<MetaDataDefinition.Revisions.R1.ReadOnly.IFieldOverrideRule> overridden)
        {
            // With no overrides the result is a copy of the original list.
            if (overridden == null || overridden.Count == 0)
                return original.ToList();

            var mergeResult = new List<MetaDataDefinition.Revisions.R1.ReadOnly.IFieldRule>();
            // Collects field names whose original rule had an override, so those overrides are not
            // appended again at the end.
            var handled = new HashSet<string>();

                foreach (var rule in original)
                {
                    // At most one override per field is allowed; two overrides with the same
                    // FieldName make SingleOrDefault throw.
                    var orRule = overridden.SingleOrDefault(or => or.FieldName == rule.FieldName);
                    if (orRule == null)
                        mergeResult.Add(rule); //follow original instruction and remain silent about this field!
                    else
                    {
                        handled.Add(rule.FieldName);
                        // A non-deleted override takes the original's place in the list, and a
                        // deleted one removes the field's default.
                        if (!orRule.IsDeleted)
                            mergeResult.Add(orRule);
                    }
                }

            // Each override whose field had no original rule is appended in override order;
            // originals [A, B, C] with overrides [B deleted, C', D] give [A, C', D].
            mergeResult.AddRange(overridden.Where(r => !handled.Contains(r.FieldName)));
            return mergeResult;
        }

        /// <summary>
        /// Reads the synchronization settings row of one table, or returns null when it has no row.
        /// </summary>
        public static MetaDataDefinition.Revisions.R1.TableMetaDataSettings GetTableSettings(string tableRef, ISessionContext context)
        {
            using (var connection = new Connection(context))
            using (var query = new Query {Connection = connection})
            {
                query.AddTable("Bradalin_def_table_settings");
                query.AddFields("SynchronizedDataRefreshInterval");
                query.AddFields("SynchronizedDataTimeToLive");
                query.AddFields("LastSynchronizedDataResetDateTime");
                query.AddFields("LastModified");
                query.AddFields("ModifiedBy");
                query.AddFields("TableRef");
                query.AddWhere(r => r.tf["TableRef"] == (DataValue)tableRef);

                // Only the first row is used; the method returns from inside the loop.
                foreach (var record in query)
                {
                    return new MetaDataDefinition.Revisions.R1.TableMetaDataSettings
                    {
                        SynchronizedDataTimeToLive = record.tf["SynchronizedDataTimeToLive"].FetchInt(),
                        SynchronizedDataRefreshInterval = record.tf["SynchronizedDataRefreshInterval"].FetchInt(),
                        LastSynchronizedDataResetDateTime = record.tf["LastSynchronizedDataResetDateTime"].FetchDateTime(),
                        LastModified = (DateTime)record.tf["LastModified"],
                        ModifiedBy = record.tf["ModifiedBy"].FetchString(),
                        TableRef = record.tf["TableRef"].FetchString()
                    };
                }
            }
            return null;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the definition with SHA-1 and returns the 20-byte hash as 40
        /// uppercase hex characters, so identical definitions always give the same revision string.
        /// </summary>
        public static string ComputeRevision(string definition)
        {
            var algorithm = new SHA1CryptoServiceProvider();
            var hash = algorithm.ComputeHash(Encoding.UTF8.GetBytes(definition));
            algorithm.Dispose();
            StringBuilder sb = new StringBuilder(hash.Length * 2); //2 hex digits per byte
            foreach (byte hex in hash)
            {
                // "X2" writes each byte as two uppercase hex digits, so byte 10 becomes "0A".
                sb.Append(hex.ToString("X2"));
            }
            return sb.ToString();
        }

        public static List<string[]> GetUserTableNames(ISessionContext sessionContext)
        {
            // Non-system tables sorted by designer name, each as a two-element array of TableRef
            // then DesignerName.
            return Meta.Readonly.GetAllBrief<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaDataBrief>(sessionContext).Where(t => !t.System).OrderBy(t => t.DesignerName).Select(
                t => new string[] { t.TableRef, t.DesignerName }
            ).ToList();
        }

        /// <summary>
        /// This method returns all non-system tables in the repository, but returns their DisplayName instead of designer name
        /// </summary>
        public static List<string[]> GetUserDisplayTableNames(ISessionContext sessionContext)
        {
            // Each element is a two-element array of TableRef then DisplayName, sorted by display
            // name.
            return Meta.Readonly.GetAllBrief<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaDataBrief>(sessionContext).Where(t => !t.System).OrderBy(t => t.DisplayName).Select(
                t => new string[] { t.TableRef, t.DisplayName }
            ).ToList();
        }

        /// <summary>
        /// Retrieves only local relationships. If the table is a MVDO extract (derived type), removes the relationships provided by the MVDO base.
        /// </summary>
        public static Dictionary<string, MetaDataDefinition.Revisions.R1.Rel2MetaData> GetLocalRelationships(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableMeta, ISessionContext sessionContext)
        {
            // A table with no Rel2 map yields an empty dictionary rather than null.
            if(tableMeta.Rel2 == null)
                return new Dictionary<string, MetaDataDefinition.Revisions.R1.Rel2MetaData>();
            
            // The copy casts each value to the concrete Rel2MetaData, so removing keys below
            // leaves the table metadata unchanged.
            var result = tableMeta.Rel2.ToDictionary(kvp => kvp.Key, kvp => (MetaDataDefinition.Revisions.R1.Rel2MetaData)kvp.Value);
            if (!tableMeta.IsDerivedType())
                return result; //it is not an extract or the relationship is already removed

            var baseTable = tableMeta.GetBaseTypes(sessionContext);
            if (baseTable != null)
            {
                // Every relationship name defined on any base type is removed; names not present
                // in the copy are simply ignored.
                foreach (var relName in baseTable.Where(m => m.Rel2 != null).SelectMany(baseMeta => baseMeta.Rel2.Keys))
                {
                    result.Remove(relName);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a query, not yet run, over the named relationships table that selects rows where
        /// either end lies in the given set; the caller runs and disposes it.
        /// </summary>
        public static Query GetNamedRelationshipsQuery(HashSet<string> tableRefs, IConnection connection)
        {
            var query = new Query(null);
            query.AddTable("Bradalin_def_relationships");
            query.AddFields("MasterTableRef", "ChildTableRef", "Definition", "NameInMaster", "NameInChild");
            query.Connection = connection;
            query.AddWhere(r => r.tf["MasterTableRef"].In(tableRefs) || r.tf["ChildTableRef"].In(tableRefs));
            return query;
        }

        /// <summary>
        /// Retrieves the relationships between the table and any other. Different from the <see cref="GetLocalRelationships(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData, ISessionContext)"/>.
        /// We use named relationships to retrieve the relationships between the specified table and any other. Other relationships can be configured as named as well.
        /// Besides the stored relationship the table is part of, we create mirror relationships to retrieve references from the other side as well.
        /// </summary>
        /// <param name="tableMeta"><see cref="MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData"/> of the table or a derived instance.</param>
        /// <param name="ownRelationshipsOnly">Only between contract "instances" or referenced by them. If relationship is between a contract type and a concrete instance, the latter is considered the owner of the relationship.</param>
        /// <returns>Dictionary where the key is the Relationship.Key and the value is DirectionalRel2 object for the table caller specified.</returns>
        public static Dictionary<string, MetaDataDefinition.Revisions.R1.Rel2MetaData> FetchTableRelationships(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableMeta, ISessionContext context, IConnection connection, bool ownRelationshipsOnly = false)
        {
            var result = new Dictionary<string, MetaDataDefinition.Revisions.R1.Rel2MetaData>();
            // The set holds every table ref in the hierarchy and drives both the query filter and
            // the side checks for each row.
            var tableRefs = new HashSet<string>(tableMeta.AllTableRefs()); //all tables in the inheritance hierarchy
            using (var query = GetNamedRelationshipsQuery(tableRefs, connection))
            {
                query.Connection = connection;
                // ownRelationshipsOnly adds a condition that keeps only rows whose master or child
                // is this exact table; otherwise the hierarchy filter is added again.
                if (ownRelationshipsOnly)
                    query.AddWhere(r => r.tf["MasterTableRef"] == (DataValue)tableMeta.TableRef || r.tf["ChildTableRef"] == (DataValue)tableMeta.TableRef);
                else
                    query.AddWhere(r => r.tf["MasterTableRef"].In(tableRefs) || r.tf["ChildTableRef"].In(tableRefs));
                foreach (var record in query)
                {
                    var master = record.tf["MasterTableRef"].GetString();
                    var child = record.tf["ChildTableRef"].GetString();
                    // Each row's Definition column is JSON parsed into a Rel2MetaData seen from
                    // the child side.
                    var def = JsonReadWrite.JsonObject.JsonToObject<MetaDataDefinition.Revisions.R1.Rel2MetaData>((string)record.tf["Definition"]);
                    // When the master is in the hierarchy, a mirrored copy seen from the master
                    // side is added, unless an entry already exists under the definition's
                    // ThereName.
                    if (tableRefs.Contains(master) && !result.ContainsKey(def.ThereName))
                    {
                        var mirroredRel = child.MirrorRel2(def);
                        result.Add(mirroredRel.HereName, mirroredRel);
                    }

                    // When the child is in the hierarchy the definition is stored under its
                    // HereName, overwriting any earlier entry; a row with both ends in the
                    // hierarchy adds both views.
                    if (tableRefs.Contains(child))
                        result[def.HereName] = def;
                }

                return result;
            }
        }

        //table wise
        public static bool TableContainsField(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData table, MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData fieldMeta) => FindTableField(table, fieldMeta) != null;

        /// <summary>
        /// First matches by field name; failing that, a contract field is matched on its source
        /// table ref (case-insensitive) and source field name (case-sensitive); anything else gives
        /// null.
        /// </summary>
        public static MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData FindTableField(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData table, MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData fieldMeta)
        {
            if (table.Fields.TryGetValue(fieldMeta.FieldName, out var foundByName))
                return foundByName;

            return fieldMeta.IsContractField ? table.Fields.FirstOrDefault(kvp => fieldMeta.SourceTableRef.Equals(kvp.Value.SourceTableRef, StringComparison.OrdinalIgnoreCase) && fieldMeta.SourceFieldName.Equals(kvp.Value.SourceFieldName)).Value : null;
        }

        /// <summary>
        /// Tells whether the new table has a field whose name equals the old table's type selector
        /// field ref.
        /// </summary>
        public static bool FindTypeSelectorField(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData newTable,
            MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData oldTable)
        {
            var oldTypeSelectorFieldRef = oldTable.TypeSelectorFieldRef;
            if (newTable.Fields.TryGetValue(oldTypeSelectorFieldRef, out var field))
                return true;
            return false;
        }

        /// <summary>
        /// Used in grids to determine the relationship between table and instance concrete tables. For regular tables, the relationship is defined in the metadata. For MVDO, we need to check the composite contract as well as its base table (in some cases extra relationships have been configured).
        /// </summary>
        public static IReadOnlyDictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.IRelationshipMetaData> GetAllTableRelationships(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableMeta, ISessionContext sessionContext, IConnection connection = null)
        {
            // Plain tables, views and physical tables return their own relationships as they are.
            if (tableMeta.ObjectType is MetaDataDefinition.Revisions.R1.ObjectType.Table or MetaDataDefinition.Revisions.R1.ObjectType.View or MetaDataDefinition.Revisions.R1.ObjectType.PhysicalTable)
                return tableMeta.Relationships;

            var result = new Dictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.IRelationshipMetaData>(); //key -> to distinct relationships
            // The table's own relationships go in first, so they win over any from base or
            // contract tables with the same key.
            AddTableRelationships(tableMeta, result);
            if (tableMeta.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.Group || tableMeta.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.SubType)
                AddTableRelationships(tableMeta.GetGroupBaseType(sessionContext, connection) ?? tableMeta, result);
            else if (tableMeta.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.CompositeObject)
                foreach(var metaTable in tableMeta.CompositeContracts.Select(
                            c => Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(c, sessionContext, connection)))
                    AddTableRelationships(metaTable, result);
            else
                throw new NotSupportedException("ObjectType." + tableMeta.ObjectType);
            return result;
        }

        /// <summary>
        /// Adds only keys not yet in the result, so the first source that supplied a key keeps it.
        /// </summary>
        private static void AddTableRelationships(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableMeta, Dictionary<string, MetaDataDefinition.Revisions.R1.ReadOnly.IRelationshipMetaData> result)
        {
            foreach (var item in tableMeta.Relationships.Where(kvp => !result.ContainsKey(kvp.Key))) //only first encountered.
                result.Add(item.Key, item.Value);
        }

        /// <summary>
        /// Resolves the parent-side and related-side link field names from the mapping; a side with
        /// no entry gets "SourceID" or "TargetID" and makes the result false.
        /// </summary>
        public static bool IsCustomLinkRelationship(
            MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData parentTableMeta,
            MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData relatedTableMeta,
            IReadOnlyDictionary<string, string> linkFieldMapping,
            out string parentLinkFkFiled,
            out string relatedLinkFkField
        )
        {
            // Stays true only when both sides are found; with a mapping that holds only the
            // parent's root ref, the result is false and relatedLinkFkField is "TargetID".
            bool linkRelationshipExists = true;
            if (!TryGetLinkTableFieldName(parentTableMeta, linkFieldMapping, out parentLinkFkFiled))
            {
                linkRelationshipExists = false;
                parentLinkFkFiled = "SourceID";
            }

            if (!TryGetLinkTableFieldName(relatedTableMeta, linkFieldMapping, out relatedLinkFkField))
            {
                linkRelationshipExists = false;
                relatedLinkFkField = "TargetID";
            }
            return linkRelationshipExists;
        }

        /// <summary>
        /// Looks up the link table field for a table by its root table ref.
        /// </summary>
        public static bool TryGetLinkTableFieldName(
            this MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData table,
            IReadOnlyDictionary<string, string> linkFieldMapping,
            out string fieldName
        )
        {
            fieldName = null;
            // A null mapping counts as no match and leaves fieldName null.
            if (linkFieldMapping == null)
                return false;

            // Keys in the mapping are root table refs, so derived tables share their root's entry.
            var tableRootRef = table.GetRootTableRef();

            return linkFieldMapping.TryGetValue(tableRootRef, out fieldName);
        }
        /// <summary>
        /// The composite base name is used when set; otherwise the table's own name.
        /// </summary>
        public static string GetDatabaseTableName(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData table) => table.CompositeBase ?? table.TableName;

        /// <summary>
        /// Compares the stored metadata for this TableRef with the new metadata and returns the
        /// display names of owned fields that the new version no longer contains.
        /// </summary>
        public static string[] GetDeletedBradalinOwnedFields(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData newTableMetaData, ISessionContext context, IConnection outerConnection = null)
        {
            var oldTableMetadata = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(newTableMetaData.TableRef, context, outerConnection);
            // A table with nothing stored yet has no deleted fields.
            if (oldTableMetadata == null)
                return new string[0];
            // A field counts as deleted when FindTableField finds no match in the new table, it
            // carries the ownership flag tested here, and it is not a validated id field.
            return oldTableMetadata.Fields.Values.Where(fm => !MetadataUtils.TableContainsField(newTableMetaData, fm) && fm.IsBradalinOwned && !fm.IsValidatedIdField())
                                                    .Select(@field => new { field, isContractField = @field.IsContractField && newTableMetaData.CompositeContracts != null })
                                                    .Select(info => new { info, partOfContract = info.isContractField && newTableMetaData.CompositeContracts.Any(c => info.field.SourceTableRef.Equals(c, StringComparison.OrdinalIgnoreCase)) })
                                                    .Where(a => !a.info.isContractField || a.partOfContract)
                                                    .Select(a => a.info.field.DisplayName).ToArray();
        }

        /// <summary>
        /// A field is a validation field when its name is another field's name plus "_Valid" and
        /// that other field is listed among the table's validated fields.
        /// </summary>
        public static bool IsValidationField(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableMeta, string fieldName)
        {
            if (!fieldName.EndsWith("_Valid", StringComparison.Ordinal))
                return false;

            // Removes the six-character suffix: "Status_Valid" gives "Status".
            var vfreld_name = fieldName.Substring(0, fieldName.Length - 6);
            if (tableMeta.Fields.TryGetValue(vfreld_name, out var vfMeta))
                return tableMeta.ValidatedFields.ContainsKey(vfMeta.FieldName);

            return false;
        }

        /// <summary>
        /// At present the only internal fields are validation fields.
        /// </summary>
        public static bool IsInternalField(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableMeta, MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData fieldMeta) => IsValidationField(tableMeta, fieldMeta.FieldName);

        /// <summary>
        /// Link id fields are hidden, and so are fields that are both currency and component
        /// fields; all others are shown.
        /// </summary>
        public static bool IsFieldVisibleForUI(MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData field) => !field.IsLinkIdField() && (!field.IsCurrencyField() || !field.IsComponentField());


        /// <summary>
        /// Appends the display name in parentheses only when it is non-empty and differs from the
        /// name: ("Owner", "Owner Name") gives "Owner (Owner Name)", while ("Owner", "Owner") gives
        /// "Owner".
        /// </summary>
        public static string PrepareFieldDisplayAs(string name, string displayName) => name + (string.IsNullOrEmpty(displayName) || displayName == name ? string.Empty : string.Format(" ({0})", displayName));

        /// <summary>
        /// Applies the same formatting to a field's FieldName and DisplayName.
        /// </summary>
        public static string PrepareFieldDisplayAs(MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData field) => PrepareFieldDisplayAs(field.FieldName, field.DisplayName);
    }
}
