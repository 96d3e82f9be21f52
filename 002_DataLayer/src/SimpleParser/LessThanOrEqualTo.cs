/*
 * Reports whether the left ITypeValue is at most the right one, meaning ExpressionUtility.Compare
 * returns zero or less; the constructor requires IsComparable types. GetValue(out) returns false
 * for an unknown result, which the object GetValue shows as null.
 */
namespace DataLayer.SimpleParser
{
  using System;

  [Serializable]
  public sealed class LessThanOrEqualTo : ITypeValue<bool>
  {
    private ITypeValue _Left;

    private ITypeValue _Right;

    public Type Type
    {
      get { return typeof(bool); }
    }

    public LessThanOrEqualTo(ITypeValue left, ITypeValue right)
    {
      if (left == null ||
          right == null)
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

      // A value-typed left operand turns a null on either side into an unknown result; otherwise
      // the nulls below yield a known false, even when both values are null.
      if (_Left.Type.IsValueType)
      {
        if (left == null || (right = _Right.GetValue()) == null)
        {
          return false;
        }
      }
      
      if (left == null || right == null)
      {
        return true;
      }

      value = ExpressionUtility.Compare(left, right) <= 0;

      return true;
    }
  }
}
