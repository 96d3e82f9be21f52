/*
 * Tests two ITypeValue operands for equality through ExpressionUtility.IsEqual, with a third
 * state: GetValue(out) returns false when the result is unknown, and the object GetValue turns
 * that into null.
 */
namespace DataLayer.SimpleParser
{
  using System;

  [Serializable]
  public sealed class Equality : ITypeValue<bool>
  {
    private ITypeValue _Left;

    private ITypeValue _Right;

    public Type Type
    {
      get { return typeof(bool); }
    }

    public Equality(ITypeValue left, ITypeValue right)
    {
      if (left == null ||
          right == null)
      {
        throw new ArgumentNullException();
      }

      if (!ExpressionUtility.IsEquatable(left.Type, right.Type))
      {
        throw new ArgumentException();
      }

      _Left = left;
      _Right = right;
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
      var left = _Left.GetValue();
      var right = _Right.GetValue();

      value = false;

      // A null value makes the result unknown only when both operand types are value types;
      // otherwise nulls are passed on to IsEqual.
      if (_Left.Type.IsValueType && _Right.Type.IsValueType)
      {
        if (left == null || right == null)
        {
          return false;
        }
      }

      value = ExpressionUtility.IsEqual(left, right);
      
      return true;
    }
  }
}
