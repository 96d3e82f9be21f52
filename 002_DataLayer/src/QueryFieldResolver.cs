/*
 * Resolves field references for one table key against a query result Record, either by reading
 * values directly or by building LINQ expressions that read them per row. Values come from the
 * record's current "of" data or from its "original_of" data, depending on the selector qualifier.
 * Table metadata is found by matching TableKey in the record's object table map, and that metadata
 * supplies the primary key used for Id and object references.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using DataLayer.AbsoluteReferences;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public class QueryFieldResolver : IQualifiedFieldResolver, IFieldResolver, IObjectReferenceProvider
    {
        private Record r;

        public string TableKey { get; private set; }

        /// <summary>
        /// Leaves the record null, so only ToSQLExpression can be used; GetValue, Id and the
        /// object-reference members all dereference the record.
        /// </summary>
        public QueryFieldResolver(string k)
        {
            r = null;
            TableKey = k;
        }

        public QueryFieldResolver(Record ir, string k)
        {
            r = ir;
            TableKey = k;
        }

        public Expression ToSQLExpression(string fieldRef, ParameterExpression lambdaParam)
        {
            // Builds param.of[TableKey, fieldRef] through reflection on the two-string indexer, so
            // each row is read when the compiled lambda runs.
            Expression objectRecord = Expression.MakeMemberAccess(lambdaParam, typeof(Record).GetMember("of")[0]);
            MethodInfo indexer = typeof(ObjectRecord).GetMethod("get_Item", new[] { typeof(string), typeof(string) });
            return Expression.Call(objectRecord, indexer, Expression.Constant(TableKey), Expression.Constant(fieldRef));
        }

        public object GetValue(string fieldRef, ExpressionEvals expressionEvals)
        {
            return GetValueInternal(fieldRef, expressionEvals, SelectorQualifierType.Current).GetValue();
        }

        public object GetPromptValue(string message)
        {
            return null;
        }

        public string GetStringValue(string fieldRef, ExpressionEvals expressionEvals)
        {
            return GetValueInternal(fieldRef, expressionEvals, SelectorQualifierType.Current).GetString();
        }

        public string Id
        {
            get { return r.of[TableKey, GetTableMeta().PrimaryKeyFieldRef].GetString(); }
        }

        private ObjectDataValue GetValueInternal(string fieldRef, ExpressionEvals expressionEvals, SelectorQualifierType qualifierType = SelectorQualifierType.Current)
        {
            return GetObjectRecord(qualifierType).GetObjectDataValue(TableKey, fieldRef, expressionEvals);
        }

        private ObjectRecord GetObjectRecord(SelectorQualifierType qualifierType)
        {
            // Current reads the live data and Neutral reads original_of; any other value,
            // including a combined flag, throws NotSupportedException.
            switch (qualifierType)
            {
                case SelectorQualifierType.Current:
                    return r.of;
                case SelectorQualifierType.Neutral:
                    return r.original_of;
                default:
                    throw new NotSupportedException(qualifierType.ToString());
            }
        }

        public object GetValue(string fieldRef, ISelectorQualifier qualifier, ExpressionEvals expressionEvals)
        {
            return GetValueInternal(fieldRef, expressionEvals, qualifier.Qualifier).GetValue();
        }

        public SelectorQualifierType SupportedQualifiers
        {
            get { return SelectorQualifierType.Current | SelectorQualifierType.Neutral; }
        }

        ObjectReference IObjectReferenceProvider.ObjectReference
        {
            get
            {
                ITableMetaData tableMeta = GetTableMeta();
                // Returns a reference only when the primary key column was selected into the
                // record; otherwise both parts are null.
                if (r.HasQueryField(TableKey + "." + tableMeta.PrimaryKeyFieldRef))
                {
                    return new ObjectReference(tableMeta.TableRef, r.of[TableKey, tableMeta.PrimaryKeyFieldRef].GetString());
                }
                return new ObjectReference(null, null);
            }
        }

        ValidatedFieldInfo IObjectReferenceProvider.GetValidatedField(string fieldRef)
        {
            ITableMetaData tableMeta = GetTableMeta();
            return DatabaseFieldResolver.GetValidatedField(fieldRef, tableMeta, r.m_objectTableMap.SessionContext, r.m_objectTableMap.Connection);
        }

        private ITableMetaData GetTableMeta()
        {
            // First throws InvalidOperationException when no table in the map has this key.
            return r.m_objectTableMap.Tables.First(t => t.TableKey == TableKey).Table;
        }

        public IFieldMetaData GetFieldMetaData(string fieldRef)
        {
            return null;
        }
    }
}
