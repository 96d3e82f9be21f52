/*
 * Tests a numeric left value against the given Range array as Range.IsWithinRange decides; a null
 * left value makes the result unknown.
 */
namespace DataLayer.SimpleParser
{
  using System;

  [Serializable]
  public sealed class InRange : ITypeValue<bool>
  {
    private ITypeValue _Left;

    private Range[] _Ranges;

    public Type Type
    {
      get { return typeof(bool); }
    }

    public InRange(ITypeValue left, Range[] ranges)
    {
      if (left == null ||
          ranges == null)
      {
        throw new ArgumentNullException();
      }

      if (!Type.GetTypeCode(left.Type).IsNumeric())
      {
        throw new ArgumentException();
      }

      _Left = left;
      _Ranges = ranges;
    }

    public object GetValue()
    {
      bool value;

      if (!GetValue(out value))
      {
        return null;
      }

      return value;
    }

    public bool GetValue(out bool value)
    {
      var left = (IConvertible)_Left.GetValue();

      if (left == null)
      {
        value = false;

        return false;
      }

      // The value is converted to long first, so a fractional operand is rounded by IConvertible,
      // and a UInt64 above long.MaxValue throws OverflowException.
      value = Range.IsWithinRange(left.ToInt64(null), _Ranges);
      
      return true;
    }
  }
}
