/*
 * Negates one numeric ITypeValue. The constructor uses getReturnTypeCode to pick a result TypeCode
 * wide enough for the negated value. GetValue negates the operand in the matching C# arithmetic so
 * that the boxed result agrees with Type; a null operand value gives null.
 */
namespace DataLayer.SimpleParser
{
  using System;

  [Serializable]
  public sealed class UnaryMinus : ITypeValue
  {
    private TypeCode _TypeCode;

    private ITypeValue _Value;

    public Type Type
    {
      get { return ExpressionUtility.GetType(_TypeCode); }
    }

    public UnaryMinus(ITypeValue value)
    {
      if (value == null)
      {
        throw new ArgumentNullException();
      }

      var code = Type.GetTypeCode(value.Type);

      if (!code.IsNumeric())
      {
        throw new ArgumentException(string.Format("Cann't convert '{0}' to numeric type.", value.Type.Name));
      }

      _TypeCode = getReturnTypeCode(code);
      _Value = value;
    }

    public object GetValue()
    {
      var value = _Value.GetValue();

      if (value == null)
      {
        return null;
      }

      // The switch uses the operand's type rather than _TypeCode because each case unboxes the
      // exact operand type; a boxed value of any other type throws InvalidCastException.
      switch (Type.GetTypeCode(_Value.Type))
      {
        case TypeCode.Byte:
          return -(byte)value;
        case TypeCode.SByte:
          return -(sbyte)value;
        case TypeCode.Int16:
          return -(short)value;
        case TypeCode.UInt16:
          return -(ushort)value;
        case TypeCode.Int32:
          return -(int)value;
        // uint is widened to long before negating, so 4000000000 becomes -4000000000, which fits
        // Int64 but not int.
        case TypeCode.UInt32:
          return -(long)(uint)value;
        case TypeCode.Int64:
          return -(long)value;
        // ulong cannot be negated in C#, so it goes through decimal, which matches the Decimal
        // result code.
        case TypeCode.UInt64:
          return -(decimal)(ulong)value;
        case TypeCode.Decimal:
          return -(decimal)value;
        case TypeCode.Single:
          return -(float)value;
        case TypeCode.Double:
          return -(double)value;
        default:
          throw ExpressionUtility.CreateExceptionForShouldNotBeHere();
      }
    }

    /// <summary>
    /// Follows C# unary minus promotion, so small integers yield Int32, and widens UInt32 to Int64
    /// and UInt64 to Decimal so that any negated unsigned value still fits.
    /// </summary>
    private static TypeCode getReturnTypeCode(TypeCode typecode)
    {
      switch (typecode)
      {
        case TypeCode.SByte:
        case TypeCode.Byte:
        case TypeCode.Int16:
        case TypeCode.UInt16:
        case TypeCode.Int32:
          return TypeCode.Int32;
        case TypeCode.UInt32:
        case TypeCode.Int64:
          return TypeCode.Int64;
        case TypeCode.UInt64:
        case TypeCode.Decimal:
          return TypeCode.Decimal;
        case TypeCode.Single:
        case TypeCode.Double:
          return typecode;
        default:
          throw ExpressionUtility.CreateExceptionForShouldNotBeHere();
      }
    }
  }
}
