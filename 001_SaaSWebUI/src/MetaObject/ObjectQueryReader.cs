/*
 * Turns an ObjectQueryDefinition into an ObjectQuery inside the constructor, collecting each
 * failure as a message in Errors rather than letting it escape. The FROM clause runs first: the
 * master table and then each link fill _relPathMap and m_resultFieldMap, and later steps resolve
 * dotted field names against them. Select fields that carry an As alias go into FieldAliasMap,
 * which group-by, order-by and the where builder read, so select must run before those steps.
 * Where rules become SearchCondition trees, with nested groups handled recursively up to a depth
 * limit. GetQuery hands the query out only when no error was recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SaaS.Shared;
using DataLayer;
using DataLayer.SimpleParser;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DataLayer.Security;

namespace SaaS.WebUI.MetaObject
{
    public class ObjectQueryReader
    {
        /// <summary>
        /// Nesting limit for where-rule groups: the top group is depth 1, so 150 nested levels pass
        /// and the 151st throws.
        /// </summary>
        private const int MaximumCallDepth = 150;
        /// <summary>
        /// Messages from every construction step that threw; a non-empty list makes GetQuery return
        /// null.
        /// </summary>
        public List<string> Errors;
        /// <summary>
        /// Maps each select As alias to its query field; Add throws on a repeated alias, and the
        /// select step records that as an error.
        /// </summary>
        public Dictionary<string, QueryField> FieldAliasMap;
        /// <summary>
        /// Groups result columns by where they come from: function fields by alias, and object
        /// fields per table alias, with the master table under the empty alias.
        /// </summary>
        public class ResultFieldMap
        {
            /// <summary>
            /// Only functions given an As alias are recorded here.
            /// </summary>
            public Dictionary<string, QueryField> FunctionFields = new Dictionary<string, QueryField>();

            /// <summary>
            /// Keyed by table alias: "" for the master table, and the link's As value or table name
            /// for each link.
            /// </summary>
            public Dictionary<string, TableFieldMap> ObjectTables = new Dictionary<string, TableFieldMap>();

            /// <summary>
            /// One source table: its alias, its query table key, and its selected fields keyed by
            /// output name.
            /// </summary>
            public class TableFieldMap
            {
                public string Name;
                public string TableKey;

                public Dictionary<string, ObjectField> Fields = new Dictionary<string, ObjectField>(); 
            }

            public void AddFunctionField(string alias, QueryField qf)
            {
                // A later field with the same alias replaces the earlier one.
                FunctionFields[alias] = qf;
            }

            /// <summary>
            /// Returns the existing entry when the alias is already known; the existing TableKey is
            /// kept, not overwritten.
            /// </summary>
            public TableFieldMap AddObjectTable(string tableAlias, string tableKey)
            {
                TableFieldMap ot;
                if (!ObjectTables.TryGetValue(tableAlias, out ot))
                {
                    ot = new TableFieldMap {Name = tableAlias, TableKey = tableKey};
                    ObjectTables.Add(ot.Name, ot);
                }

                return ot;
            }

            public void AddObjectFieldByTableAlias(string table, string field, ObjectField qf)
            {
                // Creates the table entry on demand from the field's own table key, so a field can
                // be recorded before its table is.
                AddObjectTable(table, qf.ObjectTable.TableKey).Fields[field] = qf;
            }

            public void AddObjectFieldByTableKey(string tableKey, string field, ObjectField qf)
            {
                // Used by Select All; if no table has this key, the field is left out of the
                // result map without an error.
                var table = ObjectTables.Values.FirstOrDefault(tf => tf.TableKey == tableKey);
                if (table != null)
                    table.Fields[field] = qf;
            }
        }

        public ResultFieldMap m_resultFieldMap = new ObjectQueryReader.ResultFieldMap();

        public ObjectQuery GetQuery()
        {
            if (Errors.Count > 0)
                return null;
            return _query;
        }

        private ObjectTable _masterTable = null;
        private Dictionary<string, string> _relPathMap;
        private ObjectQuery _query;
        private ISessionContext _context;

        public ObjectQueryReader(ISessionContext context, ObjectQueryDefinition def,
            IDictionary<string, object> parameterValues)
        {
            if (def == null)
                throw new ArgumentNullException("def");
            
            _context = context;

            this.Errors = new List<string>();

            _masterTable = null;
            // Maps a link path to the relation string "[tableRef.tag]"; the master table's name
            // maps to "".
            _relPathMap = new SaasDictionary<string, string>() { DictionaryName = "Relation path map", KeyNotFoundExceptionMessage = S._S("Requested relation path was not present in dictionary.") };
            FieldAliasMap = new SaasDictionary<string, QueryField>() { DictionaryName = "Field alias", KeyNotFoundExceptionMessage = S._S("Requested field alias was not present in dictionary.") };

            _query = new ObjectQuery(_context);
            _query.PasswordFieldBehavior = def.PasswordFieldBehavior;

            // Top is applied only when positive, so 0 or a negative value leaves the query
            // default.
            if (def.Top > 0)
                _query.Top = def.Top;
            _query.Distinct = def.Distinct;

            // FROM must run first because field, group-by, order-by and where resolution all need
            // _masterTable and _relPathMap.
            if (def.From != null)
            {
                // Each clause goes through TryAdd, so one bad link or field is recorded and the
                // rest still run.
                TryAdd(def.From, new AddFun(AddMasterTable));

                if (def.From.Links != null)
                    def.From.Links.ForEach(
                        (l) => TryAdd((ObjectQueryDefinition.FromLinkClass) l, new AddFun(AddLink)));
            }

            if (def.Select != null)
            {
                if (def.Select.All)
                {
                    // Flattens every table added so far (master plus links) into (table key, field
                    // name) pairs before any field is added.
                    var fields = _query.Tables.SelectMany(t => t.Table.Fields, (t, f) => new {t.TableKey, f.Value.FieldName}).ToList();
                    fields.ForEach(p =>
                    {
                        // Read rights are checked per field, with the table key plus "#" as the
                        // secured object; fields without the right are left out.
                        if (Authorization.HasFieldRight(context, p.TableKey + "#", p.FieldName, SecurityRight.Read))
                        {
                            ObjectField of = _query.AddField(p.TableKey, p.FieldName, null);
                            m_resultFieldMap.AddObjectFieldByTableKey(p.TableKey, p.FieldName, of);
                        }
                    });
                }
                else if (def.Select.Fields != null)
                    def.Select.Fields.ForEach(f => TryAdd(f, new AddFun(AddField)));

            }

            

            // Runs after select so alias references can find entries in FieldAliasMap.
            if (def.GroupBy != null)
            {
                def.GroupBy.ForEach(f => TryAdd(f, new AddFun(AddGroupBy)));
            }

            if (def.OrderBy != null)
            {
                def.OrderBy.ForEach(f => TryAdd(f, new AddFun(AddOrderBy)));
            }

            if (def.Where != null)
            {
                // searchInfo:
                List<SearchCondition> searchInfo = new List<SearchCondition>();
                List<SearchCondition> fullTextInfo = new List<SearchCondition>();
                foreach (ObjectQueryDefinition.RuleClass rule in def.Where)
                {
                    try
                    {
                        // A rule with no child rules is a leaf; otherwise it is a group, entered
                        // at depth 0.
                        SearchCondition si = rule.Rules == null || rule.Rules.Count <= 0 ? AddRule(rule, parameterValues) : AddRuleGroup(rule, parameterValues, 0);

                        // A null result means an optional parameter was missing or a group ended
                        // up empty; that rule is dropped.
                        if (si != null)
                        {
                            // Conditions of any other type are discarded.
                            if (si.ConditionType == SearchConditionType.Search)
                                searchInfo.Add(si);
                            else if(si.ConditionType == SearchConditionType.FullTextSearch)
                                fullTextInfo.Add(si);
                        }
                    }
                    catch (Exception e)
                    {
                        Errors.Add(e.Message);
                    }

                }

                try
                {
                    foreach (var fti in fullTextInfo)
                    {
                        // Each full-text condition becomes its own full-text where against the
                        // FROM object, using its value as the search text.
                        _query.AddFullTextWhere(def.From.Object, fti.FieldValue, null, null, true, "*");
                    }

                    // All ordinary conditions are combined into a single where expression.
                    if (searchInfo.Count > 0)
                        _query.AddWhere(
                            SearchConditionParser.BuildSearchInfoWhere(searchInfo, _masterTable, _relPathMap, FieldAliasMap, _context));
                }
                catch (Exception e)
                {
                    Errors.Add(e.Message);
                }

            }

        }

        private delegate void AddFun(object e);

        /// <summary>
        /// Runs one add step and turns any exception into a message in Errors.
        /// </summary>
        private void TryAdd(object e, AddFun f)
        {
            try
            {
                f(e);
            }
            catch(Exception ex)
            {
                Errors.Add(ex.Message);               
            }
        }

        /// <summary>
        /// Registers the master table under the empty relation path and the empty result alias.
        /// </summary>
        private void AddMasterTable(object e)
        {
            var fromClause = (ObjectQueryDefinition.FromClass)e;

            _masterTable = _query.AddTable(SearchConditionParser.ParseTableName(fromClause.Object));
            _relPathMap.Add(_masterTable.Table.TableName, "");

            m_resultFieldMap.AddObjectTable("", _masterTable.TableKey);
            // add type selector field for group base objects
            if (_masterTable.Table.IsGroupBase())
            {
                // For group base tables the type selector field is selected through AddField, so
                // it lands in the result map under "".
                AddField(new ObjectQueryDefinition.FieldClass { Name = _masterTable.Table.TypeSelectorFieldRef });
            }
        }

        /// <summary>
        /// Finds the link target either by relationship designer name on the master table
        /// (case-insensitive), or from an explicit Object and Relation pair.
        /// </summary>
        private void AddLink(object e)
        {
            var link = (ObjectQueryDefinition.FromLinkClass)e;

            string tag;
            string tableRef;
            string path;
            if (!string.IsNullOrEmpty(link.RelationshipName))
            {
                // SingleOrDefault throws if two relationships share the name; if none matches, it
                // returns a default pair whose Key is null.
                var relPair = _masterTable.Table.Relationships.SingleOrDefault(
                    p => string.Equals(p.Value.DesignerName, link.RelationshipName, StringComparison.OrdinalIgnoreCase));
                // Group members fall back to their parent table's relationships.
                if (relPair.Key == null && _masterTable.Table.IsGroupMember())
                {
                    relPair = _masterTable.Table.GetParentTable(_context).Relationships.SingleOrDefault(
                        p => string.Equals(p.Value.DesignerName, link.RelationshipName, StringComparison.OrdinalIgnoreCase));
                }

                if (relPair.Key == null)
                    throw new ArgumentException(string.Format("Cannot find business object {0} relationship by name: {1}.", _masterTable.Table.TableRef, link.RelationshipName));

                tableRef = TableExtension.TableRefFromRelationshipKey(relPair.Key);
                tag = relPair.Value.Tag;
            }
            else if (!string.IsNullOrEmpty(link.Object))
            {
                tag = link.Relation ?? string.Empty;
                tableRef = link.Object;
            }
            else
            {
                throw new ArgumentException("Either Object/Tag, either RelationshipName should be specified when linking objects");
            }

            tableRef = SearchConditionParser.ParseTableName(tableRef);

            // Prefix match, ignoring case: "left outer" gives Left, "right" gives Right, null or
            // anything else gives Inner.
            string s = link.JoinKind != null ? link.JoinKind.ToLower() : "inner";
            QueryJoinKind joinKind = (s.StartsWith("left")
                ? QueryJoinKind.Left
                : (s.StartsWith("right") ? QueryJoinKind.Right : QueryJoinKind.Inner));

            // determine table alias (AS name):
            ObjectTable t = _query.AddRelatedTable(
              null,
              tableRef,
              _masterTable,
              tag,
              joinKind,
              null);

            // link name map:
            path = link.As ?? t.Table.TableName;

            _relPathMap.Add(path, string.Format("[{0}.{1}]", tableRef, tag));
            m_resultFieldMap.AddObjectTable(path, t.TableKey);

            if (t.Table.IsGroupBase())
            {
                // The path prefix makes the selector field resolve against this link, not against
                // the master table.
                AddField(new ObjectQueryDefinition.FieldClass { Name = path + '.' + t.Table.TypeSelectorFieldRef });
            }
        }

        private void AddField(object e)
        {
            var fld = (ObjectQueryDefinition.FieldClass)e;
            QueryField qf;

            // Function fields bypass name parsing and get a table entry only through their alias.
            if (!string.IsNullOrEmpty(fld.Function))
            {
                qf = AddFunction(fld.Function);
                if (!string.IsNullOrEmpty(fld.As))
                    m_resultFieldMap.AddFunctionField(fld.As, qf);
            }
            else
            {
                string tableAlias;
                // Splits a possibly dotted name into the field reference and the table alias used
                // for the result map.
                string fieldName = SearchConditionParser.ParseFieldName(fld.Name, _relPathMap, out tableAlias);
                ObjectField of = _query.AddField(_masterTable.TableKey, fieldName, null);
                qf = of;
                // The output name is As when given, else the raw name as written, e.g.
                // "Orders.Total".
                string fieldAlias = fld.Name;
                if (!string.IsNullOrEmpty(fld.As))
                    fieldAlias = fld.As;

                m_resultFieldMap.AddObjectFieldByTableAlias(tableAlias, fieldAlias, of);
            }

            if (!string.IsNullOrEmpty(fld.As))
                FieldAliasMap.Add(fld.As, qf);
        }

        private QueryField AddFunction(string function)
        {
            // Expected form is "Name:arguments", e.g. "COUNT:Id" gives the name "COUNT" with the
            // argument text "Id"; with no colon, the function takes no arguments.
            string[] parts = function.Split(':');

            var parameters = new List<string>();
            List<Expression> args = parts.Length > 1
                ? SearchConditionParser.ParseFunctionArguments(parts[1], _masterTable, parameters, _relPathMap)
                : new List<Expression>();

            var f = _query.AddExpressionField(SearchConditionParser.BuildFunctionCall(parts[0], args));
            return f;
        }

        private SearchCondition AddRuleGroup(Object f, IDictionary<string, object> parameterValues, int callDepth)
        {
            // Each nested call gets the incremented depth, so the limit counts nesting, not
            // sibling groups.
            callDepth = callDepth + 1;
            if (callDepth > MaximumCallDepth)
            {
                throw ExpressionUtility.CreateDepthExceededException();
            }

            ObjectQueryDefinition.RuleClass r = (ObjectQueryDefinition.RuleClass)f;
            // The join defaults to AND and is upper-cased; other words pass through unchanged.
            var joinOperator = r.Join == null ? "AND" : r.Join.ToUpper();

            SearchCondition si = new SearchCondition
            {
                JoinRule = joinOperator,
                SubQuery = new List<SearchCondition>()
            };

            foreach (ObjectQueryDefinition.RuleClass rule in r.Rules)
            {
                // A failing child is recorded, and its siblings are still added to the group.
                try
                {
                    SearchCondition s = rule.Rules == null || rule.Rules.Count <= 0 ? AddRule(rule, parameterValues) : AddRuleGroup(rule, parameterValues, callDepth);

                    if (s != null)
                        si.SubQuery.Add(s);
                }
                catch (Exception e)
                {
                    Errors.Add(e.Message);
                }

            }

            // A group with no surviving children returns null, so its parent drops it.
            return si.SubQuery.Count > 0 ? si : null;
        }

        private SearchCondition AddRule(Object f, IDictionary<string, object> parameterValues)
        {
            var r = (ObjectQueryDefinition.RuleClass)f;
            object vl;
            if (r.ParamValue != null)
            {
                // A missing parameter throws only when the rule is Required; otherwise the rule is
                // skipped.
                if (parameterValues == null || !parameterValues.TryGetValue(r.ParamValue, out vl))
                {
                    if (r.Required)
                        throw new Exception("Query: required parameter missing: " + r.ParamValue);
                    return null;
                }
            }
            else
            {
                vl = r.Value;
            }

            var joinOperator = r.Join == null ? "AND" : r.Join.ToUpper();

            // The literal "$NULL" stands for a null value.
            if (vl != null && vl.ToString() == "$NULL")
                vl = null;
            
            // String values recognised as value expressions are evaluated against the session
            // context before use.
            if (vl != null && vl is string && SearchConditionParser.IsValueExpression(vl.ToString()))
                vl = SearchConditionParser.ParseFieldValueFunction(vl.ToString(), _context);
            
            // FieldName wins over Field; the value is passed on as its string form.
            return new SearchCondition
            {
                Condition = r.Condition,
                ConditionType = r.ConditionType,
                FieldName = r.FieldName ?? r.Field,
                FieldDisplay = r.FieldDisplay,
                FieldAlias = r.As,
                JoinRule = joinOperator,
                FieldValue = vl == null ? null : vl.ToString()
            };
        }

        private void AddGroupBy(object f)
        {
            var g = (ObjectQueryDefinition.GroupByClass)f;
            if (!string.IsNullOrEmpty(g.As))
            {
                // The alias lookup sits inside the lambda, so it happens whenever the query
                // evaluates it, not during this call.
                _query.AddGroupBy(r => r.of[FieldAliasMap[g.As]]);
            }
            else
            {
                // A missing Name is parsed as "".
                string fieldRef = SearchConditionParser.ParseFieldName(g.Name ?? "", _relPathMap);
                _query.AddGroupBy(r => r.of[_masterTable, fieldRef]);
            }
        }

        private void AddOrderBy(object f)
        {
            var o = (ObjectQueryDefinition.OrderByClass)f;
            // Only "DESC" (in any case) sorts descending; empty, "ASC" or any other text sorts
            // ascending.
            var d = string.IsNullOrEmpty(o.Direction)
                ? MetaDataDefinition.OrderByDirection.Ascending
                : (string.Equals(o.Direction, "DESC", StringComparison.OrdinalIgnoreCase)
                    ? MetaDataDefinition.OrderByDirection.Descending
                    : MetaDataDefinition.OrderByDirection.Ascending);

            // Aliases are checked first, so an alias that matches a field name takes that field's
            // place.
            if (FieldAliasMap.ContainsKey(o.Name))
            {
                _query.AddOrderBy(r => r.of[FieldAliasMap[o.Name]], d, true);
            }
            else
            {
                string fieldRef = SearchConditionParser.ParseFieldName(o.Name, _relPathMap);
                _query.AddOrderBy(r => r.of[_masterTable, fieldRef], d, true);
            }
        }
    }
}
