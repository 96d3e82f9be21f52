/*
 * Converts one search condition into an AdvancedSearchCondition, resolving its table, subtype
 * membership, expression value, date normalization and qualified field name, and then turns such
 * conditions into LINQ expressions over Record. Plain conditions become comparisons in
 * AdvancedSearchConditionToExpression, with an extra type constraint for subtype fields.
 * Related-object queries take another path: GetRelatedObjectJoins builds join descriptor strings
 * with RelToJoin, first from the master table to the related table and then from the related table
 * to other objects its conditions use. RelatedObjectQueryToExpression then passes those joins to a
 * WhereCount call and compares the count against the requested operator.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Expressions = DataLayer.Expressions;

namespace DataLayer
{
    public partial class SearchConditionParser
    {
		
        /// <summary>
        /// Get search condition out with parsed expression function.
        /// </summary>
        /// <param name="condition">Original search condition</param>
        static IEnumerable<AdvancedSearchCondition> GetAdvancedSearchCondition(
            string searchTableRef, string currentObjectTableRef, IFieldResolver currentObjectData, ISessionContext context, 
            string otherObjectTableRef, IFieldResolver otherObjectData, string outerObjectTableRef, IFieldResolver outerObjectData,
            IPromptResolver prompt, ISearchCondition condition,	Dictionary<string, string> relatedObjectRefs = null, bool doDetailedValidation = false,
            string compositeActionId = null, string parentActionExecutionInstanceId = null)
        {
            // The list ends up with either no entries or exactly one; a caller gets an empty list
            // for a plain condition with a blank field name.
            var resultConditions = new List<AdvancedSearchCondition>();

            // Closing brackets and related-object query headers carry no field, so only ordinary
            // conditions without a field name are dropped here.
            if (!condition.IsClosingBracket && !condition.IsRelatedObjectQuery && String.IsNullOrWhiteSpace(condition.FieldName))
                return resultConditions;

            var resultCondition = new AdvancedSearchCondition
            {
                JoinRule = condition.JoinRule,
                FieldType = condition.FieldType,

                Condition = condition.Condition,

                BracketLevel = condition.BracketLevel,
                IsClosingBracket = condition.IsClosingBracket,

                IsRelatedObjectQuery = condition.IsRelatedObjectQuery,
                RelatedObjectId = condition.RelatedObjectId,
                RelatedObjectDisplay = condition.RelatedObjectDisplay,
                RelatedObjectOp = condition.RelatedObjectOp,
                RelatedObjectCount = condition.RelatedObjectCount,
                MasterObjectId = condition.MasterObjectId,
                ObjectId = condition.ObjectId,

                IsGroupMemberField = false,
                FieldValueExp = null,
                ExpandDateCondition = false,

                OtherTableKey = null
            };

            // Brackets and related-object query headers only need the structural values copied
            // above, so they return before any table metadata is loaded.
            if (condition.IsClosingBracket || condition.IsRelatedObjectQuery)
            {
                resultConditions.Add(resultCondition);
                return resultConditions;
            }
            // A condition with no MasterObjectId is treated as belonging to the searched table.
            string thisMasterTableRef = (!string.IsNullOrEmpty(condition.MasterObjectId)) ? condition.MasterObjectId : searchTableRef;
            resultCondition.FieldStartValue = condition.FieldStartValue;
            resultCondition.FieldEndValue = condition.FieldEndValue;

            // ObjectId wins over the master table; TableRefFromRelationshipKey then reduces a
            // relationship key to the root table ref whose metadata is loaded next.
            resultCondition.TableRef = !String.IsNullOrEmpty(condition.ObjectId) ? condition.ObjectId : thisMasterTableRef;
            string theRootTableRef = TableExtension.TableRefFromRelationshipKey(resultCondition.TableRef);
            ITableMetaData tableMeta = Meta.Readonly.Get<ITableMetaData>(theRootTableRef, context, null);
            if (tableMeta == null)
                throw new Exception(S._S("The table {0} referenced by search condition does not exist.", TableExtension.TableRefFromRelationshipKey(resultCondition.TableRef)));

            // On a group base table, a field missing from the base field list belongs to one or
            // more subtypes; the type selector field and those subtype names are kept so
            // AdvancedSearchConditionToExpression can restrict matches to them.
            if (tableMeta.IsGroupBase() && !tableMeta.Fields.ContainsKey(condition.FieldName))
            {
                resultCondition.IsGroupMemberField = true;
                resultCondition.GroupTypeField = tableMeta.TypeSelectorFieldRef;
                resultCondition.GroupTypes = tableMeta.GetGroupMembersForField(condition.FieldName, context);
            }

            // isDateTimeField matches any type starting with "date", such as "date" or "datetime",
            // while isDateTime and isDate need the exact name.
            var isDateTimeField = condition.FieldType != null && condition.FieldType.StartsWith("date", StringComparison.OrdinalIgnoreCase);
            var isDateTime = condition.FieldType != null && condition.FieldType.Equals("datetime", StringComparison.OrdinalIgnoreCase);
            var isDate = condition.FieldType != null && condition.FieldType.Equals("date", StringComparison.OrdinalIgnoreCase);
            var isValueExpression = IsValueExpression(condition.FieldValue);
            string queryString = null;
            bool queryStringisTime = false;
            // A literal date value becomes a candidate for the day normalization further down. It
            // is marked as a time when its display text contains a space, or when a datetime's
            // display is the bare "{0}"; marked values keep their original value.
            if (isDateTimeField && !isValueExpression) // For non expression function
            {
                queryString = condition.FieldValue;
                queryStringisTime = condition.FieldValueDisplay != null && (condition.FieldValueDisplay.Contains(" ") || (condition.FieldValueDisplay.Equals("{0}") && isDateTime));
            }
            if (isValueExpression) // For expression function
            {
                string currentObjectTableKey;
                // For a related-object condition the expression is parsed against the master
                // table, and when no other table was given the searched table fills that role.
                if (condition.IsRelatedObjectCondition)
                {
                    currentObjectTableKey = thisMasterTableRef;
                    otherObjectTableRef = otherObjectTableRef ?? searchTableRef;
                }
                else
                {
                    currentObjectTableKey = currentObjectTableRef;
                }
                // Only the table names are kept for other and outer tables; they are stored on the
                // condition for later expression building.
                if (otherObjectTableRef != null)
                {
                    var otherMeta = Meta.Readonly.Get<ITableMetaData>(otherObjectTableRef, context, null);
                    resultCondition.OtherTableKey = otherMeta.TableName;
                }

                if (outerObjectTableRef != null)
                {
                    var otherMeta = Meta.Readonly.Get<ITableMetaData>(outerObjectTableRef, context, null);
                    resultCondition.OuterTableKey = otherMeta.TableName;
                }


                try
                {

                    var exp = ParseFieldValueExpression(condition.FieldValue, condition.FieldType, currentObjectTableKey, context, otherObjectTableRef, doDetailedValidation, outerObjectData, relatedObjectRefs, new Expressions.ExpressionPreparer());
                    // The parsed expression takes one of three paths. A top-level date-only
                    // function (currentdate, today, tomorrow, yesterday) is evaluated to text and
                    // sent to the date normalization. An expression with no field references, or
                    // any expression when an outer object is supplied for a non-related condition,
                    // is evaluated now to a constant. Anything else is kept unevaluated in
                    // FieldValueExp.
                    if (exp.Tree.Kind == ExpressionMetaData.NodeKind.Method && DateOnlyFunctions.Contains((exp.Tree as IFunctionNode).FunctionName.ToLower()))
                    {
                        queryString = EvaluateExpressionFunction(exp, condition.FieldType, currentObjectTableRef, currentObjectData, context, otherObjectData,
                            outerObjectData,
                            prompt, true).ToString();
                    }
                    else if (!exp.FieldRefs.Any() || (outerObjectData != null && !condition.IsRelatedObjectCondition))
                    {
                        resultCondition.FieldValue = EvaluateExpressionFunction(exp,
                            condition.FieldType, currentObjectTableRef, currentObjectData, context, otherObjectData, outerObjectData,
                            prompt, false, compositeActionId, parentActionExecutionInstanceId);
                        // A constant that evaluates to a DateTime for a "date" field also goes
                        // through the day normalization below.
                        if (resultCondition.FieldValue is DateTime && isDate)
                        {
                            queryString = resultCondition.FieldValue.ToString();
                        }
                    }
                    else
                    {
                        resultCondition.FieldValueExp = exp;
                    }
                }
                catch (Exception e)
                {
                    // Prompt, search condition and format errors keep their type for callers; any
                    // other failure is wrapped with the expression text.
                    if (e is PromptException || e is SearchConditionException || e is FormatException)
                        throw;

                    throw new SearchConditionException(S._E("The expression '{0}' is not supported in the specified search condition.", condition.FieldValue), e);
                }
            }
            else
            {
                // A "list" condition with an empty value searches by its display text instead and
                // is retyped as a string.
                if (string.IsNullOrEmpty(condition.FieldValue) && condition.FieldType == "list")
                {
                    resultCondition.FieldValue = condition.FieldValueDisplay;
                    resultCondition.FieldType = "string";
                }
                else
                {
                    resultCondition.FieldValue = condition.FieldValue;
                }
            }

            // Date Time Offset to convert to DateTime
            if (queryString != null)
            {
                // Only values that are not marked as a time and that parse as a DateTimeOffset are
                // normalized; anything else keeps the value set above.
                if (!queryStringisTime && DateTimeOffset.TryParse(queryString, out DateTimeOffset convertedDate))
                {
                    // deal DateTime
                    if (isDate)
                    {
                        // keeping date only without time
                        var convertedDateTime = new DateTime(convertedDate.Year, convertedDate.Month, convertedDate.Day, 0, 0, 0, DateTimeKind.Utc);
                        // A date field keeps only the calendar day of the parsed value, as
                        // midnight UTC written in round-trip "o" format.
                        resultCondition.FieldValue = convertedDateTime.ToString("o");
                    }
                    else
                    {
                        var convertedDateTime = new DateTime(convertedDate.Year, convertedDate.Month, convertedDate.Day, 0, 0, 0, DateTimeKind.Unspecified);
                        // check context time zone
                        var timeZoneInfo = context.Timezone();
                        // Other date types use midnight of that day in the session's time zone;
                        // the offset is taken for that specific day, so daylight saving is
                        // honored, and it is zero when the context has no time zone.
                        var utcOffset = timeZoneInfo != null ? timeZoneInfo.GetUtcOffset(convertedDateTime) : new TimeSpan(0);
                        var convertedWithTimeZone = new DateTimeOffset(convertedDate.Year, convertedDate.Month, convertedDate.Day, 0, 0, 0, utcOffset);

                        resultCondition.FieldValue = convertedWithTimeZone.ToString("o");
                    }
                    // Set only when a value was normalized to a day boundary here.
                    resultCondition.ExpandDateCondition = true;
                }
            }

            // Field Name
            if (condition.IsRelatedObjectCondition)
            {
                // A related-object condition on an object other than the master gets its field
                // name, and any subtype selector field, prefixed with "[ObjectId]".
                if (condition.ObjectId != condition.MasterObjectId)
                {
                    resultCondition.FieldName = String.Format("[{0}]{1}", condition.ObjectId, condition.FieldName);
                    if (resultCondition.IsGroupMemberField)
                    {
                        resultCondition.GroupTypeField = String.Format("[{0}]{1}", condition.ObjectId, resultCondition.GroupTypeField);
                    }
                }
                else
                {
                    resultCondition.FieldName = condition.FieldName;
                }
            }
            else
            {
                // Names already starting with "[" are taken as qualified and are left as they are.
                if (!String.IsNullOrEmpty(condition.ObjectId) && !condition.FieldName.StartsWith("["))
                {
                    // A dotted ObjectId, or a table that is neither the master table nor a subtype
                    // whose root is the master, needs a relationship path. The prefix is
                    // "[table.field]" built from ParseTableName, and it is also applied to the
                    // subtype selector field.
                    if (condition.ObjectId.Contains(".") || (tableMeta.TableRef != thisMasterTableRef && tableMeta.GetRootTableRef() != thisMasterTableRef))
                    {
                        string realFieldName;
                        string tableName = ParseTableName(condition.ObjectId, out realFieldName);
                        resultCondition.FieldName = "[" + tableName + "." + realFieldName + "]" + condition.FieldName;
                        if (resultCondition.IsGroupMemberField)
                        {
                            resultCondition.GroupTypeField = "[" + tableName + "." + realFieldName + "]" + resultCondition.GroupTypeField;
                        }
                    }
                    else
                    {
                        resultCondition.FieldName = condition.FieldName;
                    }
                }
                else
                {
                    resultCondition.FieldName = condition.FieldName;
                }
            }
            resultConditions.Add(resultCondition);
            return resultConditions;
        }

        /// <summary>
        /// Uses the part of condRef before its first dot as the table ref. For example "A.B" loads
        /// table A and returns "[A.B]" followed by A's primary key field ref.
        /// </summary>
        internal static string GetRelatedPrimaryKeyRef(string condRef, ISessionContext context)
        {
            string revCondRef = (condRef.IndexOf('.') != -1) ? condRef.Split('.')[0] : condRef;
            ITableMetaData relatedObjMeta = Meta.Readonly.Get<ITableMetaData>(revCondRef, context);

            return string.Format("[{0}]{1}", condRef, relatedObjMeta.PrimaryKeyFieldRef);
        }

        /// <summary>
        /// Returns null for a condition without a field name. Otherwise the left side reads the
        /// field from the record under tableKey, and GetSearchExpression builds the comparison. For
        /// a subtype field, the comparison is ANDed with an In test on the type selector field so
        /// that only rows of subtypes that have the field can match.
        /// </summary>
        internal static Expression AdvancedSearchConditionToExpression(AdvancedSearchCondition c, string tableKey, ISessionContext context)
        {
            if (String.IsNullOrEmpty(c.FieldName))
                return null;
            string leftFieldRef = c.FieldName;
            Expression<Func<Record, DataValue>> leftFieldRefExp = r => r.of[tableKey, leftFieldRef];
            Expression compareExp = GetSearchExpression(c, tableKey, context, leftFieldRef, leftFieldRefExp.Body, null);
            if (c.IsGroupMemberField && c.GroupTypes != null && c.GroupTypes.Count > 0)
            {//if we are filtering by subtype opertor, make sure to add constraint to main table type
                Expression<Func<Record, bool>> exp = r => SQLFunctions.In(r.of[tableKey, c.GroupTypeField], c.GroupTypes);
                compareExp = Expression.AndAlso(compareExp, exp.Body); 
            }
            return compareExp;
        }

        /// <summary>
        /// Builds a count-based test for a related-object query. The join strings are joined with
        /// ";" (["J1","J2"] gives "J1;J2"). They are passed with the filter, or the constant 1 when
        /// there is no filter, to a WhereCount call. The requested count is then compared with that
        /// result. For example, AtLeast with a RelatedObjectCount of 3 becomes 3 &lt;= WhereCount,
        /// so rows with three or more matching related objects pass.
        /// </summary>
        internal static Expression RelatedObjectQueryToExpression(AdvancedSearchCondition c, Expression whereExp, string tableKey, List<string> relatedJoins, ISessionContext context)
        {
            Expression whereCount;
            string relatedJoinsStr = "";
            foreach (string joinStr in relatedJoins)
            {
                if (relatedJoinsStr.Length > 0)
                {
                    relatedJoinsStr += ";";
                }
                relatedJoinsStr += joinStr;
            }
            var paramArg = Expression.Parameter(typeof(Record), "r");
            var arguments = new Expression[]
            {
                Expression.Constant(relatedJoinsStr),
                whereExp ?? Expression.Constant(1)
            };
            Expression exp = null;
            whereCount = Expressions.ExpressionUtils.BuildFunctionCallBody(paramArg, "WhereCount", arguments);
            switch (c.RelatedObjectOp)
            {
                case "AtLeast":
                    exp = Expression.LessThanOrEqual(Expression.Convert(Expression.Constant(c.RelatedObjectCount), typeof(DataValue)), whereCount);
                    break;
                case "AtMost":
                    exp = Expression.GreaterThanOrEqual(Expression.Convert(Expression.Constant(c.RelatedObjectCount), typeof(DataValue)), whereCount);
                    break;
                case "MoreThan":
                    exp = Expression.LessThan(Expression.Convert(Expression.Constant(c.RelatedObjectCount), typeof(DataValue)), whereCount);
                    break;
                case "LessThan":
                    exp = Expression.GreaterThan(Expression.Convert(Expression.Constant(c.RelatedObjectCount), typeof(DataValue)), whereCount);
                    break;
                case "Exactly":
                    exp = Expression.Equal(Expression.Convert(Expression.Constant(c.RelatedObjectCount), typeof(DataValue)), whereCount);
                    break;
                case "Exists":
                    // Exists and Zero ignore RelatedObjectCount and compare against the fixed
                    // values 1 and 0.
                    exp = Expression.LessThanOrEqual(Expression.Convert(Expression.Constant(1), typeof(DataValue)), whereCount);
                    break;
                case "Zero":
                    exp = Expression.Equal(Expression.Convert(Expression.Constant(0), typeof(DataValue)), whereCount);
                    break;
                case "All":
                    // All counts every related row through the first join only, with no filter,
                    // and requires that total to equal the filtered count and the filtered count
                    // to be above zero. A row with no related objects therefore fails All.
                    Expression totalCount = Expressions.ExpressionUtils.BuildFunctionCallBody(paramArg, "WhereCount", 
                        new Expression[] { Expression.Constant(relatedJoins[0]), Expression.Constant(1) });
                    exp = Expression.Equal(totalCount, whereCount);
                    var zero = Expression.Convert(Expression.Constant(0), typeof(DataValue));
                    exp = Expression.AndAlso(exp, Expression.LessThan(zero, whereCount));
                    break;
                default:
                    // Any operator name outside the cases above, including null, throws.
                    throw new System.ApplicationException($"Unsupported Related Object Operator: '{c.RelatedObjectOp}'");
            }
            return exp;
        }

        /// <summary>
        /// Encodes one relationship as a colon-separated join descriptor. A link-table relationship
        /// gives "LinkTable:objectTable:masterTable:linkTable:designerName:direction", and a
        /// default link table name is used when none is set. A foreign-key relationship gives
        /// "Join:objectTable:masterTable:foreignKeyField:targetField:typeSelector:subtype", where
        /// the last two parts are empty for objects that are not subtypes. For example, a
        /// one-to-many Parent to Child on ParentId and Id gives "Join:Child:Parent:ParentId:Id::".
        /// </summary>
        internal static string RelToJoin(ITableMetaData masterMeta, ITableMetaData objectMeta, IRelationshipMetaData rel)
        {
            string relMasterMetaTable = masterMeta.TableName;
            string relObjectMetaTable = objectMeta.TableName;

            // Link Table Type
            if (rel.Implementation == RelationshipImplementation.LinkTable)
            {
                return new StringBuilder("LinkTable")
                .Append(":" + relObjectMetaTable)
                .Append(":" + relMasterMetaTable)
                .Append(":" + (string.IsNullOrEmpty(rel.LinkTableName) ? "FusionLink" : rel.LinkTableName))
                .Append(":" + rel.DesignerName)
                .Append(":" + rel.Direction).ToString();
            }

            // Foreign Key Type
            string relObjFKField = null;
            // The object's FK field and the master's key field come either from explicit
            // ForeignKey metadata or from the relationship condition.
            string relMasterFKField = null;
            if (rel.ForeignKey != null)
            {
                relObjFKField = rel.ForeignKey.FKField;
                relMasterFKField = rel.ForeignKey.PKField;
            }
            else
            {
                // get the foreign key field info from condition at first
                if (rel.Condition != null && rel.Condition.FieldRefs.Count == 2)
                {
                    // Only a single equality between exactly two field refs is understood; the ref
                    // starting with "(other)" is taken as the master side.
                    var condBinaryNode = rel.Condition.Tree as ExpressionMetaData.BinaryNode;
                    if (condBinaryNode != null && condBinaryNode.Op == ExpressionMetaData.BinaryOp.Eq)
                    {
                        if (rel.Condition.FieldRefs[0].StartsWith("(other)"))
                        {
                            relMasterFKField = rel.Condition.FieldRefs[0];
                            relObjFKField = rel.Condition.FieldRefs[1];
                        }
                        else
                        {
                            relObjFKField = rel.Condition.FieldRefs[0];
                            relMasterFKField = rel.Condition.FieldRefs[1];
                        }
                    }
                }
                // Neither explicit foreign key metadata nor a usable condition was found, so no
                // join can be described.
                if (relMasterFKField == null)
                {
                    throw new ApplicationException(S._S("Relationship {0} metadata is unsupported", rel.DesignerName));
                }
            }

            string joinForeignKeyField;
            string joinTargetField;
            // One-to-many joins on the object's FK field against the master key; any other
            // direction swaps the two roles.
            if (rel.Direction == RelationshipDirection.OneToMany)
            {
                joinForeignKeyField = relObjFKField;
                joinTargetField = relMasterFKField;
            }
            else
            {
                joinForeignKeyField = relMasterFKField;
                joinTargetField = relObjFKField;
            }
            // The "(other)" marker from condition refs is removed so that the descriptor holds
            // plain field names.
            joinForeignKeyField = joinForeignKeyField.Replace("(other)", "");
            joinTargetField = joinTargetField.Replace("(other)", "");
            string subTypeName;
            string typeSelctorField;
            // Subtype objects add their selector field and subtype name so the join can be limited
            // to that subtype.
            if (objectMeta.IsGroupMember())
            {
                subTypeName = objectMeta.SubtypeName;
                typeSelctorField = objectMeta.TypeSelectorFieldRef;
            }
            else
            {
                subTypeName = "";
                typeSelctorField = "";
            }

            return new StringBuilder("Join")
                .Append(":" + relObjectMetaTable)
                .Append(":" + relMasterMetaTable)
                .Append(":" + joinForeignKeyField)
                .Append(":" + joinTargetField)
                .Append(":" + typeSelctorField)
                .Append(":" + subTypeName).ToString();
        }

        // Joins from the related table to the object table
        internal static List<string> GetRelatedObjectJoins(List<AdvancedSearchCondition> relatedList, AdvancedSearchCondition relatedSC, string relTableRef, ISessionContext context)
        {
            // The first join always runs from the master table to the related table, through the
            // relationship named by RelatedObjectId. The joins after it come from conditions in
            // relatedList that live on the related table but reference another object. Identical
            // join strings are added only once, and the related table's relationships are loaded
            // only when a second join is needed.
            List<string> relatedJoins = new List<string>();
            ITableMetaData primaryMeta = Meta.Readonly.Get<ITableMetaData>(relatedSC.MasterObjectId, context);
            ITableMetaData relatedMeta = Meta.Readonly.Get<ITableMetaData>(relTableRef, context);
            IRelationshipMetaData rels = primaryMeta.GetAllRelationships(context)[relatedSC.RelatedObjectId];

            relatedJoins.Add(RelToJoin(primaryMeta, relatedMeta, rels));

            IReadOnlyDictionary<string, IRelationshipMetaData> reverseRels = null;

            int bracketLevel = 0;
            foreach (var sc in relatedList)
            {
                // Conditions inside a nested related-object query are skipped. A header at bracket
                // level L sets the skip level to L+1, and only a closing bracket at exactly L+1
                // ends the skip. For example, a header at level 1 skips everything until a closing
                // bracket at level 2.
                if (bracketLevel > 0)
                {
                    if (sc.IsClosingBracket)
                    {
                        if (sc.BracketLevel == bracketLevel)
                            bracketLevel = 0;
                    }
                    continue;
                }

                if (sc.IsRelatedObjectQuery)
                {
                    bracketLevel = sc.BracketLevel + 1;
                    continue;
                }

                if (sc.IsClosingBracket)
                    continue;

                // Only conditions whose master is the related table and that point at a different
                // object add a join.
                if (sc.MasterObjectId != relTableRef || sc.ObjectId == sc.MasterObjectId)
                    continue;

                if (reverseRels == null)
                {
                    reverseRels = relatedMeta.GetAllRelationships(context);
                }

                // The table is the part of ObjectId before the first dot, while the full ObjectId
                // selects the relationship.
                ITableMetaData objectMeta = Meta.Readonly.Get<ITableMetaData>(sc.ObjectId.Split('.')[0], context);

                string join = RelToJoin(relatedMeta, objectMeta, reverseRels[sc.ObjectId]);
                if (!relatedJoins.Contains(join))
                {
                    relatedJoins.Add(join);
                }
            }
            return relatedJoins;
        }
    }
}
