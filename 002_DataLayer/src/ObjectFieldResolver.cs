/*
 * Resolves field references against one record, found by id in a DataModel, for expression
 * evaluation. Each lookup goes through the model with the pure-values flag given at construction.
 * Prompt values and field metadata are not provided and always come back null, and TableKey is
 * never assigned here.
 */
using System.Linq.Expressions;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public class ObjectFieldResolver : IFieldResolver
    {
        private readonly DataModel _dataModel;
        private readonly string _recordId;
        private readonly bool _usePureValues;

        public string TableKey { get; private set; }

        public ObjectFieldResolver(DataModel dataModel, string recordId, bool usePureValues = false)
        {
            _dataModel = dataModel;
            _recordId = recordId;
            _usePureValues = usePureValues;
        }

        public Expression ToSQLExpression(string fieldRef, ParameterExpression lambdaParam)
        {
            // The record's current value is read once, when the expression is built, and embedded
            // as a constant; later changes to the record are not seen by that expression.
            return Expression.Constant(_dataModel.TryGetFieldValue(_recordId, fieldRef, _usePureValues));
        }

        public object GetValue(string fieldRef, ExpressionEvals expressionEvals = null)
        {
            return _dataModel.GetFieldValue(_recordId, fieldRef, _usePureValues);
        }

        public object GetPromptValue(string message)
        {
            return null;
        }

        public string GetStringValue(string fieldRef, ExpressionEvals expressionEvals = null)
        {
            object value = _dataModel.GetFieldValue(_recordId, fieldRef, _usePureValues);
            if (value != null)
            {
                return value.ToString();
            }
            return null;
        }

        public string Id
        {
            get { return _recordId; }
        }

        public IFieldMetaData GetFieldMetaData(string fieldRef)
        {
            return null;
        }

        public DataObject GetDataObject()
        {
            DataObject dataObject;
            // When the record id is absent from Objects, the lookup fails and the method returns
            // null.
            _dataModel.Objects.TryGetValue(_recordId, out dataObject);
            return dataObject;
        }
    }
}
