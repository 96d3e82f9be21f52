using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Remotion.Linq;
using Remotion.Linq.Clauses;
using Remotion.Linq.Clauses.Expressions;

namespace DataLayer.QuerySupport
{
    /// <summary>
    /// Extends the Remotion.Linq IQueryModelVisitor; analysis results land in the properties below,
    /// and the Build methods turn them into expressions.
    /// </summary>
    public interface IObjectQueryModelVisitor : IQueryModelVisitor
    {
        /// <summary>
        /// Gets <see cref="ObjectQuery"/> of analyzed LINQ query.
        /// </summary>
        ObjectQuery ObjectQuery { get; }

        /// <summary>
        /// Gets sequence source expression of analyzed LINQ query.
        /// </summary>
        Expression GetCollection { get; }

        System.Type BaseObjectResourceType { get; }

        /// <summary>
        /// Gets type of sequence elements.
        /// </summary>
        System.Type GetCollectionElementType { get; }

        /// <summary>
        /// Gets parameter of sequence elements.
        /// </summary>
        ParameterExpression ElementParameter { get; }

        /// <summary>
        /// Gets parameter of object's fields.
        /// </summary>
        ParameterExpression FieldNameParameter { get; }

        ParameterExpression SequenceParameter { get; }

        /// <summary>
        /// Keys and values are untyped object, so callers cast both.
        /// </summary>
        Dictionary<object, object> Projections { get; }

        /// <summary>
        /// Gets object tables.
        /// </summary>
        Dictionary<string, ObjectTable> ObjectTables { get; }

        /// <summary>
        /// One stack per key: the last table key pushed is read first, the same order as
        /// ObjectResourceElementParameters.
        /// </summary>
        Dictionary<string, Stack<string>> ObjectTableKeys { get; }

        /// <summary>
        /// Gets object resource element parameters.
        /// First element is the last created parameter for join resource.
        /// </summary>
        Stack<ParameterExpression> ObjectResourceElementParameters { get; }

        /// <summary>
        /// Gets object table field names.
        /// </summary>
        LinkedList<KeyValuePair<string, string>> ObjectTableFieldNames { get; }

        /// <summary>
        /// Adds expression fields to <see cref="ObjectTable"/> for each field name specified in <see cref="ObjectTableFieldNames"/>.
        /// </summary>
        /// <param name="expressionFieldFactory">Expression field creation delegate.</param>
        void AddObjectTableFieldsAsExpressionFields(Func<string, Expression<Func<Record, DataValue>>> expressionFieldFactory);

        /// <summary>
        /// Builds <see cref="BusinessObjectQuery{TBusinessObject}"/> expression based on results of query analysis.
        /// </summary>
        /// <param name="methodName">Name of a <see cref="BusinessObjectQueryProvider"/> method.</param>
        /// <param name="typeArguments">Generic arguments of a <see cref="BusinessObjectQueryProvider"/> method.</param>
        /// <param name="arguments">Arguments of a <see cref="BusinessObjectQueryProvider"/> method.</param>
        void BuildCollectionExpression(string methodName, System.Type[] typeArguments, params Expression[] arguments);

        /// <summary>
        /// isDistinct and isLong are independent, giving four count forms from one method.
        /// </summary>
        void BuildCountExpression(Expression selector, bool isDistinct, bool isLong);

        /// <summary>
        /// Three overloads: element type only, with a field selector expression, or with a
        /// conversion method name.
        /// </summary>
        void BuildScalarExpression(System.Type scalarElementType);

        void BuildScalarExpression(System.Type scalarElementType, Expression fieldSelector);

        void BuildScalarExpression(System.Type scalarElementType, string convertMethodName);

        ParameterExpression CreateObjectResourceElementParameter();

        /// <summary>
        /// convertRecord turns a Record into a name-to-value dictionary for the new object
        /// resource.
        /// </summary>
        Expression CreateObjectResourceNewExpression(
            System.Type objectResourceType, Expression<Func<Record, IDictionary<string, object>>> convertRecord);

        string GetFieldName(MethodCallExpression methodCall);

        /// <summary>
        /// Overloads mirror BuildScalarExpression: no argument, a target Type, or a conversion
        /// method name.
        /// </summary>
        Expression GetFieldSelector();

        Expression GetFieldSelector(System.Type convertFieldType);

        Expression GetFieldSelector(string convertMethodName);

        ConstructorInfo GetObjectResourceConstructor(System.Type objectResourceType);

        /// <summary>
        /// One overload for each Remotion.Linq source form: join, group join, main from clause and
        /// source reference.
        /// </summary>
        System.Type GetObjectResourceType(JoinClause joinClause);

        System.Type GetObjectResourceType(GroupJoinClause groupJoinClause);

        System.Type GetObjectResourceType(MainFromClause fromClause);

        System.Type GetObjectResourceType(QuerySourceReferenceExpression querySourceReference);

        /// <summary>
        /// Maps an object resource type to its object type; GetTableRef then maps that object type
        /// to a table ref.
        /// </summary>
        System.Type GetObjectType(System.Type objectResourceType);

        string GetTableRef(System.Type objectType);

        /// <summary>
        /// Determines whether query analysis result represents a trivial LINQ query.
        /// Trivial LINQ query is one that contains <code>select element;</code> clause only.
        /// </summary>
        /// <returns><code>True</code> if current <see cref="ObjectQuery"/> is trivial, <code>false</code> otherwise.</returns>
        bool IsTrivialSelect();

        /// <summary>
        /// Gets not-converted expression from converted one.
        /// </summary>
        /// <param name="expression">Converted expression.</param>
        /// <returns>Not-converted <see cref="Expression"/> stripped from Convert expression.</returns>
        Expression StripConvert(Expression expression);

        /// <summary>
        /// Gets not quoted expression from quoted one.
        /// </summary>
        /// <param name="expression">Quoted expression.</param>
        /// <returns>Not-quoted <see cref="Expression"/> stripped from Quote expression.</returns>
        Expression StripQuote(Expression expression);
    }
}
