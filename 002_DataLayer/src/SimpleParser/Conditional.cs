/*
 * Represents a ternary conditional node that picks one of two branch nodes according to a
 * Boolean-typed condition node.
 */
using System;

namespace DataLayer.SimpleParser
{
    [Serializable]
    public sealed class Conditional : ITypeValue
    {
        private ITypeValue _Condition;
        private ITypeValue _Left;
        private ITypeValue _Right;
        private Type _Type;

        #region ITypeValue Members

        public Type Type
        {
            get { return _Type; }
        }

        public Conditional(ITypeValue condition, ITypeValue left, ITypeValue right, TypeCode toTypeCode = TypeCode.Object)
        {
            if (condition == null || left == null || right == null)
            {
                throw new ArgumentNullException();
            }
            Type type;
            // The branches need an assign type, otherwise ArgumentException is thrown. For
            // example, Int32 with Double gives Int32, and DBNull with String gives String.
            if (condition.Type != typeof(Boolean) || (type = ExpressionUtility.GetAssignType(left.Type, right.Type)) == null)
            {
                throw new ArgumentException();
            }
            _Condition = condition;
            _Left = left;
            _Right = right;
            _Type = type;
        }

        public Object GetValue()
        {
            // A null condition yields null without evaluating either branch. Otherwise only the
            // chosen branch runs, and its value is returned as produced, without conversion to
            // Type.
            Object condition = _Condition.GetValue();

            if (condition == null)
            {
                return null;
            }
            if (!((Boolean)condition))
            {
                return _Right.GetValue();
            }
            return _Left.GetValue();
        }

        #endregion ITypeValue Members
    }
}
