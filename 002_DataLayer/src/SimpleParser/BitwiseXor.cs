/*
 * Represents a bitwise XOR node over two integer-typed operand nodes, whose value is computed only
 * when GetValue is called. The constructor checks the operands and fixes the result type code.
 * That code is either an explicit integer toTypeCode or, when toTypeCode is Object, the relaxed
 * type of the two operand types.
 */
using System;

namespace DataLayer.SimpleParser
{
    [Serializable]
    public sealed class BitwiseXor : ITypeValue
    {
        /// <summary>
        /// Always one of the eight integer codes, since relaxing two integer codes only ever yields
        /// an integer code.
        /// </summary>
        private TypeCode _TypeCode;
        private ITypeValue _Left;
        private ITypeValue _Right;

        #region ITypeValue Members

        public Type Type
        {
            get { return ExpressionUtility.GetType(_TypeCode); }
        }
        public BitwiseXor(ITypeValue left, ITypeValue right, TypeCode toTypeCode = TypeCode.Object)
        {
            if (left == null || right == null)
            {
                throw new ArgumentNullException();
            }
            TypeCode left2 = Type.GetTypeCode(left.Type), right2 = Type.GetTypeCode(right.Type);
            if (
                    !ExpressionUtility.IsInteger(left2) || !ExpressionUtility.IsInteger(right2) ||
                    (toTypeCode != TypeCode.Object && !ExpressionUtility.IsInteger(toTypeCode))
                )
            {
                throw new ArgumentException();
            }
            _Left = left;
            _Right = right;
            // Example: Byte with UInt32 relaxes to UInt32, and SByte with UInt32 relaxes to Int64.
            _TypeCode = (toTypeCode != TypeCode.Object ? toTypeCode : ExpressionUtility.GetRelaxedNumericType(left2, right2));
        }

        public Object GetValue()
        {
            IConvertible left, right;

            // The right operand is evaluated only when the left value is non-null, and a null on
            // either side yields null.
            if ((left = (IConvertible)_Left.GetValue()) == null || (right = (IConvertible)_Right.GetValue()) == null)
            {
                return null;
            }
            switch (_TypeCode)
            {
                case TypeCode.Byte:
                    // Narrow results are computed in Int32 and truncated unchecked. With
                    // toTypeCode Byte and Int32 operands 0x1F0 and 0x0F, the XOR is 0x1FF, which
                    // becomes 0xFF.
                    return unchecked((Byte)(left.ToInt32(null) ^ right.ToInt32(null)));
                case TypeCode.SByte:
                    return unchecked((SByte)(left.ToInt32(null) ^ right.ToInt32(null)));
                case TypeCode.Int16:
                    return unchecked((Int16)(left.ToInt32(null) ^ right.ToInt32(null)));
                case TypeCode.UInt16:
                    return unchecked((UInt16)(left.ToInt32(null) ^ right.ToInt32(null)));
                case TypeCode.Int32:
                    return (Int32)(left.ToInt32(null) ^ right.ToInt32(null));
                case TypeCode.UInt32:
                    return (UInt32)(left.ToUInt32(null) ^ right.ToUInt32(null));
                case TypeCode.Int64:
                    return (Int64)(left.ToInt64(null) ^ right.ToInt64(null));
                case TypeCode.UInt64:
                    return (UInt64)(left.ToUInt64(null) ^ right.ToUInt64(null));
            }
            throw ExpressionUtility.CreateExceptionForShouldNotBeHere();
        }

        #endregion ITypeValue Members
    }
}
