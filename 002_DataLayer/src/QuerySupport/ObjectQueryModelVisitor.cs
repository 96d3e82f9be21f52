/*
 * Translates a re-linq QueryModel over record-based object resources into two results: clauses
 * registered on the ObjectQuery (tables, inner joins, filters, orderings, aggregate expression
 * fields, Top, Distinct, Pagination), and an in-memory LINQ expression, GetCollection, over an
 * IEnumerable<Record> parameter whose element type is tracked in GetCollectionElementType. The
 * main from clause registers the root table in ObjectTables, and each join looks up its outer
 * table there before adding its own. The select clause sets GetCollection to records.Select(...).
 * Each result operator then either pushes its work into the ObjectQuery while that select is still
 * trivial, or wraps GetCollection in another Enumerable call. Predicates and selectors are
 * rewritten by separate visitors that are created on every call and given this instance, so they
 * can read and change its shared tables, keys and parameter stack.
 */
namespace DataLayer.QuerySupport
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using Remotion.Linq;
    using Remotion.Linq.Clauses;
    using Remotion.Linq.Clauses.Expressions;
    using Remotion.Linq.Clauses.ResultOperators;
    using Remotion.Linq.Parsing;
    using SaaS.Shared.Extensions;
    using DataTypes;
    using MetaDataDefinition;

    public class ObjectQueryModelVisitor : QueryModelVisitorBase, IObjectQueryModelVisitor
    {
        /// <summary>
        /// Holds a name together with a collection expression and its element type, the same pair
        /// this visitor keeps in GetCollection and GetCollectionElementType.
        /// </summary>
        public class InnerGroupJoin
        {
            public string Name;
            public System.Linq.Expressions.Expression GetCollection;
            public System.Type GetCollectionElementType;
        }

        /// <summary>
        /// The three parameters are static, so every expression built by any instance binds the
        /// same Record, sequence and field-name parameter objects; IsTrivialSelect depends on this,
        /// because it compares the sequence argument by reference.
        /// </summary>
        private static readonly System.Linq.Expressions.ParameterExpression StaticElementParameter;          // Record

        private static readonly System.Linq.Expressions.ParameterExpression StaticSequenceParameter;          // IEnumerable<Record>

        private static readonly System.Linq.Expressions.ParameterExpression StaticFieldNameParameter;          // string

        static ObjectQueryModelVisitor()
        {
            StaticElementParameter = Expression.Parameter(typeof(Record), "record");
            StaticSequenceParameter = Expression.Parameter(typeof(IEnumerable<Record>), "records");
            StaticFieldNameParameter = Expression.Parameter(typeof(string), "fieldName");
        }

        public ObjectQueryModelVisitor(ObjectQuery objectQuery)
        {
            ObjectQuery = objectQuery;

            Projections = new Dictionary<object, object>();
            ObjectTables = new Dictionary<string, ObjectTable>();
            ObjectTableKeys = new Dictionary<string, Stack<string>>();
            ObjectResourceElementParameters = new Stack<ParameterExpression>();
            ObjectTableFieldNames = new LinkedList<KeyValuePair<string, string>>();
        }

        public ObjectQuery ObjectQuery { get; private set; }

        /// <summary>
        /// Each Build* method replaces this expression, wrapping the previous value where the
        /// operator needs it, so by the end it describes the whole in-memory part of the query
        /// starting from SequenceParameter.
        /// </summary>
        public System.Linq.Expressions.Expression GetCollection { get; private set; } // result of CommandText

        /// <summary>
        /// Virtual so a subclass can change the resource interface; this type decides trivial
        /// object selects, the type of grouping parameters, the element type of groups, the no-op
        /// cast, and when from and join clauses recurse into a subquery.
        /// </summary>
        public virtual Type BaseObjectResourceType
        {
            get { return typeof(IObjectResource); }
        }

        /// <summary>
        /// Element type of the sequence GetCollection yields; BuildCollectionExpression leaves it
        /// unchanged, so callers that change the element type set it themselves.
        /// </summary>
        public Type GetCollectionElementType { get; private set; }

        public ParameterExpression ElementParameter
        {
            get { return StaticElementParameter; }
        }

        public ParameterExpression SequenceParameter
        {
            get { return StaticSequenceParameter; }
        }

        public ParameterExpression FieldNameParameter
        {
            get { return StaticFieldNameParameter; }
        }

        public Dictionary<object, object> Projections { get; private set; } // Key = Expression<ObjectResource/Entity>, Value = Expression<ObjectResource/Entity>

        /// <summary>
        /// Maps a table ref such as "Customer#" to the ObjectTable registered for it; joins find
        /// their outer table here, so the main from clause must be visited first.
        /// </summary>
        public Dictionary<string, ObjectTable> ObjectTables { get; private set; }

        /// <summary>
        /// Per table ref, a stack of aliases handed out to joins; the top is the most recent alias,
        /// and the stack size numbers the next one.
        /// </summary>
        public Dictionary<string, Stack<string>> ObjectTableKeys { get; private set; }

        /// <summary>
        /// Parameters made by CreateObjectResourceElementParameter; the stack count before each
        /// push gives the number in the new parameter's name.
        /// </summary>
        public Stack<ParameterExpression> ObjectResourceElementParameters { get; private set; }

        /// <summary>
        /// Pairs of a table ref (key into ObjectTables) and a field name; entries with a non-empty
        /// name are consumed once by AddObjectTableFieldsAsExpressionFields, while entries with an
        /// empty name are left in place.
        /// </summary>
        public LinkedList<KeyValuePair<string, string>> ObjectTableFieldNames { get; private set; }


        /// <summary>
        /// Turns each pending table field into an aggregate expression field on the ObjectQuery.
        /// Example: for an entry ("Order#", "Total") whose ObjectTable has TableKey "Order", the
        /// factory receives "Order.Total". A key missing from ObjectTables throws
        /// KeyNotFoundException.
        /// </summary>
        public virtual void AddObjectTableFieldsAsExpressionFields(Func<string, Expression<Func<Record, DataValue>>> expressionFieldFactory)
        {
            var fieldNames = ObjectTableFieldNames.Where(keyValuePair => keyValuePair.Value.IsNotNullOrEmpty()).ToList(); // toList so there is no iteration exception when values are removed from ObjectTableFieldNames

            foreach (var fieldName in fieldNames)
            {
                var key = fieldName.Key;
                var name = fieldName.Value;
                var objectTable = ObjectTables[key];

                ObjectQuery.AddExpressionField(expressionFieldFactory(objectTable.TableKey + "." + name));
                // Removing the entry keeps a later aggregate from adding the same field a second
                // time.
                ObjectTableFieldNames.Remove(fieldName);
            }
        }

        /// <summary>
        /// Expression.Call picks the Enumerable overload that matches the name, type arguments and
        /// argument count, and throws InvalidOperationException if none matches.
        /// GetCollectionElementType is left alone here.
        /// </summary>
        public virtual void BuildCollectionExpression(string methodName, Type[] typeArguments, params Expression[] arguments)
        {
            GetCollection = Expression.Call(typeof(Enumerable), methodName, typeArguments, arguments);
        }

        /// <summary>
        /// When the select is trivial, the count is computed by the database, one count per pending
        /// table field or one count over the whole record, and read back through
        /// BuildScalarExpression. Otherwise the in-memory sequence is counted and wrapped in a
        /// one-element array, so GetCollection stays a sequence.
        /// </summary>
        public virtual void BuildCountExpression(Expression selector, bool isDistinct, bool isLong)
        {
            Type countType = isLong ? typeof(long) : typeof(int);

            if (IsTrivialSelect())
            {
                if (ObjectTableFieldNames.Any(keyValuePair => keyValuePair.Value.IsNotNullOrEmpty()))
                {
                    if (isDistinct)
                    {
                        AddObjectTableFieldsAsExpressionFields(fieldName => record => SQLFunctions.CountDistinct(record.tf[fieldName]));
                    }
                    else
                    {
                        AddObjectTableFieldsAsExpressionFields(fieldName => record => SQLFunctions.Count(record.tf[fieldName]));
                    }
                }
                else
                {
                    if (isDistinct)
                    {
                        ObjectQuery.AddExpressionField(record => SQLFunctions.CountDistinct(record));
                    }
                    else
                    {
                        ObjectQuery.AddExpressionField(record => SQLFunctions.Count(record));
                    }
                }

                // Convert.ToInt32 or ToInt64 changes whatever numeric value the count field holds
                // into the requested width, where a cast would only reinterpret it.
                string convertMethodName = isLong ? "ToInt64" : "ToInt32";

                BuildScalarExpression(countType, convertMethodName);
            }
            else
            {
                // Example: with element type Customer and isLong false, GetCollection becomes new
                // int[] { Enumerable.Count<Customer>(previous) }.
                GetCollection =
                    Expression.NewArrayInit(countType, Expression.Call(typeof(Enumerable), isLong ? "LongCount" : "Count", new[] { GetCollectionElementType }, GetCollection));
            }

            // Set on both paths, since either way the result is a sequence of int or long.
            GetCollectionElementType = countType;
        }

        /// <summary>
        /// Casts each field value to scalarElementType; used by Max, Min and Sum, which keep the
        /// existing element type.
        /// </summary>
        public virtual void BuildScalarExpression(Type scalarElementType)
        {
            Expression fieldSelector = GetFieldSelector(scalarElementType);

            BuildScalarExpression(scalarElementType, fieldSelector);
        }

        public virtual void BuildScalarExpression(Type scalarElementType, string convertMethodName)
        {
            Expression fieldSelector = GetFieldSelector(convertMethodName);

            BuildScalarExpression(scalarElementType, fieldSelector);
        }

        /// <summary>
        /// Builds records.SelectMany(record =&gt; record.tf.FieldNames.Select(fieldName =&gt;
        /// fieldSelector)), which flattens every field of every returned record into one sequence.
        /// For an aggregate row with a single field this yields exactly one value.
        /// GetCollectionElementType is not changed here.
        /// </summary>
        public virtual void BuildScalarExpression(Type scalarElementType, Expression fieldSelector)
        {
            GetCollection = Expression.Call(
                typeof(Enumerable),
                "SelectMany",
                new Type[] { typeof(Record), scalarElementType },
                SequenceParameter,
                Expression.Lambda(
                    Expression.Call(
                        typeof(Enumerable),
                        "Select",
                        new Type[] { typeof(string), scalarElementType },
                        Expression.Property(Expression.Field(ElementParameter, "tf"), "FieldNames"),
                        Expression.Lambda(
                            fieldSelector,
                            FieldNameParameter)),
                    ElementParameter));
        }

        /// <summary>
        /// Scalar-returning operators such as Any, First or Aggregate are wrapped in a one-element
        /// array so GetCollection always stays a sequence. The element type is set because the
        /// result usually differs from the source type.
        /// </summary>
        public virtual void BuildSingleExpression(Type elementType, string methodName, Type[] typeArguments, params Expression[] arguments)
        {
            GetCollection = Expression.NewArrayInit(elementType, Expression.Call(typeof(Enumerable), methodName, typeArguments, arguments));

            GetCollectionElementType = elementType;
        }

        /// <summary>
        /// Example: with two parameters already on the stack, the new parameter is named
        /// "ObjectResource2" and is typed as BaseObjectResourceType.
        /// </summary>
        public virtual ParameterExpression CreateObjectResourceElementParameter()
        {
            var parameter = Expression.Parameter(BaseObjectResourceType, string.Format("ObjectResource{0}", ObjectResourceElementParameters.Count));

            ObjectResourceElementParameters.Push(parameter);

            return parameter;
        }

        /// <summary>
        /// Builds new objectResourceType(record, convertRecord), bound to the shared Record
        /// parameter; the convertRecord lambda is embedded as the delegate argument.
        /// </summary>
        public virtual Expression CreateObjectResourceNewExpression(Type objectResourceType, Expression<Func<Record, IDictionary<string, object>>> convertRecord)
        {
            ConstructorInfo constructorInfo = GetObjectResourceConstructor(objectResourceType);

            NewExpression newExpression = Expression.New(constructorInfo, ElementParameter, convertRecord);

            return newExpression;
        }

        /// <summary>
        /// Reads the first argument of a call such as an indexer or accessor, e.g. a constant
        /// "Name", by compiling and running it. The argument must be a string that needs no lambda
        /// parameters; one that refers to a query parameter fails at compile time. Each call
        /// compiles a new delegate.
        /// </summary>
        public virtual string GetFieldName(MethodCallExpression methodCall)
        {
            LambdaExpression fieldNameMethod = Expression.Lambda<Func<string>>(methodCall.Arguments[0]);

            Func<string> fieldNameInvoker = (Func<string>)fieldNameMethod.Compile();

            string fieldName = fieldNameInvoker();

            return fieldName;
        }

        /// <summary>
        /// Builds record.tf[fieldName].GetValue() against the shared Record and field-name
        /// parameters; members are found by name, so "tf", its string indexer and GetValue must
        /// exist at runtime or Expression.Call throws.
        /// </summary>
        public virtual Expression GetFieldSelector()
        {
            Expression getItemExpr = Expression.Call(
                Expression.Field(ElementParameter, "tf"),
                "get_Item",
                Type.EmptyTypes,
                FieldNameParameter);

            Expression fieldSelector = Expression.Call(getItemExpr, "GetValue", Type.EmptyTypes);

            return fieldSelector;
        }

        /// <summary>
        /// Wraps the selector in a cast; IsTrivialSelect strips this cast before testing for
        /// GetValue.
        /// </summary>
        public virtual Expression GetFieldSelector(Type convertFieldType)
        {
            Expression fieldSelector = GetFieldSelector();

            return Expression.Convert(fieldSelector, convertFieldType);
        }

        public virtual Expression GetFieldSelector(string convertMethodName)
        {
            Expression fieldSelector = GetFieldSelector();

            // Calls the System.Convert method named by convertMethodName, e.g.
            // Convert.ToInt64(record.tf[fieldName].GetValue()).
            return Expression.Call(typeof(Convert), convertMethodName, Type.EmptyTypes, fieldSelector);
        }

        public virtual ConstructorInfo GetObjectResourceConstructor(Type objectResourceType)
        {
            // since generic ObjectResource<> constructor signature unknown, must query constructor: ObjectResource<T>(Record record, Func<Record, IDictionary<string, object>> convertRecord);

            ConstructorInfo constructorInfo = objectResourceType.GetConstructor(new[] { typeof(Record), typeof(Func<Record, IDictionary<string, object>>) });

            // Type.GetConstructor returns null when no public constructor has exactly these two
            // parameter types.
            return constructorInfo;
        }

        /// <summary>
        /// Finds the resource type a join reads. For a subquery whose items are typed only as the
        /// base resource interface or as an IGrouping, it recurses into the subquery's main from
        /// clause to reach the concrete type; otherwise the join's item type is used as is.
        /// </summary>
        public virtual Type GetObjectResourceType(JoinClause joinClause)
        {
            Type joinClauseType;

            if (joinClause.InnerSequence is SubQueryExpression)
            {
                // group join
                if (joinClause.ItemType == BaseObjectResourceType ||
                    (joinClause.ItemType.IsGenericType && joinClause.ItemType.GetGenericTypeDefinition() == typeof(IGrouping<,>)))
                {
                    var innerSequence = (SubQueryExpression)joinClause.InnerSequence;

                    joinClauseType = GetObjectResourceType(innerSequence.QueryModel.MainFromClause);
                }
                else
                {
                    // from clause extension?
                    joinClauseType = joinClause.ItemType;
                }
            }
            else
            {
                joinClauseType = joinClause.ItemType;
            }

            return joinClauseType;
        }

        public virtual Type GetObjectResourceType(GroupJoinClause groupJoinClause)
        {
            Type fromClauseType = GetObjectResourceType(groupJoinClause.JoinClause);

            return fromClauseType;
        }

        /// <summary>
        /// Same resolution as for joins. Example: from g in (from c in Customers group c by c.City)
        /// has IGrouping items, so the type comes from the inner from clause, e.g.
        /// ObjectResource&lt;Customer&gt;.
        /// </summary>
        public virtual Type GetObjectResourceType(MainFromClause fromClause)
        {
            Type fromClauseType;

            if (fromClause.FromExpression is SubQueryExpression)
            {
                // from with group by

                if (fromClause.ItemType == BaseObjectResourceType ||
                    (fromClause.ItemType.IsGenericType && fromClause.ItemType.GetGenericTypeDefinition() == typeof(IGrouping<,>)))
                {
                    var fromExpression = (SubQueryExpression)fromClause.FromExpression;

                    fromClauseType = GetObjectResourceType(fromExpression.QueryModel.MainFromClause);
                }
                else
                {
                    // from clause extension?
                    fromClauseType = fromClause.ItemType;
                }
            }
            else
            {
                fromClauseType = fromClause.ItemType;
            }

            return fromClauseType;
        }

        /// <summary>
        /// Only join, group join and main from clauses are resolved; any other source, such as an
        /// additional from clause, yields null.
        /// </summary>
        public virtual Type GetObjectResourceType(QuerySourceReferenceExpression querySourceReference)
        {
            if (querySourceReference.ReferencedQuerySource is JoinClause)
            {
                return GetObjectResourceType((JoinClause)querySourceReference.ReferencedQuerySource);
            }
            else if (querySourceReference.ReferencedQuerySource is GroupJoinClause)
            {
                return GetObjectResourceType((GroupJoinClause)querySourceReference.ReferencedQuerySource);
            }
            else if (querySourceReference.ReferencedQuerySource is MainFromClause)
            {
                return GetObjectResourceType((MainFromClause)querySourceReference.ReferencedQuerySource);
            }
            else
            {
                return null;
            }
        }

        public virtual Type GetObjectType(Type objectResourceType)
        {
            // Example: ObjectResource<Customer> gives Customer. A non-generic type has no
            // arguments, and First then throws InvalidOperationException.
            Type objectType = objectResourceType.GetGenericArguments().First();

            return objectType;
        }

        /// <summary>
        /// Maps a class name to a table ref: "__" becomes "#", and a name without any "#" gets one
        /// appended. Examples: "Customer" gives "Customer#", "Sales__Order" gives "Sales#Order",
        /// "Pet__" gives "Pet#".
        /// </summary>
        public virtual string GetTableRef(Type objectType)
        {
            string tableRef = objectType.Name.Replace("__", "#");

            if (!tableRef.Contains("#") && !tableRef.EndsWith("#"))
            {
                tableRef += "#";
            }

            return tableRef;
        }

        /// <summary>
        /// Tests the current GetCollection, so the answer changes as result operators wrap it.
        /// </summary>
        public virtual bool IsTrivialSelect()
        {
            return IsTrivialSelect(GetCollection);
        }

        /// <summary>
        /// A select is trivial when it is records.Select(...) applied directly to the shared
        /// sequence parameter and its body, ignoring casts, is either a DataValue.GetValue() call
        /// (one field) or a new resource object. Only then can result operators change the database
        /// query instead of the in-memory sequence. Once an operator wraps GetCollection, e.g. with
        /// NewArrayInit or Enumerable.Distinct, it is no longer trivial and later operators run in
        /// memory.
        /// </summary>
        public virtual bool IsTrivialSelect(Expression select)
        {
            if (select is MethodCallExpression)
            {
                var selectMethodCall = (MethodCallExpression)select;

                // The == on the first argument is reference equality, which holds only because
                // every instance shares the static sequence parameter.
                if (selectMethodCall.Method.Name == "Select" &&
                    selectMethodCall.Arguments[0] == SequenceParameter &&            // member
                    selectMethodCall.Arguments[1] is LambdaExpression)                   // select
                {
                    var elementLambda = (LambdaExpression)selectMethodCall.Arguments[1];
                    // Several nested casts are removed, so Convert(Convert(x)) still reaches x.
                    Expression elementSelector = StripConvert(elementLambda.Body);

                    if (elementSelector is MethodCallExpression)
                    {
                        selectMethodCall = (MethodCallExpression)elementSelector;

                        // note: FieldSelector returns a Convert(GetValue()), so it's already stripped leaving GetValue()
                        return (selectMethodCall.Method.Name == "GetValue" &&               // scalar only
                                selectMethodCall.Object.Type == typeof(DataValue));            
                    }

                    if (elementSelector is NewExpression)
                    {
                        var elementNewExpression = (NewExpression)elementSelector;

                        return BaseObjectResourceType.IsAssignableFrom(elementNewExpression.Type); // ObjectResource = general select, StrongObjectResource = associative/object graph (join) select
                    }
                }
            }

            // Any other shape, including a null or non-call expression, counts as not trivial.
            return false;
        }

        /// <summary>
        /// Removes any number of nested Convert nodes and returns the first node that is not a
        /// cast; an expression with no cast comes back unchanged.
        /// </summary>
        public virtual Expression StripConvert(Expression expression)
        {
            while (expression.NodeType == ExpressionType.Convert)
            {
                expression = ((UnaryExpression)expression).Operand;
            }

            return expression;
        }

        /// <summary>
        /// Removes nested Quote nodes, which wrap lambdas passed as expression arguments.
        /// </summary>
        public virtual Expression StripQuote(Expression expression)
        {
            while (expression.NodeType == ExpressionType.Quote)
            {
                expression = ((UnaryExpression)expression).Operand;
            }

            return expression;
        }

        /// <summary>
        /// The four factories are virtual so a subclass can supply other visitors; each one
        /// receives this instance and so shares its tables, keys and parameters.
        /// </summary>
        protected virtual IObjectQueryExpressionVisitor GetPredicateExpressionVisitor()
        {
            return new ObjectQueryPredicateExpressionVisitor(this);
        }

        protected virtual IObjectQueryExpressionVisitor GetPredicateProjectedExpressionVisitor()
        {
            return new ObjectQueryPredicateProjectedExpressionVisitor(this);
        }

        protected virtual IObjectQueryExpressionVisitor GetSelectExpressionVisitor()
        {
            return new ObjectQuerySelectExpressionVisitor(this);
        }

        protected virtual IObjectQueryExpressionVisitor GetSelectProjectedExpressionVisitor()
        {
            return new ObjectQuerySelectProjectedExpressionVisitor(this);
        }

        /// <summary>
        /// A new visitor is created for each expression, so no visitor state carries over between
        /// clauses except what is stored on this object.
        /// </summary>
        protected virtual Expression VisitPredicateExpression(Expression expression)
        {
            return GetPredicateExpressionVisitor().Visit(expression);
        }

        protected virtual Expression VisitPredicateProjectedExpression(Expression expression)
        {
            return GetPredicateProjectedExpressionVisitor().Visit(expression);
        }

        protected virtual Expression VisitSelectExpression(Expression expression)
        {
            return GetSelectExpressionVisitor().Visit(expression);
        }

        protected virtual Expression VisitSelectProjectedExpression(Expression expression)
        {
            return GetSelectProjectedExpressionVisitor().Visit(expression);
        }

        public override void VisitAdditionalFromClause(AdditionalFromClause fromClause, QueryModel queryModel, int index)
        {
            // from o1 in Orders ... from e1 in Employees
            // from c in Customer from o in Orders from d in o.Details from ex in (from e in Employees where c.City == e.City select e) ...

            base.VisitAdditionalFromClause(fromClause, queryModel, index);
        }

        /// <summary>
        /// The rewritten expressions are not kept, so these calls matter only for what the visitors
        /// record on this object; the pushed parameter is left on the stack for them.
        /// </summary>
        public override void VisitGroupJoinClause(GroupJoinClause groupJoinClause, QueryModel queryModel, int index)
        {
            CreateObjectResourceElementParameter();                                   // ObjectResource0

            VisitSelectExpression(groupJoinClause.JoinClause.InnerSequence);
            VisitPredicateExpression(groupJoinClause.JoinClause.InnerKeySelector);
            VisitPredicateExpression(groupJoinClause.JoinClause.OuterKeySelector);

            base.VisitGroupJoinClause(groupJoinClause, queryModel, index);
        }

        /// <summary>
        /// The outer key selector must be a method call whose target, after casts are removed, is a
        /// reference to an earlier query source; any other shape throws InvalidCastException.
        /// </summary>
        public override void VisitJoinClause(JoinClause joinClause, QueryModel queryModel, int index)
        {
            // from c in Customers
            // join o in Orders on c equals o.Customer

            var outerKeySelectorConvert = (QuerySourceReferenceExpression)StripConvert(((MethodCallExpression)joinClause.OuterKeySelector).Object);       // joinClause.OuterKeySelector.Body.Expression = c

            // The joined side and the outer side are resolved separately, because the outer side
            // may come from the main from clause or from an earlier join.
            Type joinClauseType = GetObjectResourceType(joinClause);                 // 01 = Orders
            Type fromClauseType = GetObjectResourceType(outerKeySelectorConvert);    // c  = QuerySourceReference to Customers

            Type objectType01 = GetObjectType(joinClauseType);
            Type objectType02 = GetObjectType(fromClauseType);

            string tableRef01 = GetTableRef(objectType01);
            string tableRef02 = GetTableRef(objectType02);

            #region tableKey

            // Note: Sql-Server16 CTE will NOT handle table name repeats outside of CTE, e.g. an N-table self join pet.Owner#.UserName returns invalid data set (but is VALID without order by)
            // Note: tableKeys must remain unique to table name for Sql-Server14, even INSIDE of CTE subquery

            if (!ObjectTableKeys.TryGetValue(tableRef01, out Stack<string> tableKeys))
            {
                tableKeys = new Stack<string>();

                ObjectTableKeys.Add(tableRef01, tableKeys);
            }

            // The alias number is the count of aliases already handed out for this table ref: the
            // first join to "Order#" gets "Order", the second "Order1", the third "Order2".
            int keyStackCount = tableKeys.Count;

            string tableKeyNumeric = keyStackCount == 0 ? string.Empty : keyStackCount.ToString();

            // Trim removes only a leading or trailing "#", and Replace removes the rest, so
            // "Sales#Order#" becomes "SalesOrder".
            string tableKeyAlias = tableRef01.Trim('#').Replace("#", string.Empty);

            tableKeys.Push(string.Format("{0}{1}", tableKeyAlias, tableKeyNumeric));

            #endregion tableKey

            // The outer table must already be registered by the main from clause or an earlier
            // join; otherwise the lookup throws KeyNotFoundException.
            ObjectTable joinObjectTable01 = ObjectTables[tableRef02];

            Expression innerKeySelector = VisitPredicateExpression(joinClause.InnerKeySelector);
            Expression outerKeySelector = VisitPredicateExpression(joinClause.OuterKeySelector);

            // The join condition is inner key == outer key over the shared Record parameter;
            // MakeBinary needs both visited keys to have types that support equality.
            Expression<Func<Record, bool>> whereExpr = Expression.Lambda<Func<Record, bool>>(
                Expression.MakeBinary(
                    ExpressionType.Equal,
                    innerKeySelector,
                    outerKeySelector),
                ElementParameter);

            // The alias just pushed, read with Peek, names the new table in the join.
            ObjectTable newObjectTable01 = ObjectQuery.AddJoin(tableKeys.Peek(), tableRef01, joinObjectTable01, QueryJoinKind.InnerJoin, whereExpr);        // adds where

            // ObjectTables holds one entry per table ref; Add throws ArgumentException if this ref
            // is already present.
            ObjectTables.Add(tableRef01, newObjectTable01);

            base.VisitJoinClause(joinClause, queryModel, index);
        }

        /// <summary>
        /// Registers the root table; this has to happen before any join, because joins look up
        /// their outer table in ObjectTables.
        /// </summary>
        public override void VisitMainFromClause(MainFromClause fromClause, QueryModel queryModel)
        {
            // from c in Customer ...
            // from c1 in (...) from c2 in (...) ...

            Type fromClauseType = GetObjectResourceType(fromClause);
            Type objectType = GetObjectType(fromClauseType);

            string tableRef = GetTableRef(objectType);

            // Example: a from clause over ObjectResource<Customer> adds the table "Customer#".
            ObjectTable mainObjectTable = ObjectQuery.AddTable(tableRef);

            ObjectTables.Add(tableRef, mainObjectTable);

            base.VisitMainFromClause(fromClause, queryModel);
        }

        public override void VisitOrdering(Ordering ordering, QueryModel queryModel, OrderByClause orderByClause, int index)
        {
            // The visited ordering must have type DataValue, or Expression.Lambda throws
            // ArgumentException for the Func<Record, DataValue> signature.
            var orderByExpr = Expression.Lambda<Func<Record, DataValue>>(VisitPredicateExpression(ordering.Expression), ElementParameter);

            switch (ordering.OrderingDirection)
            {
                case OrderingDirection.Asc:
                    ObjectQuery.AddOrderBy(orderByExpr, OrderByDirection.Asc, acceptAliasedNames: true);
                    break;

                case OrderingDirection.Desc:
                    ObjectQuery.AddOrderBy(orderByExpr, OrderByDirection.Desc, acceptAliasedNames: true);
                    break;

                // Any other direction value adds no ordering.
                default:
                    break;
            }

            base.VisitOrdering(ordering, queryModel, orderByClause, index);
        }

        /// <summary>
        /// Operators arrive in query order, and each reads GetCollection and
        /// GetCollectionElementType as earlier operators and the select clause left them; so the
        /// select clause must be visited first.
        /// </summary>
        public override void VisitResultOperator(ResultOperatorBase resultOperator, QueryModel queryModel, int index)
        {
            if (resultOperator is AggregateFromSeedResultOperator)
            {
                var aggregateResult01 = (AggregateFromSeedResultOperator)resultOperator;

                var expression01 = VisitPredicateExpression(aggregateResult01.Seed);
                var funcExpression = (LambdaExpression)VisitPredicateExpression(aggregateResult01.Func);
                var resultSelectorParameter = (LambdaExpression)VisitPredicateExpression(aggregateResult01.OptionalResultSelector);

                // Without a result selector, the Aggregate<TSource, TAccumulate> overload is used
                // and the result type is the seed's type; with one, the three-type-argument
                // overload applies and the selector's return type is the result.
                Type[] typeArguments = resultSelectorParameter == null
                    ? new[] { GetCollectionElementType, expression01.Type }
                    : new[] { GetCollectionElementType, expression01.Type, resultSelectorParameter.ReturnType };

                Expression[] arguments = resultSelectorParameter == null
                    ? new[] { GetCollection, expression01, funcExpression }
                    : new[] { GetCollection, expression01, funcExpression, resultSelectorParameter };

                BuildSingleExpression(resultSelectorParameter == null ? expression01.Type : resultSelectorParameter.ReturnType, "Aggregate", typeArguments, arguments);
            }
            else if (resultOperator is AggregateResultOperator)
            {
                var aggregateResult01 = (AggregateResultOperator)resultOperator;

                var funcExpression = (LambdaExpression)VisitPredicateExpression(aggregateResult01.Func);

                // Seedless Aggregate folds elements of the current type, so the result type equals
                // the element type.
                BuildSingleExpression(GetCollectionElementType, "Aggregate", new[] { GetCollectionElementType }, new[] { GetCollection, funcExpression });
            }
            else if (resultOperator is AllResultOperator)
            {
                var allResult01 = (AllResultOperator)resultOperator;
                var predicateExpression = VisitPredicateExpression(allResult01.Predicate);

                // All, Any and Contains always run in memory and yield a one-element bool
                // sequence.
                BuildSingleExpression(typeof(bool), "All", new[] { GetCollectionElementType }, new[] { GetCollection, predicateExpression });
            }
            else if (resultOperator is AnyResultOperator)
            {
                var anyResult = (AnyResultOperator)resultOperator;

                BuildSingleExpression(typeof(bool), "Any", new[] { GetCollectionElementType }, new[] { GetCollection });
            }
            else if (resultOperator is AverageResultOperator)
            {
                var averageResult = (AverageResultOperator)resultOperator;

                if (IsTrivialSelect())
                {
                    AddObjectTableFieldsAsExpressionFields(fieldName => record => SQLFunctions.Avg(record.tf[fieldName]));

                    Type averageType = GetCollectionElementType == typeof(decimal) ? typeof(decimal) : typeof(double);

                    string convertMethodName = GetCollectionElementType == typeof(decimal) ? "ToDecimal" : "ToDouble";

                    BuildScalarExpression(averageType, convertMethodName);

                    GetCollectionElementType = averageType;
                }
                else
                {
                    // The return type is read from the Enumerable.Average overload for
                    // IEnumerable<T>, e.g. IEnumerable<int> gives double and IEnumerable<decimal?>
                    // gives decimal?; GetMethod returns null for an element type with no such
                    // overload.
                    BuildSingleExpression(typeof(Enumerable).GetMethod("Average", new[] { typeof(IEnumerable<>).MakeGenericType(GetCollectionElementType) }).ReturnType, "Average", Type.EmptyTypes, GetCollection);
                }
            }
            else if (resultOperator is CastResultOperator)
            {
                var castResult = (CastResultOperator)resultOperator;

                // special case for object type cast should they exist
                if (castResult.CastItemType != BaseObjectResourceType)
                {
                    // A cast to the base resource interface leaves both GetCollection and the
                    // element type unchanged.
                    BuildCollectionExpression("Cast", new[] { castResult.CastItemType }, GetCollection);

                    GetCollectionElementType = castResult.CastItemType;
                }
            }
            else if (resultOperator is ContainsResultOperator)
            {
                var containsResult = (ContainsResultOperator)resultOperator;
                var itemExpression = VisitPredicateExpression(containsResult.Item);

                BuildSingleExpression(typeof(bool), "Contains", new[] { GetCollectionElementType }, new[] { GetCollection, itemExpression });
            }
            else if (resultOperator is CountResultOperator)
            {
                var countResult = (CountResultOperator)resultOperator;
                // Distinct is detected anywhere in the model's operators, so Count after Distinct
                // becomes a distinct count.
                var isDistinct = queryModel.ResultOperators.OfType<DistinctResultOperator>().Any();

                BuildCountExpression(queryModel.SelectClause.Selector, isDistinct, isLong: false);
            }
            else if (resultOperator is DefaultIfEmptyResultOperator)
            {
                var defaultIfEmptyResult = (DefaultIfEmptyResultOperator)resultOperator;

                // The default value is passed as it is, without being visited.
                Expression[] arguments = defaultIfEmptyResult.OptionalDefaultValue == null
                    ? new[] { GetCollection }
                    : new[] { GetCollection, defaultIfEmptyResult.OptionalDefaultValue };

                BuildCollectionExpression("DefaultIfEmpty", new[] { GetCollectionElementType }, arguments);
            }
            else if (resultOperator is DistinctResultOperator)
            {
                var distinctResult = (DistinctResultOperator)resultOperator;

                // A trivial select keeps GetCollection untouched and only sets the query flag, so
                // the select stays trivial and a following Count or First can still be pushed into
                // the database.
                if (IsTrivialSelect())
                {
                    ObjectQuery.Distinct = true;
                }
                else
                {
                    BuildCollectionExpression("Distinct", new[] { GetCollectionElementType }, GetCollection);
                }
            }
            else if (resultOperator is ExceptResultOperator)
            {
                var exceptResult = (ExceptResultOperator)resultOperator;
                // The second source is rewritten by the select visitor, and the set operation runs
                // in memory.
                var source2Expression = VisitSelectExpression(exceptResult.Source2);

                BuildCollectionExpression("Except", new[] { GetCollectionElementType }, GetCollection, source2Expression);
            }
            else if (resultOperator is FirstResultOperator)
            {
                var firstResult = (FirstResultOperator)resultOperator;

                if (IsTrivialSelect())
                {
                    // A trivial First only limits the database query to one row; GetCollection
                    // remains a sequence with the same element type.
                    ObjectQuery.Top = 1;
                }
                else
                {
                    string firstMethodName = firstResult.ReturnDefaultWhenEmpty ? "FirstOrDefault" : "First";

                    BuildSingleExpression(GetCollectionElementType, firstMethodName, new[] { GetCollectionElementType }, GetCollection);
                }
            }
            else if (resultOperator is GroupResultOperator)
            {
                var groupResult = (GroupResultOperator)resultOperator;

                // Key and element selectors are rewritten with the projected visitors and then
                // wrapped in lambdas over this new parameter.
                ParameterExpression groupingParam = CreateObjectResourceElementParameter();                                        // Record0

                Expression keySelector = VisitPredicateProjectedExpression(groupResult.KeySelector);
                Expression elementSelector = VisitSelectProjectedExpression(groupResult.ElementSelector);

                // GroupBy<TSource, TKey, TElement> takes its key and element types from the
                // rewritten selectors.
                Type[] typeArguments = new[] { GetCollectionElementType, keySelector.Type, elementSelector.Type };

                Expression[] arguments = new[]
                                         {
                                             GetCollection,
                                             Expression.Lambda(keySelector, groupingParam),
                                             Expression.Lambda(elementSelector, groupingParam)
                                         };

                BuildCollectionExpression("GroupBy", typeArguments, arguments);

                GetCollectionElementType = typeof(IGrouping<,>).MakeGenericType(keySelector.Type, BaseObjectResourceType);        // BaseObjectResourceType note: literally re-selects items with LinqExtensions.GroupBy (LookupGrouping<TKey, TElement>) = select new StrongObjectResource<TElement>(record, convertRecord)
            }
            else if (resultOperator is IntersectResultOperator)
            {
                var intersectResult = (IntersectResultOperator)resultOperator;
                var source2Expression = VisitSelectExpression(intersectResult.Source2);

                BuildCollectionExpression("Intersect", new[] { GetCollectionElementType }, GetCollection, source2Expression);
            }
            else if (resultOperator is LastResultOperator)
            {
                var lastResult = (LastResultOperator)resultOperator;

                string lastMethodName = lastResult.ReturnDefaultWhenEmpty ? "LastOrDefault" : "Last";

                // Last and LastOrDefault always run in memory.
                BuildSingleExpression(GetCollectionElementType, lastMethodName, new[] { GetCollectionElementType }, GetCollection);
            }
            else if (resultOperator is LongCountResultOperator)
            {
                var longCountResult = (LongCountResultOperator)resultOperator;
                var isDistinct = queryModel.ResultOperators.OfType<DistinctResultOperator>().Any();

                BuildCountExpression(queryModel.SelectClause.Selector, isDistinct, isLong: true);
            }
            else if (resultOperator is MaxResultOperator)
            {
                var maxResult = (MaxResultOperator)resultOperator;

                if (IsTrivialSelect())
                {
                    AddObjectTableFieldsAsExpressionFields(fieldName => record => SQLFunctions.Max(record.tf[fieldName]));

                    // The field value is cast back to the existing element type, which is left
                    // unchanged.
                    BuildScalarExpression(GetCollectionElementType);
                }
                else
                {
                    // Type.EmptyTypes selects Enumerable's non-generic numeric overloads, so the
                    // element type must be one they accept; Min and Sum below work the same way.
                    BuildSingleExpression(GetCollectionElementType, "Max", Type.EmptyTypes, GetCollection);
                }
            }
            else if (resultOperator is MinResultOperator)
            {
                var minResult = (MinResultOperator)resultOperator;

                if (IsTrivialSelect())
                {
                    AddObjectTableFieldsAsExpressionFields(fieldName => record => SQLFunctions.Min(record.tf[fieldName]));

                    BuildScalarExpression(GetCollectionElementType);
                }
                else
                {
                    BuildSingleExpression(GetCollectionElementType, "Min", Type.EmptyTypes, GetCollection);
                }
            }
            else if (resultOperator is OfTypeResultOperator)
            {
                var ofTypeResult = (OfTypeResultOperator)resultOperator;

                BuildCollectionExpression("OfType", new[] { ofTypeResult.SearchedItemType }, GetCollection);

                GetCollectionElementType = ofTypeResult.SearchedItemType;
            }
            else if (resultOperator is ReverseResultOperator)
            {
                var reverseResult = (ReverseResultOperator)resultOperator;

                BuildCollectionExpression("Reverse", new[] { GetCollectionElementType }, GetCollection);
            }
            else if (resultOperator is SingleResultOperator)
            {
                var singleResult = (SingleResultOperator)resultOperator;

                // Same as First: the trivial case limits the query to one row and keeps the
                // sequence shape.
                if (IsTrivialSelect())
                {
                    ObjectQuery.Top = 1;
                }
                else
                {
                    string singleMethodName = singleResult.ReturnDefaultWhenEmpty ? "SingleOrDefault" : "Single";

                    BuildSingleExpression(GetCollectionElementType, singleMethodName, new[] { GetCollectionElementType }, GetCollection);
                }
            }
            else if (resultOperator is SkipResultOperator)
            {
                var skipResult = (SkipResultOperator)resultOperator;
                // In the trivial case the count must evaluate to an int without any query
                // parameters, because it is compiled and run immediately.
                var countExpression = VisitPredicateExpression(skipResult.Count);

                if (IsTrivialSelect())
                {
                    int top = Expression.Lambda<Func<int>>(countExpression).Compile()();

                    // With no pagination yet, a skip of 5 gives PaginationRowBegin 6 (rows start
                    // at 1) and PaginationNumberOfRows int.MaxValue.
                    if (ObjectQuery.Pagination.HasValue) // provide paging
                    {
                        int count = ObjectQuery.Pagination.Value.PaginationNumberOfRows;

                        if (count != int.MaxValue) // subtract from top only if not matching 'all notion'
                        {
                            count -= top;
                        }

                        // paging offset starts at 1. So, 0 skip => count 1 = 0 + 1
                        // so: offset = skipResult.Count + ObjectQuery.Pagination.Value.PaginationRowBegin
                        int paginationRowsBegin = top + ObjectQuery.Pagination.Value.PaginationRowBegin;

                        // Example: existing pagination begin 1 with 10 rows, then a skip of 3,
                        // gives begin 4 with 7 rows.
                        ObjectQuery.Pagination = new PaginationStruct
                        {
                            PaginationRowBegin = paginationRowsBegin,
                            PaginationNumberOfRows = count,
                        };
                    }
                    else // default skip in respect to pagination is 1.
                    {
                        // start after skipped rows or 1, if none....
                        ObjectQuery.Pagination = new PaginationStruct
                        {
                            PaginationRowBegin = 1 + top,
                            PaginationNumberOfRows = int.MaxValue,
                        };
                    }

                    // Top is cleared once pagination has been set.
                    ObjectQuery.Top = null;
                }
                else
                {
                    BuildCollectionExpression("Skip", new[] { GetCollectionElementType }, GetCollection, countExpression);
                }
            }
            else if (resultOperator is SumResultOperator)
            {
                var sumResult = (SumResultOperator)resultOperator;

                if (IsTrivialSelect())
                {
                    AddObjectTableFieldsAsExpressionFields(fieldName => record => SQLFunctions.Sum(record.tf[fieldName]));

                    BuildScalarExpression(GetCollectionElementType);
                }
                else
                {
                    BuildSingleExpression(GetCollectionElementType, "Sum", Type.EmptyTypes, GetCollection);
                }
            }
            else if (resultOperator is TakeResultOperator)
            {
                var takeResult = (TakeResultOperator)resultOperator;
                var countExpression = VisitPredicateExpression(takeResult.Count);

                if (IsTrivialSelect())
                {
                    // Like Skip, the count must evaluate to an int without query parameters.
                    int top = Expression.Lambda<Func<int>>(countExpression).Compile()();

                    // Example: Skip(3) then Take(10) first sets pagination to begin 4 with
                    // int.MaxValue rows, and Take then keeps begin 4 and sets 10 rows.
                    if (ObjectQuery.Pagination.HasValue) // override pagination number of rows
                    {
                        ObjectQuery.Pagination = new PaginationStruct
                        {
                            PaginationRowBegin = ObjectQuery.Pagination.Value.PaginationRowBegin,
                            PaginationNumberOfRows = top,
                        };
                    
                        ObjectQuery.Top = null;
                    }
                    else
                    {
                        // Without pagination the count becomes a plain row limit.
                        ObjectQuery.Top = top;
                    }
                }
                else
                {
                    // Take, Skip and the set operations wrap GetCollection without changing its
                    // element type.
                    BuildCollectionExpression("Take", new[] { GetCollectionElementType }, GetCollection, countExpression);
                }
            }
            else if (resultOperator is UnionResultOperator)
            {
                var unionResult = (UnionResultOperator)resultOperator;
                var source2Expression = VisitSelectExpression(unionResult.Source2);

                BuildCollectionExpression("Union", new[] { GetCollectionElementType }, GetCollection, source2Expression);
            }

            base.VisitResultOperator(resultOperator, queryModel, index);
        }

        public override void VisitSelectClause(SelectClause selectClause, QueryModel queryModel)
        {
            // select o
            // select new Order... <-- in order to know if select transformed we maintain a select map (or change all query methods to temp-query produce once-result-only methodology)

            Expression selector = VisitSelectExpression(selectClause.Selector);

            // This is the starting point every result operator builds on, and the shape
            // IsTrivialSelect looks for: records.Select(record => selector) with TSource Record
            // and TResult the selector's type.
            Type[] typeArguments = new[] { typeof(Record), selector.Type };

            Expression[] arguments = new Expression[]
                                     {
                                         SequenceParameter,
                                         Expression.Lambda(selector, ElementParameter)
                                     };

            BuildCollectionExpression("Select", typeArguments, arguments);

            // Result operators read this type to pick Enumerable overloads.
            GetCollectionElementType = selector.Type;

            base.VisitSelectClause(selectClause, queryModel);
        }

        public override void VisitWhereClause(WhereClause whereClause, QueryModel queryModel, int index)
        {
            // from o in Orders where o.Total > 10 select o
            // from e in employees where e.salary > 4 select new { e.ID, e.name}

            Expression whereExpression = VisitPredicateExpression(whereClause.Predicate);

            // Only a lambda's body is kept and rebound to the shared Record parameter, so the body
            // must refer to that parameter rather than to the lambda's own, or compiling the where
            // fails.
            if (whereExpression is LambdaExpression)
            {
                whereExpression = ((LambdaExpression)whereExpression).Body;
            }

            Expression<Func<Record, bool>> whereExpr = Expression.Lambda<Func<Record, bool>>(whereExpression, ElementParameter);

            // Each where clause adds its own filter, so several where clauses in one query all
            // reach the ObjectQuery.
            ObjectQuery.AddWhere(whereExpr, false);

            base.VisitWhereClause(whereClause, queryModel, index);
        }
    }
}
