/*
 * Represents a null-coalescing node for two numeric operand nodes. Its result type is their
 * relaxed numeric type, and whichever value is chosen is converted to that type.
 */
using System;

namespace DataLayer.SimpleParser
{
    [Serializable]
    public sealed class NumericNullCoalesce : ITypeValue
    {
        private ITypeValue _Left;
        private ITypeValue _Right;
        private Type _Type;

        #region ITypeValue Members

        public Type Type
        {
            get { return _Type; }
        }
        public NumericNullCoalesce(ITypeValue left, ITypeValue right)
        {
            if (left == null || right == null)
            {
                throw new ArgumentNullException();
            }
            TypeCode left2 = Type.GetTypeCode(left.Type), right2 = Type.GetTypeCode(right.Type);
            if (!ExpressionUtility.IsNumeric(left2) || !ExpressionUtility.IsNumeric(right2))
            {
                throw new ArgumentException();
            }
            _Left = left;
            _Right = right;
            // Example: Int32 with Double gives Double, and Int16 with UInt32 gives Int64.
            _Type = ExpressionUtility.GetType(ExpressionUtility.GetRelaxedNumericType(left2, right2));
        }

        public Object GetValue()
        {
            Object value = _Left.GetValue();

            if (value != null)
            {
                // Conversion goes through IConvertible.ToType, so an Int32 value 3 comes back as
                // Double 3.0. A value outside the target range, such as a UInt64 above
                // Int64.MaxValue relaxed to Int64, throws OverflowException.
                return ((IConvertible)value).ToType(Type, null);
            }
            value = _Right.GetValue();
            if (value != null)
            {
                return ((IConvertible)value).ToType(Type, null);
            }
            return null;
        }

        #endregion ITypeValue Members
    }
}
