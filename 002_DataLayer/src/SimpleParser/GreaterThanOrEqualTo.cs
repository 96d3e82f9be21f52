/*
 * Represents a Boolean >= node whose operand types must pass IsComparable. The typed GetValue
 * returns whether a result exists, and the untyped GetValue turns a missing result into null.
 */
using System;

namespace DataLayer.SimpleParser
{
    [Serializable]
    public sealed class GreaterThanOrEqualTo : ITypeValue<Boolean>
    {
        private ITypeValue _Left;
        private ITypeValue _Right;

        #region ITypeValue<Boolean> Members

        public Type Type
        {
            get { return typeof(Boolean); }
        }

        public GreaterThanOrEqualTo(ITypeValue left, ITypeValue right)
        {
            if (left == null || right == null)
            {
                throw new ArgumentNullException();
            }
            if (!ExpressionUtility.IsComparable(left.Type, right.Type))
            {
                throw new ArgumentException();
            }
            _Left = left;
            _Right = right;
        }

        public Object GetValue()
        {
            Boolean value;

            if (!GetValue(out value))
            {
                return null;
            }
            return value;
        }

        public Boolean GetValue(out Boolean value)
        {
            Object left = _Left.GetValue(), right = _Right.GetValue();

            value = false;
            // With a value-typed left operand, a null on either side means no result.
            // _Right.GetValue() is called a second time here, so on this path the right operand is
            // evaluated twice.
            if (_Left.Type.IsValueType)
            {
                if (left == null)
                {
                    return false;
                }
                if ((right = _Right.GetValue()) == null)
                {
                    return false;
                }
            }
            // This point is reached with a null only for a reference-typed left operand, and such
            // a null gives a definite false.
            if (left == null || right == null)
            {
                return true;
            }
            // Mixed numeric types are compared in their relaxed type. For example, Byte 5 and
            // SByte -1 compare as Int32, giving true.
            value = ExpressionUtility.Compare(left, right) >= 0;
            return true;
        }

        #endregion ITypeValue<Boolean> Members
    }
}
