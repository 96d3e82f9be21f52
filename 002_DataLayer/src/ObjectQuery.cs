/*
 * Builds SQL queries over business-object metadata. Callers add tables, fields, where, order and
 * group clauses, expression fields and full-text searches to an ObjectQuery, which resolves
 * related tables and join conditions through metadata into its ObjectTableMap. Related tables
 * found while resolving fields are first collected in a RequestedJoins structure and added later.
 * At build or enumeration time, AddDeferredGroupBysAndOrderBys converts the pending clauses, then
 * AddFieldsTablesRelationships writes everything into a Query: it assigns record column indexes,
 * emits tables and joins, swaps in localized or validation display columns, applies system wheres
 * and builds union members. Localization also reaches search-condition constants and where
 * expressions, which are mapped between translated and stored text.
 */
using System.Globalization;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Utilities;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using static DataLayer.QuerySyntax;
using SaaS.Shared;
using SaaS.Shared.Extensions;
using DataLayer.Localization;
using DataLayer.QueryCache;
using Mindbox.Data.Linq;

using System;
using System.Reflection;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using R1ReadOnly = MetaDataDefinition.Revisions.R1.ReadOnly;
using HEAT.Cache.Configuration;

namespace DataLayer
{
    public partial class ObjectQuery : ObjectTableMap
        , IEnumerable<Record>, IDisposable
    {
        public void Dispose()
        {
        }

        /// <summary>
        /// Describes one link of a validation chain as returned by GetValidationTableChain: the
        /// column in the previous table that holds the validated id, the display field of the
        /// validation list, and the metadata of the table that list reads from.
        /// </summary>
        public class ValidatedFieldInfo
        {
            public string ValidatedIdFieldRef;
            public string ValidationDisplayFieldRef;
            public R1ReadOnly.ITableMetaData ValidationTable;
        }

        public const string RollupFieldAlias = "RollupSource";
        /// <summary>
        /// Prefix of aliases for validation tables that SubstituteValidationFields outer-joins
        /// itself; a shared counter appends 0, 1, 2 and so on, so each alias is unique within one
        /// query.
        /// </summary>
        private const string BaseValidationTableAlias = "ValidationTableAlias";
        /// <summary>
        /// Name of the global constant read in AddFieldsTablesRelationships; when it parses as
        /// true, union member queries try ReArrangeTableFieldsWithParentQuery before primary keys
        /// are added.
        /// </summary>
        private const string RollupChainSequence = "EnableRollupChainSequence";

        /// <summary>
        /// Set once in the constructor and true only when the query's language pack differs from
        /// the session default and matches a supported culture; it gates
        /// CheckForLocalizedConditionValues and the localized substitutions in
        /// SubstituteValidationFields.
        /// </summary>
        private readonly bool _isLocalized;
        /// <summary>
        /// When true, SubstituteValidationFields replaces validated columns with the display column
        /// of their validation list, joining the validation table if no matching join already
        /// exists.
        /// </summary>
        private readonly bool useValidatedFieldDisplayName;

        private static readonly ConcurrentDictionary<string, object> _tenantSyncObject = new ConcurrentDictionary<string, object>();
        private static readonly ICacheConfiguration _cacheConfig = new DefaultCacheConfiguration { Expiration = TimeSpan.FromMinutes(5) };

        /// <summary>
        /// Primary constructor; the other overloads chain to it. It creates the wrapped Query with
        /// this object as its table map and decides _isLocalized. Example: default pack en, session
        /// pack de with culture de-DE, query pack de: currentCulture becomes de-DE, and
        /// _isLocalized is true only if a supported culture has CultureId de-DE and LanguagePack
        /// de. For a pack such as fr that is not the session's, currentCulture stays null and any
        /// supported culture whose pack is fr counts.
        /// </summary>
        public ObjectQuery(ISessionContext session,
                           bool useValidatedFieldDisplayName = false,
                           PasswordFieldBehavior passwordFieldBehavior = PasswordFieldBehavior.UI,
                           string languagePack = null)
            : base(session, passwordFieldBehavior)
        {
            _query = new Query(this);
            m_expressionFields = new List<ExpressionField>();
            this.useValidatedFieldDisplayName = useValidatedFieldDisplayName;
            SuppressTypeSelectorWheres = false;
            LanguagePack = languagePack;
            // When the query pack equals the session default, _isLocalized keeps its default false
            // and no supported-culture lookup is made.
            if (LanguagePack != session.DefaultLanguagePack())
            {
                string currentCulture = null;
                if (LanguagePack == session.LanguagePack())
                {
                    currentCulture = session.LanguageId();
                }
                // Any is true when some supported culture has this pack and either matches
                // currentCulture or currentCulture is null.
                _isLocalized = LocalizationCultureRetriever.GetSupportedCultures(session).Any(c => (c.CultureId == currentCulture || currentCulture == null) && c.LanguagePack == LanguagePack);
            }
        }

        /// <summary>
        /// Overload taking a nullable archive flag, null meaning false; validated-field display
        /// substitution is fixed off. A plain bool argument does not reach this overload, because
        /// bool converts exactly to the primary constructor's parameter and only implicitly to
        /// bool?.
        /// </summary>
        public ObjectQuery(ISessionContext session, bool? includeArchived, PasswordFieldBehavior passwordFieldBehavior = PasswordFieldBehavior.UI)
            : this(session, false, passwordFieldBehavior)
        {
            IncludeArchived = includeArchived ?? false;
        }

        /// <summary>
        /// Overload storing a nullable flag in NullAsEmpty, null becoming false, with an optional
        /// language pack; validated-field display substitution is off. As with the archive
        /// overload, a plain bool second argument selects the primary constructor instead.
        /// </summary>
        public ObjectQuery(ISessionContext session, bool? nullAsEmpty, string languagePack = null)
            : this(session, false, PasswordFieldBehavior.UI, languagePack)
        {
            NullAsEmpty = nullAsEmpty ?? false;
        }

        public bool IncludeArchived { get; set; }

        public bool NullAsEmpty { get; set; }

        /// <summary>
        /// Runs the primary constructor with all defaults, then attaches the given connection to
        /// the wrapped Query; a null connection leaves whatever the Query already holds.
        /// </summary>
        public ObjectQuery(ISessionContext session, Connection connection)
            : this(session)
        {
            if (connection != null)
            {
                _query.Connection = connection;
            }
        }

        public override void SetValue(string fieldName, object value, string culture = null, bool ignorePasswords = false)
        {
        }

        public bool UnionAllMode
        {
            get
            {
                return _query.IsUnionAllMode;
            }
            set
            {
                _query.IsUnionAllMode = value;
            }
        }

        /// <summary>
        /// Returns null unless AddUnionWith has marked this as a union query; otherwise it yields
        /// the members through a projection, so the sequence handed out is not the backing list and
        /// cannot be cast back to it to add members.
        /// </summary>
        public IEnumerable<ObjectQuery> UnionWith
        {
            get
            {
                if(!IsUnionQuery)
                {
                    return null;
                }
                return _unionWith.Select(q => q);
            }
        }

        /// <summary>
        /// When true, type-selector wheres among the system wheres are dropped both when
        /// AddFieldsTablesRelationships emits system wheres and when AddFreeOrFullTextWhere moves
        /// them into its inner query.
        /// </summary>
        public bool SuppressTypeSelectorWheres
        {
            get;
            set;
        }

        public override IDictionary<string, object> Values => null;

        public override void Execute()
        {
            _query.IsCallerHandlingSqlConstraintExceptions = IsCallerHandlingSqlConstraintExceptions;
        }

        /// <summary>
        /// Public entry for metadata search conditions: converts each one to an
        /// AdvancedSearchCondition, lets the private overload replace translated constants with
        /// stored values, then writes the non-null results back. Select keeps order and count, so
        /// index i in both lists refers to the same condition.
        /// </summary>
        public void CheckForLocalizedConditionValues(List<MetaDataDefinition.Revisions.R1.SearchCondition> fieldConditions)
        {
            List<SearchConditionParser.AdvancedSearchCondition> conditions = fieldConditions.Select(x => (SearchConditionParser.AdvancedSearchCondition)x).ToList();

            CheckForLocalizedConditionValues(conditions);

            for (int i = 0; i < conditions.Count; i++)
            {
                if (conditions[i].FieldValue != null)
                {
                    // ToString stores the resulting value as text on the metadata condition.
                    fieldConditions[i].FieldValue = conditions[i].FieldValue.ToString();
                }
            }
        }

        /// <summary>
        /// Returns the locale identifier of the culture named by the language pack; an empty or
        /// null pack and the pack et both return the fixed fallback 1033. A name CultureInfo does
        /// not recognize throws CultureNotFoundException.
        /// </summary>
        public static int GetFourDigitLCID(string languagePack)
        {
            return !string.IsNullOrEmpty(languagePack) && languagePack != "et"
                ? new CultureInfo(languagePack).TextInfo.LCID
                : 1033;
        }

        /// <summary>
        /// The translated column names for translatable fields are generated at run-time.  
        /// However, the constants used in SearchConditions are not translated.
        /// This method translates them.  It must be used since PreCheckActionVisibility cannot because PreCheckActionVisibility wants to operate on constant values.
        /// </summary>
        private void CheckForLocalizedConditionValues(List<SearchConditionParser.AdvancedSearchCondition> fieldConditions)
        {
            // Does nothing unless _isLocalized. For each plain field condition it finds the table
            // and field, follows the field's validation list to a localizable display column, and
            // looks up the stored display text whose translated column equals the condition value;
            // that text replaces FieldValue. A value with no match is left unchanged.
            if (!_isLocalized) return;

            foreach (var cond in fieldConditions)
            {
                // Closing brackets carry no field, and related-object query markers open a nested
                // group rather than test a field, so both are passed over.
                if (cond.IsClosingBracket || cond.IsRelatedObjectQuery)
                {
                    continue;
                }

                // When ObjectId is set it is a relationship key and TableRefFromRelationshipKey
                // extracts the table it points to; otherwise the condition belongs to the query's
                // first table.
                string tableKey = cond.ObjectId != null
                    ? cond.ObjectId.TableRefFromRelationshipKey()
                    : FirstTable.Table.TableRef;

                var table = Meta.Readonly.Get<R1ReadOnly.ITableMetaData>(tableKey, m_session);
                // Tables without validated fields cannot hold validated constants, so their
                // conditions are skipped.
                if (table == null || table.ValidatedFields == null) continue;

                string fieldRef;
                // A field name of the form [Rel]Field is split at the first closing bracket;
                // element 1 is the text after it, so [Rel]Status yields Status.
                if (cond.FieldName.StartsWith("["))
                {
                    fieldRef = cond.FieldName.Split(']')[1];
                }
                else
                {
                    fieldRef = cond.FieldName;
                }

                // Only fields that are both declared validated and present in the table's field
                // list go further.
                if (!table.ValidatedFields.ContainsKey(fieldRef) || !table.Fields.ContainsKey(fieldRef)) continue;

                ObjectTable ot = null;
                // m_tables is keyed by table key; a condition on a related object usually has no
                // table of its own there.
                m_tables.TryGetValue(tableKey, out ot);
                if (ot == null)
                {
                    // For a related-object condition the first query table is used and the
                    // reference is rewritten to [ObjectId]Field so it resolves through the
                    // relationship; when ObjectId equals MasterObjectId, ot stays null and the
                    // condition is skipped.
                    if (cond.ObjectId != cond.MasterObjectId)
                    {
                        ot = m_tables.Values.FirstOrDefault();
                        fieldRef = string.Format("[{0}]{1}", cond.ObjectId, fieldRef);
                    }
                }
                if (ot == null) continue;

                ObjectField of;
                // A field already selected on the table is taken directly; otherwise
                // FindFieldInternal resolves it, and any status other than notInResultSet skips
                // the condition, so only that status continues with the ObjectField it returned.
                if (ot.Fields.ContainsKey(fieldRef))
                {
                    of = ot.Fields[fieldRef];
                }
                else
                {
                    ObjectTable outObjectField;
                    ObjectTableMap.RequestedJoins requestedJoins = null;
                    if (FindFieldInternal(ot, fieldRef, out outObjectField, out of, ref requestedJoins) != FindStatus.notInResultSet)
                    {
                        continue;
                    }
                }

                // The validation list gives the table and display column whose text a user sees
                // for this field.
                R1ReadOnly.ITableMetaData validationTable = Meta.Readonly.Get<R1ReadOnly.ITableMetaData>(of.ValidationListMeta.TableRef, m_session);
                string displayFieldRef = of.ValidationListMeta.DisplayValue.FieldRef;
                R1ReadOnly.IFieldMetaData validationField = validationTable.Fields[displayFieldRef];
                // If neither the field value nor the display column is translatable, the display
                // column may itself be validated by a second list; the code follows that one hop
                // and continues only if the second display column is localizable.
                if (!of.ValueCanBeTranslated && !validationField.IsLocalizable)
                {
                    if (!validationTable.ValidatedFields.ContainsKey(displayFieldRef))
                    {
                        continue;
                    }

                    string validatorRef = validationTable.ValidatedFields[displayFieldRef].ValidatorRef;
                    var valDef = Meta.Readonly.Get<R1ReadOnly.IValidationListDefinition>(validatorRef, m_session);
                    validationTable = Meta.Readonly.Get<R1ReadOnly.ITableMetaData>(valDef.TableRef, m_session);
                    displayFieldRef = valDef.DisplayValue.FieldRef;
                    validationField = validationTable.Fields[displayFieldRef];
                    if (!validationField.IsLocalizable)
                    {
                        continue;
                    }
                }
                // Name of the translated display column for the query's language pack.
                string translatedField = ObjectTableMap.GetLocalizedFieldNameByFieldAndCulture(displayFieldRef, LanguagePack);

                // List values, as used by multi-value operators, are not translated and stay as
                // they are.
                if (cond.FieldValue is IEnumerable<string>) continue;

                // A standalone Query with no table map reads the validation table directly: it
                // selects the stored and translated display columns where the translated column
                // equals the condition value. Each matching condition opens its own connection for
                // this lookup.
                using (var query = new Query((ObjectTableMap)null))
                {
                    query.AddTable(new QuerySyntax.Table(validationTable.TableName));
                    query.AddField(displayFieldRef);
                    query.AddField(translatedField);
                    query.AddWhere((Record r) => r.tf[translatedField] == cond.FieldValue);
                    using (query.Connection = new Connection(m_session))
                    {
                        // Only the first row is read; when no translated text matches, the value
                        // stays as the user wrote it.
                        var value = query.Select(r => r.tf[displayFieldRef].GetString()).FirstOrDefault();
                        if (value != null)
                        {
                            cond.FieldValue = value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns full field reference to the field of interest
        /// </summary>
        /// <param name="searchObjectName"></param>
        /// <param name="searchCondition"></param>
        /// <param name="relatedObjectRels"></param>
        /// <returns></returns>
        public static string GetSearchCriteriaFieldRef(string searchObjectName, MetaDataDefinition.Revisions.R1.SearchCondition searchCondition, List<string> relatedObjectRels = null)
        {
            // With related-object keys, each key is bracketed in order, then ObjectId when it
            // differs from MasterObjectId, then the field: keys A# and B#, ObjectId Y, master X
            // and field Name give [A#][B#][Y]Name. Without keys, the bare field name is used when
            // ObjectId is empty or begins the search object name; otherwise the result is
            // [ObjectId]Field.
            string fieldRef = "";

            //If this object is a related object query.  We will need to determine the full field reference considering the related objects
            if (relatedObjectRels != null && relatedObjectRels.Count > 0)
            {
                foreach (string relatedObjectRelationshipKey in relatedObjectRels)
                {
                    fieldRef += string.Format("[{0}]", relatedObjectRelationshipKey);
                }

                if (searchCondition.MasterObjectId != searchCondition.ObjectId)
                {
                    fieldRef += string.Format("[{0}]", searchCondition.ObjectId);
                }

                fieldRef += searchCondition.FieldName;
            }
            else
            {
                // StartsWith compares a prefix ignoring case, so an ObjectId that begins the
                // search object's name counts as the same object.
                if (string.IsNullOrEmpty(searchCondition.ObjectId) || searchObjectName.StartsWith(searchCondition.ObjectId, StringComparison.InvariantCultureIgnoreCase))
                {
                    fieldRef = searchCondition.FieldName;
                }
                else
                {
                    fieldRef = string.Format("[{0}]{1}", searchCondition.ObjectId, searchCondition.FieldName);
                }
            }

            return fieldRef;
        }


        /// <summary>
        /// If related quiery to other object exists, they must be added to Object query as Tables.
        /// Key is related object property name and value is object table object.
        /// </summary>
        /// <param name="fieldConditions">Search conditions</param>
        private void CheckForRelatedObjectConditions(List<MetaDataDefinition.Revisions.R1.SearchCondition> fieldConditions)
        {
            // relatedObjectRels and relatedObjectBracketLevels work as parallel stacks: a
            // related-object query pushes its relationship key with a bracket level one deeper
            // than its own, and a closing bracket at exactly that level pops both. Example: a
            // related query at level 0 pushes level 1, and conditions up to the closing bracket at
            // level 1 resolve their field through that key.
            List<string> relatedObjectRels = new List<string>();
            List<int> relatedObjectBracketLevels = new List<int>();
            //Adding related objects
            foreach (MetaDataDefinition.Revisions.R1.SearchCondition sc in fieldConditions)
            {
                if (sc.IsRelatedObjectQuery)
                {
                    // The level pushed is one deeper than the marker's own, which is the level its
                    // closing bracket reports.
                    relatedObjectRels.Add(sc.RelatedObjectId);
                    relatedObjectBracketLevels.Add(sc.BracketLevel + 1);
                }
                else if (sc.IsClosingBracket)
                {
                    // A closing bracket at any other level belongs to an ordinary group and leaves
                    // the stacks alone; the Count check avoids calling Last on an empty list.
                    if (relatedObjectBracketLevels.Count > 0 && sc.BracketLevel == relatedObjectBracketLevels.Last())
                    {
                        relatedObjectBracketLevels.RemoveAt(relatedObjectBracketLevels.Count - 1);
                        relatedObjectRels.RemoveAt(relatedObjectRels.Count - 1);
                    }
                }
                else if (!String.IsNullOrEmpty(sc.FieldName))
                {
                    // Field references are built relative to the first table's ref, with the
                    // relationship keys currently open as prefix.
                    string fieldRef = GetSearchCriteriaFieldRef(m_firstTable.Table.TableRef, sc, relatedObjectRels);

                    // Only conditions flagged as related-object conditions add their path as a
                    // subquery table off the first table; other field conditions are resolved
                    // later through the where expression.
                    if (sc.IsRelatedObjectCondition)
                    {
                        AddSubQueryTableFromField(m_firstTable.TableKey, fieldRef);
                    }
                }
            }

        }

        /// <summary>
        /// Updates query with search conditions. Main search condition and related objects conditions are supported.
        /// </summary>
        /// <param name="searchTableRef">Main search Table Ref.</param>
        /// <param name="currentObjectTableRef">Current object Table Ref.</param>
        /// <param name="currentObjectData">Current object data.</param>
        /// <param name="scs">Search conditions.</param>
        /// <param name="ot">Object Table object which has to be updated with new search conditions.</param>
        /// <param name="context">ISessionContext class</param>
        /// <param name="otherObjectTableRef">Other objects current object Table Ref. This is usually for Nested Objects.</param>
        /// <param name="otherObjectData">Other objects current object data. This is usually for Nested Objects.</param>
        public void AddSearchConditionWhere(string searchTableRef, string currentObjectTableRef, IFieldResolver currentObjectData, List<MetaDataDefinition.Revisions.R1.SearchCondition> scs,
                                    ObjectTable ot, ISessionContext context, string otherObjectTableRef = null, IFieldResolver otherObjectData = null, string outerObjectTableRef = null,
                                    IFieldResolver outerObjectData = null, IPromptResolver prompt = null, string compositeActionId = null, string parentActionExecutionInstanceId = null)
        {
            // Expands the metadata conditions into advanced conditions, resolving values against
            // the current, other and outer objects, prompts and action context.
            var conditions = SearchConditionParser.BuildAdvancedSearchConditionList(searchTableRef, currentObjectTableRef, currentObjectData, scs, context, otherObjectTableRef, otherObjectData, outerObjectTableRef, outerObjectData, prompt, false, compositeActionId, parentActionExecutionInstanceId);

            // Translated constants are turned into stored values first, so the expression is built
            // from the stored values.
            CheckForLocalizedConditionValues(conditions);
            Expression<Func<Record, bool>> whereExpression = SearchConditionParser.BuildAdvancedSearchInfoExpressions(conditions, ot.TableKey, context);

            // When no expression results, neither related tables nor a where are added.
            // Related-object subquery tables are registered before AddWhere converts the
            // expression against the current Tables.
            if (whereExpression != null)
            {
                CheckForRelatedObjectConditions(scs);
                AddWhere(whereExpression);
            }
        }

        /// <summary>
        /// This method adds where condition to query
        /// </summary>
        public void AddBradalinAdminFilterCriteria()
        {
            // Acts only when IsFilterBradalinAdminContext holds. With an identity store, contact
            // queries filter on the first table's PrimaryEmail, identity queries on its LoginID,
            // and other queries get no filter; without one, LoginID is filtered on the first table
            // whatever the query kind. Each filter also admits rows whose column is null, which a
            // SQL inequality alone would not match.
            if (IsFilterBradalinAdminContext)
            {
                if (IdentityStore.Exists)
                {
                    if (IsContactQuery)
                    {
                        AddWhere((Record r) => r.of[FirstTable, "PrimaryEmail"] != "sys.admin@company.example" || r.of[FirstTable, "PrimaryEmail"] == null);
                        return;
                    }
                    else if (IsIdentityQuery)
                    {
                        AddWhere((Record r) => r.of[FirstTable, "LoginID"] != "sys.admin" || r.of[FirstTable, "LoginID"] == null);
                        return;
                    }
                }
                else
                {
                    AddWhere((Record r) => r.of[FirstTable, "LoginID"] != "sys.admin" || r.of[FirstTable, "LoginID"] == null);
                }
            }
        }
        /// <summary>
        /// Empties the field set of the table with this key instead of removing the table, so its
        /// join is still emitted and AddFieldsTablesRelationships may still add its primary key if
        /// the table requires one. An unknown key throws ObjectQueryTableNotFoundException.
        /// </summary>
        public void RemoveFields(string key)
        {
            if (m_tables.ContainsKey(key))
            {
                //to avoid Record gets construct with 0 field.
                m_tables[key].Fields = new Dictionary<string, ObjectField>();
            }
            else
            {
                throw new ObjectQueryTableNotFoundException(S._E("Invalid TableKey"));
            }
        }
        /// <summary>
        /// This method can be used to construct calculated field.
        /// The expression given should return a result of type DataValue.
        /// ex. o.Columns = new { ColumnA = o.AddExpressionField(r => r.of["Id1"] + r.of["Id2"]) };
        /// </summary>
        public ExpressionField AddExpressionField(Expression<Func<Record, DataValue>> expression, string fieldName = null, string tableKey = null)
        {
            // Aliases are E plus the current count of expression fields, so the first is E0 and
            // the next E1. Index stays -1 until AddFieldsTablesRelationships gives expression
            // fields the first result columns, from 0 upward, in the order they were added.
            ExpressionField expressionField = new ExpressionField
            {
                Index = -1,
                FieldName = fieldName,
                TableKey = tableKey,
                FieldAlias = "E" + m_expressionFields.Count,
                Expression = expression
            };
            m_expressionFields.Add(expressionField);
            return expressionField;
        }

        /// <summary>
        /// This method can be used to get expressionfield corresponding to  given expression. It is useful for applying constraint at the time of calling first/firstOrdefault etc.
        /// </summary>
        /// <param name="expression"> The expression given should return a result of type DataValue</param>
        public ExpressionField GetExpressionField(Expression<Func<Record, DataValue>> expression)
        {
            // The field is not added to m_expressionFields, so it never becomes a select column;
            // it has no alias and keeps Index -1.
            ExpressionField expressionField = new ExpressionField
            {
                Index = -1,
                FieldAlias = null,
                Expression = expression
            };
            return expressionField;
        }

        /// <summary>
        /// Read-only view of the registered expression fields in registration order; the list
        /// itself is returned.
        /// </summary>
        public IEnumerable<ExpressionField> ExpressionFields
        {
            get
            {
                return m_expressionFields;
            }
        }

        /// <summary>
        /// Repeats passes until stable: each pass collects calculated fields, per table key, that
        /// no earlier pass has seen, then adds every field their expressions refer to along with
        /// the joins needed. Those additions can bring in more calculated fields or tables, which
        /// the next pass picks up; a pass that finds nothing new ends the loop. Collecting first
        /// and adding afterwards keeps ot.Fields from changing while it is enumerated.
        /// </summary>
        void AddFieldsReferencedInCalculatedExpressions()
        {
            // Keyed by table key with the field names already processed, so each calculated field
            // is expanded once across all passes.
            var alreadyProcessed = new Dictionary<string, HashSet<string>>();
            while (true)
            {
                List<ObjectField> unprocessedSoFar = new List<ObjectField>();
                foreach (ObjectTable ot in m_tables.Values)
                {
                    foreach (ObjectField of in ot.Fields.Values)
                    {
                        R1ReadOnly.IFieldCalculateRule cr;
                        of.ObjectTable.Table.CalculatedRules.TryGetValue(of.Field.FieldName, out cr);
                        if (cr == null || cr.CalculatedExpression == null)
                        {
                            continue;
                        }
                        HashSet<string> alreadyProcessedInTable;
                        if (!alreadyProcessed.TryGetValue(ot.TableKey, out alreadyProcessedInTable))
                        {
                            alreadyProcessedInTable = new HashSet<string>();
                            alreadyProcessed.Add(ot.TableKey, alreadyProcessedInTable);
                        }

                        if (alreadyProcessedInTable.Contains(of.Field.FieldName))
                        {
                            continue;
                        }

                        unprocessedSoFar.Add(of);
                        alreadyProcessedInTable.Add(of.Field.FieldName);
                    }
                }
                if (unprocessedSoFar.Count == 0)
                {
                    break;
                }
                foreach (ObjectField of in unprocessedSoFar)
                {
                    ObjectTableMap.RequestedJoins requestedJoins = null;
                    R1ReadOnly.IFieldCalculateRule cr;
                    of.ObjectTable.Table.CalculatedRules.TryGetValue(of.Field.FieldName, out cr);
                    // The rule lookup is repeated because only the field was collected. A denied
                    // reference throws ObjectQueryAccessDeniedException naming the field;
                    // otherwise the gathered joins are added as inter-object joins.
                    if (FindStatus.noAccess == AddFieldsReferencedInExpression(of.ObjectTable.TableKey, cr.CalculatedExpression.FieldRefs, ref requestedJoins))
                    {
                        throw new ObjectQueryAccessDeniedException(S._E("Access denied to calculated expression field {0}.", of.Field.DesignerName).SetLocalized());
                    }
                    AddRequestedJoins(requestedJoins, 0, interobjectRequest: true);
                }
            }
        }

        /// <summary>
        /// Adds each referenced field to the given table with a view-access check and stops at the
        /// first noAccess; joins needed to reach the fields accumulate in requestedJoins.
        /// </summary>
        FindStatus AddFieldsReferencedInExpression(string tableKey, IEnumerable<string> fieldRefs, ref RequestedJoins requestedJoins)
        {
            foreach (string fieldRef in fieldRefs)
            {
                ObjectField fieldFound;
                if (FindStatus.noAccess == AddFieldCheckViewAccess(tableKey, fieldRef, null, out fieldFound, ref requestedJoins))
                {
                    return FindStatus.noAccess;
                }
            }
            return FindStatus.ok;
        }

        /// <summary>
        /// Finds or creates the link data table of a link-table relationship; a relationship
        /// without a link table or without a link data table throws. If one was already requested
        /// from the parent, that instance is returned from m_tables or the requested joins.
        /// Otherwise the link table is found or requested as an inner join, a link data table is
        /// created and registered under both the parent and the link table, and whichever of the
        /// two is the other's child records its key. outTable stays null when a step returns
        /// anything but ok.
        /// </summary>
        protected override FindStatus AddLinkDataTable(string tableKey, ObjectTable parentTable, string rel2Name, out ObjectTable outTable, ref RequestedJoins requestedJoins)
        {
            // The specifier names the relationship on the parent and gives access to its Rel2
            // metadata.
            RelatedTableSpecifier conditionRelSpec = RelatedTableSpecifier.MakeRel2(parentTable.Table, rel2Name);
            R1ReadOnly.IRel2MetaData rel2 = parentTable.Table.Rel2[conditionRelSpec.Rel2Name];
            if (rel2.LinkTable == null)
            {
                throw new Exception(S._S("ObjectQuery: request for link data table for relationship {0} in {1}, but that relationship does not uses link table",
                    rel2Name, parentTable.Table.DesignerName));
            }
            if (rel2.LinkTable.LinkDataTableRef == null)
            {
                throw new Exception(S._S("ObjectQuery: request for link data table for relationship {0} in {1}, but that relationship does not have link data table",
                    rel2Name, parentTable.Table.DesignerName));
            }

            RelatedTableSpecifier conditionRelToLinkDataSpec = RelatedTableSpecifier.MakeRel2Data(rel2, descend: false);
            ObjectTable.RelationItem requestedRelationItem = FindRelationItem(parentTable, conditionRelToLinkDataSpec, requestedJoins);
            if (requestedRelationItem != null) // table is already requested/added
            {
                // A table already in m_tables was added earlier; one only in requestedJoins is
                // still pending from the current resolution.
                if (!m_tables.TryGetValue(requestedRelationItem.TableKey, out outTable))
                {// outside fields, get link data table from requested joins
                    outTable = requestedJoins.RequestedTables[requestedRelationItem.TableKey];
                }
                return FindStatus.ok;
            }

            ObjectTable parentLinkTable;
            FindStatus linkTableStatus = FindStatus.ok;
            outTable = null;
            requestedRelationItem = FindRelationItem(parentTable, conditionRelSpec, requestedJoins);
            if (requestedRelationItem != null)
            {
                if (!m_tables.TryGetValue(requestedRelationItem.TableKey, out parentLinkTable))
                {
                    parentLinkTable = requestedJoins.RequestedTables[requestedRelationItem.TableKey];
                }
            }
            else
            {
                // With no existing link table, it is requested here; a noAccess status skips
                // creating the link data table.
                linkTableStatus = RequestRelatedTableInternal(null, parentTable, conditionRelSpec, MetaDataDefinition.QueryJoinKind.Inner, out parentLinkTable, ref requestedJoins);
            }
            if (linkTableStatus == FindStatus.ok)
            {
                RequestedObjectTable linkDataTable;
                // The link data table is created as an inner join from the parent side.
                linkTableStatus = CreateRequestedObjectTable(null, parentTable, conditionRelToLinkDataSpec, MetaDataDefinition.QueryJoinKind.Inner, out linkDataTable, requestedJoins);
                if (linkTableStatus == FindStatus.ok)
                {
                    // The same link data table is attached twice, once from the parent with
                    // descend false and once from the link table with descend true, so it can be
                    // reached from either side.
                    AddRequestedTableToParentTable(parentTable, conditionRelToLinkDataSpec, linkDataTable, ref requestedJoins);

                    RelatedTableSpecifier conditionLinkDataToLinkSpec = RelatedTableSpecifier.MakeRel2Data(rel2, descend: true);
                    AddRequestedTableToParentTable(parentLinkTable, conditionLinkDataToLinkSpec, linkDataTable, ref requestedJoins);
                    requestedJoins.RequestedTables.Add(linkDataTable.TableKey, linkDataTable);
                    // IsLinkDataTable keeps AddFieldsTablesRelationships from emitting a join for
                    // this table; AddLinkTableJoin joins it off the link row through
                    // LinkDataTableKey.
                    linkDataTable.IsLinkDataTable = true;
                    if (parentTable.ParentTableKey == parentLinkTable.TableKey)
                    {// child table is link table and parent is related table
                        parentTable.LinkDataTableKey = linkDataTable.TableKey;
                    }
                    else if (parentLinkTable.ParentTableKey == parentTable.TableKey)
                    {// opposite situation. could be possible entering the query from link table
                        parentLinkTable.LinkDataTableKey = linkDataTable.TableKey;
                    }
                    else
                    {
                        // If neither table is the other's parent, an exception names both tables
                        // and their aliases.
                        throw new Exception(S._S("ObjectQuery: child/parent relationship is not set up properly for {0}(alias {1}) and {2} (alias {3})",
                            parentLinkTable.Table.DesignerName, parentLinkTable.TableKey, parentTable.Table.DesignerName, parentTable.TableKey));
                    }
                    outTable = linkDataTable;
                }
            }
            return linkTableStatus;
        }

        // Find/Request related table worker function. We will either find an already existing table instance, which
        // is either in the m_tables field or in the requestedJoins.RequestedTables. Or else we will create a new one
        override protected FindStatus RequestRelatedTableInternal(string tableKey, ObjectTable parentTable, RelatedTableSpecifier rt, MetaDataDefinition.QueryJoinKind joinKind, out ObjectTable outTable, ref RequestedJoins requestedJoins, R1ReadOnly.IExpressionMetaData additionalJoinCondition = null)
        {

            // Creates the table record, then, unless view access was denied, registers it and adds
            // its join conditions; on noAccess outTable is null and nothing is registered.
            RequestedObjectTable rot;
            FindStatus fs = CreateRequestedObjectTable(tableKey, parentTable, rt, joinKind, out rot, requestedJoins);
            if (fs != FindStatus.noAccess)
            {
                fs = AddRequestedTableJoinCondition(parentTable, rt, rot, ref requestedJoins, additionalJoinCondition);
            }

            outTable = rot;

            return fs;
        }

        //Find/Request object table sub-worker function.
        private FindStatus CreateRequestedObjectTable(string  tableKey, ObjectTable parentTable, RelatedTableSpecifier rt, MetaDataDefinition.QueryJoinKind joinKind, out RequestedObjectTable rot, RequestedJoins requestedJoins)
        {
            // Builds a RequestedObjectTable without registering it. Absent metadata throws; a
            // table the session may not view returns noAccess with rot still null. A null key is
            // replaced by one CreateTableKey derives from the table and the pending joins.
            rot = null;

            R1ReadOnly.ITableMetaData requestedTable = Meta.Readonly.Get<R1ReadOnly.ITableMetaData>(rt.TableRef, m_session);
            if (requestedTable == null)
            {
                throw new ObjectQueryTableNotFoundException(S._E("Unable to find metadata of requested object type '{0}'.", new string[] { rt.TableRef }));
            }

            // View rights are checked per object type, before any key is created.
            if (!Security.Authorization.HasObjectRight(m_session, rt.TableRef, SecurityRight.View))
            {
                return FindStatus.noAccess;
            }

            if (tableKey == null)
            {
                tableKey = CreateTableKey(null, requestedTable, requestedJoins);
            }

            Dictionary<string, ObjectField> fields = new SaasDictionary<string, ObjectField>
                {
                    DictionaryName = "Field of requested object",
                    KeyNotFoundExceptionMessage = "Requested field was not present in dictionary."
                };

            rot = new RequestedObjectTable
            {
                TableKey = tableKey,
                Table = requestedTable,
                Fields = fields,
                Relations = new List<ObjectTable.RelationItem>(),
                ParentTableKey = parentTable.TableKey,
                JoinKind = joinKind,
                JoinCondition = new List<SQLText>()
            };

            // A subtype table is joined only on rows whose type selector column equals its subtype
            // name, so that equality is added as a join condition; a subtype without a selector
            // reference throws ObjectQueryException.
            if (requestedTable.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.SubType)
            {

                if (requestedTable.TypeSelectorFieldRef == null)
                {
                    throw new ObjectQueryException(S._E("Group object type selector field reference is undefined in {0}.", requestedTable.DesignerName));
                }

                // The selector column's query name is taken on the new table so the condition uses
                // its alias.
                var typeSelectorFieldRef = GetFieldInObjectTableInternal(rot, requestedTable.TypeSelectorFieldRef, null).GetQueryName();

                var subtypeJoinCondition = new SQLExpression
                {
                    Tree = new SQLExpression.BinarySQLNode(SQLExpression.Operator.Equal,
                        new SQLExpression.FieldSQLNode(typeSelectorFieldRef, null),
                        new SQLExpression.LiteralSQLNode(requestedTable.SubtypeName))
                };

                rot.JoinCondition.Add(ObjectExpressionToSQLText(subtypeJoinCondition, true, false, 0, true));

                // With this extra condition an OpeningOuter join becomes an inner join; other join
                // kinds stay as requested.
                if (rot.JoinKind == MetaDataDefinition.QueryJoinKind.OpeningOuter)
                {
                    rot.JoinKind = MetaDataDefinition.QueryJoinKind.Inner;
                }
            }

            return FindStatus.ok;
        }

        private void AddRequestedTableToParentTable(ObjectTable parentTable, RelatedTableSpecifier rt, RequestedObjectTable rot, ref RequestedJoins requestedJoins)
        {

            // Creates RequestedJoins on first use, then appends a relation item for the new table
            // under the parent's key; items are appended, so requesting the same table twice lists
            // it twice.
            if (requestedJoins == null)
            {
                requestedJoins = new RequestedJoins
                {
                    RequestedTables = new Dictionary<string, RequestedObjectTable>(),
                    RequestedRelations = new Dictionary<string, List<ObjectTable.RelationItem>>()
                };
            }

            List<ObjectTable.RelationItem> relList;
            if (!requestedJoins.RequestedRelations.TryGetValue(parentTable.TableKey, out relList))
            {
                relList = new List<ObjectTable.RelationItem>();
                requestedJoins.RequestedRelations.Add(parentTable.TableKey, relList);
            }
            relList.Add(new ObjectTable.RelationItem(rot.TableKey, rt));
        }

        /// <summary>
        /// Registers the requested table and builds its join conditions by how it is reached: a
        /// link field gives a key equality and returns at once; a specifier that is neither
        /// relationship nor Rel2 needs nothing more; a relationship or Rel2 yields a key equality
        /// or link-table details for AddLinkTableJoin, plus an optional condition. A reverse
        /// relation is then added, and the additional and relationship conditions are converted in
        /// that order, the first noAccess ending the method.
        /// </summary>
        FindStatus AddRequestedTableJoinCondition(ObjectTable parentTable, RelatedTableSpecifier rt, RequestedObjectTable rot, ref RequestedJoins requestedJoins, R1ReadOnly.IExpressionMetaData additionalJoinCondition)
        {
            R1ReadOnly.ITableMetaData parentTableMeta = parentTable.Table;

            AddRequestedTableToParentTable(parentTable, rt, rot, ref requestedJoins);
            // Dictionary.Add throws if a table with this key is already pending.
            requestedJoins.RequestedTables.Add(rot.TableKey, rot);

            if (rt.IsLinkField())
            {
                // Link field case: the requested table's primary key must equal the link's id
                // field on the parent.
                var pkField = GetFieldInObjectTableInternal(rot, rot.Table.PrimaryKeyFieldRef, null).GetQueryName();

                var linkFieldMeta = ExpressionParser2.GetObjectField(parentTableMeta, null, rt.LinkFieldName, m_session);

                ObjectTable linkedObjectTable = null;
                // On a group base, the link field may exist only on one of its subtypes; the first
                // subtype that has it is used through a temporary ObjectTable that keeps the
                // parent's key, so the column is resolved with subtype metadata but still under
                // the parent's alias.
                if (linkFieldMeta == null &&
                    parentTableMeta.IsGroupBase())
                {
                    foreach (var subTable in MetadataUtils.FindTableSubtypeInstances(parentTableMeta.TableRef, m_session))
                    {
                        linkFieldMeta = ExpressionParser2.GetObjectField(subTable, null, rt.LinkFieldName, m_session);
                        if (linkFieldMeta != null)
                        {
                            linkedObjectTable = new ObjectTable
                            {
                                TableKey = parentTable.TableKey,
                                Table = subTable,
                                Fields = new SaasDictionary<string, ObjectField>
                                {
                                    DictionaryName = "Fields",
                                    KeyNotFoundExceptionMessage = "Requested field was not present in dictionary."
                                },
                                Relations = new List<ObjectTable.RelationItem>()
                            };
                            break;
                        }
                    }
                }

                // The foreign key side uses the temporary subtype table when one was found, the
                // parent otherwise.
                var fkField = GetFieldInObjectTableInternal(linkedObjectTable ?? parentTable, linkFieldMeta.Link.LinkIdFieldRef, null).GetQueryName();

                rot.JoinCondition.Add(new SQLText(pkField + " = " + fkField));
                return FindStatus.ok;
            }

            if (!rt.IsRelationship() &&
                !rt.IsRel2())
            {
                return FindStatus.ok;
            }

            R1ReadOnly.IExpressionMetaData relExpression = null;
            if (rt.IsRelationship())
            {
                R1ReadOnly.IRelationshipMetaData rel = parentTableMeta.FindRelationship(m_session, rot.Table, rt.RelationshipTag);
                if (rel == null)
                {
                    // An unresolved relationship with no tag from a composite object returns
                    // notInCompositeObject for the caller to handle; any other unresolved
                    // relationship throws.
                    if (string.IsNullOrEmpty(rt.RelationshipTag) && parentTableMeta.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.Composite)
                    {
                        return FindStatus.notInCompositeObject;
                    }

                    throw new ObjectQueryRelatedFieldException(S._E("Unable to resolve relationship from {0} to {1} via reference name '{2}'.", parentTableMeta.DesignerName, rot.Table.DesignerName, rt.RelationshipTag).SetLocalized());
                }
                // IsAsymmetric is copied from the relationship; AddLinkTableJoin treats only
                // non-asymmetric same-table joins as symmetric.
                rot.IsAsymmetric = rel.IsASymmetric;
                // A foreign key relationship joins on key equality right away; other
                // implementations keep link table name, field mapping and direction on the table
                // so AddLinkTableJoin can build the link join later.
                if (rel.Implementation == MetaDataDefinition.Revisions.R1.RelationshipImplementation.ForeignKey)
                {
                    if (rel.ForeignKey != null)
                    {
                        var pkField = GetFieldInObjectTableInternal(parentTable, rel.ForeignKey.PKField, rot).GetQueryName();
                        var fkField = GetFieldInObjectTableInternal(parentTable, rel.ForeignKey.FKField, rot).GetQueryName();

                        rot.JoinCondition.Add(new SQLText(pkField + " = " + fkField));
                    }
                }
                else
                {
                    rot.JoinRelationshipName = rel.DesignerName ?? "";
                    rot.LinkTableName = rel.LinkTableName;
                    rot.LinkTableFieldMapping = rel.LinkTableFieldMapping;
                    rot.JoinDirection = rel.Direction;
                }
                relExpression = rel.Condition;
            }
            else if (rt.IsRel2())
            {
                R1ReadOnly.IRel2MetaData rel2;
                if (!parentTableMeta.Rel2.TryGetValue(rt.Rel2Name, out rel2))
                {
                    throw new Exception(S._S("ObjectQuery: relationship {0} is not found in business object {1}",
                        rt.Rel2Name, parentTableMeta.DesignerName));
                }
                if (rel2.JoinCondition != null)
                {
                    // NOTE: Apparently, in the meta data model, there are three separate cases here:
                    //    1. JoinCondition != null -- FK relationship, with foreign key perhaps blank (for link tables).
                    //    2. LinkTable != null -- link table relationship.
                    //    3. Neither
                    if (!String.IsNullOrEmpty(rel2.JoinCondition.ForeignKeyField))
                    {
                        // MasterHere decides which side holds the key: when true the parent's
                        // primary key equals the foreign key on the requested table; otherwise the
                        // roles are swapped.
                        var pkField = GetFieldInObjectTableInternal(rel2.MasterHere ? parentTable : rot, parentTableMeta.PrimaryKeyFieldRef, null).GetQueryName();
                        var fkField = GetFieldInObjectTableInternal(rel2.MasterHere ? rot : parentTable, rel2.JoinCondition.ForeignKeyField, null).GetQueryName();

                        SQLText joinCondition = new SQLText();
                        joinCondition.AddText(pkField + " = " + fkField);
                        rot.JoinCondition.Add(joinCondition);
                    }
                    relExpression = rel2.JoinCondition.Condition;
                }
                else if (rel2.LinkTable != null)
                { // Better be setting the link table join condition in RequestRelatedTable, because here we don't have another table instance to use. :(
                    // Link-table form: no condition can be written yet, so relationship name, link
                    // table, asymmetry (true when a link data table exists) and direction are
                    // stored; the name falls back to HereName or ThereName by MasterHere. A
                    // non-null JoinRelationshipName is what later routes this table to the
                    // link-table join.
                    rot.JoinRelationshipName = rel2.DesignerName ?? (rel2.MasterHere ? rel2.HereName : rel2.ThereName);
                    rot.LinkTableName = rel2.LinkTable.LinkTableName;
                    rot.IsAsymmetric = !String.IsNullOrEmpty(rel2.LinkTable.LinkDataTableRef);
                    rot.JoinDirection = (rel2.MasterHere ? MetaDataDefinition.Revisions.R1.RelationshipDirection.SensableToRequested : MetaDataDefinition.Revisions.R1.RelationshipDirection.RequestedToSensable);
                }
                // A where condition, when present, takes the place of any join-condition
                // expression set above.
                if (rel2.WhereCondition != null)
                {
                    relExpression = rel2.WhereCondition;
                }
            }
            // The reverse specifier lets the requested table navigate back to its parent.
            RelatedTableSpecifier reverseRT = RelatedTableSpecifier.CreateReverseRelatedTableSpecifier(m_session, parentTableMeta.TableRef, rt);
            rot.Relations.Add(new ObjectTable.RelationItem(parentTable.TableKey, reverseRT));

            // The caller's extra condition is applied before the relationship's own condition.
            FindStatus linkTableStatus = AddJoinConditionExpression(additionalJoinCondition, parentTable, rot, ref requestedJoins);
            if (linkTableStatus != FindStatus.ok)
            {
                return linkTableStatus;
            }

            return AddJoinConditionExpression(relExpression, parentTable, rot, ref requestedJoins);
        }

        /// <summary>
        /// Converts a metadata boolean expression into SQL whose two resolvers use the parent's key
        /// and the requested table's key, then appends it to the join conditions. A null expression
        /// adds nothing and returns ok; a column the session cannot view returns noAccess and
        /// nothing is appended.
        /// </summary>
        private FindStatus AddJoinConditionExpression(R1ReadOnly.IExpressionMetaData relExpression, ObjectTable parentTable, RequestedObjectTable rot, ref RequestedJoins requestedJoins)
        {
            if (relExpression != null)
            {
                SQLExpression relCondition = ExpressionConversion.ExpressionToSQLNode(
                    ExpressionToSQL.GetSQLExpression<bool>(
                        relExpression,
                        new QueryFieldResolver(null, parentTable.TableKey),
                        new QueryFieldResolver(null, rot.TableKey), SessionContext
                    ));

                SQLText relText;
                List<string> colNoAccessList = null;
                if (FindStatus.noAccess == ObjectExpressionToSQLTextInternal(relCondition, true, out relText, ref requestedJoins, ref colNoAccessList, rot, false))
                {
                    return FindStatus.noAccess;
                }
                rot.JoinCondition.Add(relText);
            }
            return FindStatus.ok;
        }

        // Query interface functions

        private readonly Query _query;

        /// <summary>
        /// Group-bys are stored and only converted in AddDeferredGroupBysAndOrderBys, but
        /// m_hasGroupBy is set at once: every AddOrderBy called afterwards converts with its last
        /// argument false, so calling AddGroupBy first changes how later order-bys are rendered.
        /// </summary>
        public void AddGroupBy(Expression<Func<Record, DataValue>> g)
        {
            _groupBys.Add(g);
            m_hasGroupBy = true;
        }

        /// <summary>
        /// Empties both the pending group-by list and the clauses already in the wrapped Query.
        /// </summary>
        public void ClearGroupBy()
        {
            _groupBys.Clear();
            _query.ClearGroupBy();
        }

        /// <summary>
        /// Unlike group-bys, the order-by is converted and added to the wrapped Query immediately.
        /// Any of the four descending spellings appends DESC; every other value sorts ascending.
        /// </summary>
        public void AddOrderBy(Expression<Func<Record, DataValue>> expression, MetaDataDefinition.OrderByDirection dir = MetaDataDefinition.OrderByDirection.Ascending, bool localizeFieldNames = true)
        {

            SQLExpression sqlExpression = ExpressionConversion.ExpressionToSQLNode(expression);
            SQLText text = ObjectExpressionToSQLText(sqlExpression, false, localizeFieldNames, 0, !m_hasGroupBy);

            if (dir == MetaDataDefinition.OrderByDirection.Descending || dir == MetaDataDefinition.OrderByDirection.Desc || dir == MetaDataDefinition.OrderByDirection.desc || dir == MetaDataDefinition.OrderByDirection.OrderByDesc)
            {
                text.AddText("DESC");
            }

            _query.AddOrderBy(text);
        }

        /// <summary>
        /// Normalizes the direction to Descending or Ascending and delegates to the first overload
        /// with localized field names.
        /// </summary>
        public void AddOrderBy(Expression<Func<Record, DataValue>> expression, MetaDataDefinition.OrderByDirection dir, bool? acceptAliasedNames)
        {
            bool descending = dir == MetaDataDefinition.OrderByDirection.Descending || dir == MetaDataDefinition.OrderByDirection.Desc
                || dir == MetaDataDefinition.OrderByDirection.desc || dir == MetaDataDefinition.OrderByDirection.OrderByDesc;
            AddOrderBy(expression, descending ? MetaDataDefinition.OrderByDirection.Descending : MetaDataDefinition.OrderByDirection.Ascending);
        }

        /// <summary>
        /// Empties the pending order-by list and the clauses already added to the wrapped Query.
        /// </summary>
        public void ClearOrderBy()
        {
            _orderBys.Clear();
            _query.ClearOrderBy();
        }

        /// <summary>
        /// Converts pending group-bys and order-bys into SQL on the wrapped Query. Group-bys use
        /// non-localized names; order-bys use their own flag and pass !m_hasGroupBy as AddOrderBy
        /// does. Only the exact Descending value adds DESC here.
        /// </summary>
        private void AddDeferredGroupBysAndOrderBys()
        {
            foreach (Expression<Func<Record, DataValue>> expression in _groupBys)
            {
                SQLExpression sqlExpression = ExpressionConversion.ExpressionToSQLNode(expression);
                SQLText text = ObjectExpressionToSQLText(sqlExpression, false, false, 0, false);

                _query.AddGroupBy(text);
            }

            foreach (_orderBy orderBy in _orderBys)
            {
                SQLExpression sqlExpression = ExpressionConversion.ExpressionToSQLNode(orderBy.expression);
                SQLText text = ObjectExpressionToSQLText(sqlExpression, false, orderBy.localizeFieldNames, 0, !m_hasGroupBy);

                if (orderBy.dir == MetaDataDefinition.OrderByDirection.Descending)
                {
                    text.AddText("DESC");
                }

                _query.AddOrderBy(text);
            }

            // Clear here to avoid just in case applications end up calling BuildQuery more than once with the same ObjectQuery instance.
            _groupBys.Clear();
            _orderBys.Clear();
        }

        /// <summary>
        /// Same conversion for a union member, adding the clauses to that member's Query and
        /// reading the member's own m_hasGroupBy.
        /// </summary>
        private void AddDeferredGroupBysAndOrderBys(ObjectQuery obj)
        {

            foreach (Expression<Func<Record, DataValue>> expression in obj._groupBys)
            {
                SQLExpression sqlExpression = ExpressionConversion.ExpressionToSQLNode(expression);
                SQLText text = ObjectExpressionToSQLText(sqlExpression, false, false, 0, false);

                obj._query.AddGroupBy(text);
            }

            foreach (_orderBy orderBy in obj._orderBys)
            {
                SQLExpression sqlExpression = ExpressionConversion.ExpressionToSQLNode(orderBy.expression);
                SQLText text = ObjectExpressionToSQLText(sqlExpression, false, orderBy.localizeFieldNames, 0, !obj.m_hasGroupBy);

                if (orderBy.dir == MetaDataDefinition.OrderByDirection.Descending)
                {
                    text.AddText("DESC");
                }

                obj._query.AddOrderBy(text);
            }
        }

        /// <summary>
        /// One pending order-by: expression, direction and whether field names are localized when
        /// it is converted.
        /// </summary>
        private struct _orderBy
        {
            public Expression<Func<Record, DataValue>> expression;
            public MetaDataDefinition.OrderByDirection dir;
            public bool localizeFieldNames;
        }

        /// <summary>
        /// Pending clauses drained and cleared by AddDeferredGroupBysAndOrderBys.
        /// </summary>
        private List<_orderBy> _orderBys = new List<_orderBy>();
        private List<Expression<Func<Record, DataValue>>> _groupBys = new List<Expression<Func<Record, DataValue>>>();


        /// <summary>
        /// This method will get expression as an argument
        /// </summary>
        /// <param name="where"></param>
        public void AddWhere(Expression<Func<Record, bool>> where, bool localizeFieldNames = false)
        {
            // Field references are resolved against the tables currently in Tables, so related
            // tables must be added before the where that uses them.
            var expression = ExpressionConversion.ExpressionToSQLNode(where, new ObjectQueryExpressionConversionContext(this.Tables));
            // A condition that converts to an empty tree adds nothing; otherwise the SQL text is
            // added together with the original lambda.
            if (expression.Tree != null)
            {
                var text = ObjectExpressionToSQLText(expression, true, localizeFieldNames, 0, true);
                _query.AddWhere(text, where);
            }
        }

        /// <summary>
        /// For a non-default session language pack, rewrites each comparison of a localizable field
        /// with a constant into the original comparison OR the translated column compared with the
        /// same constant, so a row matches on either the stored or the translated text. Returns the
        /// input unchanged for the default pack or when nothing was rewritten.
        /// </summary>
        internal Expression<Func<Record, bool>> LocalizeValidationCondition(Expression<Func<Record, bool>> where)
        {
            if (m_session.IsDefaultLanguagePack())
            {
                return where;
            }

            var we = (LambdaExpression)where;
            var newExpr = LocalizeValidationConditionInternal(we.Body);
            if (newExpr != null)
            {
                return Expression.Lambda<Func<Record, bool>>(newExpr, we.Parameters);
            }

            return where;
        }

        /// <summary>
        /// Returns the rewritten expression, or null when the subtree holds nothing to rewrite, so
        /// callers keep the original node. AndAlso and OrElse recurse into both sides and rebuild
        /// only if at least one side changed.
        /// </summary>
        private Expression LocalizeValidationConditionInternal(Expression expression)
        {
            var binExpr = expression as BinaryExpression;
            if (binExpr == null)
            {
                return null;
            }

            if (binExpr.NodeType == ExpressionType.AndAlso ||
                binExpr.NodeType == ExpressionType.OrElse)
            {
                var leftValue = LocalizeValidationConditionInternal(binExpr.Left);
                var rightValue = LocalizeValidationConditionInternal(binExpr.Right);
                if (leftValue != null || rightValue != null)
                {
                    return Expression.MakeBinary(binExpr.NodeType, leftValue ?? binExpr.Left, rightValue ?? binExpr.Right);
                }
                return null;
            }

            // Only a leaf shaped like a converted indexer call compared with a constant qualifies,
            // such as (DataValue) r.of["Status"] == "Open": the call must be get_Item on a field
            // of the lambda parameter whose type is ObjectRecord.
            if (binExpr.Left.NodeType == ExpressionType.Convert &&
                binExpr.Right.NodeType == ExpressionType.Constant &&
                binExpr.Left is UnaryExpression &&
                ((UnaryExpression)binExpr.Left).Operand.NodeType == ExpressionType.Call)
            {
                var callExpr = ((UnaryExpression)binExpr.Left).Operand as MethodCallExpression;
                if (callExpr == null ||
                    callExpr.Method.Name != "get_Item" ||
                    callExpr.Object == null ||
                    callExpr.Object.NodeType != ExpressionType.MemberAccess ||
                    ((MemberExpression)callExpr.Object).Expression.NodeType != ExpressionType.Parameter)
                {
                    return null;
                }

                var field = ((MemberExpression)callExpr.Object).Member as FieldInfo;
                if (field == null || field.FieldType != typeof(ObjectRecord))
                {
                    return null;
                }

                ObjectField of = null;
                // The indexer arguments are evaluated: a single ObjectField is used as it is; a
                // table or table key plus a field name is resolved through FindFieldInternal with
                // a throw-away RequestedJoins, so this lookup adds no join.
                object[] args = ExpressionConversion.GetArgumentExpressionValues(callExpr.Arguments);
                if (args.Length == 1 && args[0].GetType() == typeof(ObjectField))
                {
                    of = (ObjectField)args[0];
                }
                else if (args.Length == 2)
                {
                    var tableStr = args[0].GetType() == typeof(ObjectTable)
                        ? ((ObjectTable)args[0]).TableKey
                        : args[0] as string;

                    var ot = FindObjectTable(tableStr);
                    if (ot != null)
                    {
                        ObjectTableMap.RequestedJoins requestedJoins = new ObjectTableMap.RequestedJoins
                        {
                            RequestedTables = new Dictionary<string, RequestedObjectTable>(),
                            RequestedRelations = new Dictionary<string, List<ObjectTable.RelationItem>>()
                        };

                        ObjectTable outObjectField;
                        FindFieldInternal(ot, (string)args[1], out outObjectField, out of, ref requestedJoins);
                    }
                }

                // Fields that cannot be resolved or are not localizable are left as they are.
                if (of == null || !of.Field.IsLocalizable)
                {
                    return null;
                }

                var translatedName = ObjectTableMap.GetLocalizedFieldNameByFieldAndCulture(of.GetQueryName(), LanguagePack);
                var value = ((ConstantExpression)binExpr.Right).Value;

                // Builds r.tf[translatedName] compared with the same operator to the same constant
                // cast to DataValue, then ORs it with the original comparison; with field Status
                // the result reads (original) OR r.tf[translated Status column] == constant.
                var arg = Expression.MakeMemberAccess(Expression.Parameter(typeof(Record), "r"), typeof(Record).GetMember("tf")[0]);
                var method = typeof(TableRecord).GetMethod("get_Item", new[] { typeof(string) });
                callExpr = Expression.Call(arg, method, Expression.Constant(translatedName));

                var newBinExpr = Expression.MakeBinary(binExpr.NodeType, callExpr, Expression.Convert(Expression.Constant(value), typeof(DataValue)));

                return Expression.MakeBinary(ExpressionType.OrElse, expression, newBinExpr);
            }
            return null;
        }

        public void ClearWhere()
        {
            _query.ClearWhere();
        }

        /// <summary>
        /// Unlike AddWhere, the having clause is converted directly, without the Tables context.
        /// </summary>
        public void AddHaving(Expression<Func<Record, bool>> having)
        {
            var expression = ExpressionConversion.ExpressionToSQLNode(having);
            var text = ObjectExpressionToSQLText(expression, true, false, 0, true);
            _query.AddHaving(text);
        }

        public void ClearHaving()
        {
            _query.ClearHaving();
        }

        /// <summary>
        /// Setting a non-null page clears Top, so the two limits are not combined; setting null
        /// leaves Top as it is.
        /// </summary>
        public PaginationStruct? Pagination
        {
            get
            {
                return _query.Pagination;
            }
            set
            {
                if (value != null)
                {
                    _query.Top = null;
                }
                _query.Pagination = value;
            }
        }

        public long GetRowCount
        {
            get
            {
                return _query.GetRowCount;
            }
        }

        /// <summary>
        /// Records the member and marks this as a union query. The member is built later in
        /// AddFieldsTablesRelationships, with this query as its outer query. The member's custom
        /// parameters are copied onto this query, and the member's Query is pointed at this query's
        /// Query as its first union.
        /// </summary>
        public void AddUnionWith(ObjectQuery unionWith)
        {
            _unionWith.Add(unionWith);
            IsUnionQuery = true;

            // Propagate the CustomParameters to the _unionWith's query object. Note: the order is important here!
            if (unionWith._query.CustomParameters != null)
            {
                _query.SetCustomParameters(unionWith._query.CustomParameters);
            }
            unionWith._query.m_firstUnion = _query;
        }

        /// <summary>
        /// Union members in the order they were added.
        /// </summary>
        private readonly List<ObjectQuery> _unionWith = new List<ObjectQuery>();

        /// <summary>
        /// Full-text variant: no free-text mode and no rank.
        /// </summary>
        public void AddFullTextWhere(string tableKey, string queryString, string notWords = null, string languagePack = null, bool checkFullIndexForLocalizedColumns = true, string searchFields = "*")
        {
            AddFreeOrFullTextWhere(tableKey, queryString, false, false, notWords, languagePack, checkFullIndexForLocalizedColumns, searchFields);
        }       

        /// <summary>
        /// Restricts the table with tableKey to rows matching a full-text or free-text search by
        /// inner-joining it to a derived table of matching primary keys. That table is a UNION of
        /// an inner query on the table itself, one branch per searchable relationship, one per
        /// validated indexed field whose display text lives in another table and, for composite
        /// contracts, one per contract view with a larger index. Wheres that touch only this table
        /// move into the branches; the rest stay outside.
        /// </summary>
        public void AddFreeOrFullTextWhere(string tableKey, string queryString, bool useFreeText, bool includeRank, string notWords = null, string languagePack = null, bool checkFullIndexForLocalizedColumns = true, string searchFields = "*")
        {
            // Keys starting tftw_ are the aliases this method generates for its inner tables, so
            // they never get a nested search; an empty search with no excluded words adds nothing.
            if (tableKey.StartsWith("tftw_") || (string.IsNullOrEmpty(queryString) && (notWords == null || notWords == String.Empty)))
            {
                return;
            }

            // Language pack order: the argument, then the query's pack, and the session default if
            // the server's full-text engine does not support the chosen one.
            if (string.IsNullOrEmpty(languagePack))
            {
                languagePack = LanguagePack;
            }

            // The unsupported list depends on the server version and is fetched on each call
            // through a new connection.
            var unsupportedCultures = GetFullTextUnsupportedCultures(null, m_session).ToList();
            // Use the session user's language if unsupported by the fulltextindex, default to Session default language 
            languagePack = unsupportedCultures.Contains(languagePack) ? m_session.DefaultLanguagePack() : languagePack;


            SQLText text = new SQLText();
            List<SQLParameter> queryParams = new List<SQLParameter>();

            // Unknown keys throw ObjectQueryTableNotFoundException just below.
            ObjectTable ot = FindObjectTable(tableKey);

            if (ot == null)
            {
                throw new ObjectQueryTableNotFoundException(S._E("Table not found: {0}.", tableKey).SetLocalized());
            }

            // If the table's index has no localizable field, the server's default full-text
            // language is used; the Chinese rule may then replace the result.
            string localLanguagePack = SetLanguagePackToDefaultFullTextLanguageIfFullTextIndexNotLocalized(languagePack, ot, checkFullIndexForLocalizedColumns);
            localLanguagePack = SetLocalLangaugeIfLanguageOrDefaultFullTextLanguageIsChinese(languagePack, localLanguagePack);

            // The second argument is a plain bool, so this binds to the primary constructor with
            // validated-field display substitution off.
            ObjectQuery inner = new ObjectQuery(m_session, false);
            // Get our magical way to make the query plan prohibitively expensive on level 2+ full text searches.
            // Now we have 2 full text search types. Free text search and full text search and they have same tableAlias.
            // So need to add searchFields in the string for unique generation.
            string relationAliasPart = (inner.GetHashCode().ToString() + searchFields.GetHashCode().ToString()).Replace("-", string.Empty);
            // The alias joins the digits of two hash codes with minus signs dropped: codes -12 and
            // 34 give 1234 and the alias tftw_1234. The same digits later prefix the inner query's
            // parameters.
            string outerAlias = string.Format("tftw_{0}", relationAliasPart);
            // The inner table uses the searched table's metadata under the generated alias.
            ObjectTable innerObjectTable = new ObjectTable
            {
                TableKey = outerAlias,
                Table = ot.Table,
                Fields = new SaasDictionary<string, ObjectField>
                {
                    DictionaryName = "Fields",
                    KeyNotFoundExceptionMessage = "Requested field was not present in dictionary."
                },
                Relations = new List<ObjectTable.RelationItem>()
            };
            inner.AddTableItem(innerObjectTable);

            // Stop words for the chosen language, read from the cache or the database, are passed
            // to the inner search.
            HashSet<string> noiseWords = RetrieveFullTextStopWordsFromServer(m_session, localLanguagePack);

            // Rank is requested only when free-text mode and includeRank are both set.
            inner._query.AddFreeOrFullTextWhere(
                innerObjectTable.Table.TableName,
                innerObjectTable.TableKey,
                innerObjectTable.Table.PrimaryKeyFieldRef,
                queryString,
                notWords,
                localLanguagePack,
                useFreeText && includeRank,
                noiseWords,
                searchFields,
                useFreeTextMode: useFreeText
                );

            // The outer query reports the inner search's noise-word and ranking flags.
            _query.NoiseWordsRemoved = inner._query.NoiseWordsRemoved;
            _query.ResultsAreRanked = inner._query.ResultsAreRanked;

            // PK field shouldnt have status.
            inner._query.AddField(
                string.Format("[{0}].[{1}]",
                            innerObjectTable.TableKey,
                            innerObjectTable.Table.PrimaryKeyFieldRef),
                            "Key_" + innerObjectTable.Table.PrimaryKeyFieldRef);

            // Snapshot of the wheres before any are moved; related-table branches copy from it, so
            // they see the full original set.
            List<SQLText> whereCondition = new List<SQLText>(_query.Wheres);

            // conditions must be on the outer query but if they
            // reference fields via aliases 
            // such references must be corrected in the wheres because
            // the outer query references fields in the inner query by using
            // the alias outerAlias
            if (_query.Wheres.Any())
            {
                // Movable wheres are copied into the inner query with column references rewritten
                // to the generated alias; the wheres that refer to other tables are put back as
                // the outer query's only wheres.
                var conflictedWheres = AddOuterWheres(_query.Wheres, tableKey, inner, outerAlias);

                _query.ClearWhere();
                conflictedWheres.ForEach(w => _query.AddWhere(w));
            }


            // System wheres get the same treatment, minus any type-selector where that
            // SuppressTypeSelectorWheres drops; the list is then emptied and the non-movable ones
            // become ordinary wheres of the outer query, so AddFieldsTablesRelationships does not
            // emit them a second time.
            if (m_systemWheres.Any())
            {
                var conflictedWheres = AddOuterWheres(m_systemWheres.Where(w => !SuppressTypeSelectorWheres || !SQLBuilder.IsTypeSelectorWhere(w, FirstTable.Table.TypeSelectorFieldRef)), tableKey, inner, outerAlias);

                m_systemWheres.Clear();
                conflictedWheres.ForEach(w => _query.AddWhere(w));
            }

            var builder = new SQLBuilder();
            // The prefix keeps parameter names of the inner SQL apart from the outer query's and
            // from the other branches.
            builder.SetParameterPrefix("_" + relationAliasPart + "_");
            // BuildQuery builds the inner query into a new Query, and the builder renders its SQL
            // and collects its parameters.
            var expression = inner.BuildQuery();
            expression.BuildSQL(builder);

            // Add select text and parameters
            text.AddText(builder.ToString());
            // sqlFieldCount is the inner branch's column count; sqlFieldCounts starts with 0 so
            // Max has a value even when no other branch is added.
            int sqlFieldCount = expression.Fields.Count();
            List<int> sqlFieldCounts = new List<int>() { 0 };

            if (builder.Parameters.Any())
            {
                queryParams.AddRange(builder.Parameters);
            }

            // Keys of synthesized validation relationships, so AddRelatedFullTextSearch can tell
            // them from tagged relationships.
            HashSet<string> validationRels = new HashSet<string>();

            // Each relationship flagged for full-text search adds one UNION branch and its column
            // count.
            var searchableRelationships = ot.Table.Relationships.Where(r => r.Value.FullTextSearchIndex).ToList();

            foreach (var relationship in searchableRelationships)
            {
                sqlFieldCounts.Add(AddRelatedFullTextSearch(
                    tableKey,
                    queryString,
                    useFreeText,
                    includeRank,
                    notWords,
                    languagePack,
                    checkFullIndexForLocalizedColumns,
                    noiseWords,
                    ot,
                    whereCondition,
                    text,
                    queryParams,
                    relationship.Key,
                    relationship.Value,
                    validationRels));
            }

            // Localized display columns are used only when the query's pack differs from the
            // session default, compared ignoring case.
            var isDefaultLanguage = string.Equals(LanguagePack, m_session.DefaultLanguagePack(), StringComparison.OrdinalIgnoreCase);
            if (ot.Table.ValidatedFields != null)
            {
                // Computed once; names the localized display columns searched in the branches
                // below.
                string localizedFieldNameSuffix = GetLocalizedFieldNameSuffix();

                foreach (var field in ot.Table.ValidatedFields)
                {
                    if (ot.Table.FieldIsInFullTextIndex(field.Key, m_session))
                    {
                        var validatedFieldRef = field.Value;
                        var valDef = Meta.Readonly.Get<R1ReadOnly.IValidationListDefinition>(validatedFieldRef.ValidatorRef, m_session);
                        var validationTable = Meta.Readonly.Get<R1ReadOnly.ITableMetaData>(valDef.TableRef, m_session);
                        // A validation table already covered by a searchable relationship, matched
                        // by key prefix, needs no extra branch.
                        if (searchableRelationships.Find(kvp => kvp.Key.StartsWith(validationTable.TableRef)).Key == null)
                        {
                            var displayFieldRef = valDef.DisplayValue.FieldRef;
                            var storeFieldRef = valDef.StoreValue.FieldRef;
                            var localizableDisplay = validationTable.Fields[displayFieldRef].IsLocalizable && !isDefaultLanguage;
                            MetaDataDefinition.Revisions.R1.RelationshipMetaData newRelMeta = null;
                            // If the display column is not localizable but is itself validated,
                            // the search moves one level down the chain, and the synthesized
                            // relationship maps this table's field to the next list's store field.
                            if (!localizableDisplay &&
                                validationTable.ValidatedFields.ContainsKey(displayFieldRef))
                            {
                                var nextValidatorRef = validationTable.ValidatedFields[displayFieldRef].ValidatorRef;
                                valDef = Meta.Readonly.Get<R1ReadOnly.IValidationListDefinition>(nextValidatorRef, m_session);
                                validationTable = Meta.Readonly.Get<R1ReadOnly.ITableMetaData>(valDef.TableRef, m_session);
                                displayFieldRef = valDef.DisplayValue.FieldRef;
                                storeFieldRef = valDef.StoreValue.FieldRef;
                                localizableDisplay = validationTable.Fields[displayFieldRef].IsLocalizable && !isDefaultLanguage;
                                // it's possible the next one in the chain is localizable 
                                // but has no relationship so we alter it to add the 
                                // missing relationship which actually is the FK in the current table
                                newRelMeta = new MetaDataDefinition.Revisions.R1.RelationshipMetaData
                                {
                                    FullTextSearchIndex = true,
                                    ForeignKey = new MetaDataDefinition.Revisions.R1.ForeignKeyFields
                                    {
                                        FKField = field.Key,
                                        PKField = storeFieldRef
                                    }
                                };
                            }
                            // A branch is added only when the display column is in the validation
                            // table's index and searching it differs from searching the stored
                            // value: it is localizable, or display and store are different
                            // columns.
                            if (validationTable.FieldIsInFullTextIndex(displayFieldRef, m_session) &&
                                (localizableDisplay || displayFieldRef != storeFieldRef))
                            {
                                if (newRelMeta == null)
                                {
                                    //create new relationship to 2nd validation table
                                    newRelMeta = new MetaDataDefinition.Revisions.R1.RelationshipMetaData
                                    {
                                        FullTextSearchIndex = true,
                                        ForeignKey = new MetaDataDefinition.Revisions.R1.ForeignKeyFields
                                        {
                                            FKField = validatedFieldRef.ValidatedIdFieldRef,
                                            PKField = validationTable.PrimaryKeyFieldRef
                                        }
                                    };
                                }
                                // Synthesized keys are the table ref plus a dot; listing them in
                                // validationRels makes AddRelatedFullTextSearch join on the
                                // foreign key fields, since no tag is set on these relationships.
                                var newRelKey = validationTable.TableRef + ".";
                                searchableRelationships.Add(new KeyValuePair<string, R1ReadOnly.IRelationshipMetaData>(newRelKey, newRelMeta));
                                validationRels.Add(newRelKey);
                                // For a localizable display with pack de-DE the suffix is _de, so
                                // display column Name is searched as Name_de.
                                sqlFieldCounts.Add(AddRelatedFullTextSearch(
                                    tableKey,
                                    queryString,
                                    useFreeText,
                                    includeRank,
                                    notWords,
                                    languagePack,
                                    checkFullIndexForLocalizedColumns,
                                    noiseWords,
                                    ot,
                                    whereCondition,
                                    text,
                                    queryParams,
                                    newRelKey,
                                    newRelMeta,
                                    validationRels,
                                    searchFields: localizableDisplay ? displayFieldRef + localizedFieldNameSuffix : displayFieldRef)); // full text search doesnt search a localized column so we blindly alter the field name to the localized one to keep parity
                            }
                        }
                    }
                }
            }


            // For a composite contract, the first token, the inner query on the contract's own
            // table, and a following UNION are dropped, so only related, validation and
            // contract-view branches remain before the views are added.
            if (ot.Table.ObjectType == MetaDataDefinition.Revisions.R1.ObjectType.CompositeContract)
            {
                //Removing "Select" from beginning and then add rest of text.
                text.RemoveAt(0);

                if (text.Count > 0 && text[0].Text.Equals("UNION", StringComparison.OrdinalIgnoreCase))
                {
                    text.RemoveAt(0);
                }

                // Contract views are the object types behind the contract; each may add a branch.
                List<string> contractViews = CompositeObjects.CompositeContractController.GetContractViews(ot.Table.TableRef, m_session);
                HashSet<string> contractRels = new HashSet<string>();
                foreach (var cv in contractViews)
                {
                    var subObjectMeta = Meta.Readonly.Get<R1ReadOnly.ITableMetaData>(cv, m_session);
                    // Only views whose index has more fields than the contract's own get a branch,
                    // joined on equal primary keys.
                    if (subObjectMeta.FullTextSearchIndex == null ||
                        subObjectMeta.FullTextSearchIndex.Fields.Count <= ot.Table.FullTextSearchIndex.Fields.Count)
                    {
                        continue;
                    }
                    var newRelMeta = new MetaDataDefinition.Revisions.R1.RelationshipMetaData
                    {
                        FullTextSearchIndex = true,
                        ForeignKey = new MetaDataDefinition.Revisions.R1.ForeignKeyFields()
                        {
                            FKField = subObjectMeta.PrimaryKeyFieldRef,
                            PKField = ot.Table.PrimaryKeyFieldRef
                        }
                    };
                    // The key is the view's table ref plus a dot; contractRels plays the role
                    // validationRels has above, so the branch joins on the primary keys.
                    var newRelKey = subObjectMeta.TableRef + ".";
                    searchableRelationships.Add(new KeyValuePair<string, R1ReadOnly.IRelationshipMetaData>(newRelKey, newRelMeta));
                    contractRels.Add(newRelKey);
                    sqlFieldCounts.Add(AddRelatedFullTextSearch(
                        tableKey,
                        queryString,
                        useFreeText,
                        includeRank,
                        notWords,
                        languagePack,
                        checkFullIndexForLocalizedColumns,
                        noiseWords,
                        ot,
                        whereCondition,
                        text,
                        queryParams,
                        newRelKey,
                        newRelMeta,
                        contractRels));
                }
            }


            // Nothing is joined when no branch text remains.
            if (text.Count > 0)
            {
                // Example of the padding below: an inner query of 2 columns and a related branch
                // of 3 give one constant column D0; the rebuilt inner SQL replaces the first
                // token.
                int maxFields = sqlFieldCounts.Max();
                // UNION queries requires that the number of fields to be uniform, so pad with an appropriate number of blank column references.
                if (maxFields > sqlFieldCount)
                {
                    int padding = maxFields - sqlFieldCount;
                    for (int i = 0; i < padding; i++)
                    {
                        inner._query.AddField(string.Format("'0'"), string.Format("D{0}", i));
                    }


                    // reinitialize builder
                    builder = new SQLBuilder();
                    builder.SetParameterPrefix("_" + relationAliasPart + "_");
                    expression = inner.BuildQuery();
                    expression.BuildSQL(builder);
                    text.RemoveAt(0);
                    text.Insert(0, new SQLToken { Text = builder.ToString() });
                }

                // The UNION is wrapped as a derived table with a generated alias and inner-joined
                // on tableKey.pk = alias.Key_pk, so outer rows are limited to matched keys.
                SQLText wrappedInnerQuery = new SQLText();
                wrappedInnerQuery.AddText("(");
                wrappedInnerQuery.AddRange(text);
                wrappedInnerQuery.AddText(") AS ");

                // AddUnique returns the id of the generated alias; the join condition refers back
                // to it through AddUniqueReference.
                var subAlias = wrappedInnerQuery.AddUnique();


                SQLText joinCondition = new SQLText();
                joinCondition.AddText(string.Format("[{0}].[{1}] = ", tableKey, ot.Table.PrimaryKeyFieldRef));
                joinCondition.AddUniqueReference(subAlias);
                joinCondition.AddText(string.Format(".[Key_{0}] ", ot.Table.PrimaryKeyFieldRef));

                _query.AddJoin(
                    tableKey,
                    new QuerySyntax.Table(null, null, null, null, wrappedInnerQuery),
                    MetaDataDefinition.QueryJoinKind.Inner,
                    new List<SQLText> { joinCondition }
                    );

                // The collected parameters of all branches are handed to the outer query.
                _query.SetCustomParameters(queryParams);

                // Ranked free-text searches sort by the derived table's rank column.
                if (useFreeText & includeRank)
                {
                    // full text queries add a __Status synthetic field that they sort by
                    // so we do the same here with the newly created table
                    _query.AddFullTextOrderBy(subAlias);
                }
            }
        }

        /// <summary>
        /// Suffix of localized column names for the query's pack: the language part only, so fr-FR
        /// gives _fr, except pt-BR, zh-CN, zh-TW and en-GB, which keep the region, so en-GB gives
        /// _en_GB.
        /// </summary>
        private string GetLocalizedFieldNameSuffix()
        {
            string[] langaugeParts = LanguagePack.Split('-');
            bool lower = LanguagePack == "pt-BR"
                      || LanguagePack == "zh-CN"
                      || LanguagePack == "zh-TW"
                      || LanguagePack == "en-GB";
            return "_" + (lower ? langaugeParts[0] + "_" + langaugeParts[1] : langaugeParts[0]);
        }

        /// <summary>
        /// Appends one UNION branch that runs the search on a related or validation table and
        /// returns the primary keys of the main table reached from matching rows, under the same
        /// Key_ column name as the main branch. Returns the branch's column count for padding.
        /// </summary>
        private int AddRelatedFullTextSearch(string tableKey, string queryString, bool useFreeText, bool includeRank, string notWords, string languagePack, bool checkFullIndexForLocalizedColumns, HashSet<string> noiseWords, ObjectTable objectTable, List<SQLText> mainWheres, SQLText sqlText, List<SQLParameter> queryParams, string relationKey, R1ReadOnly.IRelationshipMetaData relationMeta, HashSet<string> validationRels, string searchFields = "*")
        {
            // Setup inner query
            ObjectQuery validationInner = new ObjectQuery(m_session, false);
            // Get our magical way to make the query plan prohibitively expensive on level 2+ full text searches.
            string relationAliasPart = (validationInner.GetHashCode().ToString().Replace("-", string.Empty));
            // The related table's alias combines the relationship key's hash digits with the fresh
            // query's hash digits; the main table gets the shorter alias made of the query's
            // digits alone.
            string outerAliasPart = relationKey.GetHashCode().ToString().Replace("-", string.Empty) + "_" + relationAliasPart;
            string outerAlias = string.Format("tftw_{0}", outerAliasPart);
            string validationAlias = string.Format("tftw_{0}", relationAliasPart);
            // This is the related or validation table the search runs on, under the longer alias.
            ObjectTable outerObjectTable = new ObjectTable
            {
                TableKey = outerAlias,
                Table = Meta.Readonly.Get<R1ReadOnly.ITableMetaData>(relationKey.TableRefFromRelationshipKey(), m_session),
                Fields = new SaasDictionary<string, ObjectField>
                {
                    DictionaryName = "Parent object fields",
                    KeyNotFoundExceptionMessage = "Requested field was not present in dictionary."
                },
                Relations = new List<ObjectTable.RelationItem>()
            };
            validationInner.AddTableItem(outerObjectTable);
            // Tagged relationships join the main table through their tag; synthesized ones listed
            // in validationRels join on the main table's FKField equal to the related table's
            // PKField.
            ObjectTable validationObjectTable = !validationRels.Contains(relationKey)
                ? validationInner.AddRelatedTable(
                    validationAlias,
                    objectTable.Table.TableRef,
                    outerObjectTable,
                    relationMeta.Tag,
                    MetaDataDefinition.QueryJoinKind.Inner)
                : validationInner.AddJoin(
                    validationAlias,
                    objectTable.Table.TableRef,
                    outerObjectTable,
                    MetaDataDefinition.QueryJoinKind.Inner,
                    r => r.of[validationAlias, relationMeta.ForeignKey.FKField] == r.of[outerObjectTable.TableKey, relationMeta.ForeignKey.PKField]);
            // Each branch chooses its language from its own table's index, not the main table's.
            string localLanguagePack = SetLanguagePackToDefaultFullTextLanguageIfFullTextIndexNotLocalized(languagePack, outerObjectTable, checkFullIndexForLocalizedColumns);

            validationInner._query.AddFreeOrFullTextWhere(
                outerObjectTable.Table.TableName,
                outerObjectTable.TableKey,
                outerObjectTable.Table.PrimaryKeyFieldRef,
                queryString,
                notWords,
                localLanguagePack,
                useFreeText && includeRank,
                noiseWords,
                searchFields,
                useFreeTextMode: useFreeText
                );

            // PK field shouldnt have status.
            validationInner._query.AddField(string.Format("[{0}].[{1}]", validationObjectTable.TableKey, validationObjectTable.Table.PrimaryKeyFieldRef), "Key_" + validationObjectTable.Table.PrimaryKeyFieldRef);
            // Wheres on the main table are copied in under the main alias; wheres touching other
            // tables stay only on the outer query.
            AddOuterWheres(mainWheres, tableKey, validationInner, validationAlias);

            // Build inner query

            var builder = new SQLBuilder();
            var expression = validationInner.BuildQuery();
            // The related table's primary key column is removed from the built select, leaving the
            // main table's Key_ column as the join key.
            expression.RemoveField(outerAlias + "." + outerObjectTable.Table.PrimaryKeyFieldRef);
            builder.SetParameterPrefix("_" + outerAliasPart + "_");
            expression.BuildSQL(builder);
            // Add UNION verb if this isnt the first SQL statement


            if (sqlText.Count > 0)
            {
                // Branches after the first are preceded by UNION.
                sqlText.AddText("UNION");
            }

            // The whole branch goes in as one token.
            sqlText.AddText(builder.ToString());
            if (builder.Parameters.Any())
            {
                queryParams.AddRange(builder.Parameters);
            }

            // The count is taken after the key column was removed.
            return expression.Fields.Count();
        }

        /// <summary>
        /// Copies each where whose column tokens all belong to sourceTableKey into the target
        /// query, rewriting each column token to targetAlias plus the text after its first dot, so
        /// Incident.Status becomes tftw_123.Status; a where with no column token qualifies too.
        /// Wheres touching another table are returned instead. The source is not changed; callers
        /// decide whether to clear it.
        /// </summary>
        private static List<SQLText> AddOuterWheres(IEnumerable<SQLText> sourceWheres, string sourceTableKey, ObjectQuery taregetObjectQuery, string targetAlias)
        {
            var conflictedWheres = new List<SQLText>();
            foreach (var where in sourceWheres)
            {
                if (where.All(t => !t.IsTableColumnRef || string.Equals(t.Text.TableRefFromRelationshipKey(), sourceTableKey, StringComparison.OrdinalIgnoreCase)))
                {
                    taregetObjectQuery._query.AddWhere(new SQLText(where.Select(t =>
                    {
                        if(t.IsTableColumnRef)
                        {
                            var tokenUpdated = new SQLToken();
                            // Split('.')[1] keeps the text between the first and second dot.
                            tokenUpdated.Text = targetAlias + "." + t.Text.Split('.')[1];
                            return tokenUpdated;
                        }
                        return t;
                    }).ToList()));
                }
                else
                {
                    conflictedWheres.Add(where);
                }
            }
            return conflictedWheres;
        }

        /// <summary>
        /// Reads the server's default full-text language and maps it to a language pack. If the
        /// requested pack or that default is zh-CN or zh-TW, the default is returned; otherwise
        /// localLanguagePack passes through. Each call opens a connection.
        /// </summary>
        private string SetLocalLangaugeIfLanguageOrDefaultFullTextLanguageIsChinese(string languagePack, string localLanguagePack)
        {
            string defaultFullTextLanguage = string.Empty;
            using (Connection connection = new Connection(m_session))
            {
                object fullTextLanguage = SystemSettingsController.Get(connection, "MSSQLServer", "DefaultFullTextLanguage");
                if (fullTextLanguage != null)
                {
                    // The setting holds a locale id, turned into a culture name and then into a
                    // language pack.
                    defaultFullTextLanguage = CultureInfo.GetCultureInfo((int)fullTextLanguage).Name.GetLanguagePackByCulture(m_session);
                }
            }
            // The FullText corpus is the same for all Chinese cultures of the same language; only zh-CN and zh-TW are affected.
            if (languagePack == "zh-CN" || languagePack == "zh-TW" || defaultFullTextLanguage == "zh-CN" || defaultFullTextLanguage == "zh-TW")
            {
                localLanguagePack = defaultFullTextLanguage;
            }

            return localLanguagePack;
        }

        /// <summary>
        /// Returns the server's default full-text language when checking is on, the table has a
        /// full-text index and none of its fields is localizable directly or through its validation
        /// chain; in every other case, or when the setting is absent, the given pack is returned.
        /// </summary>
        private string SetLanguagePackToDefaultFullTextLanguageIfFullTextIndexNotLocalized(string languagePack, ObjectTable ot, bool checkFullIndexForLocalizedColumns)
        {
            if (checkFullIndexForLocalizedColumns &&
                ot.Table.FullTextSearchIndex != null &&
                !ot.Table.FullTextSearchIndex.Fields.Any(field => IsFieldLocalizable(field.Key, ot.Table, m_session)))
            {
                // the full text index isnt localizable because it doesnt have any 
                // localizable fields in it so we will fallback to the platform's 
                // default language
                using (Connection connection = new Connection(m_session))
                {
                    object fullTextLanguage = SystemSettingsController.Get(connection, "MSSQLServer", "DefaultFullTextLanguage");
                    if (fullTextLanguage != null)
                    {
                        languagePack = CultureInfo.GetCultureInfo((int)fullTextLanguage).Name.GetLanguagePackByCulture(m_session);
                    }
                }
            }
            return languagePack;
        }

        /// <summary>
        /// True when the field itself is localizable, or when it is validated and some link of its
        /// validation chain has a localizable display column; the chain starts from fieldRef plus
        /// _Valid, so Status starts from Status_Valid. Unknown fields give false.
        /// </summary>
        private static bool IsFieldLocalizable(string fieldRef, R1ReadOnly.ITableMetaData tableMeta, ISessionContext sessionContext)
        {
            R1ReadOnly.IFieldMetaData fieldDef;
            if (!tableMeta.Fields.TryGetValue(fieldRef, out fieldDef))
            {
                return false;
            }

            if (fieldDef.IsLocalizable)
            {
                return true;
            }

            R1ReadOnly.IValidatedFieldMetaData validatedFieldDef;
            if (tableMeta.ValidatedFields != null &&
                tableMeta.ValidatedFields.TryGetValue(fieldRef, out validatedFieldDef))
            {
                var valDef = Meta.Readonly.Get<R1ReadOnly.IValidationListDefinition>(validatedFieldDef.ValidatorRef, sessionContext);
                // The chain ends where GetValidationTableChain stops; an empty chain gives false.
                var validationTree = GetValidationTableChain(valDef, fieldRef + "_Valid", sessionContext);
                return validationTree.Any(item => item.ValidationTable.Fields[item.ValidationDisplayFieldRef].IsLocalizable);
            }

            return false;
        }

        internal void AddFakeFullTextRank()
        {
            _query.AddFakeFullTextRank();
        }

        /// <summary>
        /// Used only for union members. It first checks whether the outer query's first table has a
        /// field other than the primary key of some local table that requires a primary key, lacks
        /// it and has no fields at all. If so, m_tables is rebuilt to follow the outer query's
        /// table order, and the missing keys are added to every such table except the first in the
        /// new order. Returns whether this happened; the caller then skips its own primary-key
        /// step.
        /// </summary>
        private bool ReArrangeTableFieldsWithParentQuery(Query outerQuery)
        {
            var firstPassTablesRequired = false;
            foreach (var of in outerQuery.ObjectTableMap.FirstTable.Fields)
            {
                foreach (var ot in m_tables.Values.Where(t => t.RequirePrimaryKey && !t.Fields.ContainsKey(t.Table.PrimaryKeyFieldRef)))
                {
                    if (ot.Fields.Count == 0 && of.Key != ot.Table.PrimaryKeyFieldRef)
                    {
                        firstPassTablesRequired = true;
                        break;
                    }
                }
                if (firstPassTablesRequired)
                {
                    break;
                }
            }

            if (firstPassTablesRequired)
            {
                // addedTables tracks which local tables were placed while following the outer
                // order.
                var sortedTables = new Dictionary<string, ObjectTable>();
                var addedTables = new Dictionary<string, bool>();
                foreach (var t in m_tables.Values)
                {
                    addedTables.Add(t.TableKey, false);
                }
                foreach (var t in outerQuery.ObjectTableMap.Tables)
                {
                    // To avoid TFS #324956 and #485248, if temp tables exist, we need to add tables suffixed with alias before the temp tables.
                    var subTables = m_tables.Values.Where(t1 => t1.TableKey.Contains(t.TableKey)).ToList();
                    // Local tables whose key contains the outer table's key are taken in order;
                    // when there are two, the first is added followed by the one whose key
                    // contains an underscore.
                    if (subTables.Count > 1 && subTables.Count == 2)
                    {
                        sortedTables.Add(subTables[0].TableKey, subTables[0]);
                        addedTables[subTables[0].TableKey] = true;

                        var subTablesSuffix = subTables.Find(t2 => t2.TableKey.Contains("_"));
                        sortedTables.Add(subTablesSuffix.TableKey, subTablesSuffix);
                        addedTables[subTablesSuffix.TableKey] = true;
                    }
                    else
                    {
                        sortedTables.Add(subTables[0].TableKey, subTables[0]);
                        addedTables[subTables[0].TableKey] = true;
                    }

                }
                // Tables that matched no outer table follow the matched ones in their existing
                // order.
                foreach (var tableKey in addedTables.Where(k => !k.Value).ToList())
                {
                    sortedTables.Add(tableKey.Key, m_tables[tableKey.Key]);
                }

                var firstTable = true;
                foreach (var ot in sortedTables.Values.Where(t => t.RequirePrimaryKey && !t.Fields.ContainsKey(t.Table.PrimaryKeyFieldRef)))
                {
                    if (firstTable)
                    {
                        firstTable = false;
                    }
                    else
                    {
                        ot.Fields.Add(ot.Table.PrimaryKeyFieldRef, new ObjectField
                        {
                            Field = ot.Table.Fields[ot.Table.PrimaryKeyFieldRef],
                            Index = -1,
                            ObjectTable = ot
                        });
                    }
                }
                // Later loops enumerate this new dictionary, so its insertion order becomes the
                // order tables and fields are emitted.
                m_tables = sortedTables;
            }

            return firstPassTablesRequired;
        }

        /// <summary>
        /// Writes this map into Query q in a fixed order: expression fields; extra fields for
        /// calculated expressions and primary keys; tables and joins with their stored fields;
        /// deferred data-segregation keys; then column substitutions, system wheres and union
        /// members. Column positions follow that order and are stored in ObjectField.Index and
        /// ExpressionField.Index so records read columns by position. outerQuery is set only when
        /// building a union member.
        /// </summary>
        private void AddFieldsTablesRelationships(Query q, Query outerQuery = null)
        {
            // Column positions start at 0 with the expression fields.
            int fieldIndex = 0;
            foreach (ExpressionField ef in m_expressionFields)
            {
                var expression = ExpressionConversion.ExpressionToSQLNode(ef.Expression);
                var text = ObjectExpressionToSQLText(expression, false, false, 0, true);
                text.AddText(" AS " + ef.FieldAlias);
                q.AddField(new QuerySyntax.Field { ResultName = ef.FieldAlias, SQL = text });
                ef.Index = fieldIndex++;
            }

            // Extra columns are added only when the query is neither grouped nor distinct.
            if (!m_hasGroupBy && !_query.Distinct)
            {
                // If calculated field expression references a field in a table that has no field selected from the query, and that table doesn't have
                // primary key field, which could be useful in a TVF to ensure correctness, it's necessary here to still have the table in the query:
                AddFieldsReferencedInCalculatedExpressions();
                // get the configuration value for enabling the sorting of the 
                // the roll up queries in the ObjectQuery object and don't cache for long since 
                // it is not a common configuration so we can simply perpetuate a slow code path
                // for all our clients until we remove this option
                var globalConstant = GlobalConstants.GetCachedGlobalConstantWithExpiry(RollupChainSequence, m_session, q.Connection, DateTime.UtcNow.AddMinutes(15), false);
                // The constant is cached for 15 minutes; an absent constant means false, and a
                // value other than true or false in any letter case makes bool.Parse throw.
                var enableRollupChainSequence = globalConstant != null ? bool.Parse(globalConstant.Value) : false;
                bool rearranged = false;
                // outerQuery is non-null only when this map is a union member built from its outer
                // query.
                if (enableRollupChainSequence && outerQuery != null)
                {
                    // try to fix the sorting for outer queries if the roll up query object has no fields
                    rearranged = ReArrangeTableFieldsWithParentQuery(outerQuery);
                }

                if (!rearranged)
                {
                    // Tables that require a primary key get it as a column when it is not already
                    // selected; its Index is assigned below like any other field.
                    foreach (var ot in m_tables.Values.Where(t => t.RequirePrimaryKey && !t.Fields.ContainsKey(t.Table.PrimaryKeyFieldRef)))
                    {
                        ot.Fields.Add(ot.Table.PrimaryKeyFieldRef, new ObjectField
                        {
                            Field = ot.Table.Fields[ot.Table.PrimaryKeyFieldRef],
                            Index = -1,
                            ObjectTable = ot
                        });
                    }
                }
            }

            // A distinct query with ordering still needs the calculated-expression fields.
            if (_query.IsDistinctOrderByQuery)
            {
                AddFieldsReferencedInCalculatedExpressions();
            }

            var pkFields = new List<ObjectField>();
            foreach (ObjectTable ot in m_tables.Values)
            {
                // The alias is left out when the key equals the table name.
                string tableAlias = ot.TableKey == ot.Table.TableName ? null : ot.TableKey;

                // Link data tables are skipped here because AddLinkTableJoin joins them from the
                // link row. The table with no parent becomes the FROM table; a table without
                // JoinRelationshipName joins on its own conditions; any other goes through the
                // link table.
                if (!ot.IsLinkDataTable)
                {
                    if (ot.ParentTableKey == null)
                    {
                        //Hack to handle case when we enter the query via link table
                        q.AddTable(
                            new QuerySyntax.Table
                            {
                                TableName = ot.Table.TableName,
                                TableAlias = tableAlias,
                                PrimaryKeyFieldRef = ot.Table.PrimaryKeyFieldRef
                            });
                    }
                    else if (ot.JoinRelationshipName == null) // Foreign Key join.
                    {
                        q.AddJoin(ot.ParentTableKey, new QuerySyntax.Table { TableName = ot.Table.TableName, TableAlias = tableAlias }, ot.JoinKind, ot.JoinCondition);
                    }
                    else // Link table join.
                    {
                        // The parent is looked up in m_tables, so a link-table join needs its
                        // parent present there.
                        AddLinkTableJoin(q, m_tables[ot.ParentTableKey], ot, ot.LinkTableName, ot.IsAsymmetric);
                    }
                }

                // Only stored fields become columns. Data-segregation join-table keys are held
                // back and appended after all others, so the positions of the other fields do not
                // depend on them.
                foreach (ObjectField of in ot.Fields.Values.Where(f => f.Field.Stored))
                {
                    // get query name if we didn't ask for an alias
                    if (of.IsDataSegregationJoinTablePrimaryKeyField)
                    {
                        pkFields.Add(of);
                    }
                    else
                    {
                        if (of.FieldAlias != null)
                        {
                            q.AddField(of.GetQueryName(), of.FieldAlias);
                        }
                        else
                        {
                            q.AddField(of.GetQueryName());
                        }
                        of.Index = fieldIndex++;
                    }
                }
            }
            // pk fields for join tables need to be added at the end so they don't mess with existing indices
            // when records are constructed. bug #181385
            foreach (var of in pkFields)
            {
                if (of.FieldAlias != null)
                {
                    q.AddField(of.GetQueryName(), of.FieldAlias);
                }
                else
                {
                    q.AddField(of.GetQueryName());
                }
                of.Index = fieldIndex++;
            }

            // Runs after all columns exist, since substitutions refer to columns by query name.
            SubstituteValidationFields(q);

            // System wheres are emitted here unless they are suppressed type-selector wheres;
            // AddFreeOrFullTextWhere may already have moved and cleared them.
            foreach (SQLText sqlText in m_systemWheres)
            {
                if(SuppressTypeSelectorWheres && SQLBuilder.IsTypeSelectorWhere(sqlText, FirstTable.Table.TypeSelectorFieldRef))
                {
                    continue;
                }
                q.AddWhere(sqlText);
            }

            // Needs to be down here so that unions don't output wheres the second time through AddFieldsTablesRelationships
            foreach (ObjectQuery obj in this._unionWith)
            {
                // Each member gets its deferred clauses and is built into its own Query with q as
                // outer query, then attached to this query's Query and, when q is a separate build
                // target, to q as well.
                this.AddDeferredGroupBysAndOrderBys(obj);
                obj.AddFieldsTablesRelationships(obj._query, q);
                _query.AddUnionWith(obj._query);
                // Don't make the union self referential.
                if (!object.ReferenceEquals(_query, q))
                {
                    q.AddUnionWith(obj._query);
                }
            }
        }

        /// <summary>
        /// Replaces stored columns in q with the columns a reader should see. With localization
        /// active it adds other-language columns for fields marked in _localizedFields, substitutes
        /// translated columns when the pack is not the default, and joins validation chains to
        /// substitute localized display columns. With useValidatedFieldDisplayName it substitutes
        /// validation display columns for non-localized fields. Group-by and order-by entries on a
        /// substituted column follow.
        /// </summary>
        private void SubstituteValidationFields(Query q)
        {
            // Shared by both passes, so every validation alias in the query gets a distinct
            // number.
            int validationListTableCounter = 0;

            if (_isLocalized || _localizedFields.Count > 0)
            {
                Dictionary<string, string> supportedLanguagePacks = null;
                // Supported packs are loaded only when some field is marked for multi-language
                // output, through a short-lived connection.
                if (_localizedFields.Count > 0)
                {
                    using (var connection = new Connection(m_session))
                    {
                        supportedLanguagePacks = LocalizationUtils.GetSupportedLanguagePacksForQuery(m_session, connection);
                    }
                }

                // For each localizable field in the query, if it is present in the localized 
                // fields list, include all other language packs into the query, and if query's language pack is not the default one, 
                // substitute column names with localized ones.
                foreach (ObjectTable ot in m_tables.Values)
                {

                    foreach (ObjectField of in ot.Fields.Values)
                    {
                        string fieldName = of.GetQueryName();

                        if (of.Field.IsLocalizable) // For each localizable field in the table
                        {
                            // Marked fields get one extra column per supported pack other than the
                            // query's own and the session default.
                            if (supportedLanguagePacks != null && _localizedFields.ContainsKey(ot.TableKey) && _localizedFields[ot.TableKey].Contains(of.Field.FieldName))
                            {
                                // ... if it was marked for language substitution, add all other supported language packs into the query,
                                foreach (string languagePack in supportedLanguagePacks.Values
                                    .Where(c => c != this.LanguagePack && c != m_session.DefaultLanguagePack()))
                                {
                                    q.AddLocalizedField(languagePack, fieldName);
                                }
                            }

                            // If the query's language pack differs from the default one, localize all localizable fields in query, whether substitution is required or not:

                            if (!string.Equals(LanguagePack, m_session.DefaultLanguagePack(), StringComparison.OrdinalIgnoreCase))
                            {
                                // ... use translated column name
                                string translatedField = ObjectTableMap.GetLocalizedFieldNameByFieldAndCulture(fieldName, LanguagePack);
                                // The translated column replaces the stored one in the select
                                // while keeping its query name.
                                q.AddSubstitutionField(translatedField, fieldName, of.IsDbStringType, true);

                                //Add translated field as a group by because if we are querying over Localized column, we need to cast that column to "nvarchar(max)" (TFS: 725194). This means we translated 
                                //text column "Text" to "Text.value" which makes this column a calculated field and hence needs to be added to the group by list.
                                if (m_hasGroupBy && q.IsColumnInGroupByList(fieldName))
                                {
                                    q.AddGroupBy(r => r.tf[translatedField]);
                                }
                            }
                        }

                        // If the query contains localized validation information,
                        // update the query providers with that information by substituting field references to their localized versions,
                        // and by replacing table reference with localized ones, where possible.
                        if (of.ValidationListMeta != null && of.ValidatedFieldMeta != null)
                        {
                            string parentValidationAliasTableKey = null;
                            string validationDisplayField = null;

                            // The chain is built from the field's validation list and validated id
                            // column; an empty chain leaves the field alone.
                            ObjectQuery.ValidatedFieldInfo[] validationFieldsChain = ObjectQuery.GetValidationTableChain(of.ValidationListMeta, of.ValidatedFieldMeta.ValidatedIdFieldRef, m_session);

                            if (validationFieldsChain.Length > 0)
                            {
                                var parentTableKey = ot.TableKey;

                                foreach (var validationFieldRefItem in validationFieldsChain)
                                {
                                    string tableJoinColumn = parentTableKey + "." + validationFieldRefItem.ValidatedIdFieldRef;
                                    string validationJoinColumn;
                                    // A join from the current table to this validation table whose
                                    // conditions already match is reused; otherwise an outer join
                                    // is added, so rows without a match are kept. Multi-link
                                    // chains with a localizable display column use the alias
                                    // TableName_GroupN; other cases use ValidationTableAliasN.
                                    var validationTable = GetJoinedValidationTable(validationFieldRefItem.ValidationTable.TableRef, tableJoinColumn);

                                    if (validationTable != null)
                                    {
                                        parentValidationAliasTableKey = validationTable.TableKey;
                                    }
                                    else
                                    {
                                        var valTable = validationFieldRefItem.ValidationTable;
                                        string validationTableAlias = (validationFieldsChain.Length > 1 && valTable.Fields[validationFieldRefItem.ValidationDisplayFieldRef].IsLocalizable
                                            ? string.Format("{0}_Group{1}", valTable.TableName, validationListTableCounter)
                                            : BaseValidationTableAlias + validationListTableCounter);
                                        validationJoinColumn = string.Format("{0}.{1}", validationTableAlias, valTable.PrimaryKeyFieldRef);

                                        // lookup does not exists in meta data need to add as new outer join.
                                        // multi lookup validation reside multiple tables.
                                        parentValidationAliasTableKey = validationTableAlias;
                                        q.AddJoin(
                                            parentTableKey,
                                            new QuerySyntax.Table { TableName = valTable.TableName, TableAlias = validationTableAlias },
                                            MetaDataDefinition.QueryJoinKind.Outer,
                                            r => r.tf[tableJoinColumn] == r.tf[validationJoinColumn]
                                            );
                                        validationListTableCounter++;
                                    }

                                    // From the second link on, the field is marked
                                    // EnclosedValidationListTranslation.
                                    if (validationDisplayField != null)
                                    {
                                        of.EnclosedValidationListTranslation = true;
                                    }

                                    // The next link joins from the alias just used.
                                    parentTableKey = parentValidationAliasTableKey;
                                    validationDisplayField = validationFieldRefItem.ValidationDisplayFieldRef;
                                }

                                // Only a localizable display at the end of the chain is
                                // substituted; otherwise the joins stay but the column does not
                                // change.
                                var lastValidation = validationFieldsChain.Last();
                                if (lastValidation.ValidationTable.Fields[validationDisplayField].IsLocalizable)
                                {
                                    // Localized column: last alias, display field and pack with -
                                    // replaced by _, so ValidationTableAlias0, Name and pt-BR give
                                    // ValidationTableAlias0.Name_pt_BR.
                                    string localizedColumn = parentValidationAliasTableKey + "." + validationDisplayField + "_" + LanguagePack.Replace("-", "_");

                                    q.AddSubstitutionField(localizedColumn, fieldName, of.IsDbStringType);

                                    // Need to add the localized field as part of group-by query since we use the local field as part of the sql generation.
                                    if (m_hasGroupBy && q.IsColumnInGroupByList(fieldName))
                                    {
                                        q.AddGroupBy(r => r.tf[localizedColumn]);
                                    }

                                    // Update the order by information to use the localized column rather than the field data reference.
                                    if (q.IsColumnInOrderByList(fieldName))
                                    {
                                        q.OrderByTranslation(fieldName, localizedColumn);
                                    }
                                }
                            }
                        }
                    }
                }
            }


            // Substitute validated fields - NOTE: For now this will not include the localized validation information translation so map the translated 
            // field into the query result to generate the record since the validation table is not a part of the original query.  This may be able to be 
            // enhanced at a later date, but would likely be non-trivial to implement.
            if (useValidatedFieldDisplayName)
            {
                    // Localizable fields are left out here when the query is localized, as the
                    // first pass handled them; only validated fields whose display and store
                    // columns differ and that have a validated id column qualify.
                    foreach (ObjectTable ot in m_tables.Values)
                    {
                        foreach (ObjectField of in ot.Fields.Values)
                        {
                            if (!of.Field.IsLocalizable || !_isLocalized)
                            {
                                if (of.ValidationListMeta != null && of.ValidatedFieldMeta != null &&
                                    of.ValidationListMeta.DisplayValue.FieldRef != of.ValidationListMeta.StoreValue.FieldRef &&
                                    !String.IsNullOrEmpty(of.ValidatedFieldMeta.ValidatedIdFieldRef))
                                {
                                    string tableJoinColumn = ot.TableKey + "." + of.ValidatedFieldMeta.ValidatedIdFieldRef;
                                    var validationTable = GetJoinedValidationTable(of.ValidationListMeta.TableRef, tableJoinColumn);
                                    string validationColumn;
                                    
                                    // lookup exists in meta data just request display value from relationship.
                                    // This also means lookup is not multilookup so it will reside in single table.
                                    if (validationTable != null)
                                    {
                                        // An existing join supplies the alias, so no new join is
                                        // added.
                                        validationColumn = validationTable.TableKey + "." + of.ValidationListMeta.DisplayValue.FieldRef;
                                    }
                                    else
                                    {
                                        // lookup does not exists in meta data need to add as new outer join.
                                        // multi lookup validation reside multiple tables.
                                        R1ReadOnly.ITableMetaData validationRelTable = Meta.Readonly.Get<R1ReadOnly.ITableMetaData>(of.ValidationListMeta.TableRef, m_session);

                                        // New aliases take the next counter value and join on the
                                        // validation table's RecId column.
                                        string validationTableAlias = BaseValidationTableAlias + validationListTableCounter;
                                        validationListTableCounter++;
                                        string validationJoinColumn = validationTableAlias + ".RecId";
                                        q.AddJoin(
                                            ot.TableKey,
                                            new QuerySyntax.Table { TableName = validationRelTable.TableName, TableAlias = validationTableAlias },
                                            MetaDataDefinition.QueryJoinKind.Outer,
                                            r => r.tf[tableJoinColumn] == r.tf[validationJoinColumn]
                                            );
                                        validationColumn = validationTableAlias + "." + of.ValidationListMeta.DisplayValue.FieldRef;
                                    }
                                    string fieldName = of.GetQueryName();
                                    // The field's query name is mapped to the display column;
                                    // group-by and order-by entries follow below.
                                    q.AddSubstitutionField(validationColumn, fieldName, of.IsDbStringType);

                                    // Need to add the Validation field as part of group-by query since we use the validation field as part of the sql generation.
                                    if (m_hasGroupBy && q.IsColumnInGroupByList(fieldName))
                                    {
                                        q.AddGroupBy(r => r.tf[validationColumn]);
                                    }

                                    // Update the order by information to use the validated column rather than the field data reference.
                                    if (q.IsColumnInOrderByList(fieldName))
                                    {
                                        q.OrderByTranslation(fieldName, validationColumn);
                                    }
                                }
                            }
                        }
                    }
            }
        }

        /// <summary>
        /// Validated column joins may already be present. In some implementations they are in reverse of the order needed generating SQL errors.
        /// check existing validated column query joins that have the same combined join conditions by comparing the SQLToken of each query join with the new join conditions. 
        /// If found, return the joined table key to be used to update the lookup display field column name.
        /// if we are not able to find a match we will return a NULL
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="tableJoinColumn"></param>
        /// <returns>The join condition; otherwise NULL</returns>
        private ObjectTable GetJoinedValidationTable(string tableRef, string tableJoinColumn)
        {
            // Candidates are tables in Tables with the same TableRef and join conditions; the
            // expected id condition is tableJoinColumn = key.RecId. A group member must have
            // exactly two conditions, the id condition and the type selector equal to its subtype;
            // any other table exactly one, the id condition. The first match is returned.
            foreach (var partialMatch in this.Tables.Where(t => t.Table.TableRef == tableRef && t.JoinCondition != null))
            {
                var refId = new List<SQLToken>(new SQLToken[] { new SQLToken { Text = tableJoinColumn }, new SQLToken { Text = "=" }, new SQLToken { Text = (partialMatch.TableKey + ".RecId") } });
                if (partialMatch.Table.IsGroupMember())
                {
                    var refType = new List<SQLToken>(new SQLToken[] { new SQLToken { Text = partialMatch.TableKey + "." + partialMatch.Table.TypeSelectorFieldRef }, new SQLToken { Text = "=" }, new SQLToken { Parameter = partialMatch.Table.SubtypeName } });
                    // ValidationJoinConditionExists compares only token Text, so the Parameter on
                    // the expected subtype token takes no part in the comparison.
                    if (partialMatch.JoinCondition.Count != 2 || !ValidationJoinConditionExists(partialMatch.JoinCondition, refId) || !ValidationJoinConditionExists(partialMatch.JoinCondition, refType))
                        continue;
                    return partialMatch;
                }
                else if (partialMatch.JoinCondition.Count == 1 && ValidationJoinConditionExists(partialMatch.JoinCondition, refId))
                {
                    return partialMatch;
                }
            }
            return null;
        }

        /// <summary>
        /// True when one condition has as many tokens as the expected list and equal Text at every
        /// position; order matters, so a = b does not match b = a.
        /// </summary>
        private static bool ValidationJoinConditionExists(List<SQLText> joinConditions, List<SQLToken> validationJoinCondition)
        {
            foreach (var currentCondition in joinConditions)
            {
                bool isMatched = true;
                if (currentCondition.Count == validationJoinCondition.Count)
                {
                    for (int i = 0; i < currentCondition.Count && isMatched; i++)
                    {
                        if (currentCondition[i].Text != validationJoinCondition[i].Text)
                        {
                            isMatched = false;
                        }
                    }
                    if (isMatched)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Joins the child through a link table: the link table, under a generated alias, joins the
        /// parent with the child's own conditions, the parent-side condition and, for the default
        /// link table, a relationship-name test; the child is inner-joined on the child-side
        /// condition; a link data table, if any, is outer-joined on the link row's DataID. An empty
        /// link table name selects the default link table.
        /// </summary>
        private void AddLinkTableJoin(Query q, ObjectTable parentTable, ObjectTable table, string linkTableName, bool isAsymmetric)
        {
            // pk1 is the parent's key and pk2 the child's, both as query names.
            var pk1 = GetFieldInObjectTableInternal(parentTable, parentTable.Table.PrimaryKeyFieldRef, null).GetQueryName();
            var pk2 = GetFieldInObjectTableInternal(table, table.Table.PrimaryKeyFieldRef, null).GetQueryName();

            SQLText linkTableRefCondition = new SQLText();
            linkTableRefCondition.AddText(string.IsNullOrEmpty(linkTableName) ? "FusionLink" : linkTableName);
            linkTableRefCondition.AddText(" as ");
            Guid linkTableAliasId = linkTableRefCondition.AddUnique();

            SQLText parentTableRefCondition = new SQLText();
            SQLText childTableRefCondition = new SQLText();

            // Symmetric self-relationship: a link row may store the pair either way round, so the
            // parent side accepts SourceID and TargetID in both orders and the child side accepts
            // either column holding the child key.
            if (parentTable.Table.TableName == (table.Table.TableName) && !isAsymmetric)
            {
                parentTableRefCondition.AddText("((");
                parentTableRefCondition.AddUniqueReference(linkTableAliasId);
                parentTableRefCondition.AddText(".SourceID = ");
                parentTableRefCondition.AddText(pk1);
                parentTableRefCondition.AddText("AND");
                parentTableRefCondition.AddUniqueReference(linkTableAliasId);
                parentTableRefCondition.AddText(".TargetID = ");
                parentTableRefCondition.AddText(pk2);
                parentTableRefCondition.AddText(") OR (");
                parentTableRefCondition.AddUniqueReference(linkTableAliasId);
                parentTableRefCondition.AddText(".SourceID = ");
                parentTableRefCondition.AddText(pk2);
                parentTableRefCondition.AddText("AND");
                parentTableRefCondition.AddUniqueReference(linkTableAliasId);
                parentTableRefCondition.AddText(".TargetID = ");
                parentTableRefCondition.AddText(pk1);
                parentTableRefCondition.AddText("))");

                childTableRefCondition.AddUniqueReference(linkTableAliasId);
                childTableRefCondition.AddText(".SourceID = ");
                childTableRefCondition.AddText(pk2);
                childTableRefCondition.AddText("OR");
                childTableRefCondition.AddUniqueReference(linkTableAliasId);
                childTableRefCondition.AddText(".TargetID = ");
                childTableRefCondition.AddText(pk2);
            }
            else
            {
                string parentLinkFkFiled, childLinkFkField;
                // With a custom link field mapping or SensableToRequested direction, the link's
                // parent column equals the parent key and its child column the child key;
                // RequestedToSensable puts the parent key in TargetID and the child key in
                // SourceID. Any other direction throws.
                var customLinkTableRelationshipFound = IsCustomLinkTableRelationship(parentTable, table, out parentLinkFkFiled, out childLinkFkField);
                if (table.JoinDirection == MetaDataDefinition.Revisions.R1.RelationshipDirection.SensableToRequested || customLinkTableRelationshipFound)
                {
                    parentTableRefCondition.AddUniqueReference(linkTableAliasId);
                    parentTableRefCondition.AddText(string.Format(".{0} = {1}", parentLinkFkFiled, pk1));

                    childTableRefCondition.AddUniqueReference(linkTableAliasId);
                    childTableRefCondition.AddText(string.Format(".{0} = {1}", childLinkFkField, pk2));
                }
                else if (table.JoinDirection == MetaDataDefinition.Revisions.R1.RelationshipDirection.RequestedToSensable)
                {
                    parentTableRefCondition.AddUniqueReference(linkTableAliasId);
                    parentTableRefCondition.AddText(".TargetID = ");
                    parentTableRefCondition.AddText(pk1);

                    childTableRefCondition.AddUniqueReference(linkTableAliasId);
                    childTableRefCondition.AddText(".SourceID = ");
                    childTableRefCondition.AddText(pk2);
                }
                else
                {
                    throw new Exception(S._S("AddRelationshipWhere: bad rel.Direction"));
                }
            }

            // The child's own join conditions go on the link join, followed by the parent-side
            // condition.
            List<SQLText> childJoinConditions = new List<SQLText>(table.JoinCondition);
            childJoinConditions.Add(parentTableRefCondition);

            // The relationship-name filter applies only to the default link table and only when
            // the name is not the empty string; its value goes in as a parameter.
            if (table.JoinRelationshipName != "" && string.IsNullOrEmpty(linkTableName))
            {
                SQLText linkName = new SQLText();
                linkName.AddUniqueReference(linkTableAliasId);
                linkName.AddText(".RelationshipName = ");
                linkName.AddParameter(table.JoinRelationshipName);

                childJoinConditions.Add(linkName);
            }

            // AddJoin returns the index of the link join, so the child and link data joins hang
            // off it rather than off the parent.
            int childTableJoinIndex = q.AddJoin(parentTable.TableKey, new QuerySyntax.Table(string.IsNullOrEmpty(linkTableName) ? "FusionLink" : linkTableName, null, null, null, linkTableRefCondition), table.JoinKind, childJoinConditions);

            //add inner or left join with child table
            q.AddJoin(
                childTableJoinIndex,
                new QuerySyntax.Table { TableName = table.Table.TableName, TableAlias = table.TableKey },
                MetaDataDefinition.QueryJoinKind.Inner,
                new List<SQLText> { childTableRefCondition }
                );

            // The link data table hangs off the link join, not off the child.
            if (table.LinkDataTableKey != null)
            {
                var linkDataTable = m_tables[table.LinkDataTableKey];
                var linkDataTablePK = GetFieldInObjectTableInternal(linkDataTable, linkDataTable.Table.PrimaryKeyFieldRef, null).GetQueryName();

                SQLText linkDataTablePKCond = new SQLText();
                linkDataTablePKCond.AddUniqueReference(linkTableAliasId);
                linkDataTablePKCond.AddText(".DataID = ");
                linkDataTablePKCond.AddText(linkDataTablePK);

                q.AddJoin(
                    childTableJoinIndex,
                    new QuerySyntax.Table { TableName = linkDataTable.Table.TableName, TableAlias = linkDataTable.TableKey },
                    MetaDataDefinition.QueryJoinKind.Outer,
                    new List<SQLText> { linkDataTablePKCond }
                    );
            }
        }

        /// <summary>
        /// Prefers the parent's link field mapping and falls back to the related table's when the
        /// parent's is null or empty.
        /// </summary>
        private static bool IsCustomLinkTableRelationship(ObjectTable parentTable, ObjectTable relatedTable, out string parentLinkFkFiled, out string relatedLinkFkField)
        {
            IReadOnlyDictionary<string, string> linkTableRelationshipMapping = parentTable.LinkTableFieldMapping;

            if (linkTableRelationshipMapping == null || linkTableRelationshipMapping.Count == 0)
            {
                linkTableRelationshipMapping = relatedTable.LinkTableFieldMapping;
            }

            return MetadataUtils.IsCustomLinkRelationship(parentTable.Table, relatedTable.Table, linkTableRelationshipMapping, out parentLinkFkFiled, out relatedLinkFkField);
        }


        /// <summary>
        /// Connection, Top, Lock, Distinct and DistinctBy pass straight through to the wrapped
        /// Query.
        /// </summary>
        public override IConnection Connection
        {
            get
            {
                return _query.Connection;
            }
            set
            {
                _query.Connection = value;
            }
        }

        /// <summary>
        /// Setting Top does not clear Pagination; only setting Pagination clears Top.
        /// </summary>
        public int? Top
        {
            get
            {
                return _query.Top;
            }
            set
            {
                _query.Top = value;
            }
        }

        public QuerySyntax.LockType Lock
        {
            get
            {
                return _query.Lock;
            }
            set
            {
                _query.Lock = value;
            }
        }


        public bool Distinct
        {
            get
            {
                return _query.Distinct;
            }
            set
            {
                _query.Distinct = value;
            }
        }


        public string DistinctBy
        {
            get
            {
                return _query.DistinctBy;
            }
            set
            {
                _query.DistinctBy = value;
            }
        }

        /// <summary>
        /// These two flags are copied from the inner query in AddFreeOrFullTextWhere.
        /// </summary>
        public bool NoiseWordsRemoved
        {
            get
            {
                return _query.NoiseWordsRemoved;
            }
        }

        public bool ResultsAreRanked
        {
            get
            {
                return _query.ResultsAreRanked;
            }
        }

        /// <summary>
        /// Converts deferred clauses, builds into the wrapped Query itself rather than a new Query,
        /// then enumerates it.
        /// </summary>
        public IEnumerator<Record> GetEnumerator()
        {
            AddDeferredGroupBysAndOrderBys();
            AddFieldsTablesRelationships(_query);
            return _query.GetEnumerator();
        }

        /// <summary>
        /// Non-generic version with the same steps.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            AddDeferredGroupBysAndOrderBys();
            AddFieldsTablesRelationships(_query);
            return _query.GetEnumerator();
        }
        /// <summary>
        /// Reads only the first record and disposes the enumerator; an empty result throws
        /// InvalidOperationException.
        /// </summary>
        public T First<T>(Func<Record, T> fn)
        {
            using (IEnumerator<Record> e = GetEnumerator())
            {
                if (!e.MoveNext())
                {
                    throw new InvalidOperationException(S._S("Empty result set."));
                }
                return fn(e.Current);
            }
        }

        /// <summary>
        /// As First, but returns default(T) for an empty result.
        /// </summary>
        public T FirstOrDefault<T>(Func<Record, T> fn)
        {
            using (IEnumerator<Record> e = GetEnumerator())
            {
                if (!e.MoveNext())
                {
                    return default(T);
                }
                return fn(e.Current);
            }
        }

        /// <summary>
        /// Builds into a new Query constructed from _query and this map instead of into _query;
        /// AddFreeOrFullTextWhere and the SQL text methods use this path.
        /// </summary>
        private Query BuildQuery()
        {
            AddDeferredGroupBysAndOrderBys();
            Query query = new Query(_query, this);
            AddFieldsTablesRelationships(query);
            return query;
        }

        /// <summary>
        /// Paging variants build into a PagingQuery made from the wrapped Query and the page
        /// settings.
        /// </summary>
        public PagingQuery BuildPagingQuery(PaginationStruct pagination)
        {
            AddDeferredGroupBysAndOrderBys();
            PagingQuery query = new PagingQuery(_query, pagination);
            AddFieldsTablesRelationships(query);
            return query;
        }

        public PagingQuery BuildPagingQuery(int startRow, int pageSize)
        {
            AddDeferredGroupBysAndOrderBys();
            PagingQuery query = new PagingQuery(_query, startRow, pageSize);
            AddFieldsTablesRelationships(query);
            return query;
        }

        public DashboardQuery BuildDashboardQuery()
        {
            AddDeferredGroupBysAndOrderBys();
            DashboardQuery query = new DashboardQuery(_query);
            AddFieldsTablesRelationships(query);
            return query;
        }

        /// <summary>
        /// Resolves the id and parent id columns of the self relationship on the first table, adds
        /// both as fields so they get column positions, then builds into the wrapped Query and
        /// returns a TreeQuery whose level column is named by levelColumnName.
        /// </summary>
        public TreeQuery BuildTreeQuery(string selfRelationshipTag, string levelColumnName = "Level")
        {
            AddDeferredGroupBysAndOrderBys();
            string idColumnName, parentIdColumnName;
            TreeQuery.GetTreeIdFieldsFromRelTag(FirstTable.Table, selfRelationshipTag, m_session, out idColumnName, out parentIdColumnName);
            ObjectField idField = AddField(FirstTable.TableKey, idColumnName);
            ObjectField parentIdField = AddField(FirstTable.TableKey, parentIdColumnName);
            AddFieldsTablesRelationships(_query);
            return new TreeQuery(_query, idField, parentIdField, "_records", levelColumnName);
        }

        /// <summary>
        /// Both SQL text methods render a freshly built Query as SQL text.
        /// </summary>
        public string ToSQLPlusParamValues()
        {
            return BuildQuery().ToSQLPlusParamValues();
        }

        public string ToSQLPlusParams(out IDictionary<string, object> parameters)
        {
            return BuildQuery().ToSQLPlusParams(out parameters);
        }

        /// <summary>
        /// LINQ entry point: creates a query on the named object with session defaults and wraps it
        /// in a LINQ query driven by ObjectQueryProvider.
        /// </summary>
        public static DataLayer.QueryProvider.LinqQuery Objects(string objectName, ISessionContext sessionContext)
        {
            ObjectQuery objectQuery = new ObjectQuery(sessionContext);
            objectQuery.AddTable(objectName);
            return new DataLayer.QueryProvider.LinqQuery(new DataLayer.QueryProvider.ObjectQueryProvider(), objectQuery);
        }

        /// <summary>
        /// Builds a fresh Query to list its fields.
        /// </summary>
        public List<QuerySyntax.Field> GetQueryFields()
        {
            return BuildQuery().GetQueryFields();
        }

        /// <summary>
        /// Builds a fresh Query to produce a sample record from the reader.
        /// </summary>
        public Record GetRecordSample(System.Data.IDataReader reader)
        {
            return BuildQuery().GetRecordSample(reader);
        }

        /// <summary>
        /// Major version numbers as reported by ServerVersion, used to pick an unsupported-culture
        /// list.
        /// </summary>
        private const int SQLSERVER2008 = 10;
        private const int SQLSERVER2012 = 11;
        /// <summary>
        /// Language packs treated as unsupported for full-text search on that version;
        /// AddFreeOrFullTextWhere falls back to the session default for them.
        /// </summary>
        private static readonly string[] fulltextNonSupportedCulturesSQLServer2008 = new string[] {
                    "et",
                    "fi", // Finish
                    "hu", // Hungarian
                    "cs", // Czech
                    "da", // Danish
                    "el", // Greek    
                    "pl", // Polish
                    "tr"  // Turkish
                };

        private static readonly string[] fulltextNonSupportedCulturesSQLServer2012 = new string[] {
                    "et",   // Estonian
                    "fi",   // Finish
                    "hu"    // Hungarian
                };

        /// <summary>
        /// Stop words are cached per application and language pack and loaded from the database
        /// only when the cache returns null; an empty set is cached like any other.
        /// </summary>
        public static HashSet<string> RetrieveFullTextStopWordsFromServer(ISessionContext sessionContext, string languagePack)
        {
            //for each language pack, we will store the stop words in a new key in the cache
            var stopWordsCacheKey = new HEAT.Cache.HeatCacheKey(HEAT.Cache.HeatCacheItemType.FullTextStopWords, sessionContext.ApplicationID(), "FullTextStopWords") { LanguagePack = languagePack }.ToString();
            HashSet<string> stopWords = HEAT.Cache.HeatCacheController.Cache.GetValue<HashSet<string>>(stopWordsCacheKey);

            if (stopWords == null)
            {
                stopWords = new RetrieveFullTextStopWordsFromServerBuilder(sessionContext, languagePack).RetrieveFullTextStopWordsFromServerFromDB(languagePack);
                // Inserted with a default cache configuration.
                HEAT.Cache.HeatCacheController.Cache.Insert(stopWordsCacheKey, stopWords, new DefaultCacheConfiguration());
            }

            return stopWords;
        }

        /// <summary>
        /// Chooses the list by the server's major version: 11 gives the 2012 list, 10 the 2008
        /// list, any other version an empty list. A connection opened here is closed in finally; a
        /// caller's connection is left open.
        /// </summary>
        public static IEnumerable<string> GetFullTextUnsupportedCultures(IConnection outerConnection, ISessionContext sessionContext)
        {
            IConnection connection = outerConnection ?? new Connection(sessionContext);
            try
            {
                // Only the part before the first dot is parsed, so 11.0.2100 gives 11; a
                // non-numeric part throws FormatException.
                int dbVersion = int.Parse(connection.ServerVersion().Split('.')[0]);
                switch (dbVersion)
                {
                    case SQLSERVER2008:
                        return fulltextNonSupportedCulturesSQLServer2008;
                    case SQLSERVER2012:
                        return fulltextNonSupportedCulturesSQLServer2012;
                    default:
                        return new List<string>();
                }
            }
            finally
            {
                if (outerConnection == null)
                    connection.Close();
            }
        }

        /// <summary>
        /// Follows a validated field through validation lists whose display column is itself
        /// validated, collecting one ValidatedFieldInfo per link. It stops after the current link
        /// when the list is translated, the table has no validated fields, the display column is
        /// not validated, the next display column is not localizable, or the next id column equals
        /// the current one. If a list lookup returns null, the result is an empty array.
        /// </summary>
        public static ValidatedFieldInfo[] GetValidationTableChain(R1ReadOnly.IValidationListDefinition validationListDefinition, string validFkFieldRef, ISessionContext sessionContext)
        {
            R1ReadOnly.IValidationListDefinition validationList = validationListDefinition;
            string fieldRef = validFkFieldRef;

            List<ValidatedFieldInfo> fieldChain = new List<ValidatedFieldInfo>();

            // Example: Status_Valid validated by list L1 on table T1 with display Name, and
            // T1.Name validated by L2 on T2 with localizable display Label and id column
            // Name_Valid, give links (Status_Valid, Name, T1) and (Name_Valid, Label, T2).
            while (validationList != null && !string.IsNullOrEmpty(fieldRef))
            {
                var validationTable = Meta.Readonly.Get<R1ReadOnly.ITableMetaData>(validationList.TableRef, sessionContext);
                var info = new ValidatedFieldInfo
                {
                    ValidatedIdFieldRef = fieldRef,
                    ValidationDisplayFieldRef = validationList.DisplayValue.FieldRef,
                    ValidationTable = validationTable
                };
                fieldChain.Add(info);

                R1ReadOnly.IValidatedFieldMetaData nextValidatedField;
                if (validationList.Translated ||
                    validationTable.ValidatedFields == null ||
                    !validationTable.ValidatedFields.TryGetValue(info.ValidationDisplayFieldRef, out nextValidatedField))
                {
                    break;
                }

                validationList = Meta.Readonly.Get<R1ReadOnly.IValidationListDefinition>(nextValidatedField.ValidatorRef, sessionContext);
                if (validationList != null)
                {
                    var nextValidationTable = Meta.Readonly.Get<R1ReadOnly.ITableMetaData>(validationList.TableRef, sessionContext);
                    // An id column equal to the current one would revisit the same column, so the
                    // chain ends there.
                    if (!nextValidationTable.Fields[validationList.DisplayValue.FieldRef].IsLocalizable ||
                        fieldRef == nextValidatedField.ValidatedIdFieldRef)
                    {
                        break;
                    }
                    fieldRef = nextValidatedField.ValidatedIdFieldRef;
                }
            }

            return validationList == null
                ? new ValidatedFieldInfo[0]
                : fieldChain.ToArray();
        }
    }
}
