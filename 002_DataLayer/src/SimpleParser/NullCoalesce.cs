/*
 * Represents a null-coalescing node over two operand nodes of identical type, and it reports the
 * left node's type.
 */
using System;

namespace DataLayer.SimpleParser
{
    [Serializable]
    public sealed class NullCoalesce : ITypeValue
    {
        private ITypeValue _Left;
        private ITypeValue _Right;

        #region ITypeValue Members

        public Type Type
        {
            get { return _Left.Type; }
        }
        public NullCoalesce(ITypeValue left, ITypeValue right)
        {
            if (left == null || right == null)
            {
                throw new ArgumentNullException();
            }
            // Types must match exactly, so an Int32 left with an Int64 right is rejected here.
            if (left.Type != right.Type)
            {
                throw new ArgumentException();
            }
            _Left = left;
            _Right = right;
        }

        public Object GetValue()
        {
            Object left = _Left.GetValue();

            // The right node is evaluated only when the left value is null.
            if (left == null)
            {
                return _Right.GetValue();
            }
            return left;
        }

        #endregion ITypeValue Members
    }
}
