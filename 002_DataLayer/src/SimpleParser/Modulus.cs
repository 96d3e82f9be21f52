/*
 * Computes the remainder of two numeric ITypeValue operands. The constructor validates both
 * operand types and fixes the result TypeCode, taken from toTypeCode or, when that is Object, from
 * ExpressionUtility.GetRelaxedNumericType over both codes. GetValue evaluates the operands again
 * on each call and returns null if either is null.
 */
namespace DataLayer.SimpleParser
{
  using System;

  [Serializable]
  public sealed class Modulus : ITypeValue
  {
    private TypeCode _TypeCode;

    private ITypeValue _Left;

    private ITypeValue _Right;

    public Type Type
    {
      get { return ExpressionUtility.GetType(_TypeCode); }
    }

    public Modulus(ITypeValue left, ITypeValue right, TypeCode toTypeCode = TypeCode.Object)
    {
      if (left == null ||
          right == null)
      {
        throw new ArgumentNullException();
      }

      var leftcode = Type.GetTypeCode(left.Type);
      var rightcode = Type.GetTypeCode(right.Type);

      if (!leftcode.IsNumeric() ||
          !rightcode.IsNumeric() ||
          toTypeCode != TypeCode.Object && !toTypeCode.IsNumeric())
      {
        throw new ArgumentException();
      }

      _Left = left;
      _Right = right;
      _TypeCode = toTypeCode != TypeCode.Object ? toTypeCode : ExpressionUtility.GetRelaxedNumericType(leftcode, rightcode);
    }

    public object GetValue()
    {
      IConvertible left;
      IConvertible right;

      // Left is evaluated first, and a null there skips evaluation of the right operand.
      if ((left = (IConvertible)_Left.GetValue()) == null ||
          (right = (IConvertible)_Right.GetValue()) == null)
      {
        return null;
      }

      // C# remainders take the sign of the dividend, so -7 % 3 is -1. A zero divisor throws
      // DivideByZeroException for integers and decimal but gives NaN for Single and Double.
      switch (_TypeCode)
      {
        // The small integer types compute the remainder in int and narrow it by cast.
        case TypeCode.Byte:
          return (byte)(left.ToInt32(null) % right.ToInt32(null));
        case TypeCode.SByte:
          return (sbyte)(left.ToInt32(null) % right.ToInt32(null));
        case TypeCode.Int16:
          return (short)(left.ToInt32(null) % right.ToInt32(null));
        case TypeCode.UInt16:
          return (ushort)(left.ToInt32(null) % right.ToInt32(null));
        case TypeCode.Int32:
          return left.ToInt32(null) % right.ToInt32(null);
        case TypeCode.UInt32:
          return left.ToUInt32(null) % right.ToUInt32(null);
        case TypeCode.Int64:
          return left.ToInt64(null) % right.ToInt64(null);
        case TypeCode.UInt64:
          return left.ToUInt64(null) % right.ToUInt64(null);
        // Single computes the remainder in double and narrows the result to float.
        case TypeCode.Single:
          return (float)(left.ToDouble(null) % right.ToDouble(null));
        case TypeCode.Double:
          return (double)(left.ToDouble(null) % right.ToDouble(null));
        case TypeCode.Decimal:
          return left.ToDecimal(null) % right.ToDecimal(null);
        default:
          throw ExpressionUtility.CreateExceptionForShouldNotBeHere();
      }
    }
  }
}
