/*
 * Takes the bitwise complement of one integer-typed ITypeValue and keeps the operand's own Type
 * for the result, so GetValue narrows the complement back to that type; a null operand value gives
 * null.
 */
namespace DataLayer.SimpleParser
{
  using System;

  [Serializable]
  public sealed class BitwiseComplement : ITypeValue
  {
    private ITypeValue _Value;

    public Type Type
    {
      get { return _Value.Type; }
    }

    public BitwiseComplement(ITypeValue value)
    {
      if (value == null)
      {
        throw new ArgumentNullException();
      }
      
      var code = Type.GetTypeCode(value.Type);

      if (!code.IsInteger())
      {
        throw new ArgumentException(string.Format("Cann't convert '{0}' to integer type.", value.Type.Name));
      }

      _Value = value;
    }

    public object GetValue()
    {
      var value = _Value.GetValue();

      if (value == null)
      {
        return null;
      }

      // Each case unboxes to exactly _Value.Type, so the operand must return a boxed value of that
      // type or the cast throws InvalidCastException. Byte 15 complements to int -16, which
      // narrows to 240 when unchecked.
      switch (Type.GetTypeCode(_Value.Type))
      {
        case TypeCode.Byte:
          return (byte)~(byte)value;
        case TypeCode.SByte:
          return (sbyte)~(sbyte)value;
        case TypeCode.Int16:
          return (short)~(short)value;
        case TypeCode.UInt16:
          return (ushort)~(ushort)value;
        case TypeCode.Int32:
          return ~(int)value;
        case TypeCode.UInt32:
          return ~(uint)value;
        case TypeCode.Int64:
          return ~(long)value;
        case TypeCode.UInt64:
          return ~(ulong)value;
        default:
          throw ExpressionUtility.CreateExceptionForShouldNotBeHere();
      }
    }
  }
}
