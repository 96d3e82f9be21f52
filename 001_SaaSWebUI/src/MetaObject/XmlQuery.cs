/*
 * Turns an XML query definition into a DataLayer ObjectQuery. GetQuery builds it once, walking the
 * definition in a fixed order: Top and Distinct, From tables and their Links, Fields, GroupBy,
 * GroupByDateTime, OrderBy, Where and Having, then an optional SavedSearch parameter. The From
 * step sets m_masterTable and m_relPathMap, and the Fields step fills FieldAliasMap; later steps
 * resolve field names and aliases through them, so this order matters. Problems that are caught go
 * into Errors, and any entry there makes GetQuery return null.
 */
using SaaS.Shared.Collections;
using SaaS.Shared.Collections.Extensions;
using SaaS.WebUI.MetaObject;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using DataLayer;
using MetaDataDefinition;
using JsonReadWrite;
using HEAT.ObjectMatching.Models;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.MetaObject
{
    public partial class XmlQuery
    {
        private delegate void AddFun(XElement e);
        public List<string> Errors { get; private set; }

        /// <summary>
        /// Maps each Field's As alias to its QueryField; Dictionary.Add throws on a repeated alias.
        /// GroupBy, OrderBy and condition building read it.
        /// </summary>
        public Dictionary<string, DataLayer.QueryField> FieldAliasMap = new Dictionary<string, QueryField>();
        public bool HasAccess = true;

        private ObjectTable m_masterTable;
        /// <summary>
        /// Keys are table names or Link aliases; the master table maps to an empty path and each
        /// link to "[object.relation]", which ParseFieldName uses to resolve references to linked
        /// tables.
        /// </summary>
        private Dictionary<string, string> m_relPathMap = new Dictionary<string, string>();

        private DataLayer.ObjectQuery _query;
        private ISessionContext _sessionContext;
        private XElement _definition;
        /// <summary>
        /// ContainsKey is called on this on every build, so it has to be non-null by the time
        /// GetQuery runs.
        /// </summary>
        private IDictionary<string, object> _parameterValues;

        public XmlQuery(ISessionContext context, XElement def, IDictionary<string, object> parameterValues)
        {
            if (def == null)
                throw new ArgumentNullException("def");
            this._sessionContext = context;
            this._definition = def;
            this._parameterValues = parameterValues;
            this.Errors = new List<string>();
        }

        /// <summary>
        /// Builds only on the first call; later calls reuse the built query, and while Errors holds
        /// anything they keep returning null.
        /// </summary>
        public ObjectQuery GetQuery()
        {
            if (this._query == null)
                AddQueryBasedOnDefinition();

            if (this.Errors.Count != 0)
                return null;
            return this._query;
        }

        private void AddQueryBasedOnDefinition()
        {
            this._query = new DataLayer.ObjectQuery(this._sessionContext, false, PasswordFieldBehavior.ExcludePasswords, null);
            // Top="10" sets Top to 10; Top="ten" adds an error and building goes on, but GetQuery
            // then returns null.
            if (this._definition.Attribute("Top") != null)
            {
                int result;
                if (int.TryParse(this._definition.Attribute("Top").Value, out result))
                    this._query.Top = new int?(result);
                else
                    this.Errors.Add("Invalid Top value: " + this._definition.Attribute("Top").Value);
            }
            // bool.TryParse ignores letter case, so "True" and "false" both parse.
            if (this._definition.Attribute("Distinct") != null)
            {
                bool result;
                if (bool.TryParse(this._definition.Attribute("Distinct").Value, out result))
                    this._query.Distinct = result;
                else
                    this.Errors.Add("Invalid Distinct value: " + this._definition.Attribute("Distinct").Value);
            }
            // Descendants searches the whole tree, so a nested From is found too. Only direct Link
            // children are read, after AddMasterTable, because each link joins to the current
            // master table.
            this._definition.Descendants("From").ForEach<XElement>((Action<XElement>)(t =>
            {
                AddMasterTable(t);
                t.Elements("Link").ForEach<XElement>((Action<XElement>)(l => AddLink(l)));
            }));
            this._definition.Descendants("Fields").ForEach<XElement>((Action<XElement>)(fieldsEl =>
            {
                // All="true" (any case) adds every field of every table added so far, which is why
                // From is handled first.
                if (fieldsEl.Attribute("All") != null && string.Equals(fieldsEl.Attribute("All").Value, "true", StringComparison.OrdinalIgnoreCase))
                {
                    this._query.Tables.ForEach<ObjectTable>((Action<ObjectTable>)(t => t.Table.Fields.ForEach<KeyValuePair<string, IFieldMetaData>, ObjectField>((Func<KeyValuePair<string, IFieldMetaData>, ObjectField>)(f => this._query.AddField(t.TableKey, f.Value.FieldName, (string)null)))));
                }
                else
                {
                    // A Field is kept only when IgnoreField is absent or exactly "false"; "true",
                    // or "False" with a capital, skips it.
                    var parsingMethods = from f in fieldsEl.Elements("Field")
                                         where f.Attribute("IgnoreField") == null || f.Attribute("IgnoreField").Value == "false"
                                         select f;
                    parsingMethods.ForEach<XElement>((Action<XElement>)(f => AddField(f)));
                }
            }));
            // Runs after Fields so aliases are in FieldAliasMap; unlike OrderBy, an alias here is
            // not checked first.
            this._definition.Descendants("GroupBy").Elements("Field").ForEach(f => AddGroupBy(f));

            this._definition.Descendants("GroupByDateTime").ForEach(e => AddGroupByforDateTimeField(e));
            this._definition.Descendants("OrderBy").Elements("Field").ForEach(f => AddOrderBy(f));

            List<SearchCondition> searchConditions = new List<SearchCondition>();
            // Each Where or Having element gets its own fresh list, so each becomes a separate
            // AddWhere or AddHaving call.
            this._definition.Descendants().Where(e => e.Name == "Where" || e.Name == "Having").ForEach(e => { searchConditions = new List<SearchCondition>(); AddSearchConditions(e, searchConditions); });

            // Saved-search conditions are applied after the XML conditions.
            if (this._parameterValues.ContainsKey("SavedSearch"))
                this.AddSearchConditions();           
        }

        /// <summary>
        /// The parameter holds JSON for a SearchDefinition whose Query is itself JSON for a list of
        /// conditions. Exceptions here are not caught, unlike for the XML conditions, so they leave
        /// GetQuery.
        /// </summary>
        private void AddSearchConditions()
        {
            var searchDefinition = this._parameterValues["SavedSearch"] as string;
            var searchInfo = JsonReadWrite.JsonSerializer.Instance.Deserialize<SearchDefinition>(searchDefinition);
            // Drops conditions whose value starts with "$(prompt(" in any case; if none are left,
            // nothing is added.
            var validSearchConditions = JsonReadWrite.JsonObject.JsonToTypedList<SearchCondition>(searchInfo.Query).Where(c => !c.FieldValue.StartsWith("$(prompt(",StringComparison.InvariantCultureIgnoreCase)).ToList();
            if (validSearchConditions.Count == 0) { return; }
            var tr = TableExtension.TableRefFromRelationshipKey(searchInfo.ObjectId);
            var table = Meta.Readonly.Get<ITableMetaData>(tr, this._sessionContext, null);
            this._query.AddSearchConditionWhere(table.GetRootTableRef(), searchInfo.ObjectId, null, validSearchConditions, this.m_masterTable, this._sessionContext, null, null);
        }

        /// <summary>
        /// Unknown child elements are skipped. An exception aborts the rest of this element, and
        /// its message goes into Errors, so GetQuery returns null.
        /// </summary>
        private void AddSearchConditions(XElement e, List<SearchCondition> searchConditions)
        {
            try
            {
                e.Elements().ForEach(f =>
                {
                    switch (f.Name.LocalName.ToLower())
                    {
                        case "rule":
                            AddRule(f, searchConditions);
                            break;
                        case "rulegroup":
                            AddRuleGroup(f, searchConditions);
                            break;
                        // AddBetweenDateTimeField gets no list, so it puts nothing into
                        // searchConditions.
                        case "betweendatetime":
                            AddBetweenDateTimeField(f);
                            break;
                    }
                });
                if (searchConditions.Count > 0)
                {
                    _query.CheckForLocalizedConditionValues(searchConditions);
                    // All collected conditions become one expression, resolved against the master
                    // table, the relationship paths and the field aliases.
                    Expression<Func<Record, bool>> filterExFinal = SearchConditionParser.BuildSearchInfoWhere(searchConditions, this.m_masterTable, this.m_relPathMap, FieldAliasMap, _sessionContext);
                    if (e.Name == "Where")
                        _query.AddWhere(filterExFinal);
                    else if (e.Name == "Having")
                        _query.AddHaving(filterExFinal);
                }
            }
            catch (Exception ex)
            {
                Errors.Add(ex.Message);
            }


        }

        /// <summary>
        /// The Object attribute is required. A second From naming the same table makes the
        /// dictionary Add throw.
        /// </summary>
        private void AddMasterTable(XElement e)
        {
            this.m_masterTable = this._query.AddTable(SearchConditionParser.ParseTableName(e.Attribute("Object").Value));
            this.m_relPathMap.Add(this.m_masterTable.Table.TableName, "");
        }

        /// <summary>
        /// Relation defaults to an empty string. The link is an inner join from the master table
        /// and is keyed by its As alias, or by its table name if there is none; a repeated key
        /// makes Add throw.
        /// </summary>
        private void AddLink(XElement e)
        {
            XAttribute xattribute1 = e.Attribute("Relation");
            string relationship = xattribute1 == null ? "" : xattribute1.Value;
            string objectName = SearchConditionParser.ParseTableName(e.Attribute("Object").Value);
            ObjectTable objectTable = this._query.AddRelatedTable((string)null, objectName, this.m_masterTable, relationship, QueryJoinKind.Inner, (IExpressionMetaData)null);
            XAttribute xattribute2 = e.Attribute("As");
            string key = xattribute2 == null ? objectTable.Table.TableName : xattribute2.Value;
            this.m_relPathMap.Add(key, "[" + objectName + "." + relationship + "]");
        }

        /// <summary>
        /// When Function is present, Name is not read. A plain Name is parsed against m_relPathMap
        /// and added under the master table's key, so linked-table references resolve through their
        /// relationship path.
        /// </summary>
        private void AddField(XElement e)
        {
            DataLayer.QueryField queryField;
            XAttribute function = e.Attribute("Function");
            if (function != null)
            {
                queryField = AddFunction(function.Value);
            }
            else
            {
                string fieldRef = SearchConditionParser.ParseFieldName(e.Attribute("Name").Value, this.m_relPathMap);
                queryField = this._query.AddField(this.m_masterTable.TableKey, fieldRef, (string)null);
            }
            if (e.Attribute("As") != null)
                this.FieldAliasMap.Add(e.Attribute("As").Value, queryField);
        }

        /// <summary>
        /// Splits on ':' into a function name and an argument string; "Count:Id" gives name "Count"
        /// and arguments parsed from "Id". Text after a second colon is not read.
        /// </summary>
        private DataLayer.QueryField AddFunction(string function)
        {
            string[] strArray = function.Split(new char[]{ ':' });
            List<string> errors = new List<string>();
            List<Expression> expressionList = strArray.Length > 1 ? SearchConditionParser.ParseFunctionArguments(strArray[1], this.m_masterTable, errors, this.m_relPathMap) : new List<Expression>();
            return this._query.AddExpressionField(SearchConditionParser.BuildFunctionCall(strArray[0], (ICollection<Expression>)expressionList), (string)null, (string)null);
        }
        
        /// <summary>
        /// Join is upper-cased, and is empty when missing. A failing child records its message in
        /// Errors and the loop goes on with its siblings.
        /// </summary>
        private void AddRuleGroup(XElement f, ICollection<SearchCondition> result)
        {
            XAttribute xattribute = f.Attribute("Join");
            string upper = xattribute == null ? "" : xattribute.Value.ToUpper();
            SearchCondition searchCondition = new SearchCondition() {
                JoinRule = upper,
                SubQuery = new List<SearchCondition>()
            };
            foreach (XElement xelement in f.Elements())
            {
                try
                {
                    switch (xelement.Name.LocalName.ToLower())
                    {
                        case "rule":
                            this.AddRule(xelement, searchCondition.SubQuery);
                            continue;
                        case "rulegroup":
                            this.AddRuleGroup(xelement, searchCondition.SubQuery);
                            continue;
                        case "betweendatetime":
                            this.AddBetweenDateTimeField(xelement);
                            continue;
                        default:
                            continue;
                    }
                }
                catch (Exception ex)
                {
                    this.Errors.Add(ex.Message);
                }
            }
            // A group left empty, e.g. when every rule in it had an optional parameter with no
            // value, is not added.
            if (searchCondition.SubQuery.Count <= 0)
                return;
            result.Add(searchCondition);
        }

        /// <summary>
        /// The value comes from a ParamValue lookup if that attribute is present, else from the
        /// Value attribute, else from the element's text. A missing or null parameter throws only
        /// when Required is exactly "true"; otherwise the rule is skipped.
        /// </summary>
        private void AddRule(XElement f, ICollection<SearchCondition> searchConditions)
        {
            if (f == null)
                throw new ArgumentNullException("f");
            if (searchConditions == null)
                throw new ArgumentNullException("searchConditions");
            string input = (string)null;
            if (f.Attribute("ParamValue") != null)
            {
                object obj;
                if (this._parameterValues.TryGetValue(f.Attribute("ParamValue").Value, out obj) && obj != null)
                    input = obj.ToString();
                else
                {
                    if (f.Attribute("Required") != null && f.Attribute("Required").Value == "true")
                        throw new Exception("XmlQuery: required parameter missing: " + f.Attribute("ParamValue").Value);
                    return;
                }
            }
            else
                input = f.Attribute("Value") != null ? f.Attribute("Value").Value : f.Value;
            // "$NULL" stands for a null value, which the next step then treats as empty.
            if (input == "$NULL")
                input = (string)null;
            if (input != null && SearchConditionParser.IsValueExpression(input))
                input = SearchConditionParser.ParseFieldValueFunction(input, this._sessionContext);
            string str;
            // An empty or whitespace value turns the condition into "0" unless it is "!0"; e.g.
            // Condition "=" with Value "" is stored as "0". The Condition attribute is required.
            if ((input == null || string.IsNullOrWhiteSpace(input)) && f.Attribute("Condition").Value != "!0")
                str = "0";
            else
                str = f.Attribute("Condition").Value;
            searchConditions.Add(new SearchCondition()
            {
                Condition = str,
                FieldName = f.Attribute("Field") == null ? (string)null : f.Attribute("Field").Value,
                FieldAlias = f.Attribute("As") == null ? (string)null : f.Attribute("As").Value,
                JoinRule = f.Attribute("Join") == null ? "AND" : f.Attribute("Join").Value,
                FieldValue = input
            });
        }

        private void AddGroupBy(XElement f)
        {
            // An alias uses its QueryField from FieldAliasMap; otherwise Name is resolved against
            // the master table like a plain Field.
            string alias = f.Attribute("As") == null ? (string)null : f.Attribute("As").Value;
            if (alias != null)
            {
                this._query.AddGroupBy<DataValue>((Expression<Func<Record, DataValue>>)(r => r.of[this.FieldAliasMap[alias]]));
            }
            else
            {
                string fieldRef = SearchConditionParser.ParseFieldName(f.Attribute("Name").Value, this.m_relPathMap);
                this._query.AddGroupBy<DataValue>((Expression<Func<Record, DataValue>>)(r => r.of[this.m_masterTable, fieldRef]));
            }
        }

        private void AddOrderBy(XElement f)
        {
            // "DESC" in any case gives descending order; any other value, or no Direction at all,
            // gives ascending.
            OrderByDirection direction = f.Attribute("Direction") == null ? OrderByDirection.Ascending : (string.Equals(f.Attribute("Direction").Value, "DESC", StringComparison.OrdinalIgnoreCase) ? OrderByDirection.Descending : OrderByDirection.Ascending);
            string alias = f.Attribute("As") == null ? (string)null : f.Attribute("As").Value;
            if (alias != null)
            {
                // An alias that is unknown, or mapped to null, makes this OrderBy entry do
                // nothing.
                if (!this.FieldAliasMap.ContainsKey(alias) || this.FieldAliasMap[alias] == null)
                    return;
                this._query.AddOrderBy<DataValue>((Expression<Func<Record, DataValue>>)(r => r.of[this.FieldAliasMap[alias]]), direction, true);
            }
            else
            {
                string fieldRef = SearchConditionParser.ParseFieldName(f.Attribute("Name").Value, this.m_relPathMap);
                this._query.AddOrderBy<DataValue>((Expression<Func<Record, DataValue>>)(r => r.of[this.m_masterTable, fieldRef]), direction, true);
            }
        }
    }
}
